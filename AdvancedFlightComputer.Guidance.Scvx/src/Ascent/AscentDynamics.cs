/*
 * The ascent's point-mass dynamics over the state x = [r; v; m] (inertial position, velocity and
 * mass) and the control u, the throttle vector (thrust direction times throttle): inverse-square
 * gravity, the stage's thrust along u, and the air loads of the stage in air that turns with the
 * body. Linearize evaluates the right-hand side once per seeded input in Dual arithmetic, so every
 * Jacobian column is exact to rounding. The body-axis force, when the atmosphere carries a body
 * table, is turned about the thrust axis by the heading phi; AscentCase bundles the dynamics with
 * the node count and the plane-turn range the linearization reads.
 */
using System;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>The ascent's equations of motion, node by node.</summary>
public sealed class AscentDynamics
{
    private const int NX = 7, NU = 3;

    private readonly AscentProblem _p;
    private readonly int[] _nodeStage;
    private readonly double[] _nodeBurnTime;

    /// <param name="p">The ascent.</param>
    /// <param name="nodeStage">The stage each node flies on.</param>
    /// <param name="nodeBurnTime">Seconds since the node's stage lit, where a solid motor's thrust and flow are read.</param>
    public AscentDynamics(AscentProblem p, int[] nodeStage, double[] nodeBurnTime)
    {
        _p = p;
        _nodeStage = nodeStage;
        _nodeBurnTime = nodeBurnTime;
    }

    /// <summary>True when the atmosphere carries a body-axis table, so the heading moves the force.</summary>
    public bool HasBodyForce => _p.Atmosphere.BodyForce != null;

    /// <summary>
    /// The air's acceleration on stage <paramref name="stage"/> at position <paramref name="r"/> and velocity
    /// <paramref name="v"/>, with mass <paramref name="mass"/>, throttle vector <paramref name="u"/> and heading
    /// <paramref name="phi"/>.
    /// </summary>
    public static double[] AeroAcceleration(AscentProblem p, int stage, double[] r, double[] v, double mass, double[] u, double phi = 0)
    {
        Span<Dual> a = stackalloc Dual[3];
        Aero(p, stage, [r[0], r[1], r[2]], [v[0], v[1], v[2]], mass, [u[0], u[1], u[2]], phi, a, out _, out _);
        return [a[0].V, a[1].V, a[2].V];
    }

    /// <summary>
    /// The right-hand side <paramref name="f"/> at node <paramref name="node"/> and its Jacobians, column-major:
    /// <paramref name="a"/> = ∂f/∂x (7×7), <paramref name="b"/> = ∂f/∂u (7×3), the air's acceleration
    /// <paramref name="w"/> with <paramref name="jwX"/> = ∂w/∂x (3×7) and <paramref name="jwU"/> = ∂w/∂u (3×3),
    /// the dynamic pressure <paramref name="q"/> with <paramref name="jq"/> = ∂q/∂x, and, when
    /// <paramref name="dPhi"/> is not empty, ∂f/∂phi.
    /// </summary>
    public void Linearize(ReadOnlySpan<double> x, ReadOnlySpan<double> u, int node, Span<double> f, Span<double> a,
        Span<double> b, Span<double> w, Span<double> jwX, Span<double> jwU, out double q, Span<double> jq, double phi,
        Span<double> dPhi)
    {
        Span<Dual> xd = stackalloc Dual[NX], ud = stackalloc Dual[NU], fd = stackalloc Dual[NX], wd = stackalloc Dual[3];
        q = 0;
        // One pass per input: the seeded input carries derivative 1, so the outputs' D parts are
        // that input's column. The last pass seeds the heading.
        int passes = NX + NU + (dPhi.IsEmpty ? 0 : 1);
        for (int s = 0; s < passes; s++)
        {
            for (int i = 0; i < NX; i++) xd[i] = new Dual(x[i], s == i ? 1 : 0);
            for (int i = 0; i < NU; i++) ud[i] = new Dual(u[i], s == NX + i ? 1 : 0);
            var ph = new Dual(phi, s == NX + NU ? 1 : 0);
            Eval(node, xd, ud, ph, fd, wd, out Dual qd);
            if (s == 0)
            {
                for (int i = 0; i < NX; i++) f[i] = fd[i].V;
                for (int i = 0; i < 3; i++) w[i] = wd[i].V;
                q = qd.V;
            }
            if (s < NX)
            {
                for (int i = 0; i < NX; i++) a[s * NX + i] = fd[i].D;
                for (int i = 0; i < 3; i++) jwX[s * 3 + i] = wd[i].D;
                jq[s] = qd.D;
            }
            else if (s < NX + NU)
            {
                for (int i = 0; i < NX; i++) b[(s - NX) * NX + i] = fd[i].D;
                for (int i = 0; i < 3; i++) jwU[(s - NX) * 3 + i] = wd[i].D;
            }
            else
                for (int i = 0; i < NX; i++) dPhi[i] = fd[i].D;
        }
    }

