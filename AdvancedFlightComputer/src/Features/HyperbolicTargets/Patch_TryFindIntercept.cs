/*
 * Prefix on the planner's intercept search. Stock searches for the closest approach over the
 * target's orbital period, which an unbound (escaping) target does not have, so for such a target
 * the prefix measures the closest approach itself: along each patch of the flight plan that shares
 * the target's parent, over the transit time and as long again after it.
 */
namespace AdvancedFlightComputer.Features.HyperbolicTargets;

using Core;
using HarmonyLib;
using KSA;

[HarmonyPatch(typeof(OrbitalTransfers), nameof(OrbitalTransfers.TryFindIntercept))]
internal static class Patch_TryFindIntercept
{
    // Coarse samples per patch before the closest one is refined.
    private const int Samples = 200;

    private static bool Prefix(FlightPlan flightPlan, IOrbiter target, UniverseTime transit, ref double distance, ref bool __result)
    {
        // Bound targets keep the stock search.
        if (target.Orbit is not { } orbit || orbit.IsBound())
            return true;
        try
        {
            distance = FindPatchedConicClosestApproach(flightPlan, target, transit.Seconds());
            __result = double.IsFinite(distance) && distance < double.MaxValue;
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce($"try-find-intercept:{ex.GetType().Name}", $"[AFC] TryFindIntercept prefix: {ex}");
            __result = false;
        }
        return false;
    }

    /// <summary>
    /// The least distance between the plan and the target over twice the transit time from the
    /// plan's start; double.MaxValue when no patch shares the target's parent.
    /// </summary>
    internal static double FindPatchedConicClosestApproach(FlightPlan flightPlan, IOrbiter target, double transitSeconds)
    {
        double best = double.MaxValue;
        if (flightPlan.Patches.Count == 0 || target.Orbit is not { } targetOrbit)
            return best;
        var planStart = flightPlan.Patches[0].ConicStartTime.Seconds();
        var horizon = planStart + 2.0 * transitSeconds;
        foreach (var patch in flightPlan.Patches)
        {
            if (patch.PrimaryBody?.Id != target.Parent?.Id)
                continue;
            double from = patch.ConicStartTime.Seconds(), to = Math.Min(patch.EndTime.Seconds(), horizon);
            if (!(to > from))
                continue;
            double Distance(double t) =>
                (patch.Orbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci
                 - targetOrbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci).Length();
            var step = (to - from) / Samples;
            int closest = 0;
            double closestDistance = double.MaxValue;
            for (int i = 0; i <= Samples; i++)
            {
                var d = Distance(from + i * step);
                if (d < closestDistance) { closestDistance = d; closest = i; }
            }
            // Golden-section refinement between the neighbours of the closest sample.
            double lo = from + Math.Max(0, closest - 1) * step, hi = from + Math.Min(Samples, closest + 1) * step;
            const double ratio = 0.6180339887498949;
            for (int i = 0; i < 60 && hi - lo > 1e-3; i++)
            {
                double a = hi - ratio * (hi - lo), b = lo + ratio * (hi - lo);
                if (Distance(a) < Distance(b)) hi = b; else lo = a;
            }
            best = Math.Min(best, Math.Min(closestDistance, Distance(0.5 * (lo + hi))));
        }
        return best;
    }
}
