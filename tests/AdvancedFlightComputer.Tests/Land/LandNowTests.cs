using AdvancedFlightComputer.Api;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;
using Phase = AdvancedFlightComputer.Features.Guidance.LandingGuidanceController.Phase;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>LAND NOW (G-FOLD here) and HOVER, committed through the guidance hub and flown on the vehicle tick.</summary>
[Collection(GameHostCollection.Name)]
public class LandNowTests
{
    private const double Dt = 0.05;

    // The booster lit, the vehicle still in the air above the equator at longitude 0.
    private static GameHost Hovering(double height, double eastM = 0)
    {
        var host = new GameHost();
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        double lon = eastM / GameHost.Radius;
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(),
            new double3(Math.Cos(lon), Math.Sin(lon), 0) * (GameHost.Radius + height), double3.Zero);
        return host;
    }

    private static void Fly(double seconds)
    {
        for (double t = 0; t < seconds; t += Dt)
        {
            var now = Universe.GetElapsedTime();
            Universe.Simulate(new SimStep(now, now + Dt));
            // The test plays a perfect attitude hold of the command (the controller is tested, not the turn).
            foreach (var vehicle in Universe.CurrentSystem!.All.OfType<Vehicle>())
                if (LandingGuidanceController.FlightOf(vehicle) is { } flight && flight.Phase != Phase.Done) vehicle.Attitude = flight.Last.Attitude;
        }
    }

    private static double3 Enu(Vehicle vehicle) =>
        LandingGuidanceController.FrameAt(vehicle.Parent, 0, 0).ToEnu(vehicle.PositionCci);

    [Fact]
    public void Hover_SinksAlongItsSettingsToTheGround_ANudgeDriftingItWithinMaxTilt()
    {
        using var host = Hovering(100);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.TermMaxDescRate, state.TermNudgeStep, state.TermKpL, state.TermMaxTiltDeg) = (3, 1, 1, 2);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.Hover, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        Assert.Equal("HOVER", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;

        Fly(10);
        double3 up = double3.Normalize(host.Vehicle.PositionCci);
        Assert.InRange(double3.Dot(host.Vehicle.VelocityCci, up), -3.1, -2.9);   // MAX DESCENT RATE

        Assert.True(LandingGuidanceController.Nudge(host.Vehicle, east: 2, north: 0, up: 0));
        double tilt = 0;
        for (int i = 0; i < 200; i++) { Fly(Dt); tilt = Math.Max(tilt, Math.Acos(double3.Dot(flight.Last.DirectionCci, up)) * 180 / Math.PI); }
        Assert.InRange(tilt, 1.5, 2.01);                                            // LATERAL KP 1 asks more than MAX TILT gives
        Fly(10);
        var frame = LandingGuidanceController.FrameAt(host.Body, 0, 0);
        var v = frame.VectorToEnu(host.Vehicle.VelocityCci);
        Assert.InRange(v.X, 1.9, 2.1);                                              // the drift settles on the nudge
        Assert.InRange(v.Y, -0.1, 0.1);

        Fly(60);
        Assert.Equal(Phase.Done, flight.Phase);
        Assert.Equal(VehicleSituation.Landed, host.Vehicle.Situation);
        Assert.Equal(0f, host.Vehicle.Throttle);
    }

    [Fact]
    public void LandNowGfold_FromALowHover_PlanEndsOnTheSite_AndTheCommandsFollowIt()
    {
        using var host = Hovering(150, eastM: -60);
        var leg = new KeyframeAnimationModule("LandingLeg", 2);
        host.Vehicle.Parts.Root.Add(leg);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.SiteLatDeg = 0;
        state.SiteLonDeg = 0;
        state.GfoldNodes = 20;
        state.GfoldSolveTimeLimitS = 0;
        // One plan, flown to its end: no re-solve during the descent.
        state.GfoldIntervalS = 60;
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);

        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        for (int i = 0; i < 500 && flight.Phase == Phase.Planning; i++) { Fly(Dt); Thread.Sleep(10); }
        Assert.Equal(Phase.Gfold, flight.Phase);
        Assert.Equal("G-FOLD", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        var plan = flight.Plan!;
        int last = 3 * (plan.Nodes - 1);
        Assert.InRange(Math.Sqrt(plan.Position[last + 1] * plan.Position[last + 1] + plan.Position[last + 2] * plan.Position[last + 2]), 0, 1);
        Assert.Equal(state.GfoldHoverHandoffAltM, plan.Position[last], 1);   // at rest at HOVER FROM, where the hover takes over
        Fly(Dt);
        Assert.False(PlannedTrajectories.Get(host.Vehicle).IsEmpty);

        // The commands follow the plan: the vehicle stays near the planned path down to HOVER FROM, where
        // the hover takes the descent.
        double worst = 0;
        while (flight.Phase == Phase.Gfold)
        {
            Fly(Dt);
            double at = (Universe.GetElapsedSeconds() - flight.PlanStart) / (plan.TimeOfFlight / (plan.Nodes - 1));
            if (at >= plan.Nodes - 1 || flight.Phase != Phase.Gfold) continue;
            double3 Node(int j) => new(plan.Position[3 * j + 1], plan.Position[3 * j + 2], plan.Position[3 * j]);
            double3 planned = Node((int)at) + (Node((int)at + 1) - Node((int)at)) * (at - (int)at);
            worst = Math.Max(worst, (Enu(host.Vehicle) - planned).Length());
        }
        Assert.InRange(worst, 0, 15);
        Assert.Equal("HOVER", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        Assert.InRange(Enu(host.Vehicle).Z, 0, state.GfoldHoverHandoffAltM + 1);
        Assert.Equal(2f, leg.TimeGoal);   // the leg is commanded down before the touchdown

        Fly(60);
        Assert.Equal(Phase.Done, flight.Phase);
        Assert.Equal(VehicleSituation.Landed, host.Vehicle.Situation);
        var down = Enu(host.Vehicle);
        Assert.InRange(Math.Sqrt(down.X * down.X + down.Y * down.Y), 0, 5);
        Assert.Equal(0f, host.Vehicle.Throttle);
    }

    // G-FOLD committed 150 m over a point 60 m west of the site, flown until its first plan is in.
    private static LandingGuidanceController.Flight GfoldPlanned(GameHost host, Action<VehicleAutopilotState> set)
    {
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.SiteLatDeg, state.SiteLonDeg, state.GfoldNodes, state.GfoldSolveTimeLimitS) = (0, 0, 20, 0);
        set(state);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        for (int i = 0; i < 500 && flight.Phase == Phase.Planning; i++) { Fly(Dt); Thread.Sleep(10); }
        Assert.Equal(Phase.Gfold, flight.Phase);
        return flight;
    }

    [Fact]
    public void LandNowGfold_SolvesAgainFromTheStateEveryResolveInterval_AndLandsOnTheSite()
    {
        using var host = Hovering(150, eastM: -60);
        var flight = GfoldPlanned(host, s => s.GfoldIntervalS = 0.5);
        double first = flight.PlanStart;
        // The solves take wall time: the steps give it them.
        for (int i = 0; i < 100 && flight.PlanStart <= first; i++) { Fly(Dt); Thread.Sleep(20); }
        Assert.InRange(flight.PlanStart, first + 0.5, first + 5);
        Fly(60);
        Assert.Equal(Phase.Done, flight.Phase);
        var down = Enu(host.Vehicle);
        Assert.InRange(Math.Sqrt(down.X * down.X + down.Y * down.Y), 0, 5);
    }

    [Fact]
    public void LandNowGfold_ReSolvesForTheSameArrival_KeepingThePlanWhenNoneReachesItThen()
    {
        using var host = Hovering(150, eastM: -60);
        var flight = GfoldPlanned(host, s => s.GfoldIntervalS = 0.5);
        double arrival = flight.PlanStart + flight.Plan!.TimeOfFlight, lon = 3000 / GameHost.Radius;
        // Knocked 3 km east: no plan reaches the site by the arrival from there.
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(Math.Cos(lon), Math.Sin(lon), 0) * (GameHost.Radius + 150), double3.Zero);
        double knocked = Universe.GetElapsedSeconds();
        for (int i = 0; i < 200 && flight.SolvedAt < knocked + 1.5; i++) { Fly(Dt); Thread.Sleep(20); }
        Assert.True(flight.SolvedAt >= knocked + 1.5);
        Assert.Equal(arrival, flight.PlanStart + flight.Plan!.TimeOfFlight, 6);
    }

    [Fact]
    public void LandNowGfold_ReSolvesFromWhereTheCraftWillBe_AndFliesThatPlanFromThenWhenTheWorkerIsLate()
    {
        // Frames that come faster than the worker solves (HostRun's wait:0) flew each re-solve from its start, the
        // craft having flown on meanwhile; the tick that reaches the time it plans from takes it, waiting if need be.
        using var host = Hovering(150, eastM: -60);
        var flight = GfoldPlanned(host, s => s.GfoldIntervalS = 0);
        Fly(Dt);
        var job = flight.Job!;
        Assert.InRange(job.SimTime - Universe.GetElapsedSeconds(), 0.2, 0.3);
        for (int i = 0; i < 20 && flight.PlanStart < job.SimTime; i++) Fly(Dt);
        Assert.Equal(job.SimTime, flight.PlanStart, 6);
        // Its plan starts where the craft is then (a step, Dt, before now).
        var plan = flight.Plan!;
        Assert.InRange((Enu(host.Vehicle) - new double3(plan.Position[1], plan.Position[2], plan.Position[0])).Length(), 0, 0.5);
    }

    [Fact]
    public void LandNowGfold_SolvesNoMoreInItsPlansLastSeconds()
    {
        using var host = Hovering(150, eastM: -60);
        var flight = GfoldPlanned(host, s => s.GfoldIntervalS = 0);
        double arrival = flight.PlanStart + flight.Plan!.TimeOfFlight, lastFrom = flight.PlanStart;
        for (int i = 0; i < 1000 && flight.Phase == Phase.Gfold; i++)
        {
            Fly(Dt);
            Thread.Sleep(10);
            if (flight.Job is { } job) lastFrom = Math.Max(lastFrom, job.SimTime);
        }
        Assert.Equal(Phase.Hover, flight.Phase);
        Assert.InRange(arrival - lastFrom, 3, 60);   // the last re-solve started 3 s or more before the arrival
    }

    [Fact]
    public void LandNowGfold_WhoseSolveOverrunsItsSolveTimeLimit_StillGetsItsFirstPlan()
    {
        // The craft holds while its first plan is solved: SOLVE TIME LIMIT bounds only the re-solves.
        using var host = Hovering(150, eastM: -60);
        Assert.NotNull(GfoldPlanned(host, s => s.GfoldSolveTimeLimitS = 1e-4).Plan);
    }

    [Fact]
    public void LandNowGfold_FirstPlanIsTheSearchsBest_HoweverOftenTheFramesAskForIt()
    {
        // Frames that ask for the plan as fast as they come (HostRun's wait:0) fly the time of flight the
        // search ends on, as frames that ask late do, not the first candidate it offered on the way.
        using var host = Hovering(1500, eastM: -130);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.SiteLatDeg, state.SiteLonDeg, state.GfoldNodes) = (0, 0, 20);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        using var search = new GfoldSolveJob(flight.Request! with { Options = flight.Request.Options with { SolveTimeLimitS = 0 } });
        for (int i = 0; i < 20000 && flight.Phase == Phase.Planning; i++) { Fly(Dt); Thread.Sleep(1); }
        GfoldSolveJob.Result? best;
        bool final;
        while (!search.TryTakeResult(out best, out final) || !final) Thread.Sleep(5);
        Assert.Equal(best!.Trajectory!.TimeOfFlight, flight.Plan!.TimeOfFlight, 6);
    }

    [Fact]
    public void LandNowGfold_CommittedFalling_FirstPlanStartsAtTheRestTheCraftHeldWhileItWasSolved()
    {
        // The hold brings the craft to rest: a plan that starts falling from there leaves it behind a free fall it cannot catch.
        using var host = Hovering(1500, eastM: -130);
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), host.Vehicle.PositionCci, -3 * double3.Normalize(host.Vehicle.PositionCci));
        var plan = GfoldPlanned(host, _ => { }).Plan!;
        Assert.InRange(new double3(plan.Velocity[0], plan.Velocity[1], plan.Velocity[2]).Length(), 0, 1e-3);
    }

    [Theory]
    // COMMAND SMOOTHING: where the first plan takes over from the hold, the throttle steps to the plan's at once, or eases over the time constant.
    [InlineData(0.0, 0.02, 1.0)]
    [InlineData(10.0, 0.0, 0.01)]
    public void LandNowGfold_LowPassesItsCommandsOverCommandSmoothing(double tau, double least, double most)
    {
        using var host = Hovering(150, eastM: -60);
        var flight = GfoldPlanned(host, s => s.GfoldSmoothTau = tau);
        double held = flight.Last.Throttle;
        Fly(Dt);
        Assert.InRange(Math.Abs(flight.Last.Throttle - held), least, most);
    }

    [Fact]
    public void LandNowGfold_FromHigh_CoastsPointedWhereItsBurnWillPush_AndLands()
    {
        using var host = Hovering(2000, eastM: -80);
        var state = VehicleAutopilotState.For(host.Vehicle);
        (state.SiteLatDeg, state.SiteLonDeg, state.GfoldNodes, state.GfoldSolveTimeLimitS) = (0, 0, 20, 0);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        for (int i = 0; i < 500 && flight.Phase == Phase.Planning; i++) { Fly(Dt); Thread.Sleep(10); }
        Assert.Equal(Phase.Gfold, flight.Phase);

        // While the plan coasts at its least thrust (whose direction the solve leaves loose) the craft
        // is kept pointed near vertical, where the burn that follows pushes.
        double coastTilt = 0;
        for (int i = 0; i < 3000 && flight.Phase != Phase.Done; i++)
        {
            Fly(Dt);
            double3 up = double3.Normalize(host.Vehicle.PositionCci);
            if (flight.Phase != Phase.Gfold) continue;
            var plan = flight.Plan!;
            int k = (int)((Universe.GetElapsedSeconds() - flight.PlanStart) / (plan.TimeOfFlight / (plan.Nodes - 1)));
            double thrustN = plan.Mass[k] * Math.Sqrt(Enumerable.Range(3 * k, 3).Sum(j => plan.ThrustAccel[j] * plan.ThrustAccel[j]));
            if (thrustN <= 1.05 * state.GfoldThrottleMin * 250_000)
                coastTilt = Math.Max(coastTilt, Math.Acos(double3.Dot(flight.Last.DirectionCci, up)) * 180 / Math.PI);
        }
        Assert.InRange(coastTilt, 0, 30);
        Assert.Equal(VehicleSituation.Landed, host.Vehicle.Situation);
    }

    [Fact]
    public void LandNow_WithNoLitEngine_IsRefused()
    {
        using var host = new GameHost();
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 500, 0, 0), double3.Zero);
        Assert.False(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false));
        Assert.Equal("REFUSED: G-FOLD: NO LIT ENGINE", GuidanceWindow.RefusedLine);
        Assert.Null(LandingGuidanceController.FlightOf(host.Vehicle));
    }

    // A catch point 40 m up on a tower at the frame's origin; the set site 100 m east.
    private static CatchAim TowerArm(GameHost host) => new()
    {
        Catcher = new Vehicle("Tower", host.Body, new PartTree(new Part("tower", 1000))), Body = host.Body,
        LatDeg = 0, LonDeg = 0, AltitudeM = 40, SetLatDeg = 0, SetLonDeg = 100 / GameHost.Radius * 180 / Math.PI, Name = "ARM",
    };

    [Fact]
    public void Catch_WithTheCatchersWaveOff_ClimbsThenDivertsToTheSetSite()
    {
        using var host = Hovering(60, eastM: -30);
        LandingGuidanceController.SetCatch(host.Vehicle, TowerArm(host));
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.SixDofHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        Fly(90);
        Assert.Equal("TOUCHDOWN", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        var before = Enu(host.Vehicle);
        Assert.InRange(Math.Sqrt(before.X * before.X + before.Y * before.Y), 0, 2);

        ExternalContact.Report(host.Vehicle, ExternalContact.WaveOff, 2);
        Fly(Dt);
        Assert.Equal("WAVE-OFF CLIMB", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        Assert.False(ExternalContact.IsWaveOff(host.Vehicle));   // the report is used up
        double lowest = double.PositiveInfinity;
        for (int i = 0; i < 150; i++) { Fly(1); lowest = Math.Min(lowest, Enu(host.Vehicle).Z); }
        Assert.Equal("WAVE-OFF DIVERT", GuidanceWindow.ReadMode(host.Vehicle).Phase);
        Assert.InRange(lowest, before.Z - 1, double.PositiveInfinity);
        var after = Enu(host.Vehicle);
        Assert.InRange(after.X, 98, 102);
        Assert.InRange(after.Z, 88, 92);
        Assert.Equal(CatchWaveOffPhase.Divert, flight.WaveOff!.Phase);
    }

    [Fact]
    public void Catch_FromAbove_ComesDownOntoThePointNoFasterThanTheSinkCurve_AndEndsOnTheGround()
    {
        using var host = Hovering(400);
        var arm = TowerArm(host);
        arm.AltitudeM = 1;
        LandingGuidanceController.SetCatch(host.Vehicle, arm);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.SixDofHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        double3 up = double3.Normalize(host.Vehicle.PositionCci);
        double lowestThrustUp = 1, fastestDown = 0;
        for (int i = 0; i < 4000 && flight.Phase != Phase.Done; i++)
        {
            Fly(Dt);
            if (flight.Last.Throttle > 0) lowestThrustUp = Math.Min(lowestThrustUp, double3.Dot(flight.Last.DirectionCci, up));
            fastestDown = Math.Max(fastestDown, -double3.Dot(host.Vehicle.VelocityCci, up));
        }
        Assert.InRange(lowestThrustUp, 0.99, 1);
        Assert.InRange(fastestDown, 0, VehicleAutopilotState.For(host.Vehicle).TermMaxDescRate + 0.5);
        Assert.Equal(VehicleSituation.Landed, host.Vehicle.Situation);
        Assert.Equal(0f, host.Vehicle.Throttle);
        var down = Enu(host.Vehicle);
        Assert.InRange(Math.Sqrt(down.X * down.X + down.Y * down.Y), 0, 2);
    }

    [Fact]
    public void Catch_HeldByTheCatcher_EndsAndLetsGo()
    {
        using var host = Hovering(60, eastM: -30);
        LandingGuidanceController.SetCatch(host.Vehicle, TowerArm(host));
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.SixDofHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        Fly(90);
        ExternalContact.Report(host.Vehicle, ExternalContact.Held, 2);
        Fly(Dt);
        Assert.Equal(LandingGuidanceController.Phase.Done, LandingGuidanceController.FlightOf(host.Vehicle)!.Phase);
        Assert.Equal(0f, host.Vehicle.Throttle);
        Assert.False(GuidanceWindow.ReadMode(host.Vehicle).Activity.AnyGuidanceLive);
    }
}
