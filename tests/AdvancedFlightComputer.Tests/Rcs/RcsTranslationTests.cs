using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Rcs;

/// <summary>RCS translation burns as the entry class joins them: AUTO through Vehicle.SetEnum, flown by the vehicle tick.</summary>
[Collection(GameHostCollection.Name)]
public class RcsTranslationTests
{
    private const double Dt = 0.1;
    private const double Altitude = 200_000;

    // A 500 kg probe with an RCS tank and thruster pairs pushing each way along each axis; each pair
    // sits either side of the origin so it gives no torque. forceX/veX rate the +X pair; a ballast
    // part 20 m behind makes the jets turn the craft slowly and push it as they turn it.
    internal static Vehicle Craft(GameHost host, string id, bool thrusters = true, double forceX = 100, double veX = 700, bool lone = false, double ballast = 0)
    {
        var probe = new Part(id + "-probe", 500);
        probe.Add(new Control());
        var tank = probe.Add(new Tank(100));
        void Block(float3 at, float3 push, double thrust, double ve) =>
            probe.Add(new ThrusterController(new Rocket(thrust, ve, new RocketCore(tank))) { PositionAsmb = at, ThrustDirectionAsmb = push });
        if (lone) Block(new(0, 1, 0), new(1, 0, 0), 100, 700);
        else if (thrusters)
        {
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Block(new(0, 1, 0), new(sign, 0, 0), sign > 0 ? forceX : 100, sign > 0 ? veX : 700);
                Block(new(0, -1, 0), new(sign, 0, 0), sign > 0 ? forceX : 100, sign > 0 ? veX : 700);
                Block(new(0, 0, 1), new(0, sign, 0), 100, 700);
                Block(new(0, 0, -1), new(0, sign, 0), 100, 700);
                Block(new(1, 0, 0), new(0, 0, sign), 100, 700);
                Block(new(-1, 0, 0), new(0, 0, sign), 100, 700);
            }
        }
        if (ballast > 0) probe.Attach(new Part(id + "-ballast", ballast) { PositionParentAsmb = new double3(-20, 0, 0) });
        var vehicle = new Vehicle(id, host.Body, new PartTree(probe));
        Universe.CurrentSystem!.All.Add(vehicle);
        double r = GameHost.Radius + Altitude;
        vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(r, 0, 0), new double3(0, Math.Sqrt(host.Body.Mu / r), 0));
        return vehicle;
    }

    internal static Burn Plan(Vehicle vehicle, double inSeconds, double dvMs)
    {
        var burn = new Burn(vehicle, Universe.GetElapsedTime() + inSeconds, new double3(dvMs, 0, 0));
        vehicle.FlightComputer.AddBurn(burn);
        return burn;
    }

    private static void Run(double seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Dt); i++) Program.RunFrame(Dt);
    }

    private static double Propellant(Vehicle v) => v.Parts.Tanks.Modules.ToArray().Sum(v.Parts.PropellantOf);

    internal static double[] Pulses(Vehicle v)
    {
        Assert.True(ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>.TryGetFrom(v.Parts.States, out var list));
        var states = list!.States.ToArray();
        return v.Parts.Modules.Get<ThrusterController>().ToArray().Select(t => states[t.StatesIdx].CommandPulseTime).ToArray();
    }

    // Runs frames until the thrusters carry pulses (at most a minute).
    private static void UntilFiring(Vehicle v)
    {
        for (int i = 0; i < 600 && Pulses(v).All(p => p == 0); i++) Program.RunFrame(Dt);
        Assert.Contains(Pulses(v), p => p > 0);
    }

    [Fact]
    public void TwoMetresPerSecondBurnFlownOnRcsChangesVelocityByTwoAlongTheBurn()
    {
        using var host = new GameHost();
        var vehicle = Craft(host, "rcs-craft");
        var coast = Craft(host, "rcs-twin");
        Program.ControlledVehicle = vehicle;
        Plan(vehicle, 5, 2.0);
        double3 target = vehicle.FlightComputer.Burn!.DeltaVTargetCci;
        // Pointed along the burn, so the burn is a pure +X push in the body frame.
        vehicle.Attitude = coast.Attitude = Vehicle.PointingAlong(target);
        double before = Propellant(vehicle);

        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        Assert.True(RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec) && exec.IsActive);
        Assert.NotEqual(FlightComputerBurnMode.Auto, vehicle.FlightComputer.BurnMode);
        Assert.Equal(ControlClaimant.RcsTranslation, VehicleControlOwnership.HolderOf(vehicle));
        double estimateKg = exec.Estimates.RequiredPropellantKg(exec.ResolvedStrategy);

        // Once firing, only the two +X blocks carry pulses.
        UntilFiring(vehicle);
        var blocks = vehicle.Parts.Modules.Get<ThrusterController>().ToArray();
        double[] pulses = Pulses(vehicle);
        for (int i = 0; i < blocks.Length; i++)
            Assert.Equal(blocks[i].ThrustDirectionAsmb.X > 0.5f, pulses[i] > 0);

        Run(20);
        Assert.False(exec.IsActive);
        Assert.Equal(0, vehicle.FlightComputer.BurnPlan.BurnCount);
        double3 dv = vehicle.VelocityCci - coast.VelocityCci;
        Assert.Equal(2.0, double3.Dot(dv, double3.Normalize(target)), 0.02);
        Assert.True((dv - target).Length() < RcsExecutor.ToleranceMs + 0.02);
        Assert.Equal(before - Propellant(vehicle), estimateKg, 0.02);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(vehicle));
    }

    [Fact]
    public void HoldAndAlignGiveTheirEstimatesAndFreeTakesTheCheaper()
    {
        using var host = new GameHost();
        // The +X pair is strong and efficient; the burn lies along body +Y.
        var vehicle = Craft(host, "rcs-est", forceX: 200, veX: 1000);
        Program.ControlledVehicle = vehicle;
        Plan(vehicle, 30, 5.0);
        double3 target = vehicle.FlightComputer.Burn!.DeltaVTargetCci;
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(new double3(0, 0, 1), -Math.PI / 2), Vehicle.PointingAlong(target));

        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        Assert.True(exec.IsActive);
        RcsEstimates est = exec.Estimates;
        double mass = vehicle.TotalMass;
        Assert.True(est.Valid && est.HoldFeasible && est.AlignFeasible);
        // FREE: ALIGN's +X pair flies it on less than HOLD's +Y pair.
        Assert.Equal(RcsAttitudeStrategy.Align, exec.ResolvedStrategy);
        Assert.Equal(mass * (1 - Math.Exp(-5.0 / 700)), est.HoldPropellantKg, 1e-6);
        Assert.Equal(est.HoldPropellantKg / (200 / 700.0), est.HoldDurationSec, 1e-6);
        Assert.Equal("+X", RcsExecutor.AxisName(est.AlignAxis));
        // ALIGN: the burn on the +X pair, and the turn of 90 degrees onto it.
        Assert.InRange(est.AlignTotalPropellantKg - mass * (1 - Math.Exp(-5.0 / 1000)), 0.05, 0.5);
        Assert.Equal(5.0 * mass / 400, est.AlignDurationSec, 0.1);
        Assert.Equal(est.HoldPropellantKg, est.RequiredPropellantKg(RcsAttitudeStrategy.Hold));
        Assert.Equal(est.AlignTotalPropellantKg, est.RequiredPropellantKg(RcsAttitudeStrategy.Align));
        RcsStop.Cancel(vehicle);
    }

    [Fact]
    public void SidewaysBurnWithAHairAlongAnAxisNoThrusterPushesFliesOnTheSideThrusters()
    {
        using var host = new GameHost();
        // No +X push; the burn lies 0.2 % off body +Y toward +X (0.004 m/s of 2, within the tolerance).
        var vehicle = Craft(host, "rcs-side", forceX: 0);
        Program.ControlledVehicle = vehicle;
        Plan(vehicle, 5, 2.0);
        double3 target = vehicle.FlightComputer.Burn!.DeltaVTargetCci;
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(new double3(0, 0, 1), -(Math.PI / 2 - 0.002)), Vehicle.PointingAlong(target));

        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        UntilFiring(vehicle);
        var blocks = vehicle.Parts.Modules.Get<ThrusterController>().ToArray();
        double[] pulses = Pulses(vehicle);
        for (int i = 0; i < blocks.Length; i++)
            Assert.Equal(blocks[i].ThrustDirectionAsmb.Y > 0.5f, pulses[i] > 0);
        Run(10);
        Assert.Equal(0, vehicle.FlightComputer.BurnPlan.BurnCount);
    }

    [Fact]
    public void AlignAsksTheAttitudeControllerToTurnTheChosenAxisOntoTheBurnBeforeItPushesAndEndsAtTheBurnsDeltaV()
    {
        using var host = new GameHost();
        // As in HoldAndAlignGiveTheirEstimates: ALIGN's axis is +X, the burn lies along body +Y.
        var vehicle = Craft(host, "rcs-align", forceX: 200, veX: 1000);
        var coast = Craft(host, "rcs-align-twin");
        Program.ControlledVehicle = vehicle;
        var burn = Plan(vehicle, 1, 5.0);
        double3 target = vehicle.FlightComputer.Burn!.DeltaVTargetCci;
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(new double3(0, 0, 1), -Math.PI / 2), Vehicle.PointingAlong(target));
        RcsExecRegistry.GetOrCreate(vehicle.Id).GetOrCreateOptions(burn.Time.Seconds(), 5.0).Attitude = RcsAttitudeStrategy.Align;

        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        Program.RunFrame(Dt);
        // Past ignition: Steer is asked for the shortest turn that puts +X on the burn, 90 degrees about body +Z.
        var asked = AttitudeController.Last(vehicle);
        Assert.Equal(90, asked.ErrorDeg, 6);
        Assert.True(asked.DemandNm.Z > 0 && Math.Abs(asked.DemandNm.X) + Math.Abs(asked.DemandNm.Y) < 1e-6 * asked.DemandNm.Z);
        Program.RunFrame(Dt);
        Assert.True(exec.IsActive);

        // The turn's jets push the craft too: the burn counts them and ends at its delta-v.
        for (int i = 0; i < 3000 && exec.IsActive; i++) Program.RunFrame(Dt);
        Assert.False(exec.IsActive);
        Assert.True((vehicle.VelocityCci - coast.VelocityCci - target).Length() < RcsExecutor.ToleranceMs + 0.02);
        Assert.Equal(default, AttitudeController.Last(vehicle));
    }

    [Fact]
    public void FreeFliesAlignOnThePropellantItsEstimateCountsForTheTurnAndTheBurn()
    {
        using var host = new GameHost();
        // The burn lies along body +Y; the jets turn the ballasted craft slowly and push it across the burn as they do.
        var vehicle = Craft(host, "rcs-free", forceX: 200, veX: 1000, ballast: 2000);
        Program.ControlledVehicle = vehicle;
        Plan(vehicle, 1, 1.0);
        double3 line = double3.Normalize(vehicle.FlightComputer.Burn!.DeltaVTargetCci);
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(new double3(0, 0, 1), -Math.PI / 2), Vehicle.PointingAlong(line));
        double before = Propellant(vehicle);

        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        Assert.Equal(RcsAttitudeStrategy.Align, exec.ResolvedStrategy);
        double estimate = exec.Estimates.AlignTotalPropellantKg, past = 0;
        bool reached = false;
        for (int i = 0; i < 3000 && exec.IsActive; i++)
        {
            Program.RunFrame(Dt);
            double off = Math.Acos(Math.Clamp(double3.Dot(Double3Ex.Transform(double3.UnitX, vehicle.Attitude), line), -1, 1)) * 180 / Math.PI;
            reached |= off <= RcsExecutor.AlignToleranceDeg;
            if (reached) past = Math.Max(past, off);
        }
        Assert.False(exec.IsActive);
        // The turn stops on the burn's line rather than swinging past it and back.
        Assert.True(past < 2 * RcsExecutor.AlignToleranceDeg);
        Assert.Equal(estimate, before - Propellant(vehicle), estimate * 0.05);
    }

    [Fact]
    public void AlignHoldsTheBurnsLineNotTheToGoThatTheTurnsPushesSetOffIt()
    {
        using var host = new GameHost();
        var vehicle = Craft(host, "rcs-aim", forceX: 200, veX: 1000);
        Program.ControlledVehicle = vehicle;
        var burn = Plan(vehicle, 1, 5.0);
        double3 target = vehicle.FlightComputer.Burn!.DeltaVTargetCci;
        vehicle.Attitude = Vehicle.PointingAlong(target);
        RcsExecRegistry.GetOrCreate(vehicle.Id).GetOrCreateOptions(burn.Time.Seconds(), 5.0).Attitude = RcsAttitudeStrategy.Align;
        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        // A turn pushed 0.2 m/s across the burn: the to-go lies 2.3 degrees off its line.
        exec.FlownCci = double3.Normalize(double3.Cross(target, double3.UnitZ)) * 0.2;

        Program.RunFrame(Dt);
        Assert.Equal(default, AttitudeController.Last(vehicle));
        Assert.Contains(Pulses(vehicle), p => p > 0);
        RcsStop.Cancel(vehicle);
    }

    [Theory]
    [InlineData(false)] // no thrusters at all
    [InlineData(true)]  // one block off the centre: it cannot push without turning the craft
    public void CraftThatCannotTranslateIsRefused(bool lone)
    {
        using var host = new GameHost();
        var vehicle = Craft(host, "rcs-none", thrusters: false, lone: lone);
        Program.ControlledVehicle = vehicle;
        var burn = Plan(vehicle, 30, 2.0);
        RcsExecRegistry.GetOrCreate(vehicle.Id).GetOrCreateOptions(burn.Time.Seconds(), 2.0).Mode = RcsExecutionMode.Rcs;

        Assert.False(RcsExecutor.ProbeCached(vehicle).HasAnyTranslation);
        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        Assert.False(exec.IsActive);
        Assert.Equal(FlightComputerBurnMode.Manual, vehicle.FlightComputer.BurnMode);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(vehicle));
    }

    [Theory]
    [InlineData(true)]  // the stop button
    [InlineData(false)] // the burn mode set back to manual
    public void StopMidBurnReleasesTheThrusters(bool cancel)
    {
        using var host = new GameHost();
        var vehicle = Craft(host, "rcs-stop");
        var coast = Craft(host, "rcs-stop-twin");
        Program.ControlledVehicle = vehicle;
        Plan(vehicle, 1, 5.0);
        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        UntilFiring(vehicle);
        Run(2);

        if (cancel) RcsStop.Cancel(vehicle);
        else vehicle.SetEnum(FlightComputerBurnMode.Manual);
        Assert.False(exec.IsActive);
        Assert.All(Pulses(vehicle), p => Assert.Equal(0, p));
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(vehicle));
        double3 gained = vehicle.VelocityCci - coast.VelocityCci;
        double kg = Propellant(vehicle);
        Run(3);
        Assert.Equal(kg, Propellant(vehicle));
        Assert.True((vehicle.VelocityCci - coast.VelocityCci - gained).Length() < 1e-3);
        Assert.Equal(1, vehicle.FlightComputer.BurnPlan.BurnCount);
    }

    [Fact]
    public void BurnGaugeCanvasShowsTheRcsBurn()
    {
        using var host = new GameHost();
        var vehicle = Craft(host, "rcs-gauge");
        Program.ControlledVehicle = vehicle;
        Plan(vehicle, 5, 2.0);
        Assert.Contains(host.Frame(), l => l.StartsWith("ON RCS, 100.0 kg on board"));

        vehicle.SetEnum(FlightComputerBurnMode.Auto);
        UntilFiring(vehicle);
        // FREE: the burn lies 0.7 degrees off body +Y; HOLD pushes on two pairs, a hair dearer than
        // ALIGN's burn on the +X pair, but not than that burn and the 89-degree turn onto +X.
        Assert.Contains(host.Frame(), l => l.StartsWith("RCS ") && l.EndsWith("/ 2.00 m/s, HOLD, MIN FUEL"));
        RcsStop.Cancel(vehicle);
    }
}
