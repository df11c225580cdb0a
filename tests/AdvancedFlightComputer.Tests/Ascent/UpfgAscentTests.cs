using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Scvx.Ascent;
using AdvancedFlightComputer.Tests.Core;
using AdvancedFlightComputer.Tests.Rcs;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Ascent;

[Collection(GameHostCollection.Name)]
public sealed class UpfgAscentTests
{
    [Fact]
    public void PadToOrbitClimbsTurnsAtTheTurnRateHandsOverToUpfgAndCutsOffOnTheTarget()
    {
        // An upper stage of 0.8 g at ignition: UPFG's one burn then spans the climb above the air.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = 250;
        state.ApKm = 400;
        state.IncDeg = 28.5;
        state.TurnRateDegS = 0.9;
        // The stock hold points the craft.
        state.AscentOwnAttitude = false;
        // The gravity turn flies: SOLVED CLIMB off.
        state.FlyConvexAscent = false;
        GuidanceWindow.BeginConsoleFrame(host.Vehicle);
        AscentUpfgController.Commit(host.Vehicle);
        Assert.Equal("LAUNCH FLOWN BY AFC", GuidanceWindow.LaunchFlownByNote(host.Vehicle));

        var commands = new List<AscentCommand>();
        var progrades = new List<double>();
        for (int i = 0; i < 3000 && AscentUpfgController.Flies(host.Vehicle); i++)
        {
            Program.RunFrame(0.5);
            if (AscentUpfgController.Last(host.Vehicle) is not { } c) continue;
            commands.Add(c);
            var (prograde, _) = AscentUpfgController.PitchHeading(host.Vehicle.PositionCci, host.Vehicle.VelocityCci);
            progrades.Add(prograde);
        }

        Assert.False(AscentUpfgController.Flies(host.Vehicle));
        Assert.Equal("VERTICAL", commands[0].Phase);
        Assert.True(commands[0].PitchDeg > 89.9);
        // The turn leaves the vertical at TURN RATE, along the target plane (heading 61.5 deg here).
        var turn = commands.Where(c => c.Phase == "GRAVITY TURN").ToList();
        Assert.Equal(-0.9 * 0.5, turn[11].PitchDeg - turn[10].PitchDeg, 2);
        Assert.Equal(61.5, turn[10].HeadingDeg, 0);
        // Once the velocity has turned half as far, the nose follows it down.
        int last = commands.FindLastIndex(c => c.Phase == "GRAVITY TURN");
        Assert.Equal(progrades[last], commands[last].PitchDeg, 0.5);
        // UPFG takes over at UPFG FROM (80 km) and steers in the plane.
        var upfg = commands.Where(c => c.Phase == "UPFG").ToList();
        Assert.InRange(upfg[0].AltitudeKm, 80, 82);
        Assert.All(upfg, c => Assert.InRange(c.HeadingDeg, 50, 75));
        Assert.Equal("CUTOFF", commands[^1].Phase);
        Assert.Equal(0f, host.Vehicle.Throttle);
        // The nose holds through TERMINAL to the cutoff (the horizon turning under it).
        var terminal = commands.SkipWhile(c => c.Phase != "TERMINAL").ToList();
        Assert.All(terminal, c => { Assert.Equal(terminal[0].PitchDeg, c.PitchDeg, 1.0); Assert.Equal(terminal[0].HeadingDeg, c.HeadingDeg, 1.0); });

        var orbit = host.Vehicle.Orbit!;
        Assert.InRange((orbit.Periapsis - GameHost.Radius) / 1000, 245, 255);
        Assert.InRange((orbit.Apoapsis - GameHost.Radius) / 1000, 390, 410);
        // Cut at the periapsis: within a degree and a half of horizontal.
        double r = host.Vehicle.PositionCci.Length(), v = host.Vehicle.VelocityCci.Length();
        double3 up = host.Vehicle.PositionCci / r;
        Assert.InRange(Math.Asin(double3.Dot(host.Vehicle.VelocityCci, up) / v) * 180 / Math.PI, -1.5, 1.5);

        // The head's end of the ascent: it ended at cutoff, and the page's launch note is gone.
        GuidanceWindow.NoteAscentEnded(new SituationFacts(CraftSituation.Orbit, host.Body.Id,
            (orbit.Periapsis - GameHost.Radius) / 1000, (orbit.Apoapsis - GameHost.Radius) / 1000));
        Assert.True(GuidanceWindow.AscentCutoffDone);
        Assert.Equal("", GuidanceWindow.LaunchFlownByNote(host.Vehicle));
        GuidanceWindow.ForgetFlownAscent();
        Assert.False(GuidanceWindow.AscentCutoffDone);
    }

