/*
 * A flags enum, so values combine by bitwise OR. None is zero, and Uncommitted is the lowest bit.
 */
using System;
using System.Numerics;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>Whether a link outage may keep the committed catch plan alive.</summary>
[Flags]
internal enum CatchPlanHold
{
    None          = 0,
    /// <summary>Only the uncommitted tail (horizontal approach) may be held; the committed descent is not.</summary>
    Uncommitted   = 1 << 0,
}
