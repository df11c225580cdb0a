using System.IO;
using KSA;
using AdvancedFlightComputer.Features.ManeuverTools;

namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>
/// Abstraction over per-orbit-type maneuver computations used by the multi-pass level-to-level
/// planner. Each implementation defines: how to compute a single-step maneuver to reach its
/// goal, how to test if a vehicle orbit already satisfies the goal (shortcut for final pass),
/// and how to recompute the NEXT pass of a split plan at a later orbit.
/// </summary>
internal interface IManeuverIntent
{
    /// <summary>Display string for the intent kind, e.g. "Target Orbit", "Transfer", "Plane Change".</summary>
    string Kind { get; }

    /// <summary>Settings dictionary key, e.g. "Transfer", "Plane" — distinct per widget instance.</summary>
    string TypeKey { get; }

    /// <summary>
    /// Compute one maneuver step that, if applied at tMan, reaches the intent's goal in one
    /// burn. Returns null if the goal is unreachable (bad parameters, target not hit).
    /// </summary>
    OrbitManeuvers.ManeuverResult? ComputeManeuver(Vehicle vehicle);

    /// <summary>True if the vehicle's current orbit already meets the goal within tolerance —
    /// used to terminate the plan after the final pass.</summary>
    bool IsSatisfied(Vehicle vehicle);

    /// <summary>
    /// Recompute one pass of a split plan at a (possibly different) starting orbit. Returns
    /// null if the split becomes infeasible (e.g. escape ceiling crossed before achieving k
    /// for EqualBurnTime mode).
    /// </summary>
    /// <param name="vehicle">The vehicle whose current orbit and config drive the recompute.</param>
    /// <param name="passIndex">Zero-indexed: 0 for the first pass, +1 for each subsequent.</param>
    /// <param name="passCountTotal">Total N (>= 2).</param>
    PassPlanResult RecomputePass(Vehicle vehicle, int passIndex, int passCountTotal, SplitMode mode);

    /// <summary>
    /// Serialise per-pass intent state (height, side, goal kind, etc.) into a TOML table
    /// snippet. The caller writes table headers + burn fields around.
    /// </summary>
    void WriteToToml(TextWriter w);
}
