/*
 * Describes what a finite burn must reproduce: a goal kind, plus optional data that only some
 * kinds use, namely a target orbit for plane matching and an arrival time for transfers. Each
 * factory member fills only the field its kind needs.
 */
namespace AdvancedFlightComputer.Core;

/// <summary>
/// Internal goal vocabulary for finite-burn refinement.
/// </summary>
internal readonly record struct FiniteBurnGoal(
    FiniteBurnGoalKind Kind,
    KSA.Orbit? PlaneTarget = null,
    KSA.UniverseTime? Arrival = null)
{
    public static FiniteBurnGoal SameOrbit
        => new(FiniteBurnGoalKind.SameOrbit);

    public static FiniteBurnGoal Circular
        => new(FiniteBurnGoalKind.Circular);

    public static FiniteBurnGoal Plane(KSA.Orbit target)
        => new(FiniteBurnGoalKind.Plane, PlaneTarget: target);

    public static FiniteBurnGoal Transfer(KSA.UniverseTime? arrival)
        => new(FiniteBurnGoalKind.Transfer, Arrival: arrival);

    public static FiniteBurnGoal Apsis
        => new(FiniteBurnGoalKind.Apsis);

    public static FiniteBurnGoal Period
        => new(FiniteBurnGoalKind.Period);
}
