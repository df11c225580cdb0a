using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Maneuver;

/// <summary>
/// The MANEUVER tools on the HostRun world (a 1000 km body with 9.81 m/s² at the surface): the form's
/// inputs, the impulsive burn of each tool against two-body mechanics, and CREATE BURN's node.
/// </summary>
[Collection(GameHostCollection.Name)]
public class OrbitToolTests
{
    private const double Pe = 200_000, Ap = 400_000;

    // The vehicle at the periapsis of a Pe x Ap orbit (altitudes), inclined by incDeg about the X axis.
    private static void PlaceOnOrbit(GameHost host, double peAlt, double apAlt, double incDeg = 0)
    {
        double mu = host.Body.Mu, rp = GameHost.Radius + peAlt, ra = GameHost.Radius + apAlt;
        double vp = Math.Sqrt(2 * mu * ra / (rp * (rp + ra)));
        double inc = incDeg * Math.PI / 180;
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(rp, 0, 0),
            new double3(0, vp * Math.Cos(inc), vp * Math.Sin(inc)));
    }

    private static OrbitManeuvers.ManeuverResult? Compute(GameHost host, string key)
    {
        var source = host.Vehicle;
        var basis = PlanningBasis.For(source);
        OrbitToolForm.ApplyInputs(key, source, basis, CraftSituation.Orbit);
        var orbit = basis.Orbit;
        return key switch
        {
            OrbitToolCatalog.KeyCircularizeApoapsis => OrbitManeuvers.ComputeCircularize(orbit, true, basis.Earliest),
            OrbitToolCatalog.KeyCircularizePeriapsis => OrbitManeuvers.ComputeCircularize(orbit, false, basis.Earliest),
            OrbitToolCatalog.KeySetPeriapsis => OrbitManeuvers.ComputeSetPeriapsis(orbit, OrbitToolForm.TargetAltitude, GameHost.Radius, basis.Earliest),
            OrbitToolCatalog.KeySetApoapsis => OrbitManeuvers.ComputeSetApoapsis(orbit, OrbitToolForm.TargetAltitude, GameHost.Radius, basis.Earliest),
            OrbitToolCatalog.KeySetInclination => OrbitManeuvers.ComputeSetInclination(orbit, OrbitToolForm.TargetInclinationRad,
                OrbitToolForm.UseDescendingNode, basis.Earliest, OrbitToolForm.InclinationRef),
            _ => OrbitManeuvers.ComputeMatchInclination(orbit, OrbitToolForm.GetSelectedTargetOrbit()!, OrbitToolForm.UseDescendingNode, basis.Earliest),
        };
    }

    private static Orbit After(Orbit before, OrbitManeuvers.ManeuverResult burn)
    {
        var at = before.GetStateVectorsAt(burn.BurnTime);
        return Orbit.CreateFromStateCci(before.Parent, burn.BurnTime, at.PositionCci, at.VelocityCci + burn.DvCci);
    }

    // The speed on an orbit through radius r with the other apsis at other (vis-viva).
    private static double Speed(double mu, double r, double other) => Math.Sqrt(2 * mu * other / (r * (r + other)));

    [Theory]
    [InlineData(OrbitToolCatalog.KeyCircularizeApoapsis, 0.0, Ap, Ap, Ap)]
    [InlineData(OrbitToolCatalog.KeyCircularizePeriapsis, 0.0, Pe, Pe, Pe)]
    [InlineData(OrbitToolCatalog.KeySetPeriapsis, 300_000.0, Ap, 300_000.0, Ap)]
    [InlineData(OrbitToolCatalog.KeySetApoapsis, 1_000_000.0, Pe, Pe, 1_000_000.0)]
    public void ApsisToolsBurnTheVisVivaDeltaVAtTheApsis(string key, double target, double burnAlt, double newPe, double newAp)
    {
        using var host = new GameHost(loadMod: false);
        OrbitToolForm.Reset();
        PlaceOnOrbit(host, Pe, Ap);
        OrbitToolForm.ApplyInputs(key, host.Vehicle, PlanningBasis.For(host.Vehicle), CraftSituation.Orbit);
        OrbitToolForm.TargetAltitude = target;
        var before = host.Vehicle.Orbit!;

        var burn = Compute(host, key)!.Value;

        double mu = host.Body.Mu, r = GameHost.Radius + burnAlt;
        double other = GameHost.Radius + (burnAlt == Ap ? Pe : Ap);
        double goalOther = GameHost.Radius + (burnAlt == newPe ? newAp : newPe);
        double expected = Speed(mu, r, goalOther) - Speed(mu, r, other);
        Assert.Equal(r, before.GetStateVectorsAt(burn.BurnTime).PositionCci.Length(), 1e-3 * r);
        Assert.Equal(expected, burn.DvCci.Length() * Math.Sign(burn.DvVlf.X), 1e-3);
        // all of it prograde (or retrograde) in the velocity-local frame
        Assert.Equal(Math.Abs(expected), Math.Abs(burn.DvVlf.X), 1e-3);
        var after = After(before, burn);
        Assert.Equal(GameHost.Radius + newPe, after.Periapsis, 1.0);
        Assert.Equal(GameHost.Radius + newAp, after.Apoapsis, 1.0);
        Assert.Equal("", OrbitToolForm.Problem);
    }

    [Theory]
    // from 10° to 40° at the descending node (the ascending node of this orbit is +X)
    [InlineData(10.0, 40.0, true)]
    // an equatorial orbit has no node line: it turns where it is at the earliest time
    [InlineData(0.0, 30.0, false)]
    public void SetInclinationTurnsTheOrbitAtTheNodeByTwoVSinHalfTheChange(double fromDeg, double goalDeg, bool descending)
    {
        using var host = new GameHost(loadMod: false);
        OrbitToolForm.Reset();
        PlaceOnOrbit(host, 300_000, 300_000, incDeg: fromDeg);
        OrbitToolForm.ApplyInputs(OrbitToolCatalog.KeySetInclination, host.Vehicle, PlanningBasis.For(host.Vehicle), CraftSituation.Orbit);
        // the seed is the next five-degree ring at least a degree away
        Assert.Equal(fromDeg + 5, OrbitToolForm.TargetInclinationRad * 180 / Math.PI, 9);
        OrbitToolForm.TargetInclinationRad = goalDeg * Math.PI / 180;
        OrbitToolForm.UseDescendingNode = descending;
        var before = host.Vehicle.Orbit!;

        var burn = Compute(host, OrbitToolCatalog.KeySetInclination)!.Value;

        double v = Math.Sqrt(host.Body.Mu / (GameHost.Radius + 300_000));
        Assert.Equal(2 * v * Math.Sin((goalDeg - fromDeg) / 2 * Math.PI / 180), burn.DvCci.Length(), 1e-3);
        var at = before.GetStateVectorsAt(burn.BurnTime).PositionCci;
        Assert.True(Math.Abs(at.Z) < 10.0 && (at.X < 0) == descending, $"burn point {at.X} {at.Y} {at.Z}");
        var after = After(before, burn);
        Assert.Equal(goalDeg, after.Inclination * 180 / Math.PI, 6);
        Assert.Equal(before.SemiMajorAxis, after.SemiMajorAxis, 1.0);
    }

    [Fact]
    public void MatchInclinationTurnsIntoTheTargetPlane()
    {
        using var host = new GameHost(loadMod: false);
        OrbitToolForm.Reset();
        PlaceOnOrbit(host, 300_000, 300_000, incDeg: 5);
        // a second craft on a 25° orbit whose ascending node is +Y
        double r = GameHost.Radius + 500_000, vt = Math.Sqrt(host.Body.Mu / r), it = 25 * Math.PI / 180;
        var station = new Vehicle("Station", host.Body, new PartTree(new Part("core", 1_000)));
        Universe.CurrentSystem!.All.Add(station);
        station.PlaceInFlight(Universe.GetElapsedTime(), new double3(0, r, 0), new double3(-vt * Math.Cos(it), 0, vt * Math.Sin(it)));
        OrbitToolForm.ApplyInputs(OrbitToolCatalog.KeyMatchInclination, host.Vehicle, PlanningBasis.For(host.Vehicle), CraftSituation.Orbit);
        Assert.Equal("Station", OrbitToolForm.GetSelectedTargetOrbiter()?.Id);
        var before = host.Vehicle.Orbit!;

        var burn = Compute(host, OrbitToolCatalog.KeyMatchInclination)!.Value;

        double3 n = before.GetOrbitNormalCci(), t = station.Orbit!.GetOrbitNormalCci();
        double relative = Math.Acos(double3.Dot(n, t));
        double v = Math.Sqrt(host.Body.Mu / (GameHost.Radius + 300_000));
        Assert.Equal(2 * v * Math.Sin(relative / 2), burn.DvCci.Length(), 1e-3);
        var after = After(before, burn);
        Assert.True(double3.Dot(after.GetOrbitNormalCci(), t) > 1 - 1e-12);
        Assert.Equal("", OrbitToolForm.Problem);
    }

    public static TheoryData<string, double, string, bool> Refusals => new()
    {
        // an inclination outside 0..180 cannot be reached by any turn of the plane
        { OrbitToolCatalog.KeySetInclination, 200.0, OrbitToolForm.IncOutOfRange, true },
        { OrbitToolCatalog.KeySetInclination, 10.0, PageText.AtTargetInclination, false },
        // a periapsis above the apoapsis, an apoapsis below the periapsis
        { OrbitToolCatalog.KeySetPeriapsis, 500_000.0, OrbitToolForm.PeAboveAp, true },
        { OrbitToolCatalog.KeySetApoapsis, 100_000.0, OrbitToolForm.ApBelowPe, true },
        { OrbitToolCatalog.KeySetApoapsis, Ap, OrbitToolForm.AtTargetAp, false },
        // no other craft or moon around the body
        { OrbitToolCatalog.KeyMatchInclination, 0.0, OrbitToolForm.NoTarget, false },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void UnreachableGoalsAreRefusedWithTheFormsProblem(string key, double goal, string problem, bool noManeuver)
    {
        using var host = new GameHost(loadMod: false);
        OrbitToolForm.Reset();
        PlaceOnOrbit(host, Pe, Ap, incDeg: 10);
        var basis = PlanningBasis.For(host.Vehicle);
        OrbitToolForm.ApplyInputs(key, host.Vehicle, basis, CraftSituation.Orbit);
        OrbitToolForm.TargetAltitude = goal;
        OrbitToolForm.TargetInclinationRad = goal * Math.PI / 180;

        OrbitToolForm.ApplyInputs(key, host.Vehicle, basis, CraftSituation.Orbit);

        Assert.Equal(problem, OrbitToolForm.Problem);
        // a goal out of reach gives no maneuver, so the page's refusal is the form's problem
        if (noManeuver)
            Assert.Null(Compute(host, key));
    }

    [Fact]
    public void ARecheckSeedsAgainOnlyAFieldThatNoLongerFits()
    {
        using var host = new GameHost(loadMod: false);
        OrbitToolForm.Reset();
        PlaceOnOrbit(host, Pe, Ap);
        string key = OrbitToolCatalog.KeySetApoapsis;
        OrbitToolForm.ApplyInputs(key, host.Vehicle, PlanningBasis.For(host.Vehicle), CraftSituation.Orbit);
        Assert.Equal(ManeuverSeed.ApoapsisKm(200, 400, OrbitToolForm.ApseMarginKm) * 1000, OrbitToolForm.TargetAltitude, 6);

        // a value the player typed that still fits stays through a recheck
        OrbitToolForm.TargetAltitude = 650_000;
        OrbitToolForm.RecheckSeed();
        OrbitToolForm.ApplyInputs(key, host.Vehicle, PlanningBasis.For(host.Vehicle), CraftSituation.Orbit);
        Assert.Equal(650_000, OrbitToolForm.TargetAltitude);

        // the orbit grew past it: the recheck seeds it again, above the new apoapsis
        PlaceOnOrbit(host, 700_000, 700_000);
        OrbitToolForm.RecheckSeed();
        OrbitToolForm.ApplyInputs(key, host.Vehicle, PlanningBasis.For(host.Vehicle), CraftSituation.Orbit);
        Assert.True(OrbitToolForm.TargetAltitude > 700_000);
        Assert.Equal("", OrbitToolForm.Problem);
    }

    [Fact]
    public void CreateBurnPutsOneRefinedNodeOnTheFlightPlan()
    {
        using var host = new GameHost(loadMod: false);
        OrbitToolForm.Reset();
        PlaceOnOrbit(host, Pe, Ap);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        vehicle.Throttle = 0;
        string key = OrbitToolCatalog.KeyCircularizeApoapsis;
        var basis = PlanningBasis.For(vehicle);
        var impulsive = Compute(host, key)!.Value;
        var goal = FiniteBurnGoal.Circular;
        var refined = OrbitManeuvers.RefineForFiniteBurn(basis.Orbit, in impulsive, FiniteBurns.FullThrottlePhases(vehicle), in goal, basis.Earliest);
        // the finite burn is not the impulsive one, and ends on a circular orbit
        Assert.NotEqual(impulsive.DvVlf, refined.DvVlf);
        var end = FiniteBurnPredictor.Predict(basis.Orbit, refined.BurnTime, refined.DvVlf, FiniteBurns.FullThrottlePhases(vehicle));
        Assert.True(Orbit.CreateFromStateCci(host.Body, end.End, end.PositionCci, end.VelocityCci).Eccentricity < 1e-3);

        var queued = MultiPassCommitter.QueueAddBurn(vehicle, refined.BurnTime, refined.DvVlf, basis.Plan);
        Assert.NotNull(queued);
        Assert.Equal(0, vehicle.FlightComputer.BurnPlan.BurnCount);
        host.Frame();

        Assert.Equal(1, vehicle.FlightComputer.BurnPlan.BurnCount);
        var node = vehicle.FlightComputer.BurnPlan.FindFirstExecutableBurn()!;
        Assert.Same(queued, node);
        Assert.Equal(refined.BurnTime, node.Time);
        Assert.Equal(refined.DvVlf, node.DeltaVVlf);
        Assert.False(node.IsGizmoActive);

        // the next tool plans from the orbit after this burn
        var next = PlanningBasis.For(vehicle);
        Assert.True(next.IsChained);
        Assert.True(next.Orbit.Eccentricity < 1e-3);
        Assert.True(next.Earliest >= node.Time);
    }

    [Fact]
    public void CreateBurnQueuesNothingWhereNoPatchHoldsTheTime()
    {
        using var host = new GameHost(loadMod: false);
        // landed: the craft has no trajectory to put a node on
        Assert.Null(MultiPassCommitter.QueueAddBurn(host.Vehicle, new UniverseTime(600), new double3(100, 0, 0), null));
        host.Frame();
        Assert.Equal(0, host.Vehicle.FlightComputer.BurnPlan.BurnCount);
    }
}
