/*
 * Chooses the conic that new maneuvers are planned from. For looks up the vehicle's final
 * nontrivial burn. With no such burn, or a forecast plan without patches, it falls back to the
 * live orbit and the patch at the current time. Otherwise ConicAfterBurn picks the forecast patch
 * that carries the latest burn trajectory, and the basis is marked chained and keeps that forecast
 * plan.
 */
using KSA;

namespace AdvancedFlightComputer.Features.ManeuverTools;

/// <summary>
/// The conic a maneuver or a flight-path marker is built from: the chosen vehicle once none of
/// its own burns are unflown at the moment, otherwise the orbit its last unflown burn ends on.
/// </summary>
internal readonly record struct PlanningBasis(Orbit Orbit, PatchedConic Patch, UniverseTime Earliest, bool IsChained, FlightPlan Plan)
{
    /// <summary>
    /// Basis for planning off <paramref name="source"/>: its own orbit when it has no nontrivial burn,
    /// else the conic its final nontrivial burn leaves it on, no earlier than that conic's start.
    /// Nothing is mutated.
    /// </summary>
    public static PlanningBasis For(Vehicle source)
    {
        // Read once, so the fallback patch lookup and Earliest use the same instant.
        UniverseTime now = Universe.GetElapsedTime();
        Burn last = source.FlightComputer.BurnPlan.FindFinalNontrivialBurn();
        if (last == null)
            return new PlanningBasis(source.Orbit, source.FlightPlan.TryFindPatch(now), now, false, null);
        FlightPlan forecast = last.FlightPlan;
        // Null only when the forecast has no patches; planning then falls back to the live orbit
        // as if no burn existed.
        PatchedConic arrival = ConicAfterBurn(forecast);
        if (arrival == null)
            return new PlanningBasis(source.Orbit, source.FlightPlan.TryFindPatch(now), now, false, null);
        // Earliest is the later of the burn's impulse time and the chosen conic's start: an
        // impulse at 100 s and a conic starting at 120 s give 120 s.
        UniverseTime earliest = last.ImpulseTime;
        if (arrival.ConicStartTime > earliest)
            earliest = arrival.ConicStartTime;
        return new PlanningBasis(arrival.Orbit, arrival, earliest, true, forecast);
    }

    /// <summary>
    /// The last patch of <paramref name="plan"/> that carries a burn trajectory, else its first patch;
    /// null for a plan without patches.
    /// </summary>
    public static PatchedConic ConicAfterBurn(FlightPlan plan)
    {
        if (plan.Patches.Count == 0) return null;
        // Scanning from the end returns the latest burn-carrying patch; when no patch carries a
        // burn, the first patch stands in.
        for (int i = plan.Patches.Count - 1; i >= 0; i--)
            if (plan.Patches[i].BurnTrajectory.HasValue) return plan.Patches[i];
        return plan.Patches[0];
    }
}
