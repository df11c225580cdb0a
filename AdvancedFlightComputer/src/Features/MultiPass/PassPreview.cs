/*
 * One planned pass of a split burn: when it fires, its delta-v in the velocity-local frame, the
 * forecast flight plan it leaves the craft on, and how long the engines burn for it.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>One pass of a split burn as planned.</summary>
/// <param name="BurnTime">The impulsive time of the pass's burn.</param>
/// <param name="DvVlf">The pass's delta-v in the velocity-local frame.</param>
/// <param name="FlightPlan">The forecast after the pass: the pre-burn conic, then the conic the burn leaves.</param>
/// <param name="EstimatedBurnTimeSec">Seconds at full throttle for the pass; NaN when the engines give no thrust.</param>
internal readonly record struct PassPreview(
    UniverseTime BurnTime,
    double3 DvVlf,
    FlightPlan? FlightPlan,
    double EstimatedBurnTimeSec);
