namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>
/// How to divide a single maneuver into N equal sub-burns. The planner is goal-shape agnostic —
/// each <see cref="IManeuverIntent" /> knows how to derive the "equal" side of the split.
/// </summary>
internal enum SplitMode
{
    /// <summary>Each burn takes the same burn time; Δv accumulates as flight rate slows around a level.</summary>
    EqualBurnTime,
    /// <summary>Each burn takes the same Δv; burn time accumulates as flight rate slows.</summary>
    EqualDv,
}
