using System;
using System.Collections.Generic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Which views are being looked at, per vehicle, so their drawing can be skipped the
/// rest of the time. A mark lapses after <see cref="LifetimeSeconds"/> unless it is
/// renewed.
/// </summary>
internal static class ViewDemand
{
    private const double LifetimeSeconds = 1.0;

    private static readonly Dictionary<(string Id, Kind Kind), DateTime> _marks
        = new Dictionary<(string, Kind), DateTime>();

    private static readonly HashSet<string> _resample = new HashSet<string>(StringComparer.Ordinal);

    internal enum Kind
    {
        Passes,
        Aero,
        Impact
    }

    public static void Mark(Vehicle vehicle, Kind kind)
    {
        if (vehicle == null)
        {
            return;
        }
        _marks[(((Astronomical)vehicle).Id, kind)] = DateTime.UtcNow.AddSeconds(LifetimeSeconds);
    }

    public static bool Wants(Vehicle vehicle, Kind kind)
    {
        return vehicle != null &&
               _marks.TryGetValue((((Astronomical)vehicle).Id, kind), out var until) &&
               DateTime.UtcNow < until;
    }

    /// <summary>
    /// Ask for the vehicle's data to be re-measured now rather than on its timer.
    /// </summary>
    public static void RequestResample(Vehicle vehicle)
    {
        if (vehicle != null)
        {
            _resample.Add(((Astronomical)vehicle).Id);
        }
    }

    public static bool ConsumeResample(Vehicle vehicle)
    {
        return vehicle != null && _resample.Remove(((Astronomical)vehicle).Id);
    }

    public static void Reset()
    {
        _marks.Clear();
        _resample.Clear();
    }
}
