/*
 * Ordered stages of the chained flight, from idle through ascent, injection, course, correction
 * and coast to capture.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Stage of the chained flight from ascent to moon capture.</summary>
public enum MoonChainStage
{
    Idle,
    AfterAscent,
    Injection,
    Course,
    Correction,
    Coast,
    Capture,
}
