/*
 * Checks the rules split burns depend on, mostly without flying a whole run. It covers the loss
 * fraction in MultiPassLoss, the per-pass share from IntentPass.Share, and the pass previews
 * MultiPassUI.Preview leaves in MultiPassPreviewCache. It also covers the ways a run ends when its
 * node or craft goes away, the Hohmann departure, and the staged-burn sequence state. OnOrbit
 * resets the static UI, registry, burn buffer and form state first, because these outlive each
 * GameHost.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.MultiPass;

/// <summary>The rules the split burns rest on: the loss model, the split shares, the preview and the run's error paths.</summary>
[Collection(GameHostCollection.Name)]
public class MultiPassRuleTests
{
    private static GameHost OnOrbit(double altitude = 200_000)
    {
        var host = new GameHost();
        host.Orbit(altitude);
        host.Upper.SetIsActive(host.Vehicle, true);
        MultiPassUI.Reset();
        // nothing of an earlier test's run or queued burns
        MultiPassRegistry.Remove(host.Vehicle.Id);
        InputEvents.BurnUpdateBuffer.Clear();
        OrbitToolForm.Reset();
        return host;
    }

    /// <summary>
    /// The expected values follow 1 − sin(πf)/(πf), the mean cosine over an arc of 2πf centred on
    /// the burn point. At f = 0.5, sin(π/2)/(π/2) = 2/π. At f = 1.5 the formula would go past 1,
    /// and the theory expects 1. Zero, negative and NaN inputs give no loss.
    /// </summary>
    [Theory]
    [InlineData(0.0, 0.0)]
    [InlineData(-0.2, 0.0)]
    [InlineData(double.NaN, 0.0)]
    [InlineData(1e-6, 1.6449340668482264e-12)] // (pi·f)²/6 where the difference would lose its digits
    [InlineData(0.5, 0.36338022763241865)]      // 1 - 2/pi: half an orbit
    [InlineData(1.5, 1.0)]                      // a whole orbit or more gains nothing
    public void FiniteBurnLossIsOneLessTheMeanCosineOfTheArc(double burnOverPeriod, double expected)
    {
        // Compared to 12 decimal places, so the tiny-f case must keep its significant digits.
        Assert.Equal(expected, MultiPassLoss.FiniteBurnLossFraction(burnOverPeriod), 12);
    }

    [Fact]
    public void EqualBurnTimeGivesTheHeavyFirstPassLessThanAnEqualShareAndTheLastPassTheRest()
    {
        // 60 kN at 3000 m/s exhaust on 11.5 t, 2 t of it propellant
        FiniteBurnPhase[] phases = [new(60_000f, 20f, 11_490, 100, false)];
        // The total to split is 500 m/s over three passes.
        double total = 500;

        // EqualDv gives each pass a plain third. EqualBurnTime gives each pass an equal share of
        // the burn seconds, so the first pass, burning at the heaviest mass, gets less Δv.
        double equalDv = IntentPass.Share(phases, total, 3, SplitMode.EqualDv);
        double equalTime = IntentPass.Share(phases, total, 3, SplitMode.EqualBurnTime);

        Assert.Equal(total / 3, equalDv, 9);
        // The accepted range is 0.9·500/3 = 150 m/s up to 500/3 − 1 ≈ 165.67 m/s.
        Assert.InRange(equalTime, 0.9 * total / 3, total / 3 - 1);
        Assert.Equal(MultiPassForwardChainPlanner.BurnSeconds(phases, total) / 3,
            MultiPassForwardChainPlanner.BurnSeconds(phases, equalTime), 6);
        // With one pass, the share is the whole total.
        Assert.Equal(total, IntentPass.Share(phases, total, 1, SplitMode.EqualBurnTime));
    }

    /// <summary>
    /// Start with two passes queues the first pass node. The frame moves it onto the flight plan,
    /// and removing it then ends the run with an alert on the next frame.
    /// </summary>
    [Fact]
    public void PassNodeDeletedBeforeItFliesEndsTheRun()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        OrbitToolForm.TargetAltitude = 1_500_000;
        MultiPassUI.PassCount = 2;
        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        Assert.True(MultiPassRegistry.TryGet(vehicle.Id, out var run));
        host.Frame();

        vehicle.FlightComputer.RemoveBurn(run.CurrentBurn!);
        host.Frame();

        Assert.False(MultiPassRegistry.Has(vehicle.Id));
        Assert.Contains(TimedAlert.Shown, a => a.Contains("left the flight plan before it was flown"));
    }

    /// <summary>
    /// Disposing the craft alone must drop its run. The burn buffer is then cleared of the update
    /// Start queued for the now-gone craft.
    /// </summary>
    [Fact]
    public void CraftLeavingTheGameEndsItsRun()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        OrbitToolForm.TargetAltitude = 1_500_000;
        MultiPassUI.PassCount = 2;
        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        Assert.True(MultiPassRegistry.Has(vehicle.Id));

        vehicle.Dispose();

        Assert.False(MultiPassRegistry.Has(vehicle.Id));
        InputEvents.BurnUpdateBuffer.Clear();
    }

    /// <summary>
    /// Splits a single set-apoapsis burn, planned from 60 s ahead, into three previewed passes.
    /// Their Δv adds up to the single burn. Each later pass fires at the single burn's radius,
    /// within 0.2%, on the orbit the previous pass leaves, and at least 0.9 of that orbit's period
    /// later.
    /// </summary>
    [Fact]
    public void PreviewPlansEveryPassAtTheBurnPointAndArmsTheTool()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        var single = OrbitManeuvers.ComputeSetApoapsis(vehicle.Orbit!, 1_500_000, GameHost.Radius, Universe.GetElapsedTime() + 60)!.Value;
        MultiPassUI.PassCount = 3;

        MultiPassUI.Preview(vehicle, in single, OrbitToolCatalog.KeySetApoapsis, inSpace: true);

        PassPreview[] passes = MultiPassPreviewCache.PreviewPasses;
        Assert.Equal(3, passes.Length);
        Assert.True(MultiPassUI.IsArmed(OrbitToolCatalog.KeySetApoapsis));
        Assert.False(MultiPassUI.IsArmed(OrbitToolCatalog.KeySetPeriapsis));
        Assert.Equal(single.DvVlf.Length(), passes.Sum(p => p.DvVlf.Length()), 6);
        double r = vehicle.Orbit!.GetStateVectorsAt(single.BurnTime).PositionCci.Length();
        for (int i = 1; i < passes.Length; i++)
        {
            Orbit before = passes[i - 1].FlightPlan!.Patches[^1].Orbit;
            Assert.Equal(r, before.GetStateVectorsAt(passes[i].BurnTime).PositionCci.Length(), 0.002 * r);
            Assert.True(passes[i].BurnTime > passes[i - 1].BurnTime + 0.9 * before.Period);
        }
        // The last pass's plan is the one MultiPassUI exposes. With enough fuel, there is no fuel
        // fact.
        Assert.Same(passes[^1].FlightPlan, MultiPassUI.LastPassFlightPlan);
        Assert.Equal("", MultiPassUI.FuelShortFact(OrbitToolCatalog.KeySetApoapsis, single.DvCci.Length()));
    }

    [Fact]
    public void PreviewOfASplitShortOfFuelGivesTheFuelFact()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        // Tanks over 5000 kg capacity are emptied and the smaller ones keep 100 kg, so the
        // on-board Δv falls short of the burn.
        foreach (Tank tank in vehicle.Parts.Modules.Get<Tank>())
            vehicle.Parts.SetPropellant(tank, tank.CapacityKg > 5_000 ? 0 : 100);
        var single = OrbitManeuvers.ComputeSetApoapsis(vehicle.Orbit!, 1_500_000, GameHost.Radius, Universe.GetElapsedTime() + 60)!.Value;
        MultiPassUI.PassCount = 2;

        MultiPassUI.Preview(vehicle, in single, OrbitToolCatalog.KeySetApoapsis, inSpace: true);

        string fact = MultiPassUI.FuelShortFact(OrbitToolCatalog.KeySetApoapsis, single.DvCci.Length());
        double onBoard = MultiPassForwardChainPlanner.OnBoardDv(FiniteBurns.FullThrottlePhases(vehicle));
        // The fact is PageText.FuelShort built from the single burn's Δv and the on-board Δv.
        Assert.Equal(PageText.FuelShort(single.DvVlf.Length(), onBoard), fact, ignoreCase: false);
    }

    [Fact]
    public void RunningPassesListTheWaitingNodeThenThePassesStillToBeQueued()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        OrbitToolForm.TargetAltitude = 1_500_000;
        MultiPassUI.PassCount = 3;
        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        Assert.True(MultiPassRegistry.TryGet(vehicle.Id, out var run));

        // The first row mirrors the node the run has queued; the rows after it are passes not yet
        // queued, each later than the one before.
        PassPreview[] rows = MultiPassUI.RunningPasses(vehicle, run);

        Assert.Equal(3, rows.Length);
        Assert.Equal(run.CurrentBurn!.Time, rows[0].BurnTime);
        Assert.Equal(run.CurrentBurn.DeltaVVlf, rows[0].DvVlf);
        Assert.True(rows[1].BurnTime > rows[0].BurnTime && rows[2].BurnTime > rows[1].BurnTime);
        MultiPassController.Cancel(vehicle);
    }

    [Fact]
    public void HohmannDepartureFromACircularOrbitMeetsTheTargetAtTheFarApsis()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        // The target moon is circular at 1000 km altitude, a quarter turn ahead.
        double rt = GameHost.Radius + 1_000_000;
        var moon = new Celestial("Pebble", 1e15, 10_000, 0, host.Body);
        // a quarter turn ahead, circular
        moon.SetOrbit(Orbit.CreateFromStateCci(host.Body, Universe.GetElapsedTime(), new double3(0, rt, 0),
            new double3(-Math.Sqrt(host.Body.Mu / rt), 0, 0)));
        var intent = new HohmannTransferIntent(moon);

        var departure = intent.ComputeManeuver(vehicle)!.Value;

        Orbit orbit = vehicle.Orbit!;
        var at = orbit.GetStateVectorsAt(departure.BurnTime);
        // The departure must raise the apoapsis to the moon's radius within 1e-6·rt. Half the
        // transfer orbit's period later, the craft must be within 0.2% of rt from the moon.
        Orbit after = Orbit.CreateFromStateCci(host.Body, departure.BurnTime, at.PositionCci, at.VelocityCci + departure.DvCci);
        Assert.Equal(rt, after.Apoapsis, 1e-6 * rt);
        UniverseTime arrival = departure.BurnTime + after.Period / 2;
        double miss = (after.GetStateVectorsAt(arrival).PositionCci - moon.Orbit!.GetStateVectorsAt(arrival).PositionCci).Length();
        Assert.True(miss < 0.002 * rt, $"misses the target by {miss:F0} m");
    }
    [Fact]
    public void SequenceStateSplitsTheStagedBurnWhereADecouplerDropsParts()
    {
        // Landed, nothing lit: the booster row fires first, then the decoupler row drops the
        // booster (1 t dry) and lights the upper engine.
        using var host = new GameHost();
        // Clears the cached state so it is rebuilt from this host's landed vehicle.
        MultiPassPreviewCache.Reset();

        SequenceBurnState state = MultiPassPreviewCache.GetSequenceState(host.Vehicle);

        Assert.Equal(2, state.Sequences.Count);
        // Sequence 0 starts at 11,490 kg with 8,000 kg of fuel. Burning it leaves 3,490 kg, and
        // dropping the 1,000 kg booster gives sequence 1's start of 2,490 kg with 2,000 kg of
        // fuel.
        Assert.Equal(new SequenceInfo(0, 11_490, 8_000, 2_500), state.Sequences[0], new SequenceComparer());
        Assert.Equal(new SequenceInfo(1, 2_490, 2_000, 3_000), state.Sequences[1], new SequenceComparer());
        // Rocket equation for sequence 1: 3000·ln(2490/490), where 490 = 2490 − 2000 kg is the
        // mass after its fuel is gone. There is no sequence 2, so its Δv is 0.
        Assert.Equal(3_000 * Math.Log(2_490.0 / 490.0), state.DeltaVOf(1), 6);
        Assert.Equal(0.0, state.DeltaVOf(2));
    }

    /// <summary>
    /// Compares sequences field by field within 1e-6 so float rounding in the masses cannot fail
    /// equality. It hashes on Number alone, which equal items always share.
    /// </summary>
    private sealed class SequenceComparer : IEqualityComparer<SequenceInfo>
    {
        public bool Equals(SequenceInfo a, SequenceInfo b) => a.Number == b.Number
            && Math.Abs(a.StartMassKg - b.StartMassKg) < 1e-6 && Math.Abs(a.FuelMassKg - b.FuelMassKg) < 1e-6
            && Math.Abs(a.ExhaustVelocityMs - b.ExhaustVelocityMs) < 1e-6;
        public int GetHashCode(SequenceInfo s) => s.Number;
    }
}
