/*
 * Holds the outcome of one thrust-vector allocation: the number of gimbals used, the torque and
 * force the chosen angles actually produce, the torque bound, and ratios and a flag that tell a
 * caller how far to trust the result. It is a mutable struct with public fields and no behaviour,
 * so each value is whatever the allocator last wrote.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>What the allocation chose, and the margin for never trusting its result wholesale.</summary>
public struct TvcAllocationResult
{
    public int GimbalCount;
    /// <summary>Torque the chosen angles actually produce (the unchosen gimbals as chosen too).</summary>
    public double3 AchievedTorque;
    /// <summary>Force the chosen angles actually produce, regardless of the thrust target.</summary>
    public double3 AchievedForce;
    public double3 MaxTorque;
    /// <summary>Wanted/achieved of the shorter torque components, in [0,1]: 1 while the whole demand is delivered.</summary>
    public double SaturationScale;
    /// <summary>The thrust demand asked more than the thrust-axis slack allows: it was scaled down.</summary>
    public bool DemandClamped;
    /// <summary>Smallest signed-axis delivery ratio; negative means depleted control along the opposite way.</summary>
    public double WeakAxisScale;
}
