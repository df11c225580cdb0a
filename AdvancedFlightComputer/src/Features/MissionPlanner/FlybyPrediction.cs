/*
 * What a flight plan predicts at a moon: the periapsis of its first patch around the moon, or
 * why there is none.
 */
using AdvancedFlightComputer.Features.Flyby;
using KSA;

namespace AdvancedFlightComputer.Features.MissionPlanner;

/// <summary>A flyby prediction: Available with a periapsis radius, or a failure and its reason.</summary>
internal readonly record struct FlybyPrediction(FlybyPredictionStatus Status, double? PeriapsisRadius, string Reason)
{
    internal static FlybyPrediction Fail(FlybyPredictionStatus status, string reason) => new(status, null, reason);

    /// <summary>The periapsis about <paramref name="moon"/> of the plan's first patch around it.</summary>
    internal static FlybyPrediction FromPlan(FlightPlan plan, IParentBody moon)
    {
        foreach (PatchedConic patch in plan.Patches)
        {
            if (patch.Orbit.Parent?.Id != moon.Id) continue;
            double periapsis = patch.Orbit.Periapsis;
            return double.IsFinite(periapsis) && periapsis > 0
                ? new(FlybyPredictionStatus.Available, periapsis, "")
                : Fail(FlybyPredictionStatus.InvalidPeriapsis, "The periapsis at the moon is not valid.");
        }
        return Fail(FlybyPredictionStatus.NoEncounter, $"No encounter with {moon.Id}.");
    }
}
