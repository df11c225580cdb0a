/*
 * Keeps the current simulation step as one immutable frame in a volatile static, replaced whole so
 * readers never see a mixed start, end and grid. Until Set runs, or after Reset, SpanS, GridS and
 * NextRunInS return defaults.
 */
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// Current-frame scheduler timespan and its configured command grid.
/// </summary>
internal static class FrameClock
{
    private static volatile Frame? _current;

    internal static Frame? Current => _current;

    internal static void Set(in SimStep step)
    {
        var current = _current;
        if (current is not null
            && current.Start == step.PreviousTime
            && current.End == step.NextTime)
        {
            return;
        }

        var rate = GameSettings.Current?.Simulation?.MaxFlightComputerRate ?? 10f;
        // Runs per second become the grid spacing: 10 gives 0.1 s and 20 gives 0.05 s. Zero,
        // negative or non-finite rates fall back to 0.1 s.
        var gridS = rate > 0f && float.IsFinite(rate) ? 1.0 / rate : 0.1;
        _current = new Frame(step.PreviousTime, step.NextTime, step.DeltaTime, gridS);
    }

    internal static void Reset() => _current = null;

    internal static double SpanS => _current?.SpanS ?? double.NaN;
    internal static double GridS => _current?.GridS ?? 0.1;

    internal static double NextRunInS(UniverseTime time)
    {
        var frame = _current;
        if (frame is null) return 0.1;
        return AdvancedFlightComputer.Features.RcsTorque.RcsPulseScheduler
            .NextRunInS((time - frame.Start).Seconds(), frame.SpanS, frame.GridS);
    }

    internal sealed record Frame(UniverseTime Start, UniverseTime End, double SpanS, double GridS);
}
