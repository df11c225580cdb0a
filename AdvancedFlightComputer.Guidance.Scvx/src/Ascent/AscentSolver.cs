/*
 * The convex ascent solve: successive convexification of the point-mass ascent (AscentDynamics)
 * over a fixed grid, each stage burning for its full-throttle burn time on its own nodes. Every
 * pass linearizes the dynamics about the last trajectory (trapezoidal steps), and the conic layer
 * (ScvxConicWorkspaces) solves the subproblem: the throttle vector lies in the cone of its
 * magnitude, which is held between the lower throttle limit and one (a lossless relaxation); the
 * final state lies on the target radius with no radial rate, in the target plane, and no faster
 * than the target speed; the objective takes the most of the target speed, then the most final
 * mass, with the defects of the linearization, the dynamic pressure over MAX Q (linearized
 * like the dynamics) and the throttle's angle off the airstream over what MAX Q-ALPHA allows at
 * the last pass's dynamic pressure, paid for in weighted L1 and a
 * proximal term holding each pass near the last. Units are scaled by the body radius, the circular
 * speed there and the lift-off mass.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>Turns an <see cref="AscentProblem"/> into an <see cref="AscentSolution"/>.</summary>
public static class AscentSolver
{
    private const int NX = 7, NU = 3;

    /// <summary>
    /// Solves the ascent with <see cref="AscentSettings.NodesPerStage"/> nodes on each burning stage
    /// (coast stages take no time here). <paramref name="why"/> says what went wrong when the
    /// problem is not valid (null is returned) or the plan is not usable.
    /// </summary>
    public static AscentSolution? Solve(AscentProblem p, out string why)
    {
        why = p.Validate();
        if (why.Length > 0) return null;
        var set = p.Settings;
        int k = Math.Max(3, set.NodesPerStage);

        // The grid: each burning stage's nodes span its full-throttle burn.
        var stages = new List<int>();
        var burn = new double[p.Stages.Length];
        for (int s = 0; s < p.Stages.Length; s++)
        {
            var st = p.Stages[s];
            if (st.IsCoast) continue;
            double tLiquid = st.HasLiquid ? st.PropellantMass / st.LiquidMassFlow : 0.0;
            double tSolid = st.Solid is { } sm ? sm.Time[^1] : 0.0;
            burn[s] = Math.Max(tLiquid, tSolid);
            if (burn[s] > 0) stages.Add(s);
        }
        int n = stages.Count * k;
        var nodeStage = new int[n];
        var nodeBurn = new double[n];
        var time = new double[n];
        double t0 = 0;
        for (int j = 0; j < stages.Count; j++)
        {
            int s = stages[j];
            for (int i = 0; i < k; i++)
            {
                int node = j * k + i;
                nodeStage[node] = s;
                nodeBurn[node] = burn[s] * i / (k - 1);
                time[node] = t0 + nodeBurn[node];
            }
            t0 += burn[s];
        }
        var dyn = new AscentDynamics(p, nodeStage, nodeBurn);
        var c = new AscentCase { N = n, Dyn = dyn };
        var lin = new Linearization(n);

        // Scales: length, speed, mass, and the time they make.
        double lr = p.BodyRadius, lv = Math.Sqrt(p.Mu / p.BodyRadius), lm = p.M0, lt = lr / lv;
        double[] scale = [lr, lr, lr, lv, lv, lv, lm];

        var (xbar, ubar) = Seed(p, dyn, n, k, stages, burn, nodeStage);
        double throttleMin = Math.Clamp(set.ThrottleMin, 0.0, 1.0);

        // Variables: x (7n), u (3n), sigma (n), nu (7 per step), w (7 per step), q over MAX Q (n), q·alpha over MAX Q-ALPHA (n).
        int steps = stages.Count * (k - 1);
        int ix = 0, iu = NX * n, isg = iu + NU * n, inu = isg + n, iw = inu + NX * steps, iq = iw + NX * steps, iqa = iq + n, nv = iqa + n;
        int links = stages.Count - 1;
        int eqRows = NX + NX * steps + NX * links + 4;
        int inRows = 5 * n + 2 * NX * steps;
        int socRows = 8 * n + 4;
        using var ws = new ScvxConicWorkspaces(set.ClarabelEquilibrateMaxIter >= 0 ? (uint)set.ClarabelEquilibrateMaxIter : null);
        double[] xs = new double[nv];
        double defect = double.PositiveInfinity, change = double.PositiveInfinity;
        bool solved = false;
        string status = "";
        double proximal = 1.0;
        int iterations = Math.Clamp(set.MaxIterations, 1, 40), passes = 0, accepted = 0;
        for (int it = 0; it < iterations; it++)
        {
            passes++;
            lin.Fill(c, xbar, ubar);
            var a = new CcsAssembler(eqRows + inRows + socRows, nv);
            var b = new double[eqRows + inRows + socRows];
            var q = new double[nv];
            var pm = new CcsAssembler(nv, nv);
            int row = 0;

            // The lift-off state.
            for (int i = 0; i < NX; i++)
            {
                a.Add(row, ix + i, 1.0);
                b[row++] = (i < 3 ? p.R0[i] : i < 6 ? p.V0[i - 3] : p.M0) / scale[i];
            }
            // Trapezoidal steps, linearized about the last trajectory, scaled:
            // x1 - x0 - h/2 (A0 x0 + B0 u0 + A1 x1 + B1 u1) - nu = h/2 (f0 - A0 x̄0 - B0 ū0 + f1 - A1 x̄1 - B1 ū1).
            int step = 0;
            for (int j = 0; j < stages.Count; j++)
            {
                for (int i = 0; i < k - 1; i++, step++)
                {
                    int n0 = j * k + i, n1 = n0 + 1;
                    double h = (time[n1] - time[n0]) / lt;
                    for (int r = 0; r < NX; r++)
                    {
                        a.Add(row, ix + n1 * NX + r, 1.0);
                        a.Add(row, ix + n0 * NX + r, -1.0);
                        a.Add(row, inu + step * NX + r, -1.0);
                        double rhs = 0;
                        foreach (int nd in (ReadOnlySpan<int>)[n0, n1])
                        {
                            rhs += lin.F[nd * NX + r] * lt / scale[r];
                            for (int col = 0; col < NX; col++)
                            {
                                // A in scaled units: D^-1 A D T.
                                double av = lin.A[nd * NX * NX + col * NX + r] * scale[col] / scale[r] * lt;
                                if (av != 0) a.Add(row, ix + nd * NX + col, -0.5 * h * av);
                                rhs -= av * xbar[nd * NX + col] / scale[col];
                            }
                            for (int col = 0; col < NU; col++)
                            {
                                double bv = lin.B[nd * NX * NU + col * NX + r] / scale[r] * lt;
                                if (bv != 0) a.Add(row, iu + nd * NU + col, -0.5 * h * bv);
                                rhs -= bv * ubar[nd * NU + col];
                            }
                        }
                        b[row++] = 0.5 * h * rhs;
                    }
                }
            }
            // Staging: the next stage starts where the last ended, lighter by the dropped mass.
            for (int j = 0; j < links; j++)
            {
                int last = j * k + k - 1, first = last + 1;
                for (int r = 0; r < NX; r++)
                {
                    a.Add(row, ix + first * NX + r, 1.0);
                    a.Add(row, ix + last * NX + r, -1.0);
                    b[row++] = r == 6 ? -p.Stages[stages[j]].JettisonMass / lm : 0.0;
                }
            }
            // The target: radius, no radial rate and the plane, linearized at the last end state.
            int end = (n - 1) * NX;
            double[] re = [xbar[end], xbar[end + 1], xbar[end + 2]], ve = [xbar[end + 3], xbar[end + 4], xbar[end + 5]];
            double rn = Norm(re);
            for (int i = 0; i < 3; i++) a.Add(row, ix + end + i, re[i] / rn);
            b[row++] = p.TargetRadius / lr;
            // r·v = r̄·v̄ + v̄·(r − r̄) + r̄·(v − v̄) = TargetRadialRate·|r̄|, in scaled units.
            double rv = Dot(re, ve);
            for (int i = 0; i < 3; i++)
            {
                a.Add(row, ix + end + i, ve[i] / lv);
                a.Add(row, ix + end + 3 + i, re[i] / lr);
            }
            b[row++] = (rv + p.TargetRadialRate * rn) / (lr * lv);
            for (int i = 0; i < 3; i++) a.Add(row, ix + end + i, p.PlaneNormal[i]);
            b[row++] = 0;
            for (int i = 0; i < 3; i++) a.Add(row, ix + end + 3 + i, p.PlaneNormal[i]);
            b[row++] = 0;

            // Throttle magnitude between its limits: sigma <= 1 and -sigma <= -min.
            for (int i = 0; i < n; i++)
            {
                a.Add(row, isg + i, 1.0); b[row++] = 1.0;
                a.Add(row, isg + i, -1.0); b[row++] = p.Stages[nodeStage[i]].HasLiquid ? -throttleMin : 0.0;
            }
            // The dynamic pressure under MAX Q, linearized about the last trajectory:
            // q̄ + ∂q/∂x (x - x̄) <= QMax, in units of QMax, over it by a paid excess.
            for (int i = 0; i < n; i++)
            {
                double rhs = p.QMax - lin.Q[i];
                for (int col = 0; col < NX; col++)
                {
                    double jq = lin.Jq[i * NX + col];
                    if (jq == 0) continue;
                    a.Add(row, ix + i * NX + col, jq * scale[col] / p.QMax);
                    rhs += jq * xbar[i * NX + col];
                }
                a.Add(row, iq + i, -1.0);
                b[row++] = rhs / p.QMax;
                a.Add(row, iq + i, -1.0);
                b[row++] = 0;
            }
            // The excess over MAX Q-ALPHA is not negative.
            for (int i = 0; i < n; i++)
            {
                a.Add(row, iqa + i, -1.0);
                b[row++] = 0;
            }
            // |nu| <= w.
            for (int i = 0; i < NX * steps; i++)
            {
                a.Add(row, inu + i, 1.0); a.Add(row, iw + i, -1.0); b[row++] = 0;
                a.Add(row, inu + i, -1.0); a.Add(row, iw + i, -1.0); b[row++] = 0;
            }
            // |u| <= sigma.
            for (int i = 0; i < n; i++)
            {
                a.Add(row++, isg + i, -1.0);
                for (int d = 0; d < NU; d++) a.Add(row++, iu + i * NU + d, -1.0);
            }
            // |v_end| <= target speed.
            b[row++] = p.TargetSpeed / lv;
            for (int d = 0; d < 3; d++) a.Add(row++, ix + end + 3 + d, -1.0);
            // q·alpha under MAX Q-ALPHA at the last pass's dynamic pressure: the throttle within the
            // angle that allows of the last pass's airstream, |u across it| <= tan(alpha) u·along it,
            // over it by a paid excess.
            for (int i = 0; i < n; i++)
            {
                int at = i * NX;
                double[] along = [xbar[at + 3] + p.Omega * xbar[at + 1], xbar[at + 4] - p.Omega * xbar[at], xbar[at + 5]];
                double na = Norm(along);
                a.Add(row, iqa + i, -1.0);
                if (!(lin.Q[i] > 1.0 && na > 1e-6))
                {
                    // No air to meet: the cone holds nothing.
                    b[row] = 1.0;
                    row += 4;
                    continue;
                }
                double tan = Math.Tan(Math.Min(p.QAlphaMax / lin.Q[i], 1.5));
                for (int d = 0; d < 3; d++) a.Add(row, iu + i * NU + d, -tan * along[d] / na);
                row++;
                for (int r = 0; r < 3; r++, row++)
                    for (int d = 0; d < 3; d++)
                    {
                        double across = (r == d ? 1.0 : 0.0) - along[r] * along[d] / (na * na);
                        if (across != 0) a.Add(row, iu + i * NU + d, -across);
                    }
            }

            // Objective: speed along the last end velocity, final mass, virtual control, proximal.
            double vn = Norm(ve);
            for (int d = 0; d < 3; d++) q[ix + end + 3 + d] -= ve[d] / vn;
            q[ix + end + 6] -= 0.1;
            for (int i = 0; i < NX * steps; i++) q[iw + i] = set.RhoVirtualControl > 0 ? Math.Min(set.RhoVirtualControl, 1e4) : 1e4;
            for (int i = 0; i < n; i++) q[iq + i] = q[iqa + i] = 1e2;
            for (int i = 0; i < NX * n; i++)
            {
                pm.Add(ix + i, ix + i, proximal);
                q[ix + i] -= proximal * xbar[i] / scale[i % NX];
            }
            for (int i = 0; i < NU * n; i++)
            {
                pm.Add(iu + i, iu + i, proximal);
                q[iu + i] -= proximal * ubar[i];
            }

            a.Assemble();
            pm.Assemble();
            var solver = ws.ForSolve();
            var st = solver.Solve(a, b, q, pm, eqRows, inRows, [.. Repeat(4, 2 * n + 1)], warmStart: false,
                maxIterations: Math.Max(50, set.SubproblemMaxIterations), epsAbs: set.SubproblemEps, epsRel: set.SubproblemEps);
            status = solver.StatusText;
            var sol = solver.X;
            if (!st.IsUsable() || sol is null || sol.Length < nv || !double.IsFinite(sol[0]))
            {
                why = "the ascent subproblem failed: " + status;
                break;
            }
            Array.Copy(sol, xs, nv);
            change = 0;
            for (int i = 0; i < NX * n; i++)
            {
                double next = xs[ix + i] * scale[i % NX];
                change = Math.Max(change, Math.Abs(next - xbar[i]) / scale[i % NX]);
                xbar[i] = next;
            }
            for (int i = 0; i < NU * n; i++)
            {
                change = Math.Max(change, Math.Abs(xs[iu + i] - ubar[i]));
                ubar[i] = xs[iu + i];
            }
            defect = 0;
            for (int i = 0; i < NX * steps; i++) defect += Math.Abs(xs[inu + i]);
            solved = true;
            accepted++;
            if (defect < 1e-6 && change < 1e-3) break;
        }

        // The plan and its air loads along it.
        lin.Fill(c, xbar, ubar);
        var pos = new double[3 * n];
        var vel = new double[3 * n];
        var qDyn = new double[n];
        var qAlpha = new double[n];
        for (int i = 0; i < n; i++)
        {
            for (int d = 0; d < 3; d++)
            {
                pos[i * 3 + d] = xbar[i * NX + d];
                vel[i * 3 + d] = xbar[i * NX + 3 + d];
            }
            qDyn[i] = lin.Q[i];
            double[] air = [vel[i * 3] + p.Omega * pos[i * 3 + 1], vel[i * 3 + 1] - p.Omega * pos[i * 3], vel[i * 3 + 2]];
            double[] ui = [ubar[i * 3], ubar[i * 3 + 1], ubar[i * 3 + 2]];
            double na = Norm(air), nu = Norm(ui);
            qAlpha[i] = na > 1e-6 && nu > 1e-9 ? qDyn[i] * Math.Acos(Math.Clamp(Dot(air, ui) / (na * nu), -1.0, 1.0)) : 0.0;
        }
        int e = (n - 1) * NX;
        double speed = Math.Sqrt(xbar[e + 3] * xbar[e + 3] + xbar[e + 4] * xbar[e + 4] + xbar[e + 5] * xbar[e + 5]);
        // A plan ending lighter than the stack burnt dry reaches only with mass its defects lend.
        double shortKg = p.FinalMassFloor - xbar[e + 6];
        bool reaches = speed >= p.TargetSpeed * (1.0 - 1e-3) && shortKg <= 1e-3 * p.M0;
        bool usable = solved && defect < 1e-3 * NX * steps && reaches;
        // A failed subproblem keeps its reason; passes that settled short of the target, or ended
        // past the stack's propellant, tell that the stack cannot reach it, passes still moving that
        // they did not converge.
        if (solved && !usable && why.Length == 0)
            why = shortKg > 1e-3 * p.M0 ? $"the stack cannot reach the target: {shortKg:F0} kg past its propellant"
                : change < 1e-3 ? $"the stack cannot reach the target: {speed:F0} of {p.TargetSpeed:F0} m/s"
                : "the ascent did not converge";
        var burnTimes = new double[p.Stages.Length];
        foreach (int s in stages) burnTimes[s] = burn[s];
        return new AscentSolution
        {
            Nodes = n, Time = time, Position = pos, Velocity = vel, Throttle = (double[])ubar.Clone(),
            DynamicPressure = qDyn, QAlpha = qAlpha, NodeStage = nodeStage, BurnTime = burnTimes,
            FinalMass = xbar[e + 6], Usable = usable, Iterations = passes, Accepted = accepted,
        };
    }

    // The seed: full throttle, straight up at first, then turning over toward the plane's downrange
    // direction as the stages burn, integrated on the grid.
    private static (double[] X, double[] U) Seed(AscentProblem p, AscentDynamics dyn, int n, int k, List<int> stages,
        double[] burn, int[] nodeStage)
    {
        var x = new double[n * NX];
        var u = new double[n * NU];
        double[] r0 = p.R0;
        double rn = Norm(r0);
        double[] up = [r0[0] / rn, r0[1] / rn, r0[2] / rn];
        double[] pn = p.PlaneNormal;
        double[] downrange = [pn[1] * up[2] - pn[2] * up[1], pn[2] * up[0] - pn[0] * up[2], pn[0] * up[1] - pn[1] * up[0]];
        // The downrange direction is the plane's motion: h × r, with h along the normal.
        double dn = Norm(downrange);
        for (int d = 0; d < 3; d++) downrange[d] /= dn;
        double total = 0;
        foreach (int s in stages) total += burn[s];
        Span<double> f = stackalloc double[NX];
        double[] state = [r0[0], r0[1], r0[2], p.V0[0], p.V0[1], p.V0[2], p.M0];
        double tAll = 0;
        for (int j = 0; j < stages.Count; j++)
        {
            int s = stages[j];
            double h = burn[s] / (k - 1);
            for (int i = 0; i < k; i++)
            {
                int node = j * k + i;
                double turn = Math.Min(1.0, (tAll + i * h) / (0.6 * total)) * 0.5 * Math.PI;
                for (int d = 0; d < 3; d++) u[node * NU + d] = Math.Cos(turn) * up[d] + Math.Sin(turn) * downrange[d];
                state.CopyTo(x, node * NX);
                if (i == k - 1) break;
                // Sub-steps of the stage's dynamics to the next node.
                const int sub = 10;
                for (int m = 0; m < sub; m++)
                {
                    Rhs(dyn, state, u.AsSpan(node * NU, NU), node, f);
                    for (int d = 0; d < NX; d++) state[d] += f[d] * h / sub;
                }
            }
            tAll += burn[s];
            state[6] -= p.Stages[s].JettisonMass;
        }
        return (x, u);
    }

    private static void Rhs(AscentDynamics dyn, double[] state, ReadOnlySpan<double> u, int node, Span<double> f)
    {
        dyn.Linearize(state, u, node, f, new double[NX * NX], new double[NX * NU], new double[3], new double[3 * NX],
            new double[9], out _, new double[NX], 0, default);
    }

    private static IEnumerable<int> Repeat(int value, int count)
    {
        for (int i = 0; i < count; i++) yield return value;
    }

    private static double Norm(double[] v) => Math.Sqrt(Dot(v, v));

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
}
