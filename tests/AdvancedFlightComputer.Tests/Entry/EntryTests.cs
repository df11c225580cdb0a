using AdvancedFlightComputer.Api;
using AdvancedFlightComputer.Features.AeroControl;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;
using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;
using KSA.Aero;
using Phase = AdvancedFlightComputer.Features.Guidance.GuidanceWindow.OrbitalEntryPhase;

namespace AdvancedFlightComputer.Tests.Entry;

/// <summary>
/// ORBITAL ENTRY and RETRO BURN, committed through the guidance hub over the HostRun body and flown
/// on the vehicle tick. The craft carries a belly plate (+Z) for the sweep to measure.
/// </summary>
[Collection(GameHostCollection.Name)]
public class EntryTests
{
    private const double Dt = 0.05;

    // The host craft with a 20 m² belly plate, placed at the height and speed given, flying east
    // along the equator from longitude 0, its flight-path angle gammaDeg.
    private static GameHost Falling(double height, double speed, double gammaDeg, double3? plate = null)
    {
        var host = new GameHost();
        host.Vehicle.Parts.Parts.First().Add(new AeroSurface { Normal = plate ?? double3.UnitZ, Area = 20 });
        double g = gammaDeg * Math.PI / 180;
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + height, 0, 0),
            new double3(Math.Sin(g), Math.Cos(g), 0) * speed);
        // Belly first into the air, the nose along the track.
        double3 v = host.Vehicle.VelocityCci / speed;
        host.Vehicle.Attitude = EntryGuidanceController.Posed(doubleQuat.Identity, double3.Normalize(new double3(0, 1, 0) - v * v.Y), double3.UnitZ, v);
        return host;
    }

    private static void Site(GameHost host, double downrangeM, double crossM = 0)
    {
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.SiteLonDeg = downrangeM / GameHost.Radius * 180 / Math.PI;
        state.SiteLatDeg = crossM / GameHost.Radius * 180 / Math.PI;
    }

    // Commits ORBITAL ENTRY on a craft already past its hand-over and flies until its first bellyflop plan.
    private static OrbitalEntryController.Flight FirstBellyflopPlan(Vehicle vehicle)
    {
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        var bf = flight.Entry.Bellyflop;
        Assert.True(FlyUntil(vehicle, () => bf.Plan is not null, 60), flight.Entry.Status + " " + bf.LastRefusal);
        return flight;
    }

    // Commits ORBITAL ENTRY and flies until its first entry solve has answered, or until done.
    private static OrbitalEntryController.Flight FirstEntryAnswer(Vehicle vehicle, Func<bool>? done = null)
    {
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        Assert.True(FlyUntil(vehicle, done ?? (() => flight.Entry.Plan is not null || flight.Entry.Refusals > 0), 60), flight.Entry.Status);
        return flight;
    }

    // A 1 m² side panel 3 m up the body and two yaw fins of finArea m² 1 m up, falling at 30 km at 2000 m/s, GLIDE MAX AoA 5 deg,
    // posed engine first along the airflow, its engine staged, the site downrangeM on and crossM north.
    private static GameHost FinnedGlide(double finArea, double downrangeM, double crossM = 0)
    {
        var host = Falling(30_000, 2_000, -2);
        var vehicle = host.Vehicle;
        var top = vehicle.Parts.Parts.First();
        top.Add(new AeroSurface { Offset = new double3(3, 0, 0), Normal = double3.UnitY, Area = 1 });
        foreach (double side in new[] { 1.5, -1.5 })
            top.Add(new AeroSurface { Offset = new double3(1, 0, side), Normal = double3.UnitY, Hinge = double3.UnitZ, Area = finArea });
        VehicleAutopilotState.For(vehicle).GlideMaxAoaDeg = 5;
        vehicle.Attitude = EntryGuidanceController.Posed(doubleQuat.Identity, -double3.Normalize(vehicle.VelocityCci), double3.UnitY, double3.Normalize(vehicle.PositionCci));
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, downrangeM, crossM);
        return host;
    }

    // Commits RETRO BURN on the craft and flies until its first command.
    private static EntryGuidanceController.Flight CommittedRetroBurn(Vehicle vehicle)
    {
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.EntryHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = EntryGuidanceController.FlightOf(vehicle)!;
        Assert.True(FlyUntil(vehicle, () => flight.Last.Phase.Length > 0, 5));
        return flight;
    }

    // Jets 4 m fore and aft of the root pushing either way across the long axis.
    private static void AddJets(Vehicle vehicle)
    {
        var fuel = vehicle.Parts.Parts.First(p => p.Id == "booster-tank").Modules.Get<Tank>()[0];
        foreach (float x in new[] { 4f, -4f })
            foreach (var push in new[] { new float3(0, 0, 1), new float3(0, 0, -1), new float3(0, 1, 0), new float3(0, -1, 0) })
                vehicle.Parts.Parts.First().Add(new ThrusterController(new Rocket(500, 700, new RocketCore(fuel))) { PositionAsmb = new float3(x, 0, 0), ThrustDirectionAsmb = push });
        vehicle.Parts.Rebuild();
    }

    // Turns the craft deg off the commanded attitude (pitched about the body's Y) and steps twice, the command published on
    // one tick and fired on the next: whether any jet fires.
    private static bool JetsFireTurnedOff(Vehicle vehicle, doubleQuat commanded, double deg)
    {
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(double3.UnitY, deg * Math.PI / 180), commanded);
        for (int i = 0; i < 2; i++)
        {
            var now = Universe.GetElapsedTime();
            Universe.Simulate(new SimStep(now, now + Dt));
        }
        Assert.True(ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>
            .TryGetFrom(vehicle.Parts.States, out var jets));
        return vehicle.Parts.Modules.Get<ThrusterController>().ToArray().Any(j => jets!.States[j.StatesIdx].CommandPulseTime > 0);
    }

    // Steps the world (the test holds the commanded attitude perfectly, so the guidance is tested, not the turn)
    // perfectly) until done says so, giving the solve workers wall time between the steps.
    private static bool FlyUntil(Vehicle vehicle, Func<bool> done, double wallSeconds)
    {
        var end = DateTime.UtcNow.AddSeconds(wallSeconds);
        while (DateTime.UtcNow < end)
        {
            var now = Universe.GetElapsedTime();
            Universe.Simulate(new SimStep(now, now + Dt));
            if (OrbitalEntryController.FlightOf(vehicle) is { } f) vehicle.Attitude = f.Last.Attitude;
            else if (EntryGuidanceController.FlightOf(vehicle) is { } g) vehicle.Attitude = g.Last.Attitude;
            if (done()) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    [Fact]
    public void OrbitalEntry_SweepsAndPlansAnEntryWhoseRangeReachesTheSite()
    {
        using var host = Falling(58_000, 3_050, -1.0);
        var vehicle = host.Vehicle;
        Site(host, 600_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        Assert.Equal("SWEEP", GuidanceWindow.ReadMode(vehicle).Phase);

        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        Assert.True(FlyUntil(vehicle, () => flight.Entry.Phase == Phase.Entry, 20), flight.Entry.Status);
        Assert.True(flight.Entry.TablesReady);
        // A flat belly plate in Newtonian flow at ENTRY AoA (55 deg from nose first): L/D = cot 55 deg.
        Assert.Equal(55, flight.Entry.Trim.AlphaDegAt(5), 6);
        Assert.Equal(1 / Math.Tan(55 * Math.PI / 180), flight.Entry.Trim.LiftToDragAt(5), 2);

        Assert.True(FlyUntil(vehicle, () => flight.Entry.Plan is not null, 60), flight.Entry.Status + " " + flight.Entry.LastRefusal);
        EntryPlan plan = flight.Entry.Plan!;
        Assert.Equal("ENTRY", GuidanceWindow.ReadMode(vehicle).Phase);
        // The plan starts at the range to the site and ends, within its gate, in bellyflop's reach short of it: the
        // ground the fall from the hand-over covers belly first (the least) to gliding at BELLYFLOP PITCH UP (the most).
        var config = flight.Config!;
        Assert.True(config.TerminalRangeShortM > 1_000 && config.HasRangeBand, $"{config.TerminalRangeShortM} {config.TerminalRangeLongM}");
        Assert.InRange(plan.S[0] * plan.BodyRadius, 500_000, 620_000);
        Assert.InRange(plan.S[^1] * plan.BodyRadius, config.TerminalRangeShortM - config.GateRangeM, config.TerminalRangeLongM + config.GateRangeM);
        Assert.True(double.IsFinite(flight.Last.BankDeg));
        // The plan flown is published as the entry's, in the site's frame: it starts some 600 km west and ends on the site.
        var published = PlannedTrajectories.Get(vehicle).Span;
        Assert.True(PlannedTrajectoryLayout.IsReadable(published));
        Assert.Equal(PlannedTrajectoryLayout.SourceEntry, published[PlannedTrajectoryLayout.HSource]);
        Assert.InRange(published[PlannedTrajectoryLayout.HeaderLength + PlannedTrajectoryLayout.SPosition], -620_000, -500_000);

        GuidanceWindow.StopGuidance(vehicle, StopTarget.Registered);
        Assert.Null(OrbitalEntryController.FlightOf(vehicle));
        Assert.True(PlannedTrajectories.Get(vehicle).IsEmpty);
        // The run's log: its header, the column line and rows; the plans beside it, one row a node.
        string[] lines = File.ReadAllLines(OrbitalEntryLog.Path);
        Assert.StartsWith("# navbox orbital entry run", lines[0]);
        int columns = Array.IndexOf(lines, string.Join(",", OrbitalEntryLog.Columns));
        Assert.True(columns > 0 && lines.Length > columns + 1);
        Assert.Equal(OrbitalEntryLog.Columns.Length, lines[^1].Split(',').Length);
        string[] plans = File.ReadAllLines(OrbitalEntryLog.Path.Replace("-orbital-entry.csv", "-orbital-entry-plans.csv"));
        Assert.StartsWith("solve,t,converged,k,e,speed", plans[1]);
        Assert.True(plans.Length >= 2 + plan.Count);
    }

    [Fact]
    public void OrbitalEntry_FromAnOrbitAboveTheAir_AimsAndFliesTheDeorbitBurnThatBringsTheSiteIntoTheCorridor()
    {
        double r = GameHost.Radius + 200_000;
        using var host = Falling(200_000, Math.Sqrt(GameHost.Radius * GameHost.Radius * 9.81 / r), -1e-3);
        var vehicle = host.Vehicle;
        AddJets(vehicle);
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 5_000_000);
        var flight = FirstEntryAnswer(vehicle, () => OrbitalEntryController.FlightOf(vehicle)!.Entry.AimStage == OrbitalEntryState.AimSteps.Check);
        var e = flight.Entry;
        // While it aims the craft is held in the entry attitude, its jets coasting across RCS DEAD BAND: a minute of it costs
        // them a few tens of grams (held to a tenth of a degree, 0.7 kg).
        var tank = vehicle.Parts.Parts.First(p => p.Id == "booster-tank").Modules.Get<Tank>()[0];
        double before = vehicle.Parts.PropellantOf(tank);
        for (int i = 0; i < 60 / Dt; i++) Universe.Simulate(new SimStep(Universe.GetElapsedTime(), Universe.GetElapsedTime() + Dt));
        Assert.InRange(before - vehicle.Parts.PropellantOf(tank), 0, 0.1);
        // Turned 30 deg off it, its jets fire (on the tick after).
        Assert.True(JetsFireTurnedOff(vehicle, flight.Last.Attitude, 30));

        // The site sits at AIM IN CORRIDOR (the middle) of the corridor where the lowered orbit comes into the air.
        Assert.InRange(e.AimStartRangeM, e.AimShortM + 0.45 * (e.AimLongM - e.AimShortM), e.AimShortM + 0.55 * (e.AimLongM - e.AimShortM));
        Assert.Equal(e.AimDeparture, flight.AimBurn!.Time.Seconds(), 3);

        // The stock auto-burn flies it and the entry coasts on into the air.
        host.FlyStockAuto(4_000, () => e.AimStage == OrbitalEntryState.AimSteps.None, 0.05);
        Assert.Equal(OrbitalEntryState.AimSteps.None, e.AimStage);
        Assert.InRange(vehicle.Orbit!.GetPeriapsisPositionOrb().Length() - GameHost.Radius, 5_000, 20_000);
    }

    [Fact]
    public void OrbitalEntry_CoastingToTheAirSlowerThanBellyflopFromMach_LeavesTheBellyflopUnsolved()
    {
        // 100 km up at 2.8 km/s (Mach 8), falling into the 60 km air: the bellyflop solves, and takes its bearing to the
        // site, once in it.
        using var host = Falling(100_000, 2_800, -3);
        var vehicle = host.Vehicle;
        Site(host, 1_000_000);
        var flight = FirstEntryAnswer(vehicle);
        Assert.True(flight.Entry.Mach < VehicleAutopilotState.For(vehicle).OrbitalEntryBellyflopArmMach, $"{flight.Entry.Mach}");
        Assert.Null(flight.Entry.Bellyflop.Worker);
    }

    [Fact]
    public void OrbitalEntry_MeasuresTheDragOverTheStepJustFlown_WhenTheStepsDiffer()
    {
        using var host = Falling(50_000, 3_000, -2.0);
        var vehicle = host.Vehicle;
        Site(host, 600_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var entry = OrbitalEntryController.FlightOf(vehicle)!.Entry;
        // Steps of 0.05, 1 and 0.05 s (as a player's warp and frames mix them), the attitude held as it is.
        var drag = new List<double>();
        foreach (double step in new[] { 0.05, 0.05, 1.0, 0.05 })
        {
            var now = Universe.GetElapsedTime();
            var attitude = vehicle.Attitude;
            Universe.Simulate(new SimStep(now, now + step));
            (vehicle.Attitude, vehicle.BodyRates) = (attitude, double3.Zero);
            drag.Add(entry.DragMs2);
        }
        // The drag changes little within a second: each step reads what the one before read.
        Assert.InRange(drag[2], 0.9 * drag[1], 1.1 * drag[1]);
        Assert.InRange(drag[3], 0.9 * drag[1], 1.1 * drag[1]);
    }

    // The HostRun body and craft as the entry planner models them: air to 60 km (scale height 6 km), CdA 26.8 m², L/D 0.67.
    private static readonly EntryModel HostModel = new()
    {
        BodyRadius = GameHost.Radius, Mu = 9.81 * GameHost.Radius * GameHost.Radius, AtmosphereTop = 60_000,
        Density = h => 1.72 * Math.Exp(-h / 6_000), SpeedOfSound = _ => 287, DragCoefficient = _ => 26.8, LiftToDrag = _ => 0.67,
        Mass = 9_680, ReferenceArea = 1,
    };

    private static readonly EntryConfig HostConfig = new() { HeatingRateMax = 440_000, HandoverAltitude = 38_000, HandoverMach = 5 };

    [Fact]
    public void OrbitalEntry_ReachBand_AboveCircularSpeedAtTheTopOfTheAir_IsHundredsOfKilometres()
    {
        // 30 x 200 km met at the top of the air: 3116 m/s, over the circular 3042 m/s, 3.2 degrees down.
        double rn = 1.05999, e0 = EntryDynamics.Energy(rn, 3116 / HostModel.SpeedUnit);
        var (shortM, longM) = EntryPlanner.Corridor(HostModel, HostConfig, e0, [rn, -3.24 * Math.PI / 180, 0.7]);
        Assert.InRange(shortM, 100_000, 400_000);
        Assert.InRange(longM, 600_000, 2_000_000);
    }

    [Fact]
    public void OrbitalEntry_Planner_PlansAReachableSiteFromTheTopOfTheAir_WhereFullLiftSkipsOut()
    {
        // At 59 km, 3000 m/s and climbing half a degree, full lift leaves the air: the seed banks to stay in it.
        double rn = 1.059;
        var result = new EntryPlanner().Solve(HostModel, HostConfig, EntryDynamics.Energy(rn, 3_000 / HostModel.SpeedUnit),
            [rn, 0.5 * Math.PI / 180, 0.7], null);
        Assert.Equal("", result.Why);
        Assert.InRange(result.Plan!.S[^1] * GameHost.Radius, -HostConfig.GateRangeM, HostConfig.GateRangeM);
    }

    [Theory]
    // Level at 58 km and 3024 m/s (the top of a 30 x 58 km orbit), the steepest bank held flies some 600 km,
    // the shallowest some 1600 km.
    [InlineData(560_000, "site too close")]
    [InlineData(2_500_000, "site too far")]
    public void OrbitalEntry_Planner_RefusesASiteOutOfReach_AsTooCloseOrTooFar(double rangeM, string why)
    {
        double rn = 1.058;
        var result = new EntryPlanner().Solve(HostModel, HostConfig, EntryDynamics.Energy(rn, 3_024 / HostModel.SpeedUnit),
            [rn, 0, rangeM / GameHost.Radius], null);
        Assert.StartsWith(why, result.Why);
    }

    [Fact]
    public void OrbitalEntry_Refused_TheHeadShowsNoPlanAndTheReason()
    {
        using var host = Falling(58_000, 3_050, -1.0);
        Site(host, 200_000);
        host.Frame("AFC");
        host.Frame("OPEN AFC");
        host.Frame("AFC");
        var flight = FirstEntryAnswer(host.Vehicle);

        Assert.Null(flight.Entry.Plan);
        var lines = host.Frame().Select(l => l.Trim()).ToList();
        Assert.Contains("NO PLAN", lines);
        Assert.True(lines.Contains("SITE TOO CLOSE: THE STEEPEST BANK FLIES PAST IT"), string.Join("\n", lines));
    }

    [Fact]
    public void OrbitalEntry_Log_HeaderNamesTheOverridesAndRowsFillTheDynamicPressure()
    {
        // The overrides are read once a process: the earlier tests' reading is dropped.
        var cached = typeof(BellyflopExperiment).GetField("_overrides", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Environment.SetEnvironmentVariable("AFC_XBF_GateMissM", "123");
        cached.SetValue(null, null);
        try
        {
            using var host = Falling(58_000, 3_050, -1.0);
            var vehicle = host.Vehicle;
            Site(host, 600_000);
            Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
            FlyUntil(vehicle, () => false, 0.5);
            GuidanceWindow.StopGuidance(vehicle, StopTarget.Registered);
            string[] lines = File.ReadAllLines(OrbitalEntryLog.Path);
            Assert.Contains("GateMissM", lines[1].Substring(lines[1].IndexOf("overrides [")));
            int q = Array.IndexOf(OrbitalEntryLog.Columns, "q");
            // The air at 58 km: q = rho v^2 / 2, some hundreds of pascals.
            Assert.InRange(double.Parse(lines[^1].Split(',')[q], System.Globalization.CultureInfo.InvariantCulture), 10, 5_000);
        }
        finally { Environment.SetEnvironmentVariable("AFC_XBF_GateMissM", null); cached.SetValue(null, null); }
    }

    [Fact]
    public void OrbitalEntry_PastTheHandOver_FallsByABellyflopPlanEndingAtTheSitesHeight()
    {
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        Site(host, 4_000);
        var flight = FirstBellyflopPlan(vehicle);
        var bf = flight.Entry.Bellyflop;

        Assert.True(flight.Entry.BellyflopDirect);
        Assert.Equal("BELLYFLOP", GuidanceWindow.ReadMode(vehicle).Phase);
        var plan = bf.Plan!;
        int last = plan.X.GetLength(0) - 1;
        double[] end = Enumerable.Range(0, 6).Select(j => plan.X[last, j]).ToArray();
        // The fall ends at the planner's target height over the site, on the aim short of it.
        Assert.InRange(bf.Model!.Altitude(end), flight.BellyConfig!.TargetAltitude - 50, flight.BellyConfig.TargetAltitude + 50);
        Assert.InRange(Math.Sqrt(end[0] * end[0] + end[1] * end[1]), 0, flight.BellyConfig.GateMissM);
        Assert.True(double.IsFinite(flight.Last.AlphaDeg));
    }

    [Fact]
    public void OrbitalEntry_BellyflopNearItsPlansEnd_FliesOnUntilTouchdownsFirstPlanIsReady()
    {
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 4_000);
        VehicleAutopilotState.For(vehicle).OrbitalEntryBellyflopTouchdownS = 300;
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = OrbitalEntryController.FlightOf(vehicle)!;

        Assert.True(FlyUntil(vehicle, () => SixDofTouchdownController.FlightOf(vehicle) is not null, 60), flight.Entry.Bellyflop.TouchdownHandoff);
        Assert.Same(flight, OrbitalEntryController.FlightOf(vehicle));
        // Meanwhile TOUCHDOWN plans without the belly's drag, which the flip sheds, as an acceleration its model lacks.
        var touchdown = SixDofTouchdownController.FlightOf(vehicle)!;
        int ticks = 0;
        FlyUntil(vehicle, () => ++ticks >= 3 || !SixDofTouchdownController.AwaitsFirstPlan(VehicleAutopilotState.For(vehicle)), 5);
        Assert.Equal(3, ticks);
        Assert.Equal((0.0, 0.0, touchdown.Craft.Gz), (touchdown.Guidance.Craft.Gx, touchdown.Guidance.Craft.Gy, touchdown.Guidance.Craft.Gz));
    }

    [Fact]
    public void OrbitalEntry_Bellyflop_TakesEachAnswerWhenItsNextSolveIsDue_HoweverFastTheFramesOrTheSolves()
    {
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        Site(host, 4_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        var bf = flight.Entry.Bellyflop;
        Assert.True(FlyUntil(vehicle, () => flight.Entry.Phase == Phase.Bellyflop, 60), flight.Entry.Status);

        // Frames stepped with no wall time between them; the first queues the first solve.
        void Step()
        {
            var now = Universe.GetElapsedTime();
            Universe.Simulate(new SimStep(now, now + Dt));
            vehicle.Attitude = flight.Last.Attitude;
        }
        Step();
        double due = bf.NextSolveAt;
        // Its answer back at once is not taken before the next solve is due (15 frames are 0.75 s of the 1 s).
        bf.Worker!.Wait();
        for (int frame = 0; frame < 15; frame++) { Step(); Assert.Null(bf.Plan); }
        for (int frame = 0; frame < 10 && bf.Plan is null; frame++) Step();
        Assert.True(bf.Plan is not null, flight.Entry.Status);
        Assert.True(Universe.GetElapsedSeconds() >= due);
        // The next answer, queued then, is waited for when it is due: 25 frames are 1.25 s.
        for (int frame = 0; frame < 25; frame++) Step();
        Assert.Equal(2, bf.Solves + bf.Refusals);
    }

    // 3.3 km up, falling at 62 m/s belly first, its engine staged, the site 300 m on: ORBITAL ENTRY committed with TOUCHDOWN
    // FROM 300 s (TOUCHDOWN on standby at once), 10 points, and what set puts on the settings.
    private static GameHost BellyFirstOverTheSite(Action<VehicleAutopilotState> set)
    {
        var host = Falling(3_300, 62, -85);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 300);
        var state = VehicleAutopilotState.For(vehicle);
        (state.OrbitalEntryBellyflopTouchdownS, state.SixDofNodes) = (300, 10);
        set(state);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        return host;
    }

    [Fact]
    public void OrbitalEntry_TouchdownBehindTheBellyflop_CoastsToItsBurn_AndTakesTheCraft5sBeforeItsIgnition_ThenPlansNoNewCoast()
    {
        // TOUCHDOWN on standby 3.3 km up, falling at 62 m/s: with 25 s of burn at most it reaches the ground only by thrusting
        // down, or by coasting first.
        using var host = BellyFirstOverTheSite(state => (state.SixDofThreaded, state.SixDofReplanSec) = (false, 1));
        var vehicle = host.Vehicle;
        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        var bf = flight.Entry.Bellyflop;
        Assert.True(FlyUntil(vehicle, () => SixDofTouchdownController.FlightOf(vehicle)?.Guidance.Plan is not null, 60));

        var plan = SixDofTouchdownController.FlightOf(vehicle)!.Guidance.Plan!;
        Assert.True(plan.Coast > 0, $"{plan.Coast}");
        Assert.Equal(plan.IgnitionTime - 5, bf.StandbyReadyAt);
        // The bellyflop flies on until 5 s before the ignition of TOUCHDOWN's latest plan; a re-solve falls due on the tick that
        // hands the craft over, and is solved there on standby.
        var touchdown = SixDofTouchdownController.FlightOf(vehicle)!;
        double ready = bf.StandbyReadyAt, taken = Universe.GetElapsedSeconds();
        Assert.True(FlyUntil(vehicle, () =>
        {
            if (touchdown.Job is null && Universe.GetElapsedSeconds() >= bf.StandbyReadyAt) touchdown.NextSolve = 0;
            return OrbitalEntryController.FlightOf(vehicle) is null || !double.IsFinite(ready = bf.StandbyReadyAt);
        }, 60));
        Assert.InRange(Universe.GetElapsedSeconds(), Math.Max(ready, taken + 1), ready + 2 * Dt);
        // It flies a plan solved from where the bellyflop left the craft, not the last one solved on standby.
        double handedAt = Universe.GetElapsedSeconds();
        int frames = 0;
        FlyUntil(vehicle, () => ++frames >= 3, 10);
        Assert.InRange(SixDofTouchdownController.FlightOf(vehicle)!.Guidance.Plan!.SolveTime, handedAt - 1e-6, handedAt + 2 * Dt);
        // TOUCHDOWN flies the rest of the coast engine off, the craft's belly kept to the air as the bellyflop left it.
        FlyUntil(vehicle, () => true, 5);
        Assert.Equal(0f, vehicle.Throttle);
        var belly = double3.UnitZ.Transform(SixDofTouchdownController.FlightOf(vehicle)!.Last.Attitude);
        Assert.InRange(double3.Dot(belly, double3.UnitZ.Transform(vehicle.Attitude)), 0.95, 1 + 1e-9);
        // Its fins fly there on the bellyflop's sweep, whose table holds the air on the belly (the engine-first one ends 80 deg off the axis).
        Assert.True(KsaAeroTorqueControl.Last(vehicle).InTable, $"{KsaAeroTorqueControl.Last(vehicle).AlphaDeg} {KsaAeroTorqueControl.Last(vehicle).BetaDeg}");
        // Its burn is planned with no acceleration measured past its model: the belly's drag, read through the flip, is shed.
        // (In-tick solves that stop at the iteration limit take seconds each: the wall time is the machine's, not the flight's.)
        Assert.True(FlyUntil(vehicle, () => vehicle.Throttle > 0, 120));
        FlyUntil(vehicle, () => false, 2);
        Assert.Equal((0.0, 0.0, touchdown.Craft.Gz), (touchdown.Guidance.Craft.Gx, touchdown.Guidance.Craft.Gy, touchdown.Guidance.Craft.Gz));
        // Past its ignition a re-solve plans the burn on, with no new coast to cut the engine for.
        double lit = touchdown.Guidance.Plan!.IgnitionTime;
        Assert.True(FlyUntil(vehicle, () => touchdown.Guidance.Plan!.SolveTime > lit, 120));
        Assert.Equal(0, touchdown.Guidance.Plan!.Coast);
    }

    [Fact]
    public void OrbitalEntry_TouchdownOnStandby_OnItsWorker_PlansFromWhereTheBellyLeavesTheCraftASecondOn()
    {
        // Belly first 3.3 km up: the belly's drag, which TOUCHDOWN's model does not hold, is about the craft's weight.
        using var host = BellyFirstOverTheSite(state => Assert.True(state.SixDofThreaded));
        var vehicle = host.Vehicle;
        Assert.True(FlyUntil(vehicle, () => SixDofTouchdownController.FlightOf(vehicle) is not null, 60));
        var touchdown = SixDofTouchdownController.FlightOf(vehicle)!;

        // A plan solved on standby once the drag is measured starts where the craft is when it is taken, a second after its solve began.
        Ksa6DofPlan? first = null, taken = null;
        Assert.True(FlyUntil(vehicle, () => touchdown.Guidance.Plan is { } p && p != taken && (taken = p) is not null
            && (first ??= p).SolveTime + 2 < p.SolveTime, 60));
        var plan = touchdown.Guidance.Plan!;
        Assert.InRange(plan.X[5] - touchdown.Frame.VectorToEnu(vehicle.VelocityCci).Z, -3, 3);
    }

    [Fact]
    public void OrbitalEntry_Bellyflop_LetsTheCraftTurnOntoItsPlanFasterThanThePlanTurns()
    {
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        Site(host, 4_000);
        var flight = FirstBellyflopPlan(vehicle);

        // 40 deg off the plan's attitude about the span, turning back onto it at twice the plan's angle rate.
        double rate = 2 * flight.BellyConfig!.AngleRateDegS * Math.PI / 180;
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(double3.UnitY, 40 * Math.PI / 180), flight.Last.Attitude);
        vehicle.BodyRates = double3.UnitY * -rate;
        var now = Universe.GetElapsedTime();
        Universe.Simulate(new SimStep(now, now + Dt));

        // The loop speeds the turn on (its demand along the turn) rather than braking it to the plan's own rate.
        Assert.True(AttitudeController.Last(vehicle).DemandNm.Y < 0, $"{AttitudeController.Last(vehicle).DemandNm}");
    }

    [Fact]
    public void OrbitalEntry_Bellyflop_HoldsItsCommandedBankWithinBellyflopBank_WhileTheCraftDriftsPastIt()
    {
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        Site(host, 4_000);
        VehicleAutopilotState.For(vehicle).OrbitalEntryBellyflopBankMaxDeg = 6;
        var flight = FirstBellyflopPlan(vehicle);
        var bf = flight.Entry.Bellyflop;

        // The craft flies 15 deg off each command about its nose; re-solves pin their first node to the craft's bank.
        int solves = bf.Solves;
        var end = DateTime.UtcNow.AddSeconds(60);
        while (bf.Solves < solves + 3 && DateTime.UtcNow < end)
        {
            // Each solve is given the wall time it takes, so that its plan is flown from where it starts.
            if (bf.Worker is { Busy: true }) { Thread.Sleep(10); continue; }
            var now = Universe.GetElapsedTime();
            Universe.Simulate(new SimStep(now, now + Dt));
            var held = flight.Last.Attitude;
            vehicle.Attitude = doubleQuat.Concatenate(held, doubleQuat.CreateFromAxisAngle(double3.UnitX.Transform(held), 15 * Math.PI / 180));
            Thread.Sleep(10);
        }
        Assert.True(bf.Solves >= solves + 3, bf.LastRefusal);
        Assert.InRange(Math.Abs(bf.CmdBeta), 0, 6.01);
    }

    [Fact]
    public void OrbitalEntry_Bellyflop_FiresItsJetsOnWhatTheFlapsLeave_NotAcrossRcsDeadBand()
    {
        // RCS DEAD BAND's law is the entry's: coasting across the band, it took axes from the bellyflop's flaps and the pitch swung.
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        AddJets(vehicle);
        Site(host, 4_000);
        VehicleAutopilotState.For(vehicle).OrbitalEntryRcsDeadbandDeg = 20;
        var flight = FirstBellyflopPlan(vehicle);

        Assert.True(JetsFireTurnedOff(vehicle, flight.Last.Attitude, 10));
    }

    [Fact]
    public void RetroBurn_CommitsAndGlidesEngineOffWithABankTowardsTheSite()
    {
        using var host = Falling(20_000, 300, -20);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        vehicle.Throttle = 1f;
        Site(host, 6_000, crossM: 2_000);

        var flight = CommittedRetroBurn(vehicle);
        Assert.Equal("GLIDE", GuidanceWindow.ReadMode(vehicle).Phase);
        Assert.Equal(EntryStage.Glide, flight.Stage);
        Assert.Equal(0f, vehicle.Throttle);
        // The site lies to the north (left of an eastward track): the lift banks left, at an angle of attack.
        Assert.InRange(flight.Last.BankDeg, -180, -1);
        Assert.InRange(flight.Last.AlphaDeg, 0.1, VehicleAutopilotState.For(vehicle).GlideMaxAoaDeg);
    }

    [Fact]
    public void RetroBurn_GlideHoldsTheRollItStartedWith()
    {
        using var host = Falling(20_000, 300, -20);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 6_000, crossM: 2_000);
        var flight = CommittedRetroBurn(vehicle);
        double3 held = double3.UnitZ.Transform(flight.Last.Attitude);

        // Rolled 20 deg about its long axis (an unpaired jet pulse): the glide turns the belly back, not on from there.
        vehicle.Attitude = doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(double3.UnitX, 20 * Math.PI / 180), flight.Last.Attitude);
        var now = Universe.GetElapsedTime();
        Universe.Simulate(new SimStep(now, now + Dt));
        double3 asked = double3.UnitZ.Transform(flight.Last.Attitude);
        Assert.InRange(Math.Acos(Math.Clamp(double3.Dot(asked, held), -1, 1)) * 180 / Math.PI, 0, 2);
    }

    [Theory]
    // NEW ATTITUDE CONTROL: the glide's jets coast across GLIDE RCS DEAD BAND and fire at its edge; off, they fire at any error.
    [InlineData(true, 1.0, true)]
    [InlineData(true, 40.0, false)]
    [InlineData(false, 40.0, true)]
    public void RetroBurn_GlideFliesItsJetsWithinGlideRcsDeadBand_UnderNewAttitudeControl(bool newAttitude, double bandDeg, bool fires)
    {
        using var host = Falling(20_000, 300, -20);
        var vehicle = host.Vehicle;
        AddJets(vehicle);
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 6_000);
        var state = VehicleAutopilotState.For(vehicle);
        state.ThreeDofNewAttitude = newAttitude;
        state.ThreeDofRcsDeadbandDeg = bandDeg;
        var flight = CommittedRetroBurn(vehicle);

        // 10 deg off the glide's axis.
        Assert.Equal(fires, JetsFireTurnedOff(vehicle, flight.Last.Attitude, 10));
    }

    [Theory]
    // GLIDE KI and GLIDE KD: with no proportional term the glide still tilts on the miss's integral or its rate.
    [InlineData(0.0, 0.0, false)]
    [InlineData(1.0, 0.0, true)]
    [InlineData(0.0, 10.0, true)]
    public void RetroBurn_GlideTiltsOnTheIntegralAndRateOfItsMiss(double ki, double kd, bool tilts)
    {
        using var host = Falling(20_000, 300, -20);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 6_000, crossM: 2_000);
        var state = VehicleAutopilotState.For(vehicle);
        (state.GlideKp, state.GlideKi, state.GlideKd, state.GlideNominalAoaDeg) = (0, ki, kd, 0);
        var flight = CommittedRetroBurn(vehicle);
        double t0 = Universe.GetElapsedSeconds();
        Assert.True(FlyUntil(vehicle, () => Universe.GetElapsedSeconds() >= t0 + 1, 5));
        Assert.Equal(tilts, flight.Last.AlphaDeg > 0);
    }

    [Fact]
    public void RetroBurn_GlideAimsWithTheFallThroughTheAir()
    {
        // 2000 m/s at 30 km behind a 20 m² base: the fall through the air comes down about 45 km on, the vacuum fall past the site.
        using var host = Falling(30_000, 2_000, -2, -double3.UnitX);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 100_000);
        var flight = CommittedRetroBurn(vehicle);
        // Short of the site: the lift is turned up, to carry the craft on.
        Assert.InRange(flight.Last.BankDeg, -90, 90);
    }

    [Fact]
    public void RetroBurn_GlidePredictsItsFallAtGlidePlanAoa()
    {
        // 2000 m/s at 30 km behind a 20 m² base, short of the site: tilted 10 deg, the base's lift up the path carries the predicted impact on.
        double Miss(double planDeg)
        {
            using var host = Falling(30_000, 2_000, -2, -double3.UnitX);
            host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
            Site(host, 100_000);
            VehicleAutopilotState.For(host.Vehicle).GlideNominalAoaDeg = planDeg;
            return CommittedRetroBurn(host.Vehicle).Last.MissM;
        }
        Assert.InRange(Miss(0) - Miss(10), 1_000, double.PositiveInfinity);
    }

    [Fact]
    public void RetroBurn_PredictsItsGlidePlanAoaFall_WithTheLiftOfTheRollItHolds()
    {
        // Behind a 5 m² base, a 20 m² plate along the body's X and Z lifts when tilted towards its Y alone: held with Y up its lift moves
        // the predicted impact, with Z up it lifts nothing up (the mean of its four sides is the same either way).
        double Miss(double3 bodyUp)
        {
            using var host = Falling(30_000, 2_000, -2, double3.UnitY);
            var vehicle = host.Vehicle;
            vehicle.Parts.Parts.First().Add(new AeroSurface { Normal = -double3.UnitX, Area = 5 });
            vehicle.Attitude = EntryGuidanceController.Posed(doubleQuat.Identity, -double3.Normalize(vehicle.VelocityCci), bodyUp, double3.Normalize(vehicle.PositionCci));
            vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
            Site(host, 100_000);
            VehicleAutopilotState.For(vehicle).GlideNominalAoaDeg = 10;
            return CommittedRetroBurn(vehicle).Last.MissM;
        }
        Assert.InRange(Math.Abs(Miss(double3.UnitZ) - Miss(double3.UnitY)), 1_000, double.PositiveInfinity);
    }

    [Theory]
    // A base alone, tilted off the airflow, pushes along the axis: the axis leans towards the lift, not away.
    [InlineData(false)]
    // HostRun's stack (a 1 m² base, a nose, 2 m² grid fins both ways, a 20 m² belly plate) tilted 1 deg, mostly in the yaw
    // fins' plane: the base still outweighs the fins, whose push the sweep's tables (20 deg apart there) overstate.
    [InlineData(true)]
    public void RetroBurn_GlideTiltsToTheSideWhereTheAirPushesTowardsTheLift(bool finned)
    {
        using var host = Falling(30_000, 2_000, -2, finned ? double3.UnitZ : -double3.UnitX);
        var vehicle = host.Vehicle;
        if (finned)
        {
            host.Booster.Parent.Add(new AeroSurface { Offset = new double3(-1, 0, 0), Normal = -double3.UnitX, Area = 1, TwoSided = false });
            var top = vehicle.Parts.Parts.First();
            top.Add(new AeroSurface { Normal = double3.UnitX, Area = 1, TwoSided = false });
            foreach (double side in new[] { 1.5, -1.5 })
            {
                top.Add(new AeroSurface { Offset = new double3(0, 0, side), Normal = double3.UnitY, Hinge = double3.UnitZ, Area = 2 });
                host.Booster.Parent.Add(new AeroSurface { Offset = new double3(0, side, 0), Normal = double3.UnitZ, Hinge = double3.UnitY, Area = 2 });
            }
            VehicleAutopilotState.For(vehicle).GlideMaxAoaDeg = 1;
        }
        // Engine first, body +Y (tilted towards +Z for the stack) up: the glide tilts in that plane.
        vehicle.Attitude = EntryGuidanceController.Posed(doubleQuat.Identity, -double3.Normalize(vehicle.VelocityCci), finned ? double3.Normalize(new double3(0, 1, 0.4)) : double3.UnitY, double3.Normalize(vehicle.PositionCci));
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 1_000_000);
        var flight = CommittedRetroBurn(vehicle);
        double t0 = Universe.GetElapsedSeconds();
        double3 v0 = vehicle.VelocityCci;
        Assert.True(FlyUntil(vehicle, () => Universe.GetElapsedSeconds() >= t0 + 1, 5));
        double3 r = vehicle.PositionCci, up = double3.Normalize(r);
        double3 aero = (vehicle.VelocityCci - v0) / (Universe.GetElapsedSeconds() - t0) + r * (host.Body.Mu / Math.Pow(r.Length(), 3));
        double3 vHat = double3.Normalize(vehicle.VelocityCci);
        Assert.True(flight.Last.AlphaDeg > 0.5);
        // The lift is up (short of the site): the air pushes the craft up, across its path.
        Assert.True(double3.Dot(aero, double3.Normalize(up - vHat * double3.Dot(up, vHat))) > 0.05);
    }

    [Theory]
    [InlineData(20)]
    [InlineData(-20)]
    public void RetroBurn_GlideChoosesItsTiltsSideWithTheFinsAtNeutral_WhereverTheAttitudeControllerLeftThem(double finDeg)
    {
        // A 1 m² base and 2 m² yaw fins tilted 1 deg off the airflow: the base pushes the axis towards the lift, the fins held
        // hard over would push more either way.
        using var host = Falling(30_000, 2_000, -2, -double3.UnitX);
        var vehicle = host.Vehicle;
        host.Booster.Parent.Add(new AeroSurface { Offset = new double3(-1, 0, 0), Normal = -double3.UnitX, Area = 1, TwoSided = false });
        foreach (double side in new[] { 1.5, -1.5 })
            vehicle.Parts.Parts.First().Add(new AeroSurface { Offset = new double3(0, 0, side), Normal = double3.UnitY, Hinge = double3.UnitZ, Area = 2 });
        VehicleAutopilotState.For(vehicle).GlideMaxAoaDeg = 1;
        vehicle.Attitude = EntryGuidanceController.Posed(doubleQuat.Identity, -double3.Normalize(vehicle.VelocityCci), double3.UnitY, double3.Normalize(vehicle.PositionCci));
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 1_000_000);
        var flight = CommittedRetroBurn(vehicle);
        double3 axis = flight.Last.ThrustAxisCci;

        foreach (var fin in vehicle.Parts.Modules.Get<AeroSurface>().ToArray().Where(s => s.IsControl)) fin.Command(finDeg);
        var now = Universe.GetElapsedTime();
        Universe.Simulate(new SimStep(now, now + Dt));
        Assert.True(double3.Dot(axis, flight.Last.ThrustAxisCci) > Math.Cos(0.5 * Math.PI / 180), $"{flight.Last.ThrustAxisCci} against {axis}");
    }

    [Fact]
    public void RetroBurn_GlideChoosesItsTiltsSideFromThePushOfTheCraftTrimmedThere_ItsFinsIncluded()
    {
        // A 1 m² side panel 3 m up the body and 2 m² yaw fins 1 m up, 5 deg off the airflow: at neutral all push the craft
        // towards the lift on either side, but the fins deflected to cancel that moment push it harder the other way.
        using var host = FinnedGlide(2, 1_000_000);
        var vehicle = host.Vehicle;
        var flight = CommittedRetroBurn(vehicle);
        double3 up = double3.Normalize(vehicle.PositionCci), vHat = double3.Normalize(vehicle.VelocityCci);
        // Short of the site the lift is up; tilted down, the trimmed craft is pushed down, so the axis tilts up.
        Assert.True(double3.Dot(flight.Last.ThrustAxisCci, up - vHat * double3.Dot(up, vHat)) > 0, $"{flight.Last.ThrustAxisCci}");
    }

    [Fact]
    public void RetroBurn_GlideTiltsEachPlaneToTheSideItsOwnPushNeeds()
    {
        // The craft above, the site north of its track too: tilted up the trimmed craft is pushed up, tilted north its belly plate
        // pushes it south. The axis tilts up and south.
        using var host = FinnedGlide(2, 1_000_000, 100_000);
        var vehicle = host.Vehicle;
        var flight = CommittedRetroBurn(vehicle);
        double3 up = double3.Normalize(vehicle.PositionCci), vHat = double3.Normalize(vehicle.VelocityCci), axis = flight.Last.ThrustAxisCci;
        Assert.True(double3.Dot(axis, up - vHat * double3.Dot(up, vHat)) > 0 && axis.Z < 0, $"{axis}");
    }

    [Fact]
    public void RetroBurn_GlideTiltsInAPlaneNoFurtherThanItsFinsCanTrim()
    {
        // A 1 m² side panel 3 m up the body and 0.05 m² yaw fins 1 m up: tilted 5 deg towards the lift, the fins cancel a
        // tenth of the panel's moment there, so the axis tilts a tenth as far.
        using var host = FinnedGlide(0.05, 1_000_000);
        var vehicle = host.Vehicle;
        var flight = CommittedRetroBurn(vehicle);
        double tiltDeg = Math.Acos(-double3.Dot(flight.Last.ThrustAxisCci, double3.Normalize(vehicle.VelocityCci))) * 180 / Math.PI;
        Assert.True(flight.Last.AlphaDeg == 5 && tiltDeg < 2.5, $"{tiltDeg}");
    }

    [Fact]
    public void RetroBurn_LightsTheLandingBurnWhereItsThrottleLawAsksForTheCeiling()
    {
        // 1200 m/s at 16 km on a 20 deg path: a burn straight down would have to light now, the one down the path not yet.
        using var host = Falling(16_000, 1_200, -20);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 6_000);
        var flight = CommittedRetroBurn(vehicle);
        Assert.Equal(EntryStage.Glide, flight.Stage);

        Assert.True(FlyUntil(vehicle, () => flight.Stage == EntryStage.Burn, 10));
        Assert.InRange(flight.Last.Throttle, VehicleAutopilotState.For(vehicle).ThreeDofBurnCeiling - 0.05, 1);
    }

    [Theory]
    // 400 m/s at 20 km on an 80 deg path: lit at the ceiling's height (a few km) the burn's stop falls about 1.5 km east, where its
    // tilt can still carry it onto a site 1 km east; a site 3 km west is out of its reach unless it is lit now.
    [InlineData(1_000.0, false)]
    [InlineData(-3_000.0, true)]
    public void RetroBurn_LightsTheLandingBurnEarly_WhereItsTiltCouldNotCarryItsStopOntoTheSite(double siteM, bool lit)
    {
        using var host = Falling(20_000, 400, -80);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, siteM);
        var flight = CommittedRetroBurn(vehicle);
        Assert.Equal(lit, flight.Stage == EntryStage.Burn);
    }

    [Fact]
    public void RetroBurn_LandingBurnLitEarly_CountsTheAirsDrag()
    {
        // 200 m/s straight down at 3 km, lit early: the law's braking to stop at the ground is 6.7 m/s² plus gravity, of which the air's drag already gives some.
        using var host = Falling(3_000, 200, -90, -double3.UnitX);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 0);
        var flight = CommittedRetroBurn(vehicle);
        flight.Stage = EntryStage.Burn;
        flight.LitEarly = true;
        FlyUntil(vehicle, () => flight.Last.Phase == "LANDING BURN", 1);
        double h = vehicle.PositionCci.Length() - GameHost.Radius, v = vehicle.VelocityCci.Length();
        double g = vehicle.Parent.Mu / vehicle.PositionCci.LengthSquared();
        double dragFree = (v * v / (2 * h) + g) * vehicle.TotalMass / vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
        Assert.InRange(flight.Last.Throttle, 0.05, dragFree - 0.05);
    }

    [Fact]
    public void RetroBurn_LandingBurnTiltsTowardsTheSite_AtMostTrackMaxTilt()
    {
        // Straight down at 5 km, the site 5 km east: braking along the airflow alone stops the craft 5 km short of it.
        using var host = Falling(5_000, 200, -90, -double3.UnitX);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 5_000);
        var flight = CommittedRetroBurn(vehicle);
        flight.Stage = EntryStage.Burn;
        FlyUntil(vehicle, () => flight.Last.Phase == "LANDING BURN", 1);
        double tiltDeg = Math.Asin(double3.Dot(flight.Last.ThrustAxisCci, double3.UnitY)) * 180 / Math.PI;
        Assert.InRange(tiltDeg, VehicleAutopilotState.For(vehicle).ThreeDofTrackTiltDeg - 1, VehicleAutopilotState.For(vehicle).ThreeDofTrackTiltDeg + 0.1);
    }

    [Fact]
    public void RetroBurn_LandingBurnHoldsGravityAcrossItsPath()
    {
        // 200 m/s at 2 km on a 40 deg path, the site where that path meets the ground: the burn brakes along the path and holds gravity's
        // part across it (7.5 m/s²), so the path stays the straight line its stop lies on (left to gravity it bent down, short of the site).
        using var host = Falling(2_000, 200, -40);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 2_000 / Math.Tan(40 * Math.PI / 180));
        var flight = CommittedRetroBurn(vehicle);
        flight.Stage = EntryStage.Burn;
        FlyUntil(vehicle, () => flight.Last.Phase == "LANDING BURN", 1);
        double3 v = double3.Normalize(vehicle.VelocityCci), up = double3.Normalize(vehicle.PositionCci);
        double accel = flight.Last.Throttle * vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust / vehicle.TotalMass;
        Assert.InRange(double3.Dot(flight.Last.ThrustAxisCci, double3.Normalize(up - v * double3.Dot(up, v))) * accel, 6.5, 8.5);
    }

    [Theory]
    // In the burn, TOUCHDOWN is committed once the throttle law's braking has AT BURN LEFT to go (2 km at 150 m/s is 27 s, 20 km
    // at 300 m/s 133 s), and the burn flies on until TOUCHDOWN's first plan is ready.
    [InlineData(2_000.0, 150.0, true)]
    [InlineData(20_000.0, 300.0, false)]
    public void RetroBurn_HandsOverToTouchdown_WhenTheLawsBurnLeftIsAtBurnLeft(double height, double speed, bool handed)
    {
        using var host = Falling(height, speed, -90, -double3.UnitX);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 0);
        VehicleAutopilotState.For(vehicle).ThreeDofSixDofTimeS = 30;
        var flight = CommittedRetroBurn(vehicle);
        flight.Stage = EntryStage.Burn;
        FlyUntil(vehicle, () => SixDofTouchdownController.FlightOf(vehicle) is not null, 0.5);
        Assert.Equal(handed, SixDofTouchdownController.FlightOf(vehicle) is not null);
        Assert.Same(flight, EntryGuidanceController.FlightOf(vehicle));
        Assert.Equal((float)flight.Last.Throttle, vehicle.Throttle);
        // TOUCHDOWN's first plan starts from the burn left (twice the height over the sink), not from the shorter FIRST BURN TIME GUESS.
        if (handed) Assert.InRange(SixDofTouchdownController.FlightOf(vehicle)!.Guidance.SigmaGuess, 2 * height / speed - 2, 2 * height / speed + 1);
    }

    [Theory]
    // From the burn's first command on, its throttle follows the law through COMMAND SMOOTHING's low-pass: slowed to a third of
    // its speed, the law asks a third less, which the throttle takes at once without smoothing and hardly in a tick at 10 s.
    [InlineData(0.0, 0.2, 1.0)]
    [InlineData(10.0, 0.0, 0.02)]
    public void RetroBurn_BurnFollowsItsLawThroughCommandSmoothing(double tau, double low, double high)
    {
        using var host = Falling(2_000, 150, -90, -double3.UnitX);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 0);
        (VehicleAutopilotState.For(vehicle).ThreeDofSixDofTimeS, VehicleAutopilotState.For(vehicle).ThreeDofSmoothTau) = (0, tau);
        var flight = CommittedRetroBurn(vehicle);
        flight.Stage = EntryStage.Burn;
        FlyUntil(vehicle, () => flight.Last.Throttle > 0, 1);
        double lit = flight.Last.Throttle;
        vehicle.PlaceInFlight(Universe.GetElapsedTime(), vehicle.PositionCci, vehicle.VelocityCci / 3);
        FlyUntil(vehicle, () => true, 1);
        Assert.InRange((lit - flight.Last.Throttle) / lit, low, high);
    }

    [Theory]
    // RETRO BURN holds the engine off; ORBITAL ENTRY never touches it.
    [InlineData("EntryHere", EntryGuidance.NoAirText, 0f)]
    [InlineData("OrbitalEntry", OrbitalEntryGuidance.NoAirText, 1f)]
    public void AirlessBody_LeavesTheModeInertWithItsReason(string mode, string reason, float throttle)
    {
        using var host = new GameHost();
        var moon = new Celestial("Moon", 1.62 * 1e12 / Celestial.G, 1_000_000, 0);
        Universe.CurrentSystem!.All.Add(moon);
        var vehicle = new Vehicle("AFC-M", moon, new PartTree(new Part("probe", 500)));
        Universe.CurrentSystem.All.Add(vehicle);
        vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(1_020_000, 0, 0), new double3(0, 1_000, 0));
        vehicle.Throttle = 1f;

        Assert.True(GuidanceWindow.CommitMode(vehicle, Enum.Parse<GuidanceModeId>(mode), StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        FlyUntil(vehicle, () => true, 1);
        var read = GuidanceWindow.ReadMode(vehicle);
        // The reason as the plan word, or beside a short one on the numbers row.
        Assert.Contains(reason, read.Numbers.Select(n => n.Text).Append(read.Word.Text));
        Assert.True(read.Word.Warns);
        Assert.Equal(throttle, vehicle.Throttle);
        Assert.Null(OrbitalEntryController.FlightOf(vehicle)?.Entry.AeroJob);
        Assert.Null(OrbitalEntryController.FlightOf(vehicle)?.Entry.Plan);
    }

    [Fact]
    public void RetroBurn_WritesItsEntryLog_HeaderAndRows()
    {
        using var host = Falling(20_000, 1_000, -20);
        var vehicle = host.Vehicle;
        Site(host, 15_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.EntryHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        FlyUntil(vehicle, () => false, 0.5);
        GuidanceWindow.StopGuidance(vehicle, StopTarget.Registered);

        Assert.StartsWith(Path.Combine(host.Documents, "navbox-logs"), EntryLog.Path);
        string[] lines = File.ReadAllLines(EntryLog.Path);
        Assert.StartsWith("# navbox entry guidance run", lines[0]);
        string[] columns = lines.First(l => l.StartsWith("t,phase,")).Split(',');
        string[] rows = lines.SkipWhile(l => !l.StartsWith("t,phase,")).Skip(1).ToArray();
        Assert.NotEmpty(rows);
        Assert.All(rows, r => Assert.Contains("\"GLIDE\"", r));
        Assert.Equal(columns.Length, rows[0].Split(',').Length);
    }

    [Fact]
    public void OrbitalEntry_BellyflopSolveRefused_IsTheNextSolvesWarmStart()
    {
        // A site far beyond the fall's reach: every solve is refused.
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        Site(host, 200_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var bf = OrbitalEntryController.FlightOf(vehicle)!.Entry.Bellyflop;
        Assert.True(FlyUntil(vehicle, () => bf.Refusals > 0, 60), bf.LastRefusal);
        Assert.Null(bf.Plan);
        Assert.NotNull(bf.Warm);
    }

    [Fact]
    public void Bellyflop_AnglesNow_ReadsBackTheYawOfAnAttitudePitchedAndBanked()
    {
        using var host = Falling(15_000, 400, -30);
        var vehicle = host.Vehicle;
        var site = new KsaFrameBridge.SiteFrame(new double3(GameHost.Radius, 0, 0), double3.UnitZ);
        double[] x = { -3_000, 500, 12_000, 200, 30, -250 };
        double deg = Math.PI / 180, alpha = 30 * deg, beta = 25 * deg, psi = 10 * deg;
        // Without gravity, a model whose air pushes along one body axis alone shows that axis of the attitude it flies.
        BellyflopModel Model(double nose, double span) => new()
        {
            Mu = 0, BodyRadius = GameHost.Radius, Density = _ => 1, Mass = 1, ReferenceArea = 1,
            Coefficients = (double m, double a, double b, out double cn, out double cs, out double cb) => { cn = nose; cs = span; cb = 0; },
        };
        double3 Axis(double nose, double span)
        {
            var dx = new double[6];
            Model(nose, span).Derivative(x, alpha, beta, psi, dx);
            var local = double3.Normalize(new double3(dx[3], dx[4], dx[5]));
            return site.East * local.X + site.North * local.Y + site.Up * local.Z;
        }
        double3 noseCci = Axis(1, 0), spanCci = Axis(0, 1);
        vehicle.Attitude = EntryGuidanceController.Posed(vehicle.Attitude, noseCci, double3.UnitZ, double3.Cross(noseCci, spanCci));

        var (a, b, roll) = KsaBellyflopSetup.AnglesNow(vehicle, site, Model(0, 0), double3.UnitZ, x);
        Assert.Equal(alpha, a, 6);
        Assert.Equal(beta, b, 6);
        Assert.Equal(psi, roll, 6);
    }

    [Theory]
    // At the hand-over, FLIP AFTER ENTRY goes on to bellyflop; without it RETRO BURN takes the craft.
    [InlineData(true)]
    [InlineData(false)]
    public void OrbitalEntry_AtTheHandOver_GoesOnToBellyflopOrHandsToRetroBurn(bool flip)
    {
        using var host = Falling(58_000, 3_050, -1.0);
        var vehicle = host.Vehicle;
        Site(host, 600_000);
        var state = VehicleAutopilotState.For(vehicle);
        state.EntryFlip = flip;
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        Assert.True(FlyUntil(vehicle, () => flight.Entry.Phase == Phase.Entry, 20), flight.Entry.Status);

        // The hand-over Mach raised over the craft's: the next tick is past it.
        flight.Config!.HandoverMach = 20;
        FlyUntil(vehicle, () => false, 0.2);
        if (flip)
        {
            Assert.Equal(Phase.Bellyflop, flight.Entry.Phase);
            Assert.Equal("BELLYFLOP", GuidanceWindow.ReadMode(vehicle).Phase);
        }
        else
        {
            Assert.Null(OrbitalEntryController.FlightOf(vehicle));
            Assert.NotNull(EntryGuidanceController.FlightOf(vehicle));
            Assert.Equal(GuidanceModeId.EntryHere, GuidanceWindow.ReadMode(vehicle).Activity.RegisteredModeLive);
        }
    }

    [Theory]
    // RETRO BURN and the 6-DoF TOUCHDOWN steer the fins too, on the craft's aero swept at the commit.
    [InlineData("EntryHere")]
    [InlineData("SixDofHere")]
    public void RetroBurnAndTouchdown_TurnTheCraftOnItsFinsToo(string mode)
    {
        using var host = Falling(20_000, 300, -20);
        var vehicle = host.Vehicle;
        // Tail fins: one for pitch on the engine, one for yaw on the tank beside it.
        host.Booster.Parent.Add(new AeroSurface { Offset = new double3(-8, 1.5, 0), Normal = double3.UnitZ, Hinge = double3.UnitY, Area = 2 });
        vehicle.Parts.Parts.First(p => p.Id == "booster-tank").Add(new AeroSurface
        {
            Offset = new double3(-8, 0, 1.5), Normal = double3.UnitY, Hinge = double3.UnitZ, Area = 2,
        });
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 6_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, Enum.Parse<GuidanceModeId>(mode), StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var now = Universe.GetElapsedTime();
        Universe.Simulate(new SimStep(now, now + Dt));

        var steered = AttitudeController.Last(vehicle);
        Assert.True(steered.AirKnown);
        Assert.Contains(steered.FinCommandDeg!, deg => Math.Abs(deg) > 0.1);
    }

    [Theory]
    // STOP in the glide cuts the engine; in the landing burn it stays lit at its last throttle.
    [InlineData(300.0, "GLIDE", false)]
    [InlineData(2_000.0, "LANDING BURN", true)]
    public void RetroBurn_Stop_CutsTheEngineInTheGlideButNotInTheBurn(double speed, string phase, bool lit)
    {
        using var host = Falling(20_000, speed, -20);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Site(host, 6_000);
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.EntryHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        FlyUntil(vehicle, () => false, 0.3);
        Assert.Equal(phase, GuidanceWindow.ReadMode(vehicle).Phase);
        float before = vehicle.Throttle;

        GuidanceWindow.StopGuidance(vehicle, StopTarget.Registered);
        Assert.Null(EntryGuidanceController.FlightOf(vehicle));
        Assert.Equal(lit, vehicle.Throttle > 0);
        if (lit) Assert.Equal(before, vehicle.Throttle);
    }

    [Theory]
    // BELLY AXIS 5 sweeps the four and flies the one of the most lift over drag: the plate's side.
    [InlineData(0.0, 0.0, 1.0, "+Z")]
    [InlineData(0.0, 1.0, 0.0, "+Y")]
    public void OrbitalEntry_BestBellyAxis_IsTheOneThePlateFaces(double x, double y, double z, string axis)
    {
        using var host = Falling(58_000, 3_050, -1.0, new double3(x, y, z));
        var vehicle = host.Vehicle;
        Site(host, 600_000);
        VehicleAutopilotState.For(vehicle).OrbitalEntryBellyAxis = 5;
        Assert.True(GuidanceWindow.CommitMode(vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = OrbitalEntryController.FlightOf(vehicle)!;
        Assert.True(FlyUntil(vehicle, () => flight.Entry.Phase == Phase.Entry, 20), flight.Entry.Status);
        Assert.Equal(axis, flight.Entry.BellyAxisName);
        Assert.Equal(1 / Math.Tan(55 * Math.PI / 180), flight.Entry.Trim.LiftToDragAt(5), 2);
    }
}
