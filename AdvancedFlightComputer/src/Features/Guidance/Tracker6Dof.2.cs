/*
 * Tracks a precomputed descent plan by blending the planned 14-element state between node k and
 * the next node. It compares the measured position and velocity with that blend and turns the
 * gain-weighted error into an axial thrust command. The correction is projected on the thrust axis
 * given by the measured quaternion in elements 6 to 9. Nothing is kept between calls, so each
 * cycle stands alone.
 */
namespace AdvancedFlightComputer.Features.Guidance;

using System;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// Position/velocity feedback on the thrust magnitude. Given the plan, the node index and
/// fraction, the measured state and the nominal thrust, returns the axial thrust to command:
/// the nominal thrust rescaled by mass, plus the mass times the feedback acceleration
/// <c>a_cmd = K_p (r_ref − r) + K_d (v_ref − v)</c> projected on the current thrust axis.
/// </summary>
public sealed record Tracker6Dof
{
    /// <summary>Position feedback, s⁻².</summary>
    public double Kp { get; init; } = 0.25;

    /// <summary>Velocity feedback, s⁻¹.</summary>
    public double Kd { get; init; } = 0.8;

    /// <summary>Saturation on the feedback acceleration magnitude, m·s⁻².</summary>
    public double MaxFeedbackAccel { get; init; } = 5.0;

    /// <summary>
    /// Plan-truth tracking error at the given measured state — position and velocity error
    /// magnitudes and the axial-thrust feedback applied this cycle.
    /// </summary>
    public readonly record struct Error
    {

        /// <summary>Inertial position error magnitude, m.</summary>
        public double PositionM { get; init; }

        /// <summary>Inertial velocity error magnitude, m·s⁻¹.</summary>
        public double VelocityMs { get; init; }

        /// <summary>Axial-thrust feedback applied, N (signed: + boosts toward the plan, − brakes).</summary>
        public double ThrustN { get; init; }

        public Error(double PositionM, double VelocityMs, double ThrustN)
        {
            this.PositionM = PositionM;
            this.VelocityMs = VelocityMs;
            this.ThrustN = ThrustN;
        }

        public void Deconstruct(out double PositionM, out double VelocityMs, out double ThrustN)
        {
            PositionM = this.PositionM;
            VelocityMs = this.VelocityMs;
            ThrustN = this.ThrustN;
        }
    }

    /// <summary>
    /// Commanded thrust for the measured state; returns the passthrough value and a zero error
    /// when the planned or measured mass is not positive or the measured attitude is degenerate.
    /// </summary>
    public double Correct(Ksa6DofPlan plan, int k, double f, double[] x,
        double thrust, out Error error)
    {
        // Clamps the second node to the last one, so at k = Nodes − 1 both ends coincide and f has
        // no effect.
        int k1 = System.Math.Min(k + 1, plan.Nodes - 1);

        // Each node holds 14 values in plan.X, and element j is blended linearly between the two
        // nodes.
        double L(int j) => plan.X[k * 14 + j] * (1.0 - f)
            + plan.X[k1 * 14 + j] * f;

        double m = L(13);
        double mCur = x[13];

        // Error is zeroed before either early return, so every passthrough reports no correction;
        // the negated comparisons also pass NaN masses through.
        error = default;
        if (!(m > 0.0) || !(mCur > 0.0))
            return thrust;

        Span<double> pos = stackalloc double[3];
        Span<double> vel = stackalloc double[3];
        // Node spacing along Sigma; a plan with a single node gets zero.
        double h = plan.Nodes > 1 ? plan.Sigma / (plan.Nodes - 1) : 0.0;
        PlanStateInterpolation.SamplePositionVelocity(plan.X, k, k1, f, h, pos, vel);

        // Gain-driven acceleration feedback, saturated at MaxFeedbackAccel.
        Span<double> feedback = stackalloc double[3] { 0, 0, 0 };
        double posSq = 0.0;
        double velSq = 0.0;

        for (int i = 0; i < 3; ++i)
        {
            double errPos = pos[i] - x[i];
            double errVel = vel[i] - x[3 + i];
            posSq += errPos * errPos;
            velSq += errVel * errVel;
            // With the default gains, 4 m and 2.5 m/s of error on one axis give 0.25·4 + 0.8·2.5 =
            // 3 m·s⁻².
            feedback[i] = Kp * errPos + Kd * errVel;
        }

        double feedbackMag = System.Math.Sqrt(feedback[0] * feedback[0] + feedback[1] * feedback[1] + feedback[2] * feedback[2]);

        // Scales the whole vector and keeps its direction: a magnitude of 10 against the default
        // limit of 5 halves each component.
        if (feedbackMag > MaxFeedbackAccel)
            for (int i = 0; i < 3; ++i)
                feedback[i] *= MaxFeedbackAccel / feedbackMag;

        // Current thrust axis in inertial components and the axial feedback acceleration a_cmd·axis.
        double qn = System.Math.Sqrt(x[6] * x[6] + x[7] * x[7]
            + x[8] * x[8] + x[9] * x[9]);
        if (!(qn > 0.0)) return thrust;
        double qw = x[6] / qn, qx = x[7] / qn,
               qy = x[8] / qn, qz = x[9] / qn;
        // These are the body +Z unit vector rotated by the normalized (w, x, y, z) quaternion,
        // which is the third column of its rotation matrix.
        double axisX = 2.0 * (qx * qz + qw * qy);
        double axisY = 2.0 * (qy * qz - qw * qx);
        double axisZ = 1.0 - 2.0 * (qx * qx + qy * qy);
        // Rescaling by mCur/m keeps the planned acceleration: 10000 N planned at 1000 kg becomes
        // 9000 N at 900 kg, before the feedback term is added.
        double commanded = thrust * mCur / m
            + mCur * (feedback[0] * axisX + feedback[1] * axisY + feedback[2] * axisZ);
        // Negative thrust cannot be commanded, so the result is floored at zero.
        commanded = System.Math.Max(commanded, 0.0);

        error = new Error(
            PositionM: System.Math.Sqrt(posSq),
            VelocityMs: System.Math.Sqrt(velSq),
            ThrustN: commanded - thrust);

        return commanded;
    }
}
