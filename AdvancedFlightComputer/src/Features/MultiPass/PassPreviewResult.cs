/*
 * What a forward chain of passes came to: the passes planned in order, whether the chain stopped
 * before every allocation was planned, the reason and its failure code when it did, and the
 * delta-v the craft's stages cannot cover (null when they cover the chain or nothing is known).
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>The passes a planner built, and why it stopped when it stopped early.</summary>
/// <param name="Passes">The passes planned, in firing order.</param>
/// <param name="Stopped">True when the chain ended before every allocation had its pass.</param>
/// <param name="Reason">Why the chain stopped; empty when it did not.</param>
/// <param name="Failure">The failure code of the pass that could not be built.</param>
/// <param name="ShortMs">Delta-v of the chain that the stages on board cannot cover, m/s; null when none.</param>
internal readonly record struct PassPreviewResult(
    PassPreview[] Passes,
    bool Stopped,
    string Reason,
    PassPlanFailure Failure,
    double? ShortMs);
