using AdvancedFlightComputer.Features.Flyby;
using AdvancedFlightComputer.Features.HyperbolicTargets;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Transfer;

/// <summary>
/// Transfers on the HostRun world (a 1000 km body with 9.81 m/s² at the surface) to a moon on a
/// circular 12 000 km orbit, through the mod as the entry class loads it: the transfer session's
/// porkchop and selection, and the planner patches.
/// </summary>
[Collection(GameHostCollection.Name)]
public class TransferTests
{
    private const double Altitude = 200_000;
    internal const double MoonRadius = 12_000_000;

    internal static Celestial AddMoon(GameHost host, double inclinationDeg = 0, string id = "Moonlet", double radius = MoonRadius)
    {
        double v = Math.Sqrt(host.Body.Mu / radius), i = inclinationDeg * Math.PI / 180;
        var moon = new Celestial(id, host.Body.Mass / 100, 250_000, 0, host.Body) { SphereOfInfluence = 1_900_000 };
        moon.SetOrbit(Orbit.CreateFromStateCci(host.Body, Universe.GetElapsedTime(), new double3(radius, 0, 0),
            new double3(0, v * Math.Cos(i), v * Math.Sin(i))));
        Universe.CurrentSystem!.All.Add(moon);
        return moon;
    }

    // Source, destination and SOLVE, then the session's ticks until the best cell is validated.
    internal static void Solve(GameHost host, IOrbiter destination)
    {
        TransferSession.CancelAll();
        TransferSession.SetSource(host.Vehicle);
        TransferSession.SetDestination(destination);
        Assert.Equal("", TransferSession.CalculateRefusal());
        TransferSession.StartCalculation();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (TransferSession.Calculating && DateTime.UtcNow < until)
        {
            TransferSession.Tick();
            Thread.Sleep(2);
        }
        Assert.True(TransferSession.Calculated);
    }

