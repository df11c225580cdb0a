/*
 * One vehicle's RCS record: the per-burn options the player chose, the latest estimates, and the
 * burn being flown now with the delta-v flown so far. A fault stops the burn and stays shown until
 * the thrusters are released (CleanupPending while releasing them failed).
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal sealed class RcsExecution
{
    private readonly List<RcsBurnOptions> _options = new();

    /// <summary>The options stored for the burn at <paramref name="timeSec"/> with <paramref name="dvMs"/>; null when none.</summary>
    internal RcsBurnOptions? FindOptions(double timeSec, double dvMs) => _options.Find(o => o.Matches(timeSec, dvMs));

    internal RcsBurnOptions GetOrCreateOptions(double timeSec, double dvMs)
    {
        if (FindOptions(timeSec, dvMs) is { } found) return found;
        var created = new RcsBurnOptions(timeSec, dvMs);
        _options.Add(created);
        return created;
    }

    /// <summary>The estimates of the burn flown now (or last probed for it).</summary>
    internal RcsEstimates Estimates { get; set; }

    internal bool IsActive => ActiveBurn != null;
    internal Burn? ActiveBurn { get; private set; }
    internal double? ActiveBurnTimeSec { get; private set; }
    internal double? ActiveBurnDvMs { get; private set; }

    internal bool Faulted { get; set; }
    internal bool CleanupPending { get; set; }
    internal RcsAttitudeStrategy ResolvedStrategy { get; set; }
    internal int ResolvedAxis { get; set; }
    internal RcsAllocator ResolvedAllocator { get; set; }

    /// <summary>The vehicle whose thrusters this record commands.</summary>
    internal Vehicle? Vehicle { get; set; }

    /// <summary>The burn's delta-v target and what the thrusters have flown of it (CCI, m/s).</summary>
    internal double3 TargetCci { get; private set; }
    internal double3 FlownCci { get; set; }

    /// <summary>When the thrusters start: half the burn's duration before its time (s).</summary>
    internal double IgnitionSec { get; set; }

    internal void Begin(Vehicle vehicle, Burn burn, double3 targetCci)
    {
        Vehicle = vehicle;
        ActiveBurn = burn;
        ActiveBurnTimeSec = burn.Time.Seconds();
        ActiveBurnDvMs = burn.DeltaVVlf.Length();
        TargetCci = targetCci;
        FlownCci = double3.Zero;
        Faulted = CleanupPending = false;
    }

    internal void End()
    {
        ActiveBurn = null;
        ActiveBurnTimeSec = ActiveBurnDvMs = null;
    }
}
