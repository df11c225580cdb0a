/*
 * Matches a burn target to a burn when both exist and their impulse instants lie within half a
 * second.
 */
using System;
using KSA;

namespace AdvancedFlightComputer.Core;

internal static class StockBurnIdentity
{
    internal const double ToleranceSec = 0.5;

    internal static bool IsLoaded(BurnTarget? target, Burn? burn)
    {
        return target != null && burn != null && Math.Abs((target.ImpulsiveInstant - burn.ImpulseTime).Seconds())
            <= ToleranceSec;
    }
}