    /// <summary>ẋ at a node, with the air's acceleration and the dynamic pressure.</summary>
    private void Eval(int node, ReadOnlySpan<Dual> x, ReadOnlySpan<Dual> u, Dual phi, Span<Dual> f, Span<Dual> w, out Dual q)
    {
        int stage = _nodeStage[node];
        var st = _p.Stages[stage];
        Dual rx = x[0], ry = x[1], rz = x[2], m = x[6];
        Dual rn = Dual.Sqrt(rx * rx + ry * ry + rz * rz);
        Dual g = -_p.Mu / (rn * rn * rn);
        Aero(_p, stage, x[..3], x.Slice(3, 3), m, u, phi, w, out q, out _);
        // Thrust and flow: the liquid engines scale with the throttle's length, a solid motor
        // burns on its own table whatever the throttle says.
        Dual throttle = Dual.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2] + 1e-12);
        double solidThrust = 0, solidFlow = 0;
        if (st.Solid is { } sm)
        {
            double tb = _nodeBurnTime[node];
            solidThrust = Table(sm.Time, sm.Thrust, tb);
            solidFlow = Table(sm.Time, sm.MassFlow, tb);
        }
        for (int i = 0; i < 3; i++)
        {
            f[i] = x[3 + i];
            // A solid's thrust acts along the throttle's direction.
            Dual dir = u[i] / throttle;
            f[3 + i] = g * x[i] + (st.LiquidThrust * u[i] + solidThrust * dir) / m + w[i];
        }
        f[6] = -(st.LiquidMassFlow * throttle) - solidFlow;
    }

    /// <summary>
    /// The air's acceleration <paramref name="acc"/>, the dynamic pressure and the angle of attack. The air
    /// turns with the body about z; the body's axis is the throttle's direction, or the airstream's when the
    /// throttle is nil.
    /// </summary>
    private static void Aero(AscentProblem p, int stage, ReadOnlySpan<Dual> r, ReadOnlySpan<Dual> v, Dual m,
        ReadOnlySpan<Dual> u, Dual phi, Span<Dual> acc, out Dual q, out Dual alpha)
    {
        acc[0] = acc[1] = acc[2] = 0;
        q = 0; alpha = 0;
        var atm = p.Atmosphere;
        double om = p.Omega;
        Dual ax = v[0] + om * r[1], ay = v[1] - om * r[0], az = v[2];
        Dual speed = Dual.Sqrt(ax * ax + ay * ay + az * az);
        if (!(speed.V > 1e-6)) return;
        Dual rn = Dual.Sqrt(r[0] * r[0] + r[1] * r[1] + r[2] * r[2]);
        Dual h = rn - p.BodyRadius;
        Dual rho = atm.Density(h);
        q = 0.5 * rho * speed * speed;
        Dual hx = ax / speed, hy = ay / speed, hz = az / speed;
        Dual un = Dual.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
        Dual bx, by, bz;
        if (un.V > 1e-9) { bx = u[0] / un; by = u[1] / un; bz = u[2] / un; }
        else { bx = hx; by = hy; bz = hz; }
        // The angle between the axis and the airstream, from its sine and cosine.
        Dual cx_ = by * hz - bz * hy, cy_ = bz * hx - bx * hz, cz_ = bx * hy - by * hx;
        alpha = Dual.Atan2(Dual.Sqrt(cx_ * cx_ + cy_ * cy_ + cz_ * cz_ + 1e-30), bx * hx + by * hy + bz * hz);
        Dual mach = speed / atm.SpeedOfSound(h);
        Dual k = q * p.Stages[stage].ReferenceArea / m;
        if (atm.BodyForce is { } table)
        {
            // The reference direction is the local vertical turned about the axis by the heading.
            Dual ux = r[0] / rn, uy = r[1] / rn, uz = r[2] / rn;
            Dual sx = by * uz - bz * uy, sy = bz * ux - bx * uz, sz = bx * uy - by * ux;
            Dual c = Dual.Cos(phi), s = Dual.Sin(phi);
            if (table.WorldCoefficients(mach, bx, by, bz, hx, hy, hz, c * ux + s * sx, c * uy + s * sy, c * uz + s * sz,
                    table.AlphaMaxRad, out Dual fx, out Dual fy, out Dual fz))
            {
                acc[0] = k * fx; acc[1] = k * fy; acc[2] = k * fz;
                return;
            }
        }
        // Drag only, against the airstream.
        Dual cd = atm.DragCoefficient(mach, alpha);
        acc[0] = -k * cd * hx; acc[1] = -k * cd * hy; acc[2] = -k * cd * hz;
    }

    /// <summary>Linear interpolation in a motor table; zero before the grain lights and after it burns out.</summary>
    private static double Table(double[] t, double[] y, double at)
    {
        if (!(at > t[0])) return at < t[0] ? 0 : y[0];
        if (at >= t[^1]) return 0;
        int i = Array.BinarySearch(t, at);
        if (i >= 0) return y[i];
        i = ~i;
        double f = (at - t[i - 1]) / (t[i] - t[i - 1]);
        return y[i - 1] + f * (y[i] - y[i - 1]);
    }
}

/// <summary>One transcription of the ascent: its node count, the plane-turn range and the dynamics.</summary>
public sealed class AscentCase
{
    /// <summary>Number of nodes.</summary>
    public required int N { get; init; }

    /// <summary>Lower bound of the plane turn.</summary>
    public double PlaneTurnMin { get; init; }

    /// <summary>Upper bound of the plane turn.</summary>
    public double PlaneTurnMax { get; init; }

    /// <summary>The equations of motion the nodes are linearized on.</summary>
    public required AscentDynamics Dyn { get; init; }
}
