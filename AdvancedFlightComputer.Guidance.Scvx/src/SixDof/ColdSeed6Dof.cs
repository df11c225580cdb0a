/*
 * The straight-line part of the 6-DoF cold seed: a cubic Hermite path from the start to the end
 * state over the burn, flown by the thrust that path asks for. Each node's thrust axis points
 * along the path's specific force less gravity, turned from the start's attitude by the shortest
 * arc; over the last UprightShare of the burn the attitude slerps into the end attitude. Body
 * rates follow from the attitude change between nodes, the mass from the thrust, and the lateral
 * thrust is trimmed against the thrust line's offset.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

public static partial class ColdSeed6Dof
{
    /// <summary>
    /// A burn seed of <paramref name="nodes"/> nodes from <paramref name="x0"/> to
    /// <paramref name="xf"/> over <paramref name="sigma"/> seconds: states (14 per node) and
    /// controls (<see cref="Scvx6DofConfig.NU"/> per node). The first node is x0 exactly; the last
    /// carries xf's position, velocity, rates and attitude (see <c>EndAttitude</c>).
    /// </summary>
    public static void Build(ReadOnlySpan<double> x0, ReadOnlySpan<double> xf, double sigma, int nodes,
        Scvx6DofConfig cfg, Dynamics6Dof.Params dyn, out double[] xSeed, out double[] uSeed)
    {
        if (nodes < 2 || !(sigma > 0.0))
            throw new ArgumentException("The seed needs two nodes and a positive duration.");
        int nu = cfg.NU;
        xSeed = new double[nodes * NX];
        uSeed = new double[nodes * nu];
        double tLow = cfg.Tmin, tHigh = cfg.Tmax;
        double dt = sigma / (nodes - 1);
        Span<double> axis = stackalloc double[3];
        Span<double> pointed = stackalloc double[4];
        Span<double> q = stackalloc double[4];
        var q0 = x0.Slice(6, 4);
        double mass = x0[13];
        for (int k = 0; k < nodes; k++)
        {
            double s = (double)k / (nodes - 1);
            int o = k * NX;
            for (int i = 0; i < 3; i++)
            {
                Hermite(s, x0[i], x0[3 + i] * sigma, xf[i], xf[3 + i] * sigma, out double p, out double dp, out double ddp);
                xSeed[o + i] = p;
                xSeed[o + 3 + i] = dp / sigma;
                axis[i] = ddp / (sigma * sigma);
            }
            // The specific force the path asks for: its acceleration less gravity.
            axis[0] -= dyn.Gx;
            axis[1] -= dyn.Gy;
            axis[2] -= dyn.Gz;
            double need = Math.Sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]);
            if (need > 1e-9)
            {
                for (int i = 0; i < 3; i++) axis[i] /= need;
                PointBodyZ(q0, axis, pointed);
            }
            else q0.CopyTo(pointed);
            var qEnd = EndAttitude(xf, pointed, cfg);
            double w = Math.Clamp((s - (1.0 - UprightShare)) / UprightShare, 0.0, 1.0);
            Slerp(pointed, qEnd, w, q);
            q.CopyTo(xSeed.AsSpan(o + 6, 4));

            double thrust = Math.Clamp(mass * need, tLow, tHigh);
            int at = k * nu;
            uSeed[at + 2] = thrust;
            Trim(uSeed, at, dyn);
            xSeed[o + 13] = mass;
            // Trapezoid on the flow between this node's thrust and the next one's, taken as equal.
            mass -= dyn.Alpha * thrust * dt;
        }
        // Body rates from the attitude change to the next node: 2 vec(conj(q_k) q_k+1) / dt.
        for (int k = 0; k < nodes - 1; k++)
        {
            int a = k * NX + 6, b = (k + 1) * NX + 6;
            double ar = xSeed[a], ai = -xSeed[a + 1], aj = -xSeed[a + 2], ak = -xSeed[a + 3];
            double br = xSeed[b], bi = xSeed[b + 1], bj = xSeed[b + 2], bk = xSeed[b + 3];
            double sign = ar * br - ai * bi - aj * bj - ak * bk < 0.0 ? -1.0 : 1.0;
            double vx = ar * bi + ai * br + aj * bk - ak * bj;
            double vy = ar * bj - ai * bk + aj * br + ak * bi;
            double vz = ar * bk + ai * bj - aj * bi + ak * br;
            xSeed[k * NX + 10] = sign * 2.0 * vx / dt;
            xSeed[k * NX + 11] = sign * 2.0 * vy / dt;
            xSeed[k * NX + 12] = sign * 2.0 * vz / dt;
        }
        int last = (nodes - 1) * NX;
        xf.Slice(10, 3).CopyTo(xSeed.AsSpan(last + 10, 3));
        x0[..NX].CopyTo(xSeed);
    }
}
