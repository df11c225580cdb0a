/*
 * The player's RCS choices for one planned burn, found again by the burn's time and delta-v: who
 * flies it, the attitude strategy and the thruster mix. A burn whose time or delta-v is edited is a
 * new burn and starts from the defaults.
 */
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal sealed class RcsBurnOptions
{
    /// <summary>Delta-v difference still counted as the same burn, m/s.</summary>
    private const double DvToleranceMs = 0.01;

    internal RcsBurnOptions(double timeSec, double dvMs)
    {
        TimeSec = timeSec;
        DvMs = dvMs;
    }

    internal double TimeSec { get; }
    internal double DvMs { get; }
    internal RcsExecutionMode Mode { get; set; }
    internal RcsAttitudeStrategy Attitude { get; set; }
    internal RcsAllocator Allocator { get; set; } = RcsAllocator.Lp;

    /// <summary>Whether these options belong to the burn at <paramref name="timeSec"/> with <paramref name="dvMs"/>.</summary>
    internal bool Matches(double timeSec, double dvMs) =>
        Math.Abs(timeSec - TimeSec) <= StockBurnIdentity.ToleranceSec && Math.Abs(dvMs - DvMs) <= Math.Max(DvToleranceMs, 1e-3 * DvMs);
}
