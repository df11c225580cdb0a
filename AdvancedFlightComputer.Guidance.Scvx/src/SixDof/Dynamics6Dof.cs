/*
 * The rigid-body model the 6-DoF solver plans with, in the landing site's frame (z up). The state
 * has 14 entries: position, velocity, the body-to-frame attitude quaternion with the scalar first,
 * the body rates and the mass. The engine sits LArm below the centre of mass on the body z axis
 * and pushes along +z; its lateral components come from the gimbal, so they turn the body about x
 * and y, and an offset thrust line adds ThrustMomentX/Y per newton of axial thrust. Controls: the
 * thrust's body components (x, y lateral, z axial), the engine's roll torque, the torques about
 * the three body axes (thrusters and engine demand), then one deflection per fin (deg), which only
 * the aerodynamics read. Every function is written once over Dual, so the Jacobians come from
 * forward-mode passes of the same code.
 */
using System;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>Right-hand side of the 6-DoF landing model and its Jacobians.</summary>
public static class Dynamics6Dof
{
    /// <summary>State length: r 0-2, v 3-5, q 6-9 (scalar first), omega 10-12, m 13.</summary>
    public const int NX = 14;

    /// <summary>The craft and the world the model flies in.</summary>
    public sealed record Params
    {
        /// <summary>Moments of inertia about the body axes (kg m²).</summary>
        public double Ixx { get; init; }
        public double Iyy { get; init; }
        public double Izz { get; init; }

        /// <summary>Distance of the engine below the centre of mass along body z (m): the lever of
        /// the lateral thrust.</summary>
        public double LArm { get; init; }

        /// <summary>Torque about body x and y per newton of axial thrust (m): the thrust line's
        /// offset from the centre of mass.</summary>
        public double ThrustMomentX { get; init; }
        public double ThrustMomentY { get; init; }

        /// <summary>Gravity in the site frame (m/s²).</summary>
        public double Gx { get; init; }
        public double Gy { get; init; }
        public double Gz { get; init; } = -9.81;

        /// <summary>Mass flow per newton of thrust, 1/(Isp g0) (s/m).</summary>
        public double Alpha { get; init; }

        /// <summary>The thrusters' torque per body axis (N m); null when the craft has none.</summary>
        public double[]? Rcs { get; init; }

        /// <summary>Body aerodynamics; null flies in vacuum.</summary>
        public BodyAero6Dof? Aero { get; init; }

        /// <summary>Altitude of the site frame's origin (m), where the aerodynamics read the air.</summary>
        public double SiteAltitudeM { get; init; }

        /// <summary>True when the engine is off: its thrust, roll torque and mass flow are nothing.</summary>
        public bool EngineOff { get; init; }

        /// <summary>The same craft with the engine off, for coasts.</summary>
        public Params WithEngineOff() => this with { EngineOff = true };
    }

    /// <summary>dx = f(x, u).</summary>
    public static void Eval(ReadOnlySpan<double> x, ReadOnlySpan<double> u, Params p, Span<double> dx)
    {
        Span<Dual> xd = stackalloc Dual[NX];
        Span<Dual> ud = stackalloc Dual[u.Length];
        Span<Dual> f = stackalloc Dual[NX];
        for (int i = 0; i < NX; i++) xd[i] = x[i];
        for (int i = 0; i < u.Length; i++) ud[i] = u[i];
        Eval(xd, ud, p, f);
        for (int i = 0; i < NX; i++) dx[i] = f[i].V;
    }

