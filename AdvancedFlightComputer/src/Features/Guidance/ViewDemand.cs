/*
 * Keeps static per-vehicle, per-kind expiry times plus a one-shot resample set. Views call Mark on
 * each frame they draw. The planner calls Wants to check whether a mark is still under a second
 * old, and ConsumeResample to take a pending extra solve. Null vehicles are ignored everywhere,
 * and Reset clears both collections.
 */
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Short-lived marks saying a named view is still asking for its data, so the planner runs for
/// a view only while that view is on screen instead of unconditionally. Every mark expires on
/// its own, so a view that stops drawing stops paying without ever saying so.
/// </summary>
internal static class ViewDemand
{
    internal enum Kind
    {
        Passes,
        Aero,
        Impact,
        Steer,
    }

    /// <summary>
    /// A view must re-mark within one second of wall-clock time, or Wants turns false.
    /// </summary>
    private const double LifetimeSeconds = 1.0;

    /// <summary>
    /// Keyed by vehicle ID and kind; expired entries stay until overwritten or Reset, because Wants
    /// only compares times.
    /// </summary>
    private static readonly Dictionary<(string Vehicle, Kind Kind), DateTime> _marks = new();
    private static readonly HashSet<string> _resample = new(StringComparer.Ordinal);

    public static void Mark(Vehicle? vehicle, Kind kind)
    {
        if (vehicle is null) return;

        // Uses UTC wall time, so game pause or time warp neither extends nor shortens a mark.
        _marks[(vehicle.Id, kind)] = DateTime.UtcNow.AddSeconds(LifetimeSeconds);
    }

    public static bool Wants(Vehicle? vehicle, Kind kind)
    {
        return vehicle is not null
            && _marks.TryGetValue((vehicle.Id, kind), out DateTime until)
            && DateTime.UtcNow < until;
    }

    /// <summary>
    /// A marked view seeing a boundary where its input is not defined asks for one more solve now,
    /// outside its own timer, so its hold starts at the boundary instead of up to a period later;
    /// consumed by the first call so a flight the view cannot stay on costs nothing.
    /// </summary>
    public static void RequestResample(Vehicle? vehicle)
    {
        if (vehicle is not null) _resample.Add(vehicle.Id);
    }

    public static bool ConsumeResample(Vehicle? vehicle)
    {
        // Remove returns true only for the first caller after a request, so several requests
        // before then collapse into one.
        return vehicle is not null && _resample.Remove(vehicle.Id);
    }

    public static void Reset()
    {
        _marks.Clear();
        _resample.Clear();
    }
}