    [Fact]
    public void SolveBetweenCircularOrbitsFindsTheHohmannDepartureAndTimeOfFlight()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = AddMoon(host);
        try
        {
            Solve(host, moon);
            double mu = host.Body.Mu, r1 = GameHost.Radius + Altitude, r2 = MoonRadius;
            double hohmannDv = Math.Sqrt(mu / r1) * (Math.Sqrt(2 * r2 / (r1 + r2)) - 1);
            double hohmannTof = Math.PI * Math.Sqrt(Math.Pow((r1 + r2) / 2, 3) / mu);
            var best = TransferSession.BestDv;
            var cell = TransferSession.ScoreAt(best.X, best.Y)!.Value;
            Assert.InRange(cell.DepartureDv, hohmannDv * 0.99, hohmannDv * 1.03);
            Assert.InRange(cell.Transit.Seconds(), hohmannTof * 0.95, hohmannTof * 1.05);
            // The best cell was validated: its plan meets the moon.
            Assert.Equal(best, TransferSession.Selected);
            Assert.Contains(TransferSession.SelectedEntry.FlightPlan.Patches,
                p => p.EndTransition == PatchTransition.TargetEncounter && p.EncounterBody?.Id == moon.Id);
        }
        finally { TransferSession.CancelAll(); }
    }

    // An object passing the body on a hyperbola (periapsis 5000 km, 1 km/s in excess), at its periapsis
    // periapsisIn seconds from now.
    private static Celestial AddWanderer(GameHost host, double periapsisIn = 20_000)
    {
        double mu = host.Body.Mu, rp = 5_000_000, vInf = 1_000;
        var wanderer = new Celestial("Wanderer", 1e12, 5_000, 0, host.Body);
        var atPeriapsis = Orbit.CreateFromStateCci(host.Body, Universe.GetElapsedTime() + periapsisIn, new double3(0, -rp, 0),
            new double3(Math.Sqrt(vInf * vInf + 2 * mu / rp), 0, 0));
        var now = atPeriapsis.GetStateVectorsAt(Universe.GetElapsedTime());
        wanderer.SetOrbit(Orbit.CreateFromStateCci(host.Body, Universe.GetElapsedTime(), now.PositionCci, now.VelocityCci));
        Universe.CurrentSystem!.All.Add(wanderer);
        return wanderer;
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void AnEscapingObjectIsAddedToThePlannerTargetsOnlyToTheBodyList(bool getAll, bool listed)
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        AddMoon(host);
        var wanderer = AddWanderer(host);
        TransferPlanner.SetSource(host.Vehicle);
        try
        {
            var list = new TransferObject[16];
            int count = 0;
            TransferPlanner.PopulateWithPlanets(list, ref count, getAll);
            Assert.Equal(listed, list.Take(count).Any(o => o.Body == wanderer));
            Assert.Contains(list.Take(count), o => o.Body?.Id == "Moonlet");
            // The session's own destinations offer it as well.
            var destinations = new List<TransferObject>();
            TransferBounds.Destinations(host.Vehicle, destinations);
            Assert.Single(destinations, o => o.Body == wanderer);
        }
        finally { TransferPlanner.SetSource(null); }
    }

    [Theory]
    [InlineData(true)]   // origin unbound: its periapsis stands in for its axis
    [InlineData(false)]  // destination unbound
    public void HohmannFlightOfAnUnboundOrbitUsesItsPeriapsis(bool originUnbound)
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = AddMoon(host);
        var wanderer = AddWanderer(host);
        var (origin, destination) = originUnbound ? (wanderer.Orbit!, moon.Orbit!) : (moon.Orbit!, wanderer.Orbit!);
        double a = (5_000_000 + MoonRadius) / 2;
        double tof = OrbitalTransfers.HohmannFlight(origin, destination).Seconds();
        Assert.Equal(Math.PI * Math.Sqrt(a * a * a / host.Body.Mu), tof, 6);
    }

    [Fact]
    public void BoundOrbitsKeepTheStockHohmannTime()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = AddMoon(host);
        double a = (GameHost.Radius + Altitude + MoonRadius) / 2;
        Assert.Equal(Math.PI * Math.Sqrt(a * a * a / host.Body.Mu),
            OrbitalTransfers.HohmannFlight(host.Vehicle.Orbit!, moon.Orbit!).Seconds(), 6);
    }

    [Fact]
    public void AnEscapingTargetGetsAClosestApproachAndAPastWindowAlertOnce()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var wanderer = AddWanderer(host, periapsisIn: 1_000);
        TimedAlert.Shown.Clear();
        try
        {
            TransferSession.CancelAll();
            TransferSession.SetSource(host.Vehicle);
            TransferSession.SetDestination(wanderer);
            TransferSession.SetDestination(null);
            TransferSession.SetDestination(wanderer);
            Assert.Single(TimedAlert.Shown, t => t.Contains("Wanderer passes its periapsis"));

            // Stock's intercept search needs the target's period; the patch measures the approach.
            var info = TransferSession.Info!;
            var plan = FlightPlan.CreateUninitialized(host.Vehicle.Hash);
            OrbitPointCce point = default;
            double distance = double.MaxValue;
            Assert.True(OrbitalTransfers.BuildFlightPlan(ref plan, info, Universe.GetElapsedTime() + 10, new double3(300, 0, 0), ref point, ref distance));
            Assert.InRange(distance, 1, 20_000_000);
            Assert.Equal(distance, Patch_TryFindIntercept.FindPatchedConicClosestApproach(plan, wanderer, info.MaxTransferTimeOfFlight.Seconds()), 0);
        }
        finally { TransferSession.CancelAll(); }
    }

    [Fact]
    public void CreateBurnQueuesTheDepartureAtTheSelectedTransferAndThenRefusesASecond()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        host.Upper.SetIsActive(host.Vehicle, true);
        var moon = AddMoon(host, inclinationDeg: 5);
        HohmannMultiPassUI.Reset();
        HohmannFlybyUI.Reset();
        InputEvents.BurnUpdateBuffer.Clear();
        try
        {
            Solve(host, moon);
            Assert.Equal("", TransferCommitter.Refusal());
            TransferCommitter.Create();
            var queued = Assert.Single(InputEvents.BurnUpdateBuffer);
            Assert.True(queued.AddBurn);
            InputEvents.Apply();
            var burn = TransferSession.TransferBurn!;
            Assert.Same(queued.Burn, burn);
            Assert.True(host.Vehicle.FlightComputer.BurnPlan.TryGetBurn(burn));
            Assert.Equal(TransferSession.SelectedEntry.TransferData.Start, burn.Time);
            Assert.InRange(burn.DeltaVVlf.Length(), 900, 1_200);
            Assert.Equal("TRANSFER CREATED", TransferCommitter.Refusal());
        }
        finally { TransferSession.CancelAll(); InputEvents.BurnUpdateBuffer.Clear(); }
    }

    [Theory]
    [InlineData(1.0, false)]  // the departure as solved meets the moon
    [InlineData(0.9, true)]   // flown 10 % short, its arc stays well inside the moon's orbit
    [InlineData(1.1, false)]  // flown 10 % long, its near-parabolic arc (a 15-year period) still passes the moon
    public void ACorrectionIsOfferedOnlyForADepartureThatMissesAnInclinedMoon(double flown, bool offered)
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        host.Upper.SetIsActive(host.Vehicle, true);
        var moon = AddMoon(host, inclinationDeg: 5);
        HohmannMultiPassUI.Reset();
        HohmannFlybyUI.Reset();
        InputEvents.BurnUpdateBuffer.Clear();
        try
        {
            Solve(host, moon);
            var data = TransferSession.SelectedEntry.TransferData;
            var patch = host.Vehicle.FlightPlan.TryFindPatch(data.Start)!;
            var burn = Burn.Create(patch.Orbit.GetPointAt(data.Start), data.Start.Seconds(), data.TransferDvVlf * flown, patch, host.Vehicle);
            InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { Burn = burn, FlightComputer = host.Vehicle.FlightComputer, AddBurn = true });
            InputEvents.Apply();
            TransferSession.OnCreated(burn);
            Assert.Equal(offered, TransferSession.CorrectionOffered);
            TransferSession.StartCorrection();
            var until = DateTime.UtcNow.AddSeconds(30);
            while (TransferSession.CorrectionCalculating && DateTime.UtcNow < until) Thread.Sleep(5);
            TransferSession.Tick();
            // Made, it is offered no more, though its burn is only queued yet.
            Assert.False(TransferSession.CorrectionOffered);
            // The correction burn is queued for the flight computer as CREATE BURN queues the departure,
            // solved on the transfer orbit: after the departure, not on the parking orbit before it.
            Assert.Equal(offered ? 1 : 0, InputEvents.BurnUpdateBuffer.Count(u => u.AddBurn));
            Assert.All(InputEvents.BurnUpdateBuffer.Where(u => u.AddBurn), u => Assert.True(u.Burn!.Time > burn.Time));
        }
        finally { TransferSession.CancelAll(); InputEvents.BurnUpdateBuffer.Clear(); }
    }

    [Fact]
    public void AFlybyDepartureAimsAtTheAskedPeriapsisWhereItsConicAtTheMoonBegins()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = AddMoon(host, inclinationDeg: 5);
        HohmannMultiPassUI.Reset();
        HohmannFlybyUI.Reset();
        try
        {
            Solve(host, moon);
            HohmannFlybyUI.Enabled = true;
            HohmannFlybyUI.PeriapsisAltitudeM = 100_000;
            Assert.True(HohmannFlybyUI.TryGetArmed(host.Vehicle, out var armed));
            // The page's preview follows the departure into the moon's sphere: its periapsis is the asked one.
            var preview = HohmannFlybyUI.BuildPreview(host.Vehicle, moon, moon, armed, out _, surface: false);
            Assert.True(CourseCorrector.OnCourse(preview.PeriapsisRadius!.Value, moon, 100_000), $"{preview.PeriapsisRadius}");
        }
        finally { TransferSession.CancelAll(); HohmannFlybyUI.Reset(); }
    }


    [Fact]
    public void AFlybyDepartureIsFollowedUpOnceItsBurnIsFlownAndTheCraftEntersTheMoon()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        host.Upper.SetIsActive(host.Vehicle, true);
        host.Booster.SetIsActive(host.Vehicle, true); // the whole craft: enough for the ~1 km/s departure
        var moon = AddMoon(host);
        HohmannMultiPassUI.Reset();
        HohmannFlybyUI.Reset();
        FlybyCourse.Reset();
        InputEvents.BurnUpdateBuffer.Clear();
        try
        {
            Solve(host, moon);
            HohmannFlybyUI.Enabled = true;
            HohmannFlybyUI.PeriapsisAltitudeM = 100_000;
            Assert.True(HohmannFlybyUI.TryGetArmed(host.Vehicle, out var armed));
            Assert.Equal(moon.MeanRadius + 100_000, armed.TargetPeRadiusMeters);
            Assert.Equal("", TransferCommitter.Refusal());
            TransferCommitter.Create();
            Assert.True(FlybyCourse.Follows(host.Vehicle));
            Assert.Equal(FlybyCourseStage.Departure, FlybyCourse.Stage);

            host.FlyStockAuto(4_000, fineStep: 0.05, done: () => FlybyCourse.Stage != FlybyCourseStage.Departure);
            Assert.Equal(FlybyCourseStage.Check, FlybyCourse.Stage);
            // The course is read 30 s and 30 ticks after the burn: on course, a correction, or why none.
            host.FlyStockAuto(120, fineStep: 0.05, done: () => FlybyCourse.Stage != FlybyCourseStage.Check);
            Assert.NotEqual(FlybyCourseStage.Check, FlybyCourse.Stage);
            // The craft's live plan goes on into the moon's sphere, where the follow-up reads the periapsis.
            Assert.Contains("PERIAPSIS AT MOONLET", FlybyCourse.LastResult);
            // Flown on, the craft becomes the moon's, and its plan's first conic is the flyby about it.
            host.FlyStockAuto(20_000, fineStep: 0.05, done: () => host.Vehicle.Parent == moon);
            Assert.Same(moon, host.Vehicle.Parent);
            Assert.InRange(MoonInjectionPlanner.PredictedPeriapsisRadius(host.Vehicle, moon) - moon.MeanRadius, 50_000, 150_000);
        }
        finally { TransferSession.CancelAll(); FlybyCourse.Reset(); HohmannFlybyUI.Reset(); InputEvents.BurnUpdateBuffer.Clear(); }
    }
}
