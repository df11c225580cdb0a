/*
 * Turns the flight computer's two end-of-burn flags into a small value that names which planned
 * burn ended and whether it completed or ran out of propellant. Capture first checks the flags,
 * then discards a burn target that was never used. It then asks StockBurnIdentity whether the
 * plan's first executable burn matches that target within half a second of impulse time, and only
 * then reports.
 */
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// Reads stock's end-of-burn verdict: <c>AutoBurnCompleted</c> or
/// <c>AutoBurnStoppedOutOfPropellant</c>.
///
/// The verdict is stamped with the plan's first executable <c>Burn</c>, and
/// only reported when that burn is the one the flight computer's
/// <c>KSA.BurnTarget</c> was built from.
/// </summary>
internal readonly struct StockBurnEnd
{
    public StockBurnEnd(KSA.Burn burn, bool completed)
    {
        Burn = burn;
        Completed = completed;
    }

    /// <summary>The plan's first executable burn.</summary>
    public KSA.Burn Burn { get; }

    public bool Completed { get; }

    /// <summary>
    /// Read the verdict, or none when the vehicle has not decided yet.
    /// </summary>
    public static StockBurnEnd Capture(KSA.FlightComputer fc)
    {
        // Neither flag is set, so stock has not ended the burn; the default value has a null Burn
        // and Completed false.
        if (!fc.AutoBurnCompleted && !fc.AutoBurnStoppedOutOfPropellant)
            return default;

        KSA.BurnTarget target = fc.Burn;
        // A target that never started, gained no delta-v and has no ignition
        // time has nothing to report.
        if (target is null
            || (!target.StartedAt.HasValue
                && target.DeltaVAccumCci == Brutal.Numerics.float3.Zero
                && target.IgnitionTime.IsEndOfTime()))
            return default;

        KSA.Burn burn = fc.BurnPlan.FindFirstExecutableBurn();
        if (!StockBurnIdentity.IsLoaded(target, burn))
            return default;

        // Completed comes from AutoBurnCompleted alone, so false here means only the
        // out-of-propellant flag was set.
        return new StockBurnEnd(burn, fc.AutoBurnCompleted);
    }
}

/// <summary>
/// Whether the loaded plan's burn is the one a given burn target was built
/// from, judged by the impulsive instant alone, within half a second.
/// </summary>
internal static class StockBurnIdentity
{
    internal const double ToleranceSec = 0.5;

    internal static bool IsLoaded(KSA.BurnTarget target, KSA.Burn burn)
    {
        if (target is null || burn is null)
            return false;

        // Example: a target instant 0.4 s away from the burn's impulse time matches, while 0.6 s
        // either way does not.
        double delta = (target.ImpulsiveInstant - burn.ImpulseTime).Seconds();
        return Math.Abs(delta) <= ToleranceSec;
    }
}
