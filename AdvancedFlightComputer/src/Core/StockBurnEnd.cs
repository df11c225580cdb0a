/*
 * Captures the flight computer's burn at the moment stock reports an auto-burn as completed or
 * stopped for lack of propellant, before that reference is cleared. Capture returns default unless
 * one of those flags is set, the target shows some progress, and the first executable burn matches
 * the target.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>Stock's final inspection of a release that ended its own execution.</summary>
internal readonly struct StockBurnEnd(Burn burn, bool completed)
{
    /// <summary>The target-owned burn reference captured before it is cleared.</summary>
    public Burn Burn { get; } = burn;

    public bool Completed { get; } = completed;

    /// <summary>Captures only stock's flag decoded at its public done transition; natural timer ends have no such flag.</summary>
    public static StockBurnEnd Capture(FlightComputer fc)
    {
        if (!fc.AutoBurnCompleted && !fc.AutoBurnStoppedOutOfPropellant) return default;
        var target = fc.Burn;
        if (target is null || (!target.StartedAt.HasValue && target.DeltaVAccumCci == float3.Zero && target.IgnitionTime.IsEndOfTime())) return default;
        Burn? burn = fc.BurnPlan.FindFirstExecutableBurn();
        if (!StockBurnIdentity.IsLoaded(target, burn)) return default;
        // Completed is false when only the out-of-propellant flag ended the burn.
        return new(burn!, fc.AutoBurnCompleted);
    }
}
