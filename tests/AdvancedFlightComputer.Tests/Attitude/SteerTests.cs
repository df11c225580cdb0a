using AdvancedFlightComputer.Features.AeroControl;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.RcsTorque;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Attitude;

[Collection(GameHostCollection.Name)]
public class SteerTests
{
    private static readonly AttitudeController.Settings Only = AttitudeController.Settings.Default with
    {
        UseGimbals = false, UseSurfaces = false, UseRcs = false,
    };

    [Fact]
    public void ThirtyDegreesOffTurnsTowardTheTargetOnEachActuatorWithinItsAuthority()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        craft.Fly(300);
        var aero = KsaAeroSweep.Sweep(craft.Vehicle, BodyAeroFrame.NoseFirst);
        // The target is 30 degrees nose-up about the body's +Y axis.
        var target = doubleQuat.CreateFromAxisAngle(double3.UnitY, 30 * Math.PI / 180);

        var gimbal = AttitudeController.Steer(craft.Vehicle, target, double3.Zero, Only with { UseGimbals = true });
        Assert.Equal(30, gimbal.ErrorDeg, 6);
        // The demand is a pitch about +Y; every share below turns the same way and stays inside its authority.
        Assert.True(gimbal.DemandNm.Y > 0 && Math.Abs(gimbal.DemandNm.X) < 1e-6 * gimbal.DemandNm.Y);
        KsaGimbalControl.PredictLsq(craft.Vehicle, gimbal.DemandNm, out var tvc);
        Assert.InRange(gimbal.GimbalsNm.Y, 1e-3, Math.Min(gimbal.DemandNm.Y, tvc.MaxTorque.Y) * 1.01);

        var fins = AttitudeController.Steer(craft.Vehicle, target, double3.Zero, Only with { UseSurfaces = true }, aero);
        KsaFrameBridge.BodyAxes(craft.Vehicle, out var mx, out var my, out var mz);
        Span<AeroTorqueAllocator.AxisAuthority> finAuthority = stackalloc AeroTorqueAllocator.AxisAuthority[6];
        Assert.True(KsaAeroTorqueControl.TryCharacterise(craft.Vehicle, aero, mx, my, mz, double.NaN, finAuthority));
        // The body's +Y is the model's mx: its positive authority bounds the fins' pitch.
        Assert.InRange(fins.SurfacesNm.Y, 1e-3, finAuthority[0].MaxTorqueNm * 1.01);
        Assert.NotNull(fins.FinCommandDeg);

        var jets = AttitudeController.Steer(craft.Vehicle, target, double3.Zero, Only with { UseRcs = true });
        Span<RcsTorqueAllocator.AxisAuthority> rcsAuthority = stackalloc RcsTorqueAllocator.AxisAuthority[6];
        Assert.True(KsaRcsTorqueControl.TryCharacterise(craft.Vehicle, mx, my, mz, rcsAuthority));
        Assert.InRange(jets.RcsNm.Y, 1e-3, rcsAuthority[0].MaxTorqueNm * 1.01);
        Assert.True(jets.RcsFiring > 0);

