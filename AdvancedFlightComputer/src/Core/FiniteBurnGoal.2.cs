/*
 * Describes what a burn refinement aims for as a kind plus optional data. The plane target is set
 * only by Plane and the arrival time only by Transfer, and each factory leaves the other fields
 * null.
 */
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
///     What a burn is refined to hit, and how its finite length is corrected. The
///     single commit path keys off this, so a new finite corrector becomes a new kind here.
/// </summary>
internal readonly record struct FiniteBurnGoal(
    FiniteBurnGoalKind Kind,
    Orbit? PlaneTarget = null,
    UniverseTime? Arrival = null)
{
    public static FiniteBurnGoal SameOrbit => new(FiniteBurnGoalKind.SameOrbit);
    public static FiniteBurnGoal Circular => new(FiniteBurnGoalKind.Circular);
    /// <summary>
    /// A null PlaneTarget is still accepted: Refine then compares against the burn's own impulsive
    /// post-burn orbit.
    /// </summary>
    public static FiniteBurnGoal Plane(Orbit target) => new(FiniteBurnGoalKind.Plane, PlaneTarget: target);
    public static FiniteBurnGoal Transfer(UniverseTime? arrival) => new(FiniteBurnGoalKind.Transfer, Arrival: arrival);
    public static FiniteBurnGoal Apsis => new(FiniteBurnGoalKind.Apsis);
    public static FiniteBurnGoal Period => new(FiniteBurnGoalKind.Period);
}
