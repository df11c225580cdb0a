/*
 * Flies whole split runs frame by frame. MultiPassController.Start plans the passes from
 * OrbitToolForm's target and MultiPassUI's pass count and mode, and queues the first node.
 * host.FlyStockAuto then advances the game while stock auto-burn flies each node, and the run in
 * MultiPassRegistry moves PassIndex and CurrentBurn on until it leaves the registry. Node changes
 * wait in InputEvents.BurnUpdateBuffer until InputEvents.Apply or a frame, so tests call Apply
 * before reading the BurnPlan.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.MultiPass;

/// <summary>
/// Split burns on the HostRun world (a 1000 km body with 9.81 m/s² at the surface), flown through
/// the mod as the entry class joins it: MANEUVER's CREATE BURN starts the passes, stock's auto-burn
/// flies each pass node (the pilot hands every pass to it), the shared hooks move the run on.
/// </summary>
[Collection(GameHostCollection.Name)]
public class MultiPassTests
{
    /// <summary>
    /// Both are altitudes above the surface. OnOrbit puts GoalApoapsis into the form, so Start aims
    /// at the same apoapsis as RaiseApoapsis.
    /// </summary>
    private const double Altitude = 200_000, GoalApoapsis = 1_500_000;

    // On a circular 200 km orbit with the upper stage's engine lit (60 kN on 11.5 t: a long burn).
    internal static GameHost OnOrbit()
    {
        var host = new GameHost();
        host.Orbit(Altitude);
        host.Upper.SetIsActive(host.Vehicle, true);
        MultiPassUI.Reset();
        // nothing of an earlier test's run or queued burns
        MultiPassRegistry.Remove(host.Vehicle.Id);
        InputEvents.BurnUpdateBuffer.Clear();
        OrbitToolForm.Reset();
        OrbitToolForm.TargetAltitude = GoalApoapsis;
        return host;
    }


    /// <summary>
    /// The single-burn reference intent, aimed at the body radius plus GoalApoapsis.
    /// </summary>
    private static ApseIntent RaiseApoapsis() => new(true, GameHost.Radius + GoalApoapsis);

    [Fact]
    public void ApoapsisRaiseInThreePassesAddsUpToTheSingleBurnWithinTheFiniteBurnLoss()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        double period = vehicle.Orbit!.Period;
        var single = RaiseApoapsis().ComputeManeuver(vehicle)!.Value;
        double singleDv = single.DvVlf.Length();
        // How long the single burn takes at full throttle; its ratio to the period sets the loss
        // bound below.
        double singleSeconds = MultiPassForwardChainPlanner.BurnSeconds(FiniteBurns.FullThrottlePhases(vehicle), singleDv);
        MultiPassUI.PassCount = 3;
        MultiPassUI.CurrentSplitMode = MultiPassUI.SplitMode.EqualDv;

        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        var passes = new List<Burn>();
        // For up to six game hours, records each distinct node the run queues, stopping once the
        // run has left the registry.
        host.FlyStockAuto(6 * 3600, fineStep: 0.02, done: () =>
        {
            if (MultiPassRegistry.TryGet(vehicle.Id, out var run) && run.CurrentBurn is { } b && !passes.Contains(b))
                passes.Add(b);
            return !MultiPassRegistry.Has(vehicle.Id);
        });

        Assert.Equal(3, passes.Count);
        double sum = passes.Sum(p => p.DeltaVVlf.Length());
        // The loss bound must exceed 0.1 m/s, so the test really exercises a long burn. The three
        // passes' Δv must land within that bound of the single burn, and the final apoapsis within
        // 0.2% of the goal.
        double loss = singleDv * MultiPassLoss.FiniteBurnLossFraction(singleSeconds / period);
        Assert.True(loss > 0.1, $"a burn of {singleSeconds:F0} s on a {period:F0} s orbit loses {loss:F2} m/s");
        Assert.InRange(sum, singleDv - loss, singleDv + loss);
        Assert.Equal(GameHost.Radius + GoalApoapsis, vehicle.Orbit!.Apoapsis, 0.002 * (GameHost.Radius + GoalApoapsis));
    }

    [Fact]
    public void EachCompletedPassQueuesTheNextAtTheFollowingPeriapsis()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        MultiPassUI.PassCount = 3;
        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        Assert.True(MultiPassRegistry.TryGet(vehicle.Id, out var run));
        Burn first = run.CurrentBurn!;

        // Flies until the first pass is done and the second node is queued.
        host.FlyStockAuto(3600, fineStep: 0.02, done: () => run.PassIndex == 1 && run.CurrentBurn is not null);

        Assert.Equal(1, run.PassIndex);
        Burn second = Assert.IsType<Burn>(run.CurrentBurn);
        Assert.NotSame(first, second);
        InputEvents.Apply();
        Assert.True(vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(second) >= 0);
        // The first pass left its burn point as the periapsis: the second fires there, one orbit on.
        Orbit orbit = vehicle.Orbit!;
        // The first pass's burn point became the periapsis, so the second pass fires there about
        // one period later.
        Assert.Equal(orbit.Periapsis, orbit.GetStateVectorsAt(second.Time).PositionCci.Length(), 0.002 * orbit.Periapsis);
        Assert.InRange((second.Time - first.Time).Seconds(), 0.9 * orbit.Period, 1.1 * orbit.Period);
    }

    [Fact]
    public void CancelEndsTheRunAndDeletesItsWaitingNode()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        MultiPassUI.PassCount = 2;
        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        Assert.True(MultiPassRegistry.TryGet(vehicle.Id, out var run));
        Burn node = run.CurrentBurn!;
        InputEvents.Apply();

        // Cancel only queues the node's removal; Apply carries it out, after which the node is not
        // found (−1).
        MultiPassController.Cancel(vehicle);
        InputEvents.Apply();

        Assert.False(MultiPassRegistry.Has(vehicle.Id));
        Assert.Equal(-1, vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(node));
    }

    [Theory]
    [InlineData(true)]  // STOP PASSES: the pass node deleted
    [InlineData(false)] // STOP STOCK AUTO: the mode to None, the burn kept
    public void AStopMidBurnCutsTheEngine(bool passes)
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        MultiPassUI.PassCount = 2;
        MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        // Stops as soon as the throttle rises, so the stop lands mid-burn.
        host.FlyStockAuto(3600, fineStep: 0.1, done: () => vehicle.Throttle > 0);
        Assert.Equal(1f, vehicle.Throttle);

        if (passes) MultiPassController.Cancel(vehicle); else BurnModeInput.StopAuto(vehicle);
        Program.RunFrame(0.1);
        // The apoapsis is read one frame after the stop. Twenty more frames (2 s) must leave it
        // within 1 m, which shows the engine is off. Only the stock-auto stop keeps the burn.
        double apoapsis = vehicle.Orbit!.Apoapsis;
        for (int i = 0; i < 20; i++) Program.RunFrame(0.1);

        Assert.Equal(0f, vehicle.Throttle);
        Assert.Equal(apoapsis, vehicle.Orbit!.Apoapsis, 1.0);
        Assert.Equal(!passes, vehicle.FlightComputer.Burn is not null);
    }

    [Fact]
    public void SplitTheFuelCannotCoverIsRefusedWithItsFact()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        foreach (Tank tank in vehicle.Parts.Modules.Get<Tank>())
            vehicle.Parts.SetPropellant(tank, tank.CapacityKg > 5_000 ? 0 : 100);
        double needed = RaiseApoapsis().ComputeManeuver(vehicle)!.Value.DvVlf.Length();
        double onBoard = MultiPassForwardChainPlanner.OnBoardDv(FiniteBurns.FullThrottlePhases(vehicle));

        // Begin refuses the split. The refusal text is the "NEEDS …" fuel fact, and nothing is
        // registered or queued.
        bool started = MultiPassController.Begin(vehicle, RaiseApoapsis(), 3, SplitMode.EqualBurnTime, out string refusal);

        Assert.False(started);
        Assert.False(MultiPassRegistry.Has(vehicle.Id));
        Assert.Equal(PageText.FuelShort(needed, onBoard), refusal);
        Assert.StartsWith("NEEDS ", refusal);
        Assert.Empty(InputEvents.BurnUpdateBuffer);
    }
}
