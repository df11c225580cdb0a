using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Ascent;

/// <summary>The LAUNCH page of the console, as the entry class joins it, with the craft on the pad.</summary>
[Collection(GameHostCollection.Name)]
public sealed class LaunchPageTests
{
    private static bool Shows(IReadOnlyList<string> lines, string text) => lines.Any(l => l.Contains(text));

    // The console open on LAUNCH, one frame drawn.
    private static IReadOnlyList<string> OpenLaunch(GameHost host)
    {
        AfcConsole.Open(ConsolePage.Launch);
        return host.Frame();
    }

    // The footer's LAUNCH: the page tab of the same name, drawn first, takes the first press.
    private static void PressCommit(GameHost host)
    {
        ImGuiHost.Press("LAUNCH");
        host.Frame("LAUNCH");
    }

    [Fact]
    public void OnThePadItDrawsTheTargetRowsAndItsCommitArmsTheAscentWhichThenFlies()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        // The stock hold points the craft: the stand-in turns no craft by torque.
        state.AscentOwnAttitude = false;
        // The gravity turn flies: SOLVED CLIMB off.
        state.FlyConvexAscent = false;

        var lines = OpenLaunch(host);
        foreach (string row in new[] { "METHOD", "CAT-S / UPFG", "PERIAPSIS", "APOAPSIS", "INCLINATION", "DESC NODE" })
            Assert.True(Shows(lines, row), row + " missing:\n" + string.Join("\n", lines));
        Assert.False(AscentUpfgController.Flies(host.Vehicle));

        PressCommit(host);
        Assert.True(AscentUpfgController.Flies(host.Vehicle), GuidanceWindow.RefusedLine);
        Assert.True(GuidanceWindow.ReadMode(host.Vehicle).Activity.AscentRunning);

        for (int i = 0; i < 20; i++) lines = host.Frame();
        Assert.True(host.Vehicle.Altitude > 0);
        Assert.True(Shows(lines, "VERTICAL"), string.Join("\n", lines));
        Assert.True(Shows(lines, "PITCH"));
        Assert.Equal("VERTICAL", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);

