/*
 * Plans a burn with a given total delta-v, split over several passes that each fire at the same
 * true anomaly. The burn direction is fixed once from the total vector.
 * MultiPassForwardChainPlanner gets a per-pass step builder that finds the next time the orbit
 * reaches that anomaly and scales the direction by the pass's delta-v cap.
 */
using AdvancedFlightComputer.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class ApseBurnPlanner
{
    // Overload without the execution flag — delegates with execution=false.
    public static PassPreviewResult Plan(KSA.Vehicle source, double3 totalDvVlf, KSA.TrueAnomaly burnTa, PassAllocation[] allocations, KSA.UniverseTime now)
    {
        return Plan(source, totalDvVlf, burnTa, allocations, now, execution: false);
    }

    public static PassPreviewResult Plan(KSA.Vehicle source, double3 totalDvVlf, KSA.TrueAnomaly burnTa, PassAllocation[] allocations, KSA.UniverseTime now, bool execution)
    {
        var dvDir = totalDvVlf.NormalizeOrZero();
        // A normalized vector is unit length or zero, so a value below 0.5 means there is no
        // direction, and no pass is planned.
        if (dvDir.LengthSquared() < 0.5)
            return new PassPreviewResult(Array.Empty<PassPreview>(), true, "zero dV direction", PassPlanFailure.None, null);

        return MultiPassForwardChainPlanner.PlanForwardChain(
            source,
            allocations,
            now,
            (orbit, dvCap, earliestTime) =>
            {
                var burnTime = orbit.TimeOfTrueAnomaly(burnTa, earliestTime, false);
                // When no such time exists, the builder returns null for that pass.
                if (burnTime is null)
                    return null;
                return new PassStep(burnTime.Value, dvDir * dvCap, FiniteBurnGoal.Apsis);
            },
            execution);
    }
}