    /// <summary>dx = f(x, u) over Dual numbers: the D parts carry one directional derivative.</summary>
    public static void Eval(ReadOnlySpan<Dual> x, ReadOnlySpan<Dual> u, Params p, Span<Dual> dx)
    {
        Dual q0 = x[6], q1 = x[7], q2 = x[8], q3 = x[9];
        Dual wx = x[10], wy = x[11], wz = x[12], m = x[13];
        // Body-to-frame rotation of the quaternion (unit length assumed).
        Dual r00 = 1.0 - 2.0 * (q2 * q2 + q3 * q3), r01 = 2.0 * (q1 * q2 - q0 * q3), r02 = 2.0 * (q1 * q3 + q0 * q2);
        Dual r10 = 2.0 * (q1 * q2 + q0 * q3), r11 = 1.0 - 2.0 * (q1 * q1 + q3 * q3), r12 = 2.0 * (q2 * q3 - q0 * q1);
        Dual r20 = 2.0 * (q1 * q3 - q0 * q2), r21 = 2.0 * (q2 * q3 + q0 * q1), r22 = 1.0 - 2.0 * (q1 * q1 + q2 * q2);

        Dual tx = default, ty = default, tz = default, roll = default, flow = default;
        if (!p.EngineOff)
        {
            tx = u[0]; ty = u[1]; tz = u[2]; roll = u[3];
            Dual t2 = tx * tx + ty * ty + tz * tz;
            // The square root has no slope at zero thrust; there the flow is zero and flat.
            if (t2.V > 0.0) flow = p.Alpha * Dual.Sqrt(t2);
        }
        // Torques about the body axes: the gimbal's lateral thrust at the arm, the thrust line's
        // offset, the engine's roll torque and the torque controls.
        Dual mx = p.LArm * ty + p.ThrustMomentX * tz + u[4];
        Dual my = -p.LArm * tx + p.ThrustMomentY * tz + u[5];
        Dual mz = roll + u[6];
        Dual fx = r00 * tx + r01 * ty + r02 * tz;
        Dual fy = r10 * tx + r11 * ty + r12 * tz;
        Dual fz = r20 * tx + r21 * ty + r22 * tz;

        if (p.Aero is { } aero)
        {
            int fins = Math.Max(u.Length - 7, 0);
            Span<Dual> finDeg = stackalloc Dual[fins];
            for (int i = 0; i < fins; i++) finDeg[i] = u[7 + i];
            aero.Wrench(p.SiteAltitudeM + x[2], x[3], x[4], x[5], r00, r01, r02, r10, r11, r12, r20, r21, r22,
                out Dual ax, out Dual ay, out Dual az, out Dual ml, out Dual mm, out Dual mn, out _,
                finDeg, wx, wy, wz);
            fx += ax; fy += ay; fz += az;
            mx += ml; my += mm; mz += mn;
        }

        dx[0] = x[3];
        dx[1] = x[4];
        dx[2] = x[5];
        dx[3] = fx / m + p.Gx;
        dx[4] = fy / m + p.Gy;
        dx[5] = fz / m + p.Gz;
        // q' = q (x) (0, omega) / 2
        dx[6] = -0.5 * (q1 * wx + q2 * wy + q3 * wz);
        dx[7] = 0.5 * (q0 * wx + q2 * wz - q3 * wy);
        dx[8] = 0.5 * (q0 * wy + q3 * wx - q1 * wz);
        dx[9] = 0.5 * (q0 * wz + q1 * wy - q2 * wx);
        // Euler's equations about the principal axes.
        dx[10] = (mx - (p.Izz - p.Iyy) * wy * wz) / p.Ixx;
        dx[11] = (my - (p.Ixx - p.Izz) * wz * wx) / p.Iyy;
        dx[12] = (mz - (p.Iyy - p.Ixx) * wx * wy) / p.Izz;
        dx[13] = -flow;
    }

    /// <summary>
    /// The Jacobians of <see cref="Eval(ReadOnlySpan{double}, ReadOnlySpan{double}, Params, Span{double})"/>:
    /// <paramref name="a"/> = df/dx (NX x NX) and <paramref name="b"/> = df/du (NX x u.Length),
    /// both row-major, one forward pass per column.
    /// </summary>
    public static void Jacobians(ReadOnlySpan<double> x, ReadOnlySpan<double> u, Params p, Span<double> a, Span<double> b)
    {
        int nu = u.Length;
        Span<Dual> xd = stackalloc Dual[NX];
        Span<Dual> ud = stackalloc Dual[nu];
        Span<Dual> f = stackalloc Dual[NX];
        for (int c = 0; c < NX + nu; c++)
        {
            for (int i = 0; i < NX; i++) xd[i] = new Dual(x[i], c == i ? 1.0 : 0.0);
            for (int i = 0; i < nu; i++) ud[i] = new Dual(u[i], c == NX + i ? 1.0 : 0.0);
            Eval(xd, ud, p, f);
            for (int i = 0; i < NX; i++)
                if (c < NX) a[i * NX + c] = f[i].D;
                else b[i * nu + c - NX] = f[i].D;
        }
    }
}
