/*
 * Computes a corrected thrust magnitude for one tracking step. It interpolates the plan between
 * node k and the next node at fraction f, then forms a PD acceleration from the position and
 * velocity errors against state x and caps its length at MaxFeedbackAccel. That acceleration is
 * projected onto the thrust axis taken from x's quaternion. The result is the planned thrust
 * scaled by actual over planned mass, plus mass times the projected acceleration, floored at zero.
 */
using AdvancedFlightComputer.Guidance.Scvx.SixDof;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Preserves the commanded gimballed attitude and corrects thrust magnitude.</summary>
public sealed record Tracker6Dof
{
    public readonly record struct Error(double PositionM, double VelocityMs, double ThrustN);
    public double Kp { get; init; } = 0.25;
    public double Kd { get; init; } = 0.8;
    public double MaxFeedbackAccel { get; init; } = 5;

    public double Correct(Ksa6DofPlan plan, int k, double f, double[] x, double thrust, out Error error)
    {
        // At the last node k1 equals k, so the final planned state is held.
        int k1 = Math.Min(k + 1, plan.Nodes - 1);
        // Plan states are packed 14 doubles per node.
        double Lerp(int item) => plan.X[k * 14 + item] * (1 - f) + plan.X[k1 * 14 + item] * f;

        double plannedMass = Lerp(13), actualMass = x[13];
        error = new(0, 0, 0);
        // A zero, negative or NaN mass returns the thrust unchanged with zero error.
        if (!(plannedMass > 0) || !(actualMass > 0)) return thrust;
        Span<double> plannedR = stackalloc double[3], plannedV = stackalloc double[3];
        double dt = plan.Nodes > 1 ? plan.IntervalDt(k) : 0;
        PlanStateInterpolation.SamplePositionVelocity(plan.X, k, k1, f, dt, plannedR, plannedV, true);
        var accel = new double[3];
        double position = 0, velocity = 0;
        for (int i = 0; i < 3; i++)
        {
            double ep = plannedR[i] - x[i], ev = plannedV[i] - x[3 + i];
            position += ep * ep; velocity += ev * ev;
            accel[i] = Kp * ep + Kd * ev;
        }
        double magnitude = Math.Sqrt(accel[0] * accel[0] + accel[1] * accel[1] + accel[2] * accel[2]);
        // For example, a feedback of (6, 8, 0) has length 10 and is scaled by 0.5 to (3, 4, 0).
        if (magnitude > MaxFeedbackAccel)
            for (int i = 0; i < 3; i++) accel[i] *= MaxFeedbackAccel / magnitude;

        double normalization = Math.Sqrt(x[6] * x[6] + x[7] * x[7] + x[8] * x[8] + x[9] * x[9]);
        // A zero quaternion returns the thrust unchanged, and the error stays zero.
        if (!(normalization > 0)) return thrust;
        double w = x[6] / normalization, qx = x[7] / normalization, qy = x[8] / normalization, qz = x[9] / normalization;
        // This is the third column of the quaternion's rotation matrix, which is the body z axis.
        double axis0 = 2 * (qx * qz + w * qy), axis1 = 2 * (qy * qz - w * qx), axis2 = 1 - 2 * (qx * qx + qy * qy);
        // For example, 1000 N planned at 1000 kg with an actual mass of 900 kg gives 900 N before
        // the feedback term is added.
        double commanded = thrust * actualMass / plannedMass + actualMass * (accel[0] * axis0 + accel[1] * axis1 + accel[2] * axis2);
        commanded = Math.Max(commanded, 0);
        error = new(Math.Sqrt(position), Math.Sqrt(velocity), commanded - thrust);
        return commanded;
    }
}