    [Fact]
    public void AnOrbitAboveWhereTheClimbCoastsToIsReachedOverACoastToIt()
    {
        // Handed over at 80 km, the craft would coast to about 350 km: UPFG burns there, level, until it
        // coasts to 600 km, and inserts there about the apoapsis.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.PeKm, state.ApKm, state.IncDeg, state.AscentOwnAttitude, state.FlyConvexAscent) = (600, 600, 0, false, false);
        AscentUpfgController.Commit(host.Vehicle);
        var phases = new List<string>();
        for (int i = 0; i < 8000 && AscentUpfgController.Flies(host.Vehicle); i++)
        {
            Program.RunFrame(0.5);
            if (AscentUpfgController.Last(host.Vehicle)?.Phase is { } phase && (phases.Count == 0 || phases[^1] != phase)) phases.Add(phase);
        }
        Assert.Equal(["VERTICAL", "GRAVITY TURN", "UPFG", "TERMINAL", "COAST", "UPFG", "TERMINAL", "CUTOFF"], phases);
        var orbit = host.Vehicle.Orbit!;
        Assert.InRange((orbit.Periapsis - GameHost.Radius) / 1000, 590, 610);
        Assert.InRange((orbit.Apoapsis - GameHost.Radius) / 1000, 590, 610);
    }