        // The pulser fires the published duties: the blocks that push the nose up get pulse time.
        KsaRcsTorqueControl.RunPulser(craft.Vehicle);
        var blocks = craft.Vehicle.Parts.Modules.Get<ThrusterController>().ToArray();
        var states = craft.Vehicle.Parts.States;
        Assert.True(ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>
            .TryGetFrom(states, out var fired));
        double pitchImpulse = 0;
        foreach (var b in blocks)
        {
            var arm = new double3(b.PositionAsmb.X, b.PositionAsmb.Y, b.PositionAsmb.Z) - double3.Unpack(craft.Vehicle.CenterOfMassAsmbF);
            var push = new double3(b.ThrustDirectionAsmb.X, b.ThrustDirectionAsmb.Y, b.ThrustDirectionAsmb.Z) * 500;
            pitchImpulse += double3.Cross(arm, push).Y * fired!.States[b.StatesIdx].CommandPulseTime;
        }
        Assert.True(pitchImpulse > 0);
    }

    [Fact]
    public void SteeringOnTheGimbalsAndJetsBringsTheFlyingCraftOntoTheTarget()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        var v = craft.Vehicle;
        v.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 200_000, 0, 0), new double3(0, 2_900, 0));
        var target = doubleQuat.CreateFromAxisAngle(double3.UnitY, 30 * Math.PI / 180);
        AttitudeController.Report last = default;
        for (double t = 0; t < 20; t += 0.05)
        {
            last = AttitudeController.Steer(v, target, double3.Zero, AttitudeController.Settings.Default);
            KsaRcsTorqueControl.RunPulser(v);
            v.Update(Universe.GetElapsedTime() + t, 0.05);
        }
        Assert.InRange(last.ErrorDeg, 0, 1);
        Assert.InRange(v.BodyRates.Length() * 180 / Math.PI, 0, 0.5);
    }

    [Fact]
    public void AnErrorThatStandsIsIntegrated_NotWhileTheActuatorsFallShortAgainstIt()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        var v = craft.Vehicle;
        v.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 200_000, 0, 0), new double3(0, 2_900, 0));
        // 2 degrees nose-up, within IntegralWithinDeg; with no pulser run the jets never turn the craft.
        var target = doubleQuat.CreateFromAxisAngle(double3.UnitY, 2 * Math.PI / 180);
        double Held(AttitudeController.Settings settings, out double first)
        {
            AttitudeController.Release(v);
            first = AttitudeController.Steer(v, target, double3.Zero, settings).DemandNm.Y;
            AttitudeController.Report last = default;
            for (var i = 0; i < 20; i++)
            {
                var now = Universe.GetElapsedTime();
                Universe.Simulate(new SimStep(now, now + 0.1));
                last = AttitudeController.Steer(v, target, double3.Zero, settings);
            }
            return last.DemandNm.Y;
        }

        // With the jets meeting it, 2 s of a 2 degree error add 0.1/s of the proportional term on 4 deg s.
        var held = Held(Only with { UseRcs = true }, out var first);
        Assert.True(first > 0);
        Assert.InRange(held / first, 1.15, 1.25);
        // With nothing to give it, the shortfall stands against the error and the integral holds.
        Assert.Equal(first, Held(Only, out _), 6);
    }

    [Fact]
    public void HeldOffTheAirflow_TheFinsAreAskedForTheAirsMomentBack()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        // A 3 m² panel 6 m ahead of the root across pitch: 5 deg off the airflow, the air turns the nose further off.
        craft.Vehicle.Parts.Parts.First().Add(new AeroSurface { Offset = new double3(6, 0, 0), Normal = double3.UnitZ, Area = 3 });
        craft.Fly(300);
        var v = craft.Vehicle;
        var aero = KsaAeroSweep.Sweep(v, BodyAeroFrame.NoseFirst);
        v.Attitude = doubleQuat.CreateFromAxisAngle(double3.UnitY, 5 * Math.PI / 180);
        var report = AttitudeController.Steer(v, doubleQuat.CreateFromAxisAngle(double3.UnitY, 5.01 * Math.PI / 180), double3.Zero,
            Only with { UseSurfaces = true }, aero);

        // The air's pitch moment on the craft, its fins at neutral: nose up it pitches the nose further up.
        var model = new KSA.Aero.Aerodynamics(v.Parts.Parts);
        foreach (var fin in v.Parts.Parts.Where(p => p.Id.StartsWith("fin"))) model.Pose(fin, 0);
        var flow = double3.Cross(((IParentBody)v.Parent).GetAngularVelocityCci(), v.PositionCci) - v.VelocityCci;
        double density = 2 * v.ComputeDynamicPressure() / flow.LengthSquared();
        model.Forces(doubleQuat.Rotate(doubleQuat.Inverse(v.Attitude), flow), density, double3.Unpack(v.CenterOfMassAsmbF), out _, out var air);
        Assert.True(air.Y < 0);
        Assert.InRange(report.SurfacesNm.Y, -0.95 * air.Y, -1.05 * air.Y);
    }

    [Fact]
    public void TheSpareAccelerationIsTheJetsAuthorityLessWhatTheStepTook()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        craft.Fly(300);
        var jets = Only with { UseRcs = true };
        var onTarget = AttitudeController.Steer(craft.Vehicle, doubleQuat.Identity, double3.Zero, jets);
        var turning = AttitudeController.Steer(craft.Vehicle, doubleQuat.CreateFromAxisAngle(double3.UnitY, 30 * Math.PI / 180), double3.Zero, jets);
        KsaFrameBridge.BodyAxes(craft.Vehicle, out var mx, out var my, out var mz);
        Span<RcsTorqueAllocator.AxisAuthority> authority = stackalloc RcsTorqueAllocator.AxisAuthority[6];
        Assert.True(KsaRcsTorqueControl.TryCharacterise(craft.Vehicle, mx, my, mz, authority));

        // Pitch (model x, body +Y): on target the jets' whole authority is spare; the turn takes its torque from it.
        Assert.True(onTarget.SpareAccelRadS2.X > 0);
        double pitchNm = Math.Min(authority[0].MaxTorqueNm, authority[1].MaxTorqueNm);
        Assert.Equal(onTarget.SpareAccelRadS2.X * (1 - turning.RcsNm.Y / pitchNm), turning.SpareAccelRadS2.X, 9);
    }
    [Fact]
    public void APartCarryingTwoFinsIsOneSurface_ItsAuthorityIsWhatTheAirGivesIt()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        // A second pitch fin on fin0's part: the part's fins are commanded and posed together.
        craft.Vehicle.Parts.Parts.First(p => p.Id == "fin0").Add(new AeroSurface
        {
            Offset = new double3(0, 1.5, 0), Normal = double3.UnitZ, Hinge = double3.UnitY, Area = 2,
        });
        craft.Fly(300);
        var aero = KsaAeroSweep.Sweep(craft.Vehicle, BodyAeroFrame.NoseFirst);
        KsaFrameBridge.BodyAxes(craft.Vehicle, out var mx, out var my, out var mz);
        Span<AeroTorqueAllocator.AxisAuthority> authority = stackalloc AeroTorqueAllocator.AxisAuthority[6];
        Assert.True(KsaAeroTorqueControl.TryCharacterise(craft.Vehicle, aero, mx, my, mz, double.NaN, authority));

        // The air's pitch moment with both pitch parts at their stop, over neutral, at the craft's dynamic pressure.
        var model = new KSA.Aero.Aerodynamics(craft.Vehicle.Parts.Parts);
        var com = double3.Unpack(craft.Vehicle.CenterOfMassAsmbF);
        double density = 2 * craft.Vehicle.ComputeDynamicPressure() / (300.0 * 300.0);
        double Pitch(double deg)
        {
            foreach (var id in new[] { "fin0", "fin1" }) model.Pose(craft.Vehicle.Parts.Parts.First(p => p.Id == id), deg);
            model.Forces(new double3(-300, 0, 0), density, com, out _, out var moment);
            return moment.Y;
        }
        double given = Math.Max(Pitch(20) - Pitch(0), Pitch(-20) - Pitch(0));
        Assert.InRange(authority[0].MaxTorqueNm, 0.9 * given, 1.1 * given);
    }

    [Fact]
    public void FinsHeadPastAStepThatOnlyMakesTheTorqueWorseForACheaperAnswerFartherOff()
    {
        // A flap 10 deg up meets the yaw (Y) demand and misses the pitch (X): each degree down,
        // within its 4 deg step, gives back more yaw than it gains pitch, but past neutral it gives
        // pitch alone, and at -30 deg the miss is a third of what it is now.
        var flap = new AeroTorqueAllocator(1);
        flap.SetSurface(0, [-40, -20, 0, 20, 40], [40, 0, 0, 20, 0, 0, 0, 0, 0, -6, -20, 0, -12, -40, 0], new double[15]);
        double[] deflection = new double[1];
        var result = flap.Allocate(30, -10, 0, [1, 1, 0.3], deflection, [10], [4]);
        Assert.True(result.Solved);
        Assert.Equal(6, deflection[0], 6);
    }
}
