/*
 * Checks how burns are planned from a staged vehicle and how a finite burn is refined to reach an
 * orbit goal. The first test stages the booster of the default host vehicle and checks each
 * phase's thrust, start mass and duration. It also checks that the phase list is cached: the
 * Recomputes counter stays put on a repeat call and rises once after a propellant change. The
 * theory refines a 200 m/s burn for either goal and flies it with FiniteBurnPredictor, then
 * compares the result with the orbit the impulsive burn would give.
 */
using AdvancedFlightComputer.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Core;

[Collection(GameHostCollection.Name)]
public class BurnTests
{
    [Fact]
    public void BurnPhasesFollowTheStagedSequence()
    {
        using var host = new GameHost(loadMod: false);
        var vehicle = host.Vehicle;
        // No engine lit: the stock phases (none).
        Assert.Equal(0, PlannedBurnPhases.For(vehicle).Length);

        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        var phases = PlannedBurnPhases.For(vehicle).ToArray();
        Assert.Equal(2, phases.Length);
        // booster: 250 kN at 2500 m/s from 11490 kg until its 8 t are gone
        Assert.Equal(250_000f, phases[0].Thrust);
        Assert.Equal(11_490, phases[0].StartMass, 6);
        Assert.Equal(80, phases[0].Duration, 6);
        // then the booster drops (1 t dry) and the upper stage burns its 2 t
        Assert.Equal(60_000f, phases[1].Thrust);
        Assert.Equal(2_490, phases[1].StartMass, 6);
        Assert.Equal(100, phases[1].Duration, 6);

        // An unchanged call must not recompute, so the counter read here must still match after
        // the next call.
        int recomputes = PlannedBurnPhases.Recomputes;
        PlannedBurnPhases.For(vehicle);
        Assert.Equal(recomputes, PlannedBurnPhases.Recomputes);
        var tank = vehicle.Parts.Tanks.Modules[^1];
        // Taking 100 kg from the last tank must change the vehicle's mass, so the cached phases
        // are rebuilt and the start mass drops to 11,390 kg.
        vehicle.Parts.SetPropellant(tank, vehicle.Parts.PropellantOf(tank) - 100);
        Assert.Equal(11_390, PlannedBurnPhases.For(vehicle)[0].StartMass, 6);
        Assert.Equal(recomputes + 1, PlannedBurnPhases.Recomputes);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConicSizeGoalIsReachedByTheFiniteBurn(bool period)
    {
        var kind = period ? FiniteBurnGoalKind.Period : FiniteBurnGoalKind.Apsis;
        var body = new Celestial("Homeworld", 1.47e23, 1_000_000, 0);
        double r = 1_200_000;
        // The circular speed is sqrt(mu/r), so the burn starts from a circular orbit.
        var orbit = Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(r, 0, 0), new double3(0, Math.Sqrt(body.Mu / r), 0));
        // a weak engine: a 200 m/s prograde burn takes about a minute
        FiniteBurnPhase[] phases = [new FiniteBurnPhase(20_000, 8, 6_000, 500, false)];
        var time = new UniverseTime(600);
        var dv = new double3(200, 0, 0);

        // Refine returns the ignition time and the adjusted delta-v; the assertions below show
        // that for these goals the ignition time comes back unchanged.
        var (at, refined) = FiniteBurns.Refine(orbit, time, dv, phases, new FiniteBurnGoal(kind));

        var impulsive = orbit.GetStateVectorsAt(time);
        var target = Orbit.CreateFromStateCci(body, time, impulsive.PositionCci,
            impulsive.VelocityCci + FiniteBurns.VlfToCci(orbit, time, dv));
        var end = FiniteBurnPredictor.Predict(orbit, at, refined, phases);
        var flown = Orbit.CreateFromStateCci(body, end.End, end.PositionCci, end.VelocityCci);
        // The period goal is judged by the semi-major axis, which fixes the period, and the apsis
        // goal by the apoapsis.
        double wanted = kind == FiniteBurnGoalKind.Period ? target.SemiMajorAxis : target.Apoapsis;
        double got = kind == FiniteBurnGoalKind.Period ? flown.SemiMajorAxis : flown.Apoapsis;
        Assert.Equal(time, at);
        // Within 1 m of the impulsive target.
        Assert.True(Math.Abs(got - wanted) < 1.0, $"wanted {wanted}, got {got}");
        // the impulsive delta-v alone misses by far more
        var plain = FiniteBurnPredictor.Predict(orbit, time, dv, phases);
        var plainOrbit = Orbit.CreateFromStateCci(body, plain.End, plain.PositionCci, plain.VelocityCci);
        Assert.True(Math.Abs((kind == FiniteBurnGoalKind.Period ? plainOrbit.SemiMajorAxis : plainOrbit.Apoapsis) - wanted) > 10);
    }

    [Fact]
    public void WithoutThrustTheImpulsiveBurnComesBack()
    {
        var body = new Celestial("Homeworld", 1.47e23, 1_000_000, 0);
        var orbit = Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(1_200_000, 0, 0), new double3(0, 2_800, 0));
        var dv = new double3(50, 0, 0);
        // With no burn phases there is nothing to integrate, so the requested time and delta-v
        // must come back as they were.
        var result = FiniteBurns.Refine(orbit, new UniverseTime(10), dv, ReadOnlySpan<FiniteBurnPhase>.Empty, FiniteBurnGoal.Circular);
        Assert.Equal((new UniverseTime(10), dv), result);
    }
}
