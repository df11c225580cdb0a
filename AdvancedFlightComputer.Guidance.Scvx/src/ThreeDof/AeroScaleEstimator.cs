/*
 * Estimates thrust, drag and cross-velocity bias corrections online by blending the measured
 * non-gravitational acceleration toward what the point-mass model predicts, using first-order
 * exponential smoothing. Each Update call takes one branch: while throttled it refines only
 * ThrustScale, and while coasting at sufficient dynamic pressure it refines DragScale and the bias
 * vector. PredictedAero and NonGravitational isolate force components by running
 * PointMass3Dof.Eval twice and differencing, so the terms common to both runs cancel. Apply copies
 * the current estimates onto the nominal model, and Reset restores the identity corrections.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.ThreeDof;

/// <summary>
/// Online coefficient identification for the 3-DOF model, driven by the measured specific nongravitational force
/// (thrust acceleration plus aero acceleration).
/// </summary>
public sealed class AeroScaleEstimator
{
    /// <summary>
    /// Smoothing gain is 1 - exp(-dt / TimeConstant); for example dt = 0.1 with TimeConstant 3
    /// gives about 0.033 per call.
    /// </summary>
    public double TimeConstant { get; init; } = 3.0;
    public double ThrustTimeConstant { get; init; } = 1.0;
    public double MinDynamicPressure { get; init; } = 300.0;
    public double MinScale { get; init; } = 0.5;
    public double MaxScale { get; init; } = 2.0;
    public double MinThrustScale { get; init; } = 0.7;
    public double MaxThrustScale { get; init; } = 1.3;
    public double MaxBias { get; init; } = 0.5;

    public double DragScale { get; private set; } = 1.0;
    public double ThrustScale { get; private set; } = 1.0;
    public double BiasX { get; private set; } = 0.0;
    public double BiasY { get; private set; } = 0.0;
    public double BiasZ { get; private set; } = 0.0;

    public void Reset() { DragScale = ThrustScale = 1.0; BiasX = BiasY = BiasZ = 0.0; }

    public KsaPointMassModel Apply(KsaPointMassModel nominal) => nominal with { DragScale = DragScale, CrossBiasX = BiasX, CrossBiasY = BiasY, CrossBiasZ = BiasZ, ThrustScale = ThrustScale };

    public double BiasAcceleration(KsaPointMassModel nominal, double[] x)
    {
        double mass = x[6];
        // A mass that is NaN, zero or negative yields zero instead of a division.
        if (!(mass > 0d)) return 0d;
        double speed = Math.Sqrt(x[3] * x[3] + x[4] * x[4] + x[5] * x[5]);
        if (!(speed > 1.0)) return 0d;
        double ux = x[3] / speed, uy = x[4] / speed, uz = x[5] / speed;
        double along = BiasX * ux + BiasY * uy + BiasZ * uz;
        // Only the bias component perpendicular to velocity is kept, matching how Update stores
        // it.
        double cx = BiasX - along * ux, cy = BiasY - along * uy, cz = BiasZ - along * uz;
        // The coefficient-style bias is scaled by q·S/m to turn it into an acceleration magnitude.
        return nominal.DynamicPressure(x) * nominal.ReferenceArea / mass * Math.Sqrt(cx * cx + cy * cy + cz * cz);
    }

    public void Update(KsaPointMassModel nominal, double[] x, double[] b, double throttle, double[] measured, double dt)
    {
        if (!(dt > 0.0)) return;
        double vx = x[3], vy = x[4], vz = x[5];
        double speed = Math.Sqrt(vx * vx + vy * vy + vz * vz);
        if (throttle > 1e-6)
        {
            double thrustAccel = nominal.Thrust(throttle, nominal.Altitude(x)) / x[6];
            // Weak thrust would make residual / thrustAccel noisy, so the whole update is skipped.
            if (!(thrustAccel > 0.5)) return;
            double[] aero = PredictedAero(Apply(nominal) with { ThrustScale = 1.0 }, x, b);
            // Subtracting predicted aero and projecting onto b leaves the measured thrust along
            // the commanded direction.
            double residual = (measured[0] - aero[0]) * b[0] + (measured[1] - aero[1]) * b[1] + (measured[2] - aero[2]) * b[2];
            double alpha = 1.0 - Math.Exp(-dt / ThrustTimeConstant);
            // Example: thrustAccel 20, residual 22 gives a ratio of 1.1; with alpha ≈ 0.095,
            // ThrustScale moves from 1.0 to about 1.0095, then is clamped.
            ThrustScale = Math.Clamp(ThrustScale + (residual / thrustAccel - ThrustScale) * alpha, MinThrustScale, MaxThrustScale);
            return;
        }
        double q = nominal.DynamicPressure(x);
        // Drag and bias are identified only when coasting with enough airflow for the aerodynamic
        // signal to be meaningful.
        if (q < MinDynamicPressure || !(speed > 1.0)) return;
        double[] unitVelocity = { vx / speed, vy / speed, vz / speed };
        double gain = 1.0 - Math.Exp(-dt / TimeConstant);
        double[] predicted = PredictedAero(nominal, x, b);
        // Drag opposes velocity, so the negated projection onto the velocity unit vector is
        // positive.
        double predictedDrag = -(predicted[0] * unitVelocity[0] + predicted[1] * unitVelocity[1] + predicted[2] * unitVelocity[2]);
        double measuredDrag = -(measured[0] * unitVelocity[0] + measured[1] * unitVelocity[1] + measured[2] * unitVelocity[2]);
        if (predictedDrag > 1e-3)
            DragScale = Math.Clamp(DragScale + (measuredDrag / predictedDrag - DragScale) * gain, MinScale, MaxScale);
        double[] cross = { measured[0] - predicted[0], measured[1] - predicted[1], measured[2] - predicted[2] };
        double mismatchAlongVelocity = cross[0] * unitVelocity[0] + cross[1] * unitVelocity[1] + cross[2] * unitVelocity[2];
        double unitAcceleration = q * nominal.ReferenceArea / x[6];
        if (!(unitAcceleration > 0d)) return;
        // The residual, with its along-velocity part removed, is divided by q·S/m so it is
        // comparable with the stored bias coefficients.
        double u0 = (cross[0] - mismatchAlongVelocity * unitVelocity[0]) / unitAcceleration;
        double u1 = (cross[1] - mismatchAlongVelocity * unitVelocity[1]) / unitAcceleration;
        double u2 = (cross[2] - mismatchAlongVelocity * unitVelocity[2]) / unitAcceleration;
        double along = BiasX * unitVelocity[0] + BiasY * unitVelocity[1] + BiasZ * unitVelocity[2];
        double c0 = BiasX - along * unitVelocity[0], c1 = BiasY - along * unitVelocity[1], c2 = BiasZ - along * unitVelocity[2];
        c0 += (u0 - c0) * gain; c1 += (u1 - c1) * gain; c2 += (u2 - c2) * gain;
        double mag = Math.Sqrt(c0 * c0 + c1 * c1 + c2 * c2);
        // Rescaling keeps the direction but limits the length to MaxBias.
        if (mag > MaxBias) { c0 *= MaxBias / mag; c1 *= MaxBias / mag; c2 *= MaxBias / mag; }
        BiasX = c0; BiasY = c1; BiasZ = c2;
    }

    public static double[] PredictedAero(KsaPointMassModel model, double[] x, double[] b)
    {
        Span<double> with = stackalloc double[7];
        Span<double> without = stackalloc double[7];
        double[] controls = { b[0], b[1], b[2], 0d };
        PointMass3Dof.Eval(model, x, controls, with);
        // Removing drag, lift and bias isolates the aerodynamic acceleration from entries 3 to 5
        // of the difference.
        PointMass3Dof.Eval(model with { Drag = null, LiftSlope = null, CrossBiasX = 0, CrossBiasY = 0, CrossBiasZ = 0 }, x, controls, without);
        return new[] { with[3] - without[3], with[4] - without[4], with[5] - without[5] };
    }

    public static double[] NonGravitational(KsaPointMassModel model, double[] x, double[] b, double throttle)
    {
        Span<double> withThrust = stackalloc double[7];
        Span<double> without = stackalloc double[7];
        PointMass3Dof.Eval(model, x, [b[0], b[1], b[2], throttle], withThrust);
        // The second run has zero throttle and no aero, so the difference contains thrust plus
        // aerodynamic acceleration.
        PointMass3Dof.Eval(model with { Drag = null, LiftSlope = null, CrossBiasX = 0, CrossBiasY = 0, CrossBiasZ = 0 }, x, [b[0], b[1], b[2], 0d], without);
        return new[] { withThrust[3] - without[3], withThrust[4] - without[4], withThrust[5] - without[5] };
    }
}
