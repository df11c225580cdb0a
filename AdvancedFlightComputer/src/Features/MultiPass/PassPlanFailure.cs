/*
 * Lists why a single pass of a split burn plan could not be built, with None as the zero value for
 * success. Some codes tell the recompute path to stop and keep the earlier result. Others report
 * limits such as the time budget, the escape ceiling, the K floor or fuel, and Other catches
 * everything else.
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>
/// Structured failure code returned by <see cref="PassStepFactory" /> so the recompute path can
/// distinguish "unreachable" from generic null. Most importantly: ParabolicVp flags a V_P[k]
/// that has crossed or reached √2 of V_c[k], which signals "stop here, accept the previous K".
/// </summary>
internal enum PassPlanFailure
{
    /// <summary>
    /// None is the default value, so an unset code reads as success.
    /// </summary>
    None,
    /// <summary>Factory hit MaxDurationS without converging — orbit target unreachable in budget.</summary>
    TimeBudget,
    /// <summary>Factory hit the escape ceiling before achieving required k (EqualBurnTime mode).</summary>
    SoiCeiling,
    /// <summary>V_P[k] >= √2 · V_c[k] — burn so big it produces an at-or-escape orbit; caller should stop.</summary>
    ParabolicVp,
    /// <summary>K_raw dropped below the floor mid-plan — gravity-unfriendly, caller should stop.</summary>
    NonMonotonicK,
    /// <summary>K floor itself would be violated (user-facing constraint).</summary>
    KFloor,
    /// <summary>Factory reported the Orbiter's current fuel and total burn budget below this pass's Δv.</summary>
    FuelShort,
    /// <summary>Anything that doesn't fit the above (precondition, reflection failure, etc.).</summary>
    Other,
}
