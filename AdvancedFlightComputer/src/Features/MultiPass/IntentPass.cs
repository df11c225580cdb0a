/*
 * The pass an intent plans at the craft's current orbit, shared by every intent: the single burn
 * that would reach the goal from here is computed, its delta-v split among the passes still to
 * fly (equal delta-v, or equal burn time so that a lighter craft's later passes give more), and
 * the pass's share is fired along the single burn's direction at its burn point. The last pass
 * takes the whole remaining burn, refined for the finite burn toward the goal. A pass is placed
 * late enough that its burn starts after a short lead; a split the stages cannot pay for is
 * refused with the fuel fact, and a pass before the last that would leave an open orbit is
 * refused too (the split is too coarse: fewer passes reach the goal).
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class IntentPass
{
    /// <summary>Seconds from now before a pass's burn may start.</summary>
    public const double LeadS = 30.0;

    /// <summary>The single burn toward the goal on <c>orbit</c>, no earlier than the time given; null when it cannot be reached.</summary>
    public delegate OrbitManeuvers.ManeuverResult? SingleBurn(Orbit orbit, UniverseTime earliest, bool lastPass);

    /// <summary>Pass <paramref name="passIndex"/> of <paramref name="passCountTotal"/> toward the goal <paramref name="single"/> computes.</summary>
    public static PassPlanResult Plan(Vehicle vehicle, SingleBurn single, in FiniteBurnGoal goal, int passIndex,
        int passCountTotal, SplitMode mode)
    {
        if (vehicle.Orbit is not { } orbit)
            return PassPlanResult.Fail(PassPlanFailure.Other, "NO ORBIT");
        int left = passCountTotal - passIndex;
        if (left < 1)
            return PassPlanResult.Fail(PassPlanFailure.Other, "NO PASS LEFT");
        bool last = left == 1;
        FiniteBurnPhase[] phases = FiniteBurns.FullThrottlePhases(vehicle).ToArray();
        if (!FiniteBurns.HasThrust(phases))
            return PassPlanResult.Fail(PassPlanFailure.Other, "NO THRUST");

        UniverseTime now = Universe.GetElapsedTime();
        if (single(orbit, now + LeadS, last) is not { } first)
            return PassPlanResult.Fail(PassPlanFailure.Other, "GOAL NOT REACHABLE FROM THIS ORBIT");
        double onBoard = MultiPassForwardChainPlanner.OnBoardDv(phases);
        string fuel = PageText.FuelShort(first.DvVlf.Length(), onBoard);
        if (fuel.Length > 0)
            return PassPlanResult.Fail(PassPlanFailure.FuelShort, fuel);

        // The pass's burn is centred on its burn point: half of it before.
        double share = Share(phases, first.DvVlf.Length(), left, mode);
        UniverseTime earliest = now + LeadS + MultiPassForwardChainPlanner.BurnSeconds(phases, share) / 2.0;
        if (single(orbit, earliest, last) is not { } burn)
            return PassPlanResult.Fail(PassPlanFailure.Other, "GOAL NOT REACHABLE FROM THIS ORBIT");
        double total = burn.DvVlf.Length();
        if (!(total > 0))
            return PassPlanResult.Fail(PassPlanFailure.Other, "NO BURN NEEDED");

        UniverseTime time = burn.BurnTime;
        Brutal.Numerics.double3 dv;
        if (last)
            (time, dv) = FiniteBurns.Refine(orbit, burn.BurnTime, burn.DvVlf, phases, in goal, earliest);
        else
            dv = burn.DvVlf * (Share(phases, total, left, mode) / total);

        PatchedConic? patch = vehicle.FlightPlan.TryFindPatch(time);
        var (plan, after) = MultiPassForwardChainPlanner.BuildPassFlightPlan(vehicle, patch, time, dv);
        if (after is null)
            return PassPlanResult.Fail(PassPlanFailure.Other, "PASS COULD NOT BE LAID ON THE PLAN");
        if (!last && !after.Orbit.IsBound)
            return PassPlanResult.Fail(PassPlanFailure.ParabolicVp, "A PASS BEFORE THE LAST WOULD ESCAPE. USE FEWER PASSES.");
        return new PassPlanResult(new PassPreview(time, dv, plan,
            MultiPassForwardChainPlanner.BurnSeconds(phases, dv.Length())), null);
    }

    /// <summary>This pass's part of <paramref name="totalMs"/> when <paramref name="left"/> passes remain.</summary>
    public static double Share(ReadOnlySpan<FiniteBurnPhase> phases, double totalMs, int left, SplitMode mode)
    {
        if (left <= 1)
            return totalMs;
        if (mode == SplitMode.EqualDv)
            return totalMs / left;
        double seconds = MultiPassForwardChainPlanner.BurnSeconds(phases, totalMs);
        return double.IsFinite(seconds)
            ? MultiPassForwardChainPlanner.DvInSeconds(phases, seconds / left)
            : totalMs / left;
    }
}
