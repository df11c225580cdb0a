/*
 * Builds and adjusts the per-node state trajectories a six-degree-of-freedom solver starts from.
 * Each node holds 14 entries: position, velocity, a scalar-first attitude quaternion, angular rate
 * and mass. ColdReferenceShift moves a stored reference by its node-0 offset from an observed
 * state, carrying the velocity offset forward in time and tapering the attitude and rate offsets
 * over the first nodes. ColdSeed6Dof.BuildWithCoast integrates an engine-off coast with RK4 under
 * rate damping and a heading hold, then seeds the burn through Build from the coast's end,
 * optionally holding the roll rate with KeepRoll. The remaining members are standalone quaternion
 * and braking-load helpers.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// Shifts a reference trajectory the plant has drifted from toward what the plant has actually done, and
/// restores the first node to the observed state.
/// </summary>
public static class ColdReferenceShift
{
    /// <summary>
    /// Node layout: position 0-2, velocity 3-5, quaternion 6-9 with the scalar first, angular rate
    /// 10-12, mass 13. Node k starts at k * NX.
    /// </summary>
    private const int NX = 14;

    /// <summary>Applies the plant's drift once, to a reference built from launch.</summary>
    public static void Apply(double[] reference, int nodes, double sigma,
        ReadOnlySpan<double> observed) => Apply(reference, nodes, sigma, observed, 0, 0);

    /// <summary>
    /// Applies the drift with node times that account for a leading coast of
    /// <paramref name="coastIntervals"/> intervals lasting <paramref name="coastSigma"/>.
    /// </summary>
    public static void Apply(double[] reference, int nodes, double sigma,
        ReadOnlySpan<double> observed, int coastIntervals, double coastSigma) =>
        Apply(reference, nodes, sigma, observed, coastIntervals, coastSigma, false);

    /// <summary>
    /// <paramref name="keepEnd"/> returns the translational end of the trajectory to the reference's boundary
    /// instead of leaving it shifted with the plant's drift.
    /// </summary>
    public static void Apply(double[] reference, int nodes, double sigma,
        ReadOnlySpan<double> observed, int coastIntervals, double coastSigma, bool keepEnd)
    {
        // Written as !(sigma > 0.0) so a NaN duration is rejected too; only the first NX entries
        // of observed are read.
        if (nodes < 2 || reference.Length != nodes * NX ||
            observed.Length < NX || !(sigma > 0.0))
            throw new ArgumentException("The cold reference needs a complete trajectory and a positive duration.");

        // Offsets are measured at node 0 only.
        double ex = observed[0] - reference[0];
        double ey = observed[1] - reference[1];
        double ez = observed[2] - reference[2];
        double evx = observed[3] - reference[3];
        double evy = observed[4] - reference[4];
        double evz = observed[5] - reference[5];
        double emass = observed[13] - reference[13];

        // Position moves by the offset plus the velocity offset times node time, so ex = 1, evx =
        // 0.5 at t = 4 shifts x by 3; velocity and mass shift by constants.
        for (int k = 0; k < nodes; k++)
        {
            int o = k * NX;
            double t = Scvx6DofSolver.NodeTime(k, nodes, coastIntervals, sigma, coastSigma);
            reference[o + 0] += ex + evx * t;
            reference[o + 1] += ey + evy * t;
            reference[o + 2] += ez + evz * t;
            reference[o + 3] += evx;
            reference[o + 3 + 1] += evy;
            reference[o + 3 + 2] += evz;
            reference[o + 13] += emass;
        }

        if (keepEnd)
        {
            // The removed share of the offset is zero at the coast-burn handoff and complete at the last node,
            // so the coast keeps the shift and the end returns to the reference's boundary.
            int ihand = Math.Clamp(coastIntervals, 0, nodes - 2);
            for (int k = ihand + 1; k < nodes; k++)
            {
                double w = (double)(k - ihand) / (nodes - 1 - ihand);
                int o = k * NX;
                double t = Scvx6DofSolver.NodeTime(k, nodes, coastIntervals, sigma, coastSigma);
                reference[o + 0] -= w * (ex + evx * t);
                reference[o + 1] -= w * (ey + evy * t);
                reference[o + 2] -= w * (ez + evz * t);
                reference[o + 3] -= w * evx;
                reference[o + 3 + 1] -= w * evy;
                reference[o + 3 + 2] -= w * evz;
            }
        }

        // The attitude and angular-rate differences taper to zero over the first few nodes; the rotation
        // takes the shortest arc.
        double qr0 = reference[6], qi0 = reference[7], qj0 = reference[8], qk0 = reference[9];
        double nr = Math.Sqrt(qr0 * qr0 + qi0 * qi0 + qj0 * qj0 + qk0 * qk0);
        double qr1 = observed[6], qi1 = observed[7], qj1 = observed[8], qk1 = observed[9];
        double nf = Math.Sqrt(qr1 * qr1 + qi1 * qi1 + qj1 * qj1 + qk1 * qk1);
        double ax = 0, ay = 0, az = 0, sinHalf = 0, angle = 0;
        // If either quaternion is near zero length, no rotation is applied, but the rate offsets
        // still taper.
        if (nr > 1e-12 && nf > 1e-12)
        {
            qr0 /= nr; qi0 /= nr; qj0 /= nr; qk0 /= nr;
            qr1 /= nf; qi1 /= nf; qj1 /= nf; qk1 /= nf;
            // q and -q are the same attitude, so putting both on one hemisphere makes the relative
            // rotation the short one.
            if (qr0 * qr1 + qi0 * qi1 + qj0 * qj1 + qk0 * qk1 < 0.0)
            { qr1 = -qr1; qi1 = -qi1; qj1 = -qj1; qk1 = -qk1; }
            // cosA and (wxr, wyr, wzr) are the scalar and vector parts of observed ⊗
            // conj(reference): the global-frame rotation taking the reference attitude onto the
            // observed one.
            double cosA = qr1 * qr0 + qi1 * qi0 + qj1 * qj0 + qk1 * qk0;
            double wxr = -qr1 * qi0 + qi1 * qr0 - qj1 * qk0 + qk1 * qj0;
            double wyr = -qr1 * qj0 + qi1 * qk0 + qj1 * qr0 - qk1 * qi0;
            double wzr = -qr1 * qk0 - qi1 * qj0 + qj1 * qi0 + qk1 * qr0;
            ax = wxr;
            ay = wyr;
            az = wzr;
            sinHalf = Math.Sqrt(ax * ax + ay * ay + az * az);
            // angle is the half-angle, as stored in the quaternion; atan2 keeps small rotations
            // accurate.
            angle = Math.Atan2(sinHalf, Math.Clamp(cosA, 0.0, 1.0));
        }
        double twx = observed[10] - reference[10];
        double twy = observed[11] - reference[11];
        double twz = observed[12] - reference[12];

        // With nodes >= 6, nodes 1-4 get weights 0.8, 0.6, 0.4 and 0.2. Node 0 gets the full
        // offset through the final copy. With nodes = 2 the loop is empty.
        int spinEnd = Math.Min(5, nodes - 1);
        for (int k = 1; k < spinEnd; k++)
        {
            double w = 1.0 - (double)k / spinEnd;
            int o = k * NX;
            if (sinHalf > 1e-12 && angle > 1e-12)
            {
                // Scaling the half-angle by w gives the same axis turned by w times the angle.
                // Dividing by sinHalf turns the vector part into unit axis times sin(h).
                double h = w * angle;
                double ch = Math.Cos(h);
                double sh = Math.Sin(h) / sinHalf;
                double rx = ax * sh, ry = ay * sh, rz = az * sh;
                double r0 = reference[o + 6], r1 = reference[o + 7], r2 = reference[o + 8], r3 = reference[o + 9];
                // Left multiplication applies the partial rotation in the global frame, matching
                // how the relative rotation was formed.
                double s0 = ch * r0 - rx * r1 - ry * r2 - rz * r3;
                double s1 = ch * r1 + rx * r0 + ry * r3 - rz * r2;
                double s2 = ch * r2 - rx * r3 + ry * r0 + rz * r1;
                double s3 = ch * r3 + rx * r2 - ry * r1 + rz * r0;
                double l = Math.Sqrt(s0 * s0 + s1 * s1 + s2 * s2 + s3 * s3);
                if (l > 1e-12) { reference[o + 6] = s0 / l; reference[o + 7] = s1 / l; reference[o + 8] = s2 / l; reference[o + 9] = s3 / l; }
            }
            reference[o + 10] += w * twx;
            reference[o + 11] += w * twy;
            reference[o + 12] += w * twz;
        }

        // Node 0 becomes the observed state exactly, replacing whatever the shifts left there.
        observed[..NX].CopyTo(reference);
        // The control seed is not shifted.
    }
}

/// <summary>
/// Cold seed for the 6-DOF solver.
/// </summary>
public static partial class ColdSeed6Dof
{
    private const int NX = 14;

    private const double UprightShare = 0.15;

    /// <summary>
    /// A seed with an unpowered coast at the front: the coast is integrated with the engine off under rate
    /// damping and a heading hold, and the burn is seeded from where the coast ends.
    /// </summary>
    public static void BuildWithCoast(ReadOnlySpan<double> x0, ReadOnlySpan<double> xf,
        double coastSigma, double sigma, int nodes, int coastIntervals, Scvx6DofConfig cfg,
        Dynamics6Dof.Params dyn, out double[] xSeed, out double[] uSeed)
    {
        int nu = cfg.NU;
        // Without coast intervals the whole trajectory comes from Build.
        if (coastIntervals <= 0)
        {
            Build(x0, xf, sigma, nodes, cfg, dyn, out xSeed, out uSeed);
            return;
        }
        // Node coastIntervals is the burn's first node, and the burn needs at least two nodes.
        if (coastIntervals > nodes - 2)
            throw new ArgumentException("The coast leaves the burn fewer than two nodes.");
        xSeed = new double[nodes * NX];
        uSeed = new double[nodes * nu];

        var coast = dyn.WithEngineOff();
        var xc = x0[..NX].ToArray();
        var u = new double[nu];
        // A negative coastSigma gives a zero step, leaving every coast node at x0.
        double hc = Math.Max(coastSigma, 0.0) / coastIntervals;
        // Reads the target attitude as a pure z rotation: q = (cos(psi/2), 0, 0, sin(psi/2))
        // yields psi, and any tilt in xf is ignored.
        double heading = 2.0 * Math.Atan2(xf[9], xf[6]);
        for (int k = 0; k < coastIntervals; k++)
        {
            HoldHeading(xc, cfg, dyn, heading, u);
            // Each node stores the state at the start of its interval together with the control
            // acting from it.
            xc.AsSpan().CopyTo(xSeed.AsSpan(k * NX));
            u.CopyTo(uSeed.AsSpan(k * nu));
            // Eight substeps of hc/8 span one interval. The control is recomputed from the current
            // state before each substep.
            for (int s = 0; s < 8; s++) // RK4 substeps
            { HoldHeading(xc, cfg, dyn, heading, u); Rk4(xc, u, coast, hc / 8.0); }
        }

        var xfB = xf[..NX].ToArray();
        if (cfg.TerminalRollFree)
        {
            // With a free terminal roll the burn seed ends on the coast's heading; the stored end state
            // itself is left unchanged.
            double xB = xc[6], zB = xc[9];
            // Keeping only the scalar and z parts of the coast's end attitude gives its heading.
            // For example, (0.9, 0, 0, 0.3) becomes about (0.949, 0, 0, 0.316). A near-zero
            // projection keeps xf's attitude.
            double pB = Math.Sqrt(xB * xB + zB * zB);
            if (pB > 1e-9)
            {
                xfB[6] = xB / pB;
                xfB[7] = 0.0;
                xfB[8] = 0.0;
                xfB[9] = zB / pB;
            }
        }
        // The burn starts from the coast's final state, and its first node fills index
        // coastIntervals, right after the last stored coast node.
        Build(xc, xfB, sigma, nodes - coastIntervals, cfg, dyn, out var xSub, out var uSub);
        // The roll rate KeepRoll holds is the z rate at the burn seed's first node.
        if (cfg.TerminalRollFree) KeepRoll(xSub, nodes - coastIntervals, sigma);
        xSub.CopyTo(xSeed.AsSpan(coastIntervals * NX));
        uSub.CopyTo(uSeed.AsSpan(coastIntervals * nu));
        x0[..NX].CopyTo(xSeed);
    }

    /// <summary>
    /// Returns xf's quaternion, or, with a free terminal roll, q's heading alone as a normalised
    /// pure z rotation. It falls back to xf when that projection is near zero.
    /// </summary>
    private static double[] EndAttitude(ReadOnlySpan<double> xf, ReadOnlySpan<double> q, Scvx6DofConfig cfg)
    {
        var q1 = xf.Slice(6, 4).ToArray();
        if (cfg.TerminalRollFree)
        {
            double hn = Math.Sqrt(q[0] * q[0] + q[3] * q[3]);
            if (hn > 1e-9) q1 = new[] { q[0] / hn, 0.0, 0.0, q[3] / hn };
        }
        return q1;
    }

    /// <summary>
    /// Cubic Hermite on s in [0, 1] with end values p0, p1 and end slopes m0, m1 per unit s. At s =
    /// 0 it returns p0 and slope m0; at s = 1 it returns p1 and slope m1. Derivatives in real time
    /// need dp divided by the interval length and ddp by its square.
    /// </summary>
    private static void Hermite(double s, double p0, double m0, double p1, double m1,
        out double p, out double dp, out double ddp)
    {
        double s2 = s * s, s3 = s2 * s;
        double h00 = 2 * s3 - 3 * s2 + 1, h10 = s3 - 2 * s2 + s;
        double h01 = -2 * s3 + 3 * s2, h11 = s3 - s2;
        double g00 = 6 * s2 - 6 * s, g10 = 3 * s2 - 4 * s + 1;
        double g01 = -6 * s2 + 6 * s, g11 = 3 * s2 - 2 * s;
        double a00 = 12 * s - 6, a10 = 6 * s - 4, a01 = -12 * s + 6, a11 = 6 * s - 2;
        p = h00 * p0 + h10 * m0 + h01 * p1 + h11 * m1;
        dp = g00 * p0 + g10 * m0 + g01 * p1 + g11 * m1;
        ddp = a00 * p0 + a10 * m0 + a01 * p1 + a11 * m1;
    }

    // ---- coast model ---------------------------------------------------------------------------------
    /// <summary>Rate damping and a PD hold on the heading error.</summary>
    private static void HoldHeading(double[] x, Scvx6DofConfig cfg, Dynamics6Dof.Params dyn,
        double heading, double[] u)
    {
        Damp(x, cfg, dyn, u);
        // Without RCS, or with a free terminal roll, only damping remains; otherwise the z torque
        // from Damp is replaced.
        if (dyn.Rcs == null || cfg.TerminalRollFree) return;
        // Wraps the yaw error into [-pi, pi], so a yaw of 350 degrees against a heading of 10
        // degrees gives -20 degrees, not 340.
        double err = System.Math.IEEERemainder(2.0 * System.Math.Atan2(x[9], x[6]) - heading,
            2.0 * System.Math.PI);
        var (hi, lo) = cfg.RcsBounds(2);
        // PD law with unit stiffness and damping gain 2 per unit Izz, a critically damped response
        // at 1 rad/s. It is clamped to [-lo, hi] from axis 2's bounds.
        u[6] = System.Math.Clamp(-dyn.Izz * (1.0 * err + 2.0 * x[12]), -lo, hi);
    }

    private static void Damp(double[] x, Scvx6DofConfig cfg, Dynamics6Dof.Params dyn, double[] u)
    {
        // All controls start at zero, so only entries 4-6 can be non-zero afterwards.
        Array.Clear(u);
        if (dyn.Rcs == null) return;
        for (int i = 0; i < 3; i++)
        {
            double inertia = i == 0 ? dyn.Ixx : i == 1 ? dyn.Iyy : dyn.Izz;
            var (hi, lo) = cfg.RcsBounds(i);
            // The torque that would stop the rate in 0.5 s at constant deceleration; Ixx = 100 and
            // a rate of 0.2 give -40 before clamping.
            u[4 + i] = System.Math.Clamp(-inertia * x[10 + i] / 0.5, -lo, hi);
        }
    }

    private static void Trim(double[] u, int at, Dynamics6Dof.Params dyn)
    {
        double f = u[at + 2];
        // A non-positive or NaN LArm, or a zero entry at at + 2, leaves u unchanged. Otherwise the
        // two entries before it are set in proportion to it.
        if (!(dyn.LArm > 0.0) || f == 0.0) return;
        u[at] = dyn.ThrustMomentY * f / dyn.LArm;
        u[at + 1] = -dyn.ThrustMomentX * f / dyn.LArm;
    }

    private static void Rk4(double[] x, double[] u, Dynamics6Dof.Params p, double h)
    {
        Span<double> k1 = stackalloc double[NX], k2 = stackalloc double[NX];
        Span<double> k3 = stackalloc double[NX], k4 = stackalloc double[NX];
        var t = new double[NX];
        // Classic fourth-order Runge-Kutta with u held constant across the step.
        Dynamics6Dof.Eval(x, u, p, k1);
        for (int i = 0; i < NX; i++) t[i] = x[i] + 0.5 * h * k1[i];
        Dynamics6Dof.Eval(t, u, p, k2);
        for (int i = 0; i < NX; i++) t[i] = x[i] + 0.5 * h * k2[i];
        Dynamics6Dof.Eval(t, u, p, k3);
        for (int i = 0; i < NX; i++) t[i] = x[i] + h * k3[i];
        Dynamics6Dof.Eval(t, u, p, k4);
        for (int i = 0; i < NX; i++) x[i] += h / 6.0 * (k1[i] + 2 * k2[i] + 2 * k3[i] + k4[i]);
        // Integration lets the quaternion drift off unit length, so it is renormalised every step.
        double n = Math.Sqrt(x[6] * x[6] + x[7] * x[7] + x[8] * x[8] + x[9] * x[9]);
        for (int i = 6; i < 10; i++) x[i] /= n;
    }

    /// <summary>
    /// Rotates the seed's attitude about the body z axis at the first node's roll rate, node by node, and
    /// turns the lateral angular rates with it, holding the roll rate constant.
    /// </summary>
    public static void KeepRoll(double[] xSeed, int nodes, double sigma)
    {
        double rollRate = xSeed[12];
        for (int k = 1; k < nodes; k++)
        {
            // Roll at node k assuming evenly spaced nodes over sigma; a rate of 0.1 rad/s with
            // sigma = 20 and nodes = 11 gives 1 rad at node 5.
            double angle = rollRate * sigma * k / (nodes - 1);
            double c = Math.Cos(0.5 * angle), s = Math.Sin(0.5 * angle);
            int off = k * NX + 6;
            double qr = xSeed[off], qi = xSeed[off + 1], qj = xSeed[off + 2], qk = xSeed[off + 3];
            // Right multiplication by (cos, 0, 0, sin) of the half-angle rolls about the body z
            // axis.
            xSeed[off] = qr * c - qk * s;
            xSeed[off + 1] = qi * c + qj * s;
            xSeed[off + 2] = qj * c - qi * s;
            xSeed[off + 3] = qk * c + qr * s;
            int wo = k * NX + 10;
            double wi = xSeed[wo], wj = xSeed[wo + 1];
            double cc = Math.Cos(angle), ss = Math.Sin(angle);
            // The x and y rates turn by -angle, so the same vector is expressed in the rolled body
            // axes.
            xSeed[wo] = wi * cc + wj * ss;
            xSeed[wo + 1] = wj * cc - wi * ss;
            xSeed[wo + 2] = rollRate;
        }
    }

    /// <summary>
    /// Load factor of the braking a constant deceleration over the duration demands - the mean acceleration
    /// less gravity, relative to gravity.
    /// </summary>
    public static double BrakingLoad(ReadOnlySpan<double> x0, ReadOnlySpan<double> xf, double sigma,
        Dynamics6Dof.Params dyn)
    {
        double g = Math.Sqrt(dyn.Gx * dyn.Gx + dyn.Gy * dyn.Gy + dyn.Gz * dyn.Gz);
        // Returns 0 for a non-positive or NaN duration and for zero gravity.
        if (!(sigma > 0.0) || !(g > 0.0)) return 0.0;
        // The needed specific force is the mean acceleration minus gravity. Going from vz = -50 to
        // 0 in 10 s under gz = -9.81 gives 14.81, a load of about 1.51.
        double ax = (xf[3] - x0[3]) / sigma - dyn.Gx;
        double ay = (xf[4] - x0[4]) / sigma - dyn.Gy;
        double az = (xf[5] - x0[5]) / sigma - dyn.Gz;
        return Math.Sqrt(ax * ax + ay * ay + az * az) / g;
    }

    // ---- attitude geometry on bare arrays ----------------------------------------------------------
    /// <summary>Rotates the quaternion by the shortest arc so its body-z axis points along the supplied
    /// global axis.</summary>
    public static void PointBodyZ(ReadOnlySpan<double> q, ReadOnlySpan<double> axis, Span<double> result)
    {
        double qr = q[0], qi = q[1], qj = q[2], qk = q[3];
        // r is the body z axis in the global frame: the third column of unit q's rotation matrix.
        double rx = 2.0 * (qi * qk + qr * qj);
        double ry = 2.0 * (qj * qk - qr * qi);
        double rz = 1.0 - 2.0 * (qi * qi + qj * qj);
        // r × v, then 1 + v·r: the quaternion taking r onto v.
        double cx = ry * axis[2] - rz * axis[1];
        double cy = rz * axis[0] - rx * axis[2];
        double cz = rx * axis[1] - ry * axis[0];
        double dot = rx * axis[0] + ry * axis[1] + rz * axis[2];
        // The construction needs a unit axis. For example, identity q with axis (1, 0, 0) gives
        // (0.707, 0, 0.707, 0), a 90-degree turn about y.
        double s = 1.0 + dot;
        if (s < 1e-9)
        {
            q.CopyTo(result); // antiparallel: left unchanged
            return;
        }
        double n = Math.Sqrt(s * s + cx * cx + cy * cy + cz * cz);
        s /= n; cx /= n; cy /= n; cz /= n;
        // Left multiplication applies the arc in the global frame, moving the body z axis by the
        // smallest rotation.
        result[0] = s * qr - cx * qi - cy * qj - cz * qk;
        result[1] = s * qi + cx * qr + cy * qk - cz * qj;
        result[2] = s * qj - cx * qk + cy * qr + cz * qi;
        result[3] = s * qk + cx * qj - cy * qi + cz * qr;
    }

    /// <summary>Spherical interpolation without allocation; shortest arc.</summary>
    public static void Slerp(ReadOnlySpan<double> a, ReadOnlySpan<double> b, double t, Span<double> result)
    {
        double d = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
        // b is flipped when the dot product is negative, so the path takes the short way.
        double sign = d < 0.0 ? -1.0 : 1.0;
        d = Math.Min(Math.Abs(d), 1.0);
        double wa = 1.0 - t, wb = t;
        // Near-parallel inputs use linear weights because sinTheta nears zero; the final
        // normalisation fixes the length. Identity to 90 degrees about z at t = 0.5 gives weights
        // of 0.541 and (0.924, 0, 0, 0.383), 45 degrees about z.
        if (d < 0.9995)
        {
            double theta = Math.Acos(d);
            double sinTheta = Math.Sin(theta);
            wa = Math.Sin((1.0 - t) * theta) / sinTheta;
            wb = Math.Sin(t * theta) / sinTheta;
        }
        double n = 0.0;
        for (int i = 0; i < 4; i++)
        {
            result[i] = wa * a[i] + wb * sign * b[i];
            n += result[i] * result[i];
        }
        n = Math.Sqrt(n);
        for (int i = 0; i < 4; i++) result[i] /= n;
    }
}