        // Once the ascent has cut off, the page tells the orbit flown against the goal.
        for (int i = 0; i < 3000 && AscentUpfgController.Flies(host.Vehicle); i++) host.Frame();
        lines = host.Frame();
        Assert.Equal("CUTOFF", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);
        Assert.True(Shows(lines, "FLOWN ") && Shows(lines, "GOAL 200 x 420 km"), string.Join("\n", lines));
    }

    [Fact]
    public void WhileTheSolvedClimbFliesThePageDrawsItsSeriesAndItsBoosterFlownBackOntoTheSite()
    {
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = state.ApKm = 150;
        state.AscentOwnAttitude = false;
        // The site picked on the pad: the booster flies back to where it lifted off.
        state.SiteLatDeg = state.SiteLonDeg = 0;

        OpenLaunch(host);
        host.Frame("AfcFooterCommit");
        // The footer says the launch plans while the climb is solved.
        Assert.True(Shows(host.Frame(), "PLANNING ASCENT"));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (AscentUpfgController.PlanOf(host.Vehicle) is null && watch.Elapsed.TotalSeconds < 300)
        {
            Thread.Sleep(20);
            host.Frame();
        }
        var lines = host.Frame();
        foreach (string row in new[] { "AIRSPEED", "THROTTLE", "STAGING", "REUSE: REUSED", "TO SITE", "m/s BOOSTBACK + " })
            Assert.True(Shows(lines, row), row + " missing:\n" + string.Join("\n", lines));

        // The booster's track, on the climb's downrange axis, leaves the climb at its staging and comes down on the site.
        AscentPlan plan = AscentUpfgController.PlanOf(host.Vehicle)!;
        // The plan's answer tells the mass it takes to orbit, not the mass left with every stage burnt.
        Assert.True(Shows(lines, $"PLAN READY: {Fmt.Tons(plan.Solution.FinalMass)} TO ORBIT"), string.Join("\n", lines));
        Assert.NotEqual(Fmt.Tons(plan.FinalMassFloor), Fmt.Tons(plan.Solution.FinalMass));
        BoosterTrackView booster = Assert.Single(plan.BoosterTracks);
        int staging = plan.Series.StagingNodes[0] - 1;
        Assert.Equal(plan.Series.DownrangeKm[staging], booster.DownrangeKm[0], 3);
        Assert.Equal(plan.Series.AltitudeKm[staging], booster.AltitudeKm[0], 3);
        Assert.Equal(booster.SiteDownrangeKm, booster.DownrangeKm[^1], 2);
        Assert.Equal(0.0, booster.AltitudeKm[^1], 2);
    }

    [Fact]
    public void ALaunchIntoTheTargetsPlaneReadsThatPlanesInclinationNotTheTypedOne()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.IncDeg, state.AscentOwnAttitude, state.FlyConvexAscent) = (51.6, false, false);
        // The target circles in a 30 deg plane whose node lies over the pad: the footer's ARM flies now, into it.
        double inc = 30 * Math.PI / 180, rt = GameHost.Radius + 300_000;
        var target = new Vehicle("AFC-2", host.Body, new PartTree(new Part("probe", 50)));
        target.PlaceInFlight(Universe.GetElapsedTime(), new double3(rt, 0, 0), new double3(0, Math.Cos(inc), Math.Sin(inc)) * Math.Sqrt(host.Body.Mu / rt));
        host.Vehicle.Target = target;

        OpenLaunch(host);
        var lines = host.Frame("AfcFooterCommit");
        for (int i = 0; i < 20; i++) lines = host.Frame();
        Assert.True(AscentUpfgController.Flies(host.Vehicle), string.Join("\n", lines));
        Assert.True(Shows(lines, "30.0 deg") && !Shows(lines, "51.6 deg"), string.Join("\n", lines));
    }

    [Fact]
    public void APeriapsisAboveTheApoapsisIsSwappedWithIt()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = 400;
        state.ApKm = 250;
        state.AscentOwnAttitude = false;
        state.FlyConvexAscent = false;

        OpenLaunch(host);
        PressCommit(host);
        var lines = host.Frame();
        Assert.True(Shows(lines, "250 x 400 km"), string.Join("\n", lines));
        Assert.Equal(GameHost.Radius + 250_000, AscentUpfgController.TargetOf(host.Vehicle, state).Radius, 6);
    }

    [Fact]
    public void TheGravityTurnMethodCannotFlyYetSoItsLaunchIsRefusedWithTheReason()
    {
        using var host = new GameHost();
        OpenLaunch(host);
        VehicleAutopilotState.For(host.Vehicle).AscentMethod = GuidanceWindow.AscentMethod.GravityTurn;

        var lines = host.Frame();
        Assert.True(Shows(lines, GuidanceModes.GravityTurnUnavailable), string.Join("\n", lines));
        PressCommit(host);
        host.Frame();
        Assert.False(AscentUpfgController.Flies(host.Vehicle));
        Assert.False(GuidanceWindow.ReadMode(host.Vehicle).Activity.AscentRunning);
    }

    [Theory]
    [InlineData(10.0, true, 30.1)]  // below the site's latitude: the verdict, and USE INC sets the nearest it reaches
    [InlineData(45.0, false, 45.0)] // in reach: no verdict, the inclination stands
    public void AnInclinationOutOfTheSitesReachIsToldAndUseIncSetsTheNearest(double incDeg, bool told, double after)
    {
        using var host = new GameHost();
        double lat = 30.05 * Math.PI / 180;
        host.Vehicle.PlaceLanded(new double3(Math.Cos(lat), 0, Math.Sin(lat)) * GameHost.Radius);
        OpenLaunch(host);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.IncDeg = incDeg;

        var lines = host.Frame();
        Assert.Equal(told, Shows(lines, "PLANE CHANGE"));
        host.Frame("USE INC 30.1 deg");
        Assert.Equal(after, state.IncDeg, 6);
    }

    [Theory]
    [InlineData(10_000.0, true)]  // the stage lifts about half of what the craft weighs
    [InlineData(50_000.0, false)] // it lifts the craft: nothing to tell
    public void TheThrustCheckTellsOfAFirstStageThatCannotLiftTheCraft(double thrust, bool told)
    {
        using var host = new GameHost();
        var probe = new Part("probe", 50);
        probe.Add(new Control());
        probe.Add(new PowerConsumer(20));
        probe.Add(new Battery(360_000, 360_000));
        var tank = new Part("tank", 200);
        var fuel = tank.Add(new Tank(1_500));
        var engine = new Part("engine", 100);
        engine.Add(new EngineController(new Rocket(thrust, 3_000, new RocketCore(fuel))));
        probe.Attach(tank).Attach(engine);
        var tree = new PartTree(probe);
        tree.AddSequence(engine);
        var craft = new Vehicle("AFC-T", host.Body, tree);
        Universe.CurrentSystem!.All.Add(craft);
        Program.ControlledVehicle = craft;
        craft.PlaceLanded(new double3(0, GameHost.Radius, 0));

        var lines = OpenLaunch(host);
        Assert.Equal(told, Shows(lines, "THE CRAFT DOES NOT LEAVE THE PAD"));
    }
}