    [Fact]
    public void AFarOrbitInsertsWhereTheCraftCoastsTo()
    {
        // To 8000 km the burn up aims at the periapsis of the orbit that coasts up to the goal, not at the
        // goal (which it cannot reach under power), and the insertion aims at where its last tick of thrust
        // lifted the apoapsis, tens of km past the goal, not at the apoapsis read as the coast began.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.PeKm, state.ApKm, state.IncDeg, state.AscentOwnAttitude, state.FlyConvexAscent) = (8000, 8000, 0, false, false);
        AscentUpfgController.Commit(host.Vehicle);
        double climbMs = double.NaN;
        for (int i = 0; i < 20000 && AscentUpfgController.Flies(host.Vehicle); i++)
        {
            if (double.IsNaN(climbMs) && AscentUpfgController.Last(host.Vehicle)?.Phase == "COAST")
            {
                climbMs = double3.Dot(host.Vehicle.VelocityCci, double3.Normalize(host.Vehicle.PositionCci));
                // 5 km off the launch plane (0.03 deg of inclination, as HostRun's climb ends): as far off it at
                // the apoapsis, which the insertion aimed at the launch plane crossed, steering 60 deg out of the plane.
                host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), host.Vehicle.PositionCci + 5_000 * double3.UnitZ, host.Vehicle.VelocityCci);
            }
            Program.RunFrame(AscentUpfgController.Last(host.Vehicle)?.Phase == "COAST"
                && host.Vehicle.Orbit!.GetNextApoapsisTime(Universe.GetElapsedTime())!.Value.Seconds() - Universe.GetElapsedSeconds() > 200 ? 50 : 0.5);
        }
        // The burn up ends about level, at the periapsis of the orbit that coasts up to the goal.
        Assert.InRange(climbMs, -100, 100);
        Assert.Equal("CUTOFF", AscentUpfgController.Last(host.Vehicle)?.Phase);
        var orbit = host.Vehicle.Orbit!;
        Assert.InRange((orbit.Periapsis - GameHost.Radius) / 1000, 7900, 8100);
        Assert.InRange((orbit.Apoapsis - GameHost.Radius) / 1000, 7900, 8100);
    }

    [Fact]
    public void TheCoastUpToAFarOrbitHoldsItsNoseOnFewPulses()
    {
        // Coasting up to 8000 km the nose lies along the way ahead, turning with the orbit; the jets hold it
        // there across a band (held with none, they spent HostRun's RCS tank long before the insertion).
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.PeKm, state.ApKm, state.IncDeg, state.AscentOwnAttitude, state.FlyConvexAscent) = (8000, 8000, 0, false, false);
        AscentUpfgController.Commit(host.Vehicle);
        for (int i = 0; i < 2000 && AscentUpfgController.Last(host.Vehicle)?.Phase != "COAST"; i++) Program.RunFrame(0.5);
        Assert.Equal("COAST", AscentUpfgController.Last(host.Vehicle)?.Phase);
        // HostRun's upper stage: the tank and engine at their lengths, jets at the tank's top and bottom, 1 m off
        // the axis, pushing either way across it (its smallest pulse turns the stage about a degree a second).
        var tank = host.Vehicle.Parts.Parts.First(p => p.Id == "upper-tank");
        tank.PositionParentAsmb = new double3(-2.25, 0, 0);
        host.Vehicle.Parts.Parts.First(p => p.Id == "upper-engine").PositionParentAsmb = new double3(-2.75, 0, 0);
        var fuel = tank.Add(new Tank(50));
        foreach (var (x, side) in new[] { (0f, 1f), (-5f, -1f) })
            foreach (var push in new[] { new float3(0, 0, 1), new float3(0, 0, -1), new float3(0, 1, 0), new float3(0, -1, 0) })
                tank.Add(new ThrusterController(new Rocket(200, 2_200, new RocketCore(fuel))) { PositionAsmb = new float3(x, side * push.Z, side * push.Y), ThrustDirectionAsmb = push });
        host.Vehicle.Parts.Rebuild();
        state.AscentOwnAttitude = true;
        double held = double.NaN;
        for (int i = 0; i < 5500; i++)
        {
            Program.RunFrame(0.1);
            if (i == 1000) held = host.Vehicle.Parts.PropellantOf(fuel);
        }
        Assert.Equal("COAST", AscentUpfgController.Last(host.Vehicle)?.Phase);
        // Within its band of the way ahead, on 0.3 kg in 450 s: fired to pull the nose back whenever it lay out of
        // a 1 deg band, it spent 1.1 kg, at which the tank would not last HostRun's 3-hour coast.
        Assert.InRange(held - host.Vehicle.Parts.PropellantOf(fuel), 0, 0.6);
        Assert.InRange(AttitudeController.Last(host.Vehicle).ErrorDeg, 0, 5);
    }

    [Fact]
    public void UpfgConvergedAtTheApoapsisOfAShortInsertionPointsAlongTheHorizon()
    {
        // 780 m/s at the apoapsis of 3000 km, to circle there (1566 m/s): a 35 s burn of the upper stage.
        var stage = new UpfgStage { Thrust = 20_000, Isp = 3_300 / 9.80665, MassTotal = 983, MassDry = 548 };
        var vehicle = new UpfgVehicle();
        vehicle.Stages.Add(stage);
        double mu = 9.81e12, r = 4e6;
        var memory = default(UpfgMemory);
        var steer = Upfg.Converge(vehicle, new UpfgTarget(r, Math.Sqrt(mu / r), 0, -double3.UnitZ), mu,
            new double3(r, 0, 0), new double3(0, 780, 0), 983, 0, ref memory);
        Assert.InRange(steer.Tgo, 30, 40);
        Assert.InRange(AscentUpfgController.PitchHeading(new double3(r, 0, 0), steer.Direction).PitchDeg, -5, 5);
    }

    [Fact]
    public void AGravityTurnStartedFastFollowsTheVelocityFromMaxQ()
    {
        // Turned at 8 km the velocity never turns half as far as the nose: from max Q the nose follows it.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.TurnStartAltKm, state.AscentOwnAttitude, state.FlyConvexAscent) = (8, false, false);
        AscentUpfgController.Commit(host.Vehicle);
        double most = 0, prograde = double.NaN;
        for (int i = 0; i < 400 && AscentUpfgController.Last(host.Vehicle)?.Phase != "UPFG"; i++)
        {
            most = Math.Max(most, host.Vehicle.ComputeDynamicPressure());
            var c = AscentUpfgController.Last(host.Vehicle);
            if (c?.Phase == "GRAVITY TURN" && host.Vehicle.ComputeDynamicPressure() < most)
                Assert.Equal(prograde, c.Value.PitchDeg, 0.5);
            prograde = AscentUpfgController.PitchHeading(host.Vehicle.PositionCci, host.Vehicle.VelocityCci).PitchDeg;
            Program.RunFrame(0.5);
        }
        Assert.Equal("UPFG", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);
    }

    [Theory]
    [InlineData(true)]  // cut off: climbing through 200 km, the craft is past the 150 km orbit
    [InlineData(false)] // the STOP while it rises slower than the vertical rise's end
    public void TheAscentsEndLetsGoOfTheJetsItSteeredWith(bool cutOff)
    {
        // A probe on RCS alone, nose east: the ascent turns it up on its jets.
        using var host = new GameHost();
        var craft = RcsTranslationTests.Craft(host, "ascent-rcs");
        Program.ControlledVehicle = craft;
        double r = GameHost.Radius + 200_000;
        craft.PlaceInFlight(Universe.GetElapsedTime(), new double3(r, 0, 0), new double3(cutOff ? 100 : 10, Math.Sqrt(host.Body.Mu / r), 0));
        craft.Attitude = Vehicle.PointingAlong(double3.UnitY);
        var state = VehicleAutopilotState.For(craft);
        (state.PeKm, state.ApKm, state.FlyConvexAscent) = (150, 150, false);
        AscentUpfgController.Commit(craft);
        Program.RunFrame(0.1);
        if (!cutOff) AscentUpfgController.Stop(craft);
        for (int i = 0; i < 5 && AscentUpfgController.Flies(craft); i++) Program.RunFrame(0.1);
        Assert.False(AscentUpfgController.Flies(craft));

        // The jet lit when it ended burns out its pulse; then none fires, and the craft turns no faster.
        Program.RunFrame(0.1);
        double3 rates = craft.BodyRates;
        for (int i = 0; i < 20; i++)
        {
            Program.RunFrame(0.1);
            Assert.All(RcsTranslationTests.Pulses(craft), p => Assert.Equal(0, p));
        }
        Assert.Equal(rates, craft.BodyRates);
    }

    [Fact]
    public void WithATargetTheLaunchArmsWarpsToTheWindowAndLiftsOffIntoTheTargetPlane()
    {
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        double3 normal = TargetPlaneTurningOverThePadIn1800S(host);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.PeKm, state.ApKm, state.AscentOwnAttitude, state.FlyConvexAscent) = (200, 200, false, false);

        Assert.True(GuidanceWindow.CommitGatesFor(host.Vehicle, GuidanceModeId.AscentUpfg, default).HasTarget);
        GuidanceWindow.BeginConsoleFrame(host.Vehicle);
        AscentUpfgController.Commit(host.Vehicle);
        var window = AscentUpfgController.ArmedWindow(host.Vehicle);
        Assert.NotNull(window);
        Assert.Equal(1800, window.Value.WaitS, 0);
        Assert.False(window.Value.Descending);
        Assert.True(GuidanceWindow.ReadMode(host.Vehicle, state).Activity.LaunchArmed);

        // AUTO WARP TO WINDOW: the next frame warps to the window, and the craft lifts off there.
        Program.RunFrame(0.1);
        Assert.Equal(1800, Universe.GetElapsedSeconds(), 0);
        Program.RunFrame(0.1);
        Assert.Equal("VERTICAL", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);
        for (int i = 0; i < 3000 && AscentUpfgController.Flies(host.Vehicle); i++) Program.RunFrame(0.5);

        Assert.False(AscentUpfgController.Flies(host.Vehicle));
        double3 flown = double3.Normalize(double3.Cross(host.Vehicle.PositionCci, host.Vehicle.VelocityCci));
        Assert.InRange(Math.Acos(Math.Min(1, double3.Dot(flown, normal))) * 180 / Math.PI, 0, 1);
    }

    [Fact]
    public void SolveLiftoffArmsForTheLiftoffNearTheWindowThatItsPlanWasSolvedFor()
    {
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        TargetPlaneTurningOverThePadIn1800S(host);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.PeKm, state.ApKm, state.AscentOwnAttitude, state.AutoLaunch) = (200, 200, false, false);
        state.ConvexOptimiseTiming = false;
        var atWindow = Planned(host)!;
        AscentUpfgController.Stop(host.Vehicle);

        state.ConvexOptimiseTiming = true;
        var solved = Planned(host)!;
        Assert.True(solved.Usable, string.Join("; ", solved.Notes));
        Assert.InRange(solved.WindowAt - atWindow.WindowAt, -600, 600);
        // Armed for the plan's liftoff: the countdown runs to the window and names the shift.
        var armed = AscentUpfgController.ArmedWindow(host.Vehicle)!.Value;
        Assert.Equal(solved.WindowAt - atWindow.WindowAt, armed.PlanShiftS, 3);
        Assert.Equal(atWindow.WindowAt - Universe.GetElapsedSeconds(), armed.WaitS, 3);
    }

    // The body turns once in 6 h; the target's plane (30 deg) has its ascending node 30 deg east
    // of the pad, which turns under it in 1800 s. Returns the plane's normal.
    private static double3 TargetPlaneTurningOverThePadIn1800S(GameHost host)
    {
        host.Body.AngularVelocity = 2 * Math.PI / 21_600;
        host.Vehicle.PlaceLanded(host.Vehicle.PositionCci);
        double inc = 30 * Math.PI / 180, node = 30 * Math.PI / 180, rt = GameHost.Radius + 300_000;
        var target = new Vehicle("AFC-2", host.Body, new PartTree(new Part("probe", 50)));
        double3 nodeDir = new(Math.Cos(node), Math.Sin(node), 0);
        double3 normal = new(Math.Sin(node) * Math.Sin(inc), -Math.Cos(node) * Math.Sin(inc), Math.Cos(inc));
        target.PlaceInFlight(Universe.GetElapsedTime(), nodeDir * rt, double3.Cross(normal, nodeDir) * Math.Sqrt(host.Body.Mu / rt));
        host.Vehicle.Target = target;
        return normal;
    }

    // Commits the ascent and runs frames in real time until its climb is solved.
    private static AscentPlan? Planned(GameHost host)
    {
        AscentUpfgController.Commit(host.Vehicle);
        Assert.Equal("PLANNING", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        Assert.True(GuidanceWindow.ReadMode(host.Vehicle).Activity.ConvexLaunchPending);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (AscentUpfgController.Last(host.Vehicle)?.Phase is null or "PLANNING" && watch.Elapsed.TotalSeconds < 300)
        {
            Thread.Sleep(20);
            Program.RunFrame(0.1);
        }
        Assert.Equal(0.0, host.Vehicle.Altitude, 1);
        return AscentUpfgController.PlanOf(host.Vehicle);
    }

    [Fact]
    public void SolvedClimbPlansFirstFliesThePlanAndHandsOverToUpfgAtUpfgFrom()
    {
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = state.ApKm = 150;
        state.AscentOwnAttitude = false;
        Assert.True(GuidanceWindow.CommitGatesFor(host.Vehicle, GuidanceModeId.AscentUpfg, default).PlansFirst);

        var plan = Planned(host);
        Assert.True(plan is { Usable: true }, string.Join("\n", plan?.Notes ?? []));
        var commands = new List<AscentCommand>();
        for (int i = 0; i < 400 && commands.All(c => c.Phase != "UPFG"); i++)
        {
            Program.RunFrame(0.5);
            commands.Add(AscentUpfgController.Last(host.Vehicle)!.Value);
        }
        // The climb flies the plan's pitch and throttle from lift-off (the tick the plan came in, a
        // 0.1 s frame before the first of these), then UPFG takes over at UPFG FROM (80 km).
        Assert.Equal(["SOLVED CLIMB", "UPFG"], commands.Select(c => c.Phase).Distinct());
        var climb = commands.TakeWhile(c => c.Phase == "SOLVED CLIMB").ToList();
        for (int i = 0; i < climb.Count; i += 25)
        {
            var (direction, throttle) = plan!.Profile.At(0.1 + i * 0.5, double3.UnitX, double3.UnitZ);
            Assert.Equal(Math.Asin(direction.X) * 180 / Math.PI, climb[i].PitchDeg, 1);
            Assert.Equal(throttle, climb[i].Throttle, 3);
        }
        Assert.InRange(commands[^1].AltitudeKm, 80, 82);
    }

    [Fact]
    public void AReusedBoosterSeparatesWithTheReserveItsReturnTakes()
    {
        // The site picked on the pad; the air on the stack's 1 m² nose brakes the booster's fall.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        host.Vehicle.Parts.Parts.First(p => p.Id == "probe").Add(new AeroSurface { Normal = double3.UnitX, Area = 1, TwoSided = false });
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.PeKm, state.ApKm, state.AscentOwnAttitude, state.SiteLatDeg, state.SiteLonDeg) = (150, 150, false, 0, 0);

        var plan = Planned(host)!;
        Assert.True(plan.Usable, string.Join("; ", plan.Notes));
        double reserve = Assert.Single(plan.BoosterTracks).RequiredKg;
        Assert.InRange(reserve, 100, 2_000);
        for (int i = 0; i < 1000 && ReferenceEquals(host.Booster.Parent.Tree, host.Vehicle.Parts); i++) Program.RunFrame(0.1);
        var dropped = host.Booster.Parent.Tree;
        Assert.InRange(dropped.Tanks.Modules.ToArray().Sum(dropped.PropellantOf), reserve - 15, reserve);
    }

    [Fact]
    public void AReusedBoostersPredictedFallGlidesAtGlideNominalAoa()
    {
        // A 1 m² nose and engine base and a 6 m² plate along the booster: tilted off engine first, the plate lifts it.
        using var host = new GameHost();
        host.Vehicle.Parts.Parts.First(p => p.Id == "probe").Add(new AeroSurface { Normal = double3.UnitX, Area = 1, TwoSided = false });
        host.Booster.Parent.Add(new AeroSurface { Normal = -double3.UnitX, Area = 1, TwoSided = false });
        host.Booster.Parent.Add(new AeroSurface { Normal = double3.UnitZ, Area = 6 });
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.SiteLatDeg, state.SiteLonDeg) = (0, 0);
        var p = AscentUpfgController.ProblemOf(host.Vehicle, state, AscentUpfgController.TargetOf(host.Vehicle, state));
        double Downrange(double aoaDeg)
        {
            state.GlideNominalAoaDeg = aoaDeg;
            var oracle = new BoostbackOracle(host.Body.Mu, GameHost.Radius, 0, AscentUpfgController.BoostersOf(host.Vehicle, state, p, out _)[0]);
            Assert.True(oracle.Path([GameHost.Radius + 30_000, 0, 0], [300, 1200, 0], 0, null, [], [], out var impact), oracle.LastFailure);
            return Math.Atan2(impact[1], impact[0]) * GameHost.Radius;
        }
        // Engine first it falls short of where its lift, up its path, carries it at 20 deg.
        Assert.InRange(Downrange(20) - Downrange(0), 10_000, double.PositiveInfinity);
    }

    [Fact]
    public void ASolvedClimbThatCannotReachTheOrbitFallsBackToTheGravityTurn()
    {
        // The booster's 2 t and the upper stage's 2 t of propellant: the solve of a 3000 km orbit fails.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 2_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = state.ApKm = 3000;
        state.AscentOwnAttitude = false;

        var plan = Planned(host)!;
        Assert.False(plan.Usable);
        Assert.StartsWith("the ascent subproblem failed", plan.Notes[0]);
        Assert.Equal("VERTICAL", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);
        Assert.True(host.Booster.IsActive);
    }

    [Fact]
    public void ASolvedClimbThatEndsLighterThanTheStackBurntDryDoesNotReachItsOrbit()
    {
        // 2000 km with no coast: the passes end on the orbit only with mass their defects lend.
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = state.ApKm = 2000;
        var p = AscentUpfgController.ProblemOf(host.Vehicle, state, AscentUpfgController.TargetOf(host.Vehicle, state));
        var s = AscentSolver.Solve(p, out string why)!;
        Assert.False(s.Usable, $"{s.FinalMass:F0} kg of {p.FinalMassFloor:F0}");
        Assert.StartsWith("the stack cannot reach the target", why);
    }

    [Fact]
    public void UpfgHandedOverLowSteersIntoTheTargetPlaneFromItsFirstPass()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.IncDeg = 51.6;
        state.ConvexHandoverAltKm = 0.6;
        state.AscentOwnAttitude = false;
        state.FlyConvexAscent = false;
        AscentUpfgController.Commit(host.Vehicle);
        var upfg = new List<AscentCommand>();
        for (int i = 0; i < 80 && upfg.Count < 20; i++)
        {
            Program.RunFrame(0.5);
            if (AscentUpfgController.Last(host.Vehicle) is { Phase: "UPFG" } c) upfg.Add(c);
        }
        // The plane heads 38.4 deg from the equator; the position bias must not turn the first passes round.
        Assert.All(upfg, c => Assert.InRange(c.HeadingDeg, 30, 47));
    }

    [Fact]
    public void LiftOffArmsAutoStageAndItsEngineDelayHoldsTheUpperEngine()
    {
        using var host = new GameHost();
        var vehicle = host.Vehicle;
        var state = VehicleAutopilotState.For(vehicle);
        state.AscentOwnAttitude = false;
        state.FlyConvexAscent = false;
        vehicle.Parts.SetPropellant(vehicle.Parts.Tanks.Modules.ToArray().Single(t => t.Parent.Id == "booster-tank"), 1_000); // 10 s of burn
        StagingConfig.SetSequenceEngineOverride(vehicle, 1, 2f);
        try
        {
            AscentUpfgController.Commit(vehicle);
            double? dropped = null, lit = null;
            for (int i = 0; i < 150 && lit == null; i++)
            {
                Program.RunFrame(0.1);
                double now = Universe.GetElapsedSeconds();
                if (dropped == null && !ReferenceEquals(host.Booster.Parent.Tree, vehicle.Parts)) dropped = now;
                if (host.Upper.IsActive) lit = now;
            }

            Assert.True(StagingDetector.IsArmed(vehicle));
            Assert.NotNull(dropped);
            Assert.Equal(2.0, lit!.Value - dropped!.Value, 0.15);
            Assert.True(AscentUpfgController.Flies(vehicle));
        }
        finally
        {
            StagingConfig.ClearSequenceEngineOverride(vehicle, 1);
        }
    }

    [Fact]
    public void GLimitCapsTheAscentsAcceleration()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.AscentOwnAttitude = false;
        state.FlyConvexAscent = false;
        state.GLimitEnabled = true;
        state.GLimitG = 1.5;
        AscentUpfgController.Commit(host.Vehicle);
        double most = 0;
        for (int i = 0; i < 200 && AscentUpfgController.Flies(host.Vehicle); i++)
        {
            Program.RunFrame(0.5);
            double thrust = host.Vehicle.LitRockets().Sum(x => x.Thrust) * host.Vehicle.Throttle;
            most = Math.Max(most, thrust / host.Vehicle.TotalMass / 9.80665);
        }
        Assert.InRange(most, 1.3, 1.51);
    }

    [Fact]
    public void ForceRollHoldsTheRollAngleOnceTheCraftTurns()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.AscentOwnAttitude = false;
        state.FlyConvexAscent = false;
        state.ForceRoll = true;
        state.ForceRollDeg = 90;
        AscentUpfgController.Commit(host.Vehicle);
        for (int i = 0; i < 60; i++) Program.RunFrame(0.5);
        Assert.Equal("GRAVITY TURN", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);

        var attitude = host.Vehicle.Attitude;
        double3 up = double3.Normalize(host.Vehicle.PositionCci);
        double3 x = Double3Ex.Transform(double3.UnitX, attitude);
        double3 leansUp = double3.Normalize(up - double3.Dot(up, x) * x);
        Assert.Equal(1.0, double3.Dot(Double3Ex.Transform(double3.UnitY, attitude), leansUp), 3);
    }

    [Theory]
    [InlineData(0.0, false, 90.0)]   // equatorial, eastward
    [InlineData(30.0, false, 60.0)]  // ascending: north of east
    [InlineData(30.0, true, 120.0)]  // descending: south of east
    public void TargetPlaneHeadsAlongTheInclination(double incDeg, bool descending, double headingDeg)
    {
        using var host = new GameHost(loadMod: false);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.IncDeg = incDeg;
        state.LaunchDescending = descending;
        var target = AscentUpfgController.TargetOf(host.Vehicle, state);
        double3 r = host.Vehicle.PositionCci;
        double3 along = double3.Cross(double3.Normalize(r), target.Iy);
        var (_, heading) = AscentUpfgController.PitchHeading(r, along);
        Assert.Equal(headingDeg, heading, 3);
    }
}
