/*
 * One recomputed pass of a split plan: the pass, or no pass with the reason and its code. An
 * intent returns it for the pass it is asked to plan at the craft's current orbit.
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>The pass an intent planned, or why it could not.</summary>
internal readonly record struct PassPlanResult(
    PassPreview? Pass,
    string? FailureReason,
    PassPlanFailure Failure = PassPlanFailure.None)
{
    public static PassPlanResult Fail(PassPlanFailure failure, string reason) => new(null, reason, failure);
}
