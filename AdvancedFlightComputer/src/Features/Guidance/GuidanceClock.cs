/*
 * Gives guidance timing a millisecond timestamp from a replaceable delegate: NowMs calls whatever
 * Source holds, and Reset puts back the boot-time tick count after a test has swapped it.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// A monotonic millisecond timestamp for the starts that travel between threads, setup on the
/// UI thread and the solve on the worker.
///
/// Environment.TickCount64 is the time since boot, which only moves forward, is unaffected by
/// changes to the system clock, does not roll over like Environment.TickCount, and needs no
/// managed allocation. Swappable so a test clock can stand in.
/// </summary>
internal static class GuidanceClock
{
    internal static long NowMs => Source();

    /// <summary>
    /// Replacing this shared static field changes NowMs for every caller until Reset.
    /// </summary>
    internal static Func<long> Source = RealTimeMs;

    internal static void Reset() => Source = RealTimeMs;

    private static long RealTimeMs() => Environment.TickCount64;
}
