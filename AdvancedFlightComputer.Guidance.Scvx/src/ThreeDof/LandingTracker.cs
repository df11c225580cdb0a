/*
 * Declares the ThreeDof tracker's phase and scaling-mode enums and the point-mass model contract,
 * whose dynamics take Dual inputs so one call yields ẋ alongside its derivatives.
 */
using System;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.ThreeDof;

public enum Phase3Dof { Idle, Converging, Glide, Locked, Burn }

public enum ScalingMode { Fixed, AtLock, EverySolve }

/// <summary>The point-mass dynamics x, u → ẋ, evaluated over duals, and the dynamic pressure of a
/// flown state.</summary>
public interface IPointMassModel
{
    void F(ReadOnlySpan<Dual> x, ReadOnlySpan<Dual> u, Span<Dual> xdot);

    /// <summary>Dynamic pressure of a flown state; 0 when the form has no atmosphere.</summary>
    double DynamicPressure(ReadOnlySpan<double> x);
}
