using System;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// The bodies of the current system, empty when no system is loaded.
/// </summary>
internal static class LoadedVehicles
{
    // every astronomical body of the current system, vehicles included
    public static ReadOnlySpan<Astronomical> All =>
        Universe.CurrentSystem is { } system ? system.All.AsSpan() : default;
}
