/*
 * Supplies guidance time in milliseconds from a replaceable delegate, defaulting to
 * Environment.TickCount64.
 */
using System;

namespace AdvancedFlightComputer.Features.Guidance;

// the guidance computer's time source. Source can be swapped, e.g. for a simulation-seconds counter
// during a replay; Reset restores the wall clock.
internal static class GuidanceClock
{
    internal static long NowMs => Source();

    /// <summary>
    /// Assigning Source changes the time every NowMs caller sees until Reset.
    /// </summary>
    internal static Func<long> Source = RealTimeMs;

    internal static void Reset() => Source = RealTimeMs;

    private static long RealTimeMs() => Environment.TickCount64;
}
