/*
 * Stages of a flyby course, from idle through departure and check to correction.
 */
namespace AdvancedFlightComputer.Features.Flyby;

/// <summary>Where a flyby course currently stands.</summary>
internal enum FlybyCourseStage
{
    Idle,
    Departure,
    Check,
    Correction,
}
