/*
 * Runs finite burns, warps and auto-remove through Program.RunFrame on a GameHost. Test crafts
 * carry torque-free RCS thruster pairs and may carry a lit engine; burns are added to a craft's
 * flight computer. Inputs queued by BurnModeInput and the console only take effect once the game
 * drains them, either on the next frame or through InputEvents.Apply. A second craft of the same
 * build, with no burn planned, is used as a reference: the difference in velocity between the two
 * is what the burn added.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AutoRemove;
using AdvancedFlightComputer.Features.Burns;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using AdvancedFlightComputer.Tests.MultiPass;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Burns;

/// <summary>
/// Finite-burn input and warp as the entry class joins them: the flight computer inputs the game
/// drains each frame, the warp to the turn and its guard on the vehicle tick, and auto-remove.
/// </summary>
[Collection(GameHostCollection.Name)]
public class BurnsTests
{
    /// <summary>
    /// Frame length in seconds for RunFrame; the warp and auto-remove tests step by 1.0 instead.
    /// </summary>
    private const double Dt = 0.1;

    // A 500 kg probe in a 200 km orbit with an RCS tank and a pair of thruster blocks pushing each
    // way along each axis, each pair either side of the centre so it gives no torque; with an
    // engine, also a lit one with its own tank.
    private static Vehicle RcsCraft(GameHost host, string id, bool engine = false)
    {
        var probe = new Part(id + "-probe", 500);
        probe.Add(new Control());
        var tank = probe.Add(new Tank(100));
        EngineController? lit = null;
        if (engine)
        {
            var fuel = probe.Add(new Tank(200));
            lit = probe.Add(new EngineController(new Rocket(5_000, 3_000, new RocketCore(fuel))));
        }
        // Adds two thrusters at opposite offsets pushing the same way, so their torques cancel.
        // Each offset is at right angles to its push, and the loop adds six pairs, twelve
        // thrusters in all, two pairs along each axis.
        void Pair(float3 offset, float3 push)
        {
            foreach (float side in new[] { 1f, -1f })
                probe.Add(new ThrusterController(new Rocket(100, 700, new RocketCore(tank)))
                    { PositionAsmb = new float3(offset.X * side, offset.Y * side, offset.Z * side), ThrustDirectionAsmb = push });
        }
        for (int sign = -1; sign <= 1; sign += 2)
        {
            Pair(new(0, 1, 0), new(sign, 0, 0));
            Pair(new(0, 0, 1), new(0, sign, 0));
            Pair(new(1, 0, 0), new(0, 0, sign));
        }
        var vehicle = new Vehicle(id, host.Body, new PartTree(probe));
        // The engine is lit only after the vehicle exists, because SetIsActive takes the vehicle.
        lit?.SetIsActive(vehicle, true);
        Universe.CurrentSystem!.All.Add(vehicle);
        double r = GameHost.Radius + 200_000;
        // The craft is placed at 200 km altitude with the circular speed sqrt(mu / r) at right
        // angles to its radius, so it is in a circular orbit.
        vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(r, 0, 0), new double3(0, Math.Sqrt(host.Body.Mu / r), 0));
        return vehicle;
    }

    private static Burn Plan(Vehicle vehicle, double inSeconds, double dvMs)
    {
        var burn = new Burn(vehicle, Universe.GetElapsedTime() + inSeconds, new double3(dvMs, 0, 0));
        vehicle.FlightComputer.AddBurn(burn);
        return burn;
    }

    [Fact]
    public void FlyOnTheBurnsPagePutsTheFlightComputerOnAutoAndTheBurnIsFlownOnRcs()
    {
        using var host = new GameHost();
        var craft = RcsCraft(host, "burns-rcs");
        var twin = RcsCraft(host, "burns-twin");
        Program.ControlledVehicle = craft;
        var burn = Plan(craft, 5, 2.0);
        double3 target = craft.FlightComputer.Burn!.DeltaVTargetCci;
        // Both crafts point along the burn, and since only the craft flies the burn, gravity
        // affects both alike and drops out of the velocity difference.
        craft.Attitude = twin.Attitude = Vehicle.PointingAlong(target);
        Assert.True(BurnModeInput.ResolvesToRcs(craft)); // no engine: the thrusters take it

        RcsPage.OpenFor(burn);
        // Frame returns the lines drawn in one UI frame; the BURNS page must show a FLY BURN
        // button before it is pressed.
        Assert.Contains(host.Frame(), l => l.EndsWith("[button] FLY BURN"));
        host.Frame("FLY BURN"); // the BURNS page's commit queues AUTO for the game
        Assert.Contains("FLY BURN", ImGuiHost.Pressed);
        Program.RunFrame(Dt); // the game drains the input: AUTO through Vehicle.SetEnum
        Assert.True(RcsExecRegistry.TryGet(craft.Id, out RcsExecution exec) && exec.IsActive);
        Assert.True(BurnModeInput.BurnFlies(craft));

        // Runs at most 250 frames (25 s) until the RCS execution reports it is finished.
        for (int i = 0; i < 250 && exec.IsActive; i++) Program.RunFrame(Dt);
        Assert.False(exec.IsActive);
        Assert.Equal(0, craft.FlightComputer.BurnPlan.BurnCount);
        // The velocity gained along the burn direction, relative to the twin, must be within 0.02
        // m/s of the planned 2 m/s.
        Assert.Equal(2.0, double3.Dot(craft.VelocityCci - twin.VelocityCci, double3.Normalize(target)), 0.02);
    }

    [Fact]
    public void GuidanceSwitchedOffEndsTheRcsBurnAndTheSplitRunItFlies()
    {
        using var host = MultiPassTests.OnOrbit();
        var craft = RcsCraft(host, "burns-off");
        var twin = RcsCraft(host, "burns-off-twin");
        Program.ControlledVehicle = craft;
        Plan(craft, 1, 2.0);
        BurnModeInput.FlyWithAuto(craft);
        // Thirty frames (3 s) pass the ignition planned 1 s out, so the RCS burn is running when
        // guidance is switched off.
        for (int i = 0; i < 30; i++) Program.RunFrame(Dt);
        Assert.True(RcsExecRegistry.TryGet(craft.Id, out RcsExecution exec) && exec.IsActive);
        // A two-pass split run is also started on the host vehicle, so the test can show that
        // switching guidance off ends it too.
        MultiPassUI.PassCount = 2;
        MultiPassController.Start(host.Vehicle, OrbitToolCatalog.KeySetApoapsis);
        Program.RunFrame(Dt);
        Assert.True(MultiPassRegistry.Has(host.Vehicle.Id));

        GuidanceWindow.SetModActive(false);
        try
        {
            Program.RunFrame(Dt);
            // The velocity difference is taken after the first frame with guidance off; ten more
            // frames must leave it unchanged to three decimals, proving the thrusters stopped.
            double3 flown = craft.VelocityCci - twin.VelocityCci;
            for (int i = 0; i < 10; i++) Program.RunFrame(Dt);
            Assert.False(exec.IsActive);
            Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(craft));
            Assert.Equal(0, (craft.VelocityCci - twin.VelocityCci - flown).Length(), 3);
            Assert.False(MultiPassRegistry.Has(host.Vehicle.Id));
            Assert.Equal(0, host.Vehicle.FlightComputer.BurnPlan.BurnCount);
        }
        finally
        {
            // Guidance is switched back on even when an assertion fails, since the setting is
            // shared with other tests.
            GuidanceWindow.SetModActive(true);
        }
    }

    [Theory]
    [InlineData(false, "STOCK AUTO, THE ENGINE")]      // the engine flies it
    [InlineData(true, "AFC RCS ON STOCK AUTO")]        // no engine: the thrusters take it on AUTO
    public void BurnEditorSaysWhoFliesTheBurnAndOpensTheBurnsPage(bool rcsOnly, string line)
    {
        using var host = new GameHost();
        var craft = RcsCraft(host, "burns-editor", engine: !rcsOnly);
        Program.ControlledVehicle = craft;
        var burn = Plan(craft, 600, 10);

        // The game draws its burn editor window: AFC's line follows the stock content.
        ImGuiHost.NewFrame();
        burn.DrawBurnEditorWindowContent(craft, craft.FlightComputer, true, false);
        Assert.Contains("BURN WITH: " + line, ImGuiHost.Lines);
        // The press is queued and acted on by the next draw of the editor, which opens the console
        // on the RCS page.
        ImGuiHost.Press("OPEN AFC");
        burn.DrawBurnEditorWindowContent(craft, craft.FlightComputer, true, false);
        Assert.True(AfcConsole.IsOpen);
        Assert.Equal(ConsolePage.Rcs, AfcConsole.Page);
    }

    [Theory]
    [InlineData(true, FlightComputerBurnMode.Auto)]  // FLY: AUTO outright
    [InlineData(false, FlightComputerBurnMode.None)] // STOP: AUTO cleared
    public void FlyAndStopGoOnlyToTheControlledCraft(bool fly, FlightComputerBurnMode mode)
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var other = RcsCraft(host, "burns-other");
        Plan(host.Vehicle, 600, 10);
        Plan(other, 600, 10);
        // Each craft starts in the opposite mode from the one the input would set, so any change
        // on the other craft would show up.
        host.Vehicle.FlightComputer.BurnMode = other.FlightComputer.BurnMode = fly ? FlightComputerBurnMode.Manual : FlightComputerBurnMode.Auto;
        var before = other.FlightComputer.BurnMode;

        foreach (var craft in new[] { host.Vehicle, other })
            if (fly) BurnModeInput.FlyWithAuto(craft); else BurnModeInput.StopAuto(craft);
        Program.RunFrame(Dt);
        Assert.Equal(mode, host.Vehicle.FlightComputer.BurnMode);
        Assert.Equal(before, other.FlightComputer.BurnMode);
    }

    [Fact]
    public void WarpToTheBurnRunsTheClockToTheIgnitionAndAPressAgainStopsIt()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var burn = Plan(host.Vehicle, 600, 10);
        UniverseTime ignition = host.Vehicle.FlightComputer.Burn!.IgnitionTime;

        // Toggling twice, with the queued input applied each time, starts the warp and then
        // cancels it.
        BurnModeInput.ToggleWarpToBurn(host.Vehicle);
        InputEvents.Apply();
        Assert.True(BurnModeInput.WarpingToBurn(host.Vehicle));
        BurnModeInput.ToggleWarpToBurn(host.Vehicle);
        InputEvents.Apply();
        Assert.False(Universe.IsAutoWarpActive);

        BurnModeInput.ToggleWarpToBurn(host.Vehicle);
        // A single 1 s frame under warp runs the clock to ignition, 600 s away, stops exactly
        // there, and leaves the burn in the plan.
        Program.RunFrame(1.0);
        Assert.Equal(ignition, Universe.GetElapsedTime());
        Assert.False(BurnModeInput.WarpingToBurn(host.Vehicle));
        Assert.Same(burn, host.Vehicle.FlightComputer.BurnPlan.FindFirstExecutableBurn());
    }

    public enum Change { None, BurnDeleted, ModeLeft }

    [Theory]
    [InlineData(Change.None)]        // the warp runs to 30 s before the turn
    [InlineData(Change.BurnDeleted)] // the burn it warps to is gone: the guard stops it at once
    [InlineData(Change.ModeLeft)]    // the craft left the mode: likewise
    public void WarpToTheTurnEndsBeforeTheAlignmentStartAndTheGuardStopsIt(Change change)
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var craft = host.Vehicle;
        var burn = Plan(craft, 600, 10);
        BurnModeInput.FlyWithAuto(craft);
        InputEvents.Apply();
        BurnTarget target = craft.FlightComputer.Burn!;
        UniverseTime alignment = target.AlignmentStartTime;

        // The warp is offered to end 30 s before the alignment start, and starting it sets the
        // game's auto-warp target to that time.
        Assert.Equal(alignment - new UniverseTime(30), TurnWarp.OfferedEnd(craft));
        Assert.True(TurnWarp.Start(craft));
        Assert.True(TurnWarp.RunningFor(craft));
        Assert.Equal(alignment - new UniverseTime(30), Universe.AutoWarpTime);
        try
        {
            // The guard holds the warp while the craft stays in the warp-to-node mode on this burn.
            craft.FlightComputer.BurnMode = FlightComputerBurnMode.NextNodeWarp;
            if (change == Change.BurnDeleted) BurnModeInput.DeleteNode(craft, burn);
            if (change == Change.ModeLeft) craft.FlightComputer.BurnMode = FlightComputerBurnMode.Manual;
            UniverseTime start = Universe.GetElapsedTime();
            Program.RunFrame(1.0);

            Assert.False(Universe.IsAutoWarpActive);
            Assert.False(TurnWarp.Running);
            UniverseTime now = Universe.GetElapsedTime();
            // Without a change the warp ends at its offered time; when the guard trips, the clock
            // moves by just the ordinary 1 s frame, and in every case it stays before the
            // alignment start.
            Assert.Equal(change == Change.None ? alignment - new UniverseTime(30) : start + 1.0, now);
            Assert.True(now < alignment);
        }
        finally
        {
            // Cancels any warp still running so it cannot leak into later tests.
            TurnWarp.Cancel();
        }
    }

    public enum Refusal { TooNear, NotControlled, NotOnAuto, WarpQueued }

    [Theory]
    [InlineData(Refusal.TooNear)]       // a turn 80 s off: no warp worth its 30 s lead and 60 s minimum
    [InlineData(Refusal.NotControlled)] // the warp is offered for the controlled craft only
    [InlineData(Refusal.NotOnAuto)]     // STOCK AUTO does not hold the burn
    [InlineData(Refusal.WarpQueued)]    // warp input still waits in the game's queue
    public void WarpToTheTurnIsNotOffered(Refusal refusal)
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var craft = host.Vehicle;
        // Only the TooNear case plans its turn 80 s out; every other case uses 600 s and sets AUTO
        // unless AUTO is the thing being left out.
        Plan(craft, refusal == Refusal.TooNear ? 80 : 600, 10);
        if (refusal != Refusal.NotOnAuto) craft.FlightComputer.BurnMode = FlightComputerBurnMode.Auto;
        if (refusal == Refusal.NotControlled) Program.ControlledVehicle = RcsCraft(host, "burns-pilot");
        if (refusal == Refusal.WarpQueued) InputEvents.AutoWarpBuffer.Add(new InputEvents.AutoWarpData { Time = new UniverseTime(100) });
        try
        {
            Assert.Null(TurnWarp.OfferedEnd(craft));
            Assert.False(TurnWarp.Start(craft));
            Assert.False(Universe.IsAutoWarpActive);
        }
        finally
        {
            // The queued auto-warp event is cleared so the game's shared input buffer is empty for
            // later tests.
            InputEvents.AutoWarpBuffer.Clear();
        }
    }

    [Fact]
    public void AutoRemoveDropsAPassedBurnButNotTheLoadedOne()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        FlightComputer fc = host.Vehicle.FlightComputer;
        // Burns are planned 20, 30 and 100 s out; the earliest one is the burn loaded into the
        // flight computer.
        Burn loaded = Plan(host.Vehicle, 20, 5);
        Burn passed = Plan(host.Vehicle, 30, 5);
        Burn ahead = Plan(host.Vehicle, 100, 5);
        Assert.Same(loaded, fc.Burn!.Burn);
        AutoRemoveFeature.Enabled = true;
        try
        {
            // Forty 1 s frames run past the 20 s and 30 s burns but not the 100 s one; auto-remove
            // drops the passed burn yet keeps the loaded one.
            for (int i = 0; i < 40; i++) Program.RunFrame(1.0);
        }
        finally
        {
            AutoRemoveFeature.Enabled = false;
        }

        Assert.Equal(2, fc.BurnPlan.BurnCount);
        Assert.True(fc.BurnPlan.TryGetBurn(loaded));
        Assert.False(fc.BurnPlan.TryGetBurn(passed));
        Assert.True(fc.BurnPlan.TryGetBurn(ahead));
    }
}
