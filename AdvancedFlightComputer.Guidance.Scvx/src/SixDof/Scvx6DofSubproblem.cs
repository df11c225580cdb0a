/*
 * The convex subproblem of one Scvx6DofSolver iteration, in scaled variables: states over XScale,
 * controls over the resolved control scale, durations over SigmaScale, virtual controls in the
 * states' scaled units, soft-limit slacks in physical units. Rows come in the conic workspace's
 * order, equalities, then orthant rows (a'z <= b), then second-order cones (s = b - Az), and are
 * written in the same sequence every iteration so that the pattern never changes.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

public sealed partial class Scvx6DofSolver
{
    /// <summary>One subproblem's rows and objective as triplets.</summary>
    private sealed class Sub
    {
        /// <summary>
        /// Constraint triplets keep row indices local to their own block. Assemble shifts them into
        /// one matrix, so a row from NewEq must only go into Eq, one from NewIn only into In, and
        /// one from NewSoc only into Soc.
        /// </summary>
        public readonly List<(int r, int c, double v)> Eq = new(), In = new(), Soc = new();
        /// <summary>
        /// One right-hand side per row. These counts alone fix the block sizes, so a row exists
        /// once NewEq, NewIn or NewSoc has made it, even if no triplet follows.
        /// </summary>
        public readonly List<double> BEq = new(), BIn = new(), BSoc = new();
        /// <summary>
        /// The dimension of each cone, in the order written. The cone rows in BSoc are these
        /// dimensions laid end to end.
        /// </summary>
        public readonly List<int> SocDims = new();
        /// <summary>
        /// Linear objective terms by column. A column can appear several times, for example from
        /// the virtual-control prices and a Square target, and the entries are appended here, not
        /// merged.
        /// </summary>
        public readonly List<(int c, double v)> Linear = new();
        /// <summary>
        /// Quadratic objective triplets. Square puts 2w on the diagonal for w z², which matches a ½
        /// z'Pz objective.
        /// </summary>
        public readonly List<(int r, int c, double v)> Quad = new();

        public int EqRows => BEq.Count;
        public int InRows => BIn.Count;
        public int Rows => BEq.Count + BIn.Count + BSoc.Count;

        public int NewEq(double rhs) { BEq.Add(rhs); return BEq.Count - 1; }
        public int NewIn(double rhs) { BIn.Add(rhs); return BIn.Count - 1; }

        /// <summary>A cone of <paramref name="dim"/> rows; returns its first row.</summary>
        public int NewSoc(int dim)
        {
            // The cone's first row is the current count of cone rows. Its right-hand sides start
            // at zero, and Build overwrites those that need a constant.
            int r = BSoc.Count;
            for (int i = 0; i < dim; i++) BSoc.Add(0.0);
            SocDims.Add(dim);
            return r;
        }

        /// <summary>
        /// Empties every list so one instance can be refilled each iteration in the same order.
        /// </summary>
        public void Clear()
        {
            Eq.Clear(); In.Clear(); Soc.Clear();
            BEq.Clear(); BIn.Clear(); BSoc.Clear(); SocDims.Clear();
            Linear.Clear(); Quad.Clear();
        }

        public void Assemble(CcsAssembler a, out double[] b, int vars)
        {
            int e = EqRows, i = InRows;
            // Orthant rows come after all equalities, and cone rows after both. For example, with
            // 20 equalities and 50 orthant rows, local cone row 3 becomes global row 73.
            foreach (var (r, c, v) in Eq) a.Add(r, c, v);
            foreach (var (r, c, v) in In) a.Add(e + r, c, v);
            foreach (var (r, c, v) in Soc) a.Add(e + i + r, c, v);
            a.Assemble();
            // b uses the same offsets as the matrix rows, so b[r] is the right-hand side of global
            // row r.
            b = new double[Rows];
            BEq.CopyTo(b, 0);
            BIn.CopyTo(b, e);
            BSoc.CopyTo(b, e + i);
        }

        /// <summary>w (z_c - target)²</summary>
        public void Square(int c, double w, double target = 0.0)
        {
            Quad.Add((c, c, 2.0 * w));
            // The constant w·target² is dropped because it does not move the minimiser.
            if (target != 0.0) Linear.Add((c, -2.0 * w * target));
        }

        /// <summary>w (z_a - z_b)²</summary>
        public void Difference(int a, int b, double w)
        {
            // Expands to w z_a² + w z_b² − 2w z_a z_b. The diagonal entries go in at 2w as in
            // Square, and the cross term is a single (a, b) entry.
            Quad.Add((a, a, 2.0 * w));
            Quad.Add((b, b, 2.0 * w));
            Quad.Add((a, b, -2.0 * w));
        }
    }

    /// <summary>Writes the subproblem linearised about the reference (x, u, sigma, coast).</summary>
    private void Build(Sub s, double[] x, double[] u, double sigma, double coastSigma, double[] fRef,
        double[] lambda, double[] jac, double radius)
    {
        // The n nodes give n−1 intervals, and the first ci of them coast. For example, n = 31 and
        // ci = 5 leaves nb = 25 burn intervals.
        int n = _n, nu = _nu, ci = _ci, nb = n - 1 - ci;
        double[] xs = _cfg.XScale, us = _cfg.ResolvedUScale;
        double ss = _cfg.SigmaScale;
        // Each Jacobian row holds NX state partials, nu partials for u_k, nu for u_{k+1}, and one
        // for the interval length. Interval k's rows start at k·NX·block.
        int block = NX + 2 * nu + 1;
        _refSigma = sigma;
        _refCoast = coastSigma;

        // ---- equalities ----
        for (int i = 0; i < NX; i++) s.Eq.Add((s.NewEq(_x0[i] / xs[i]), Ix(0, i), 1.0));
        for (int k = 0; k < n - 1; k++)
        {
            bool coast = k < ci;
            int timeVar = coast ? _ic : _is;
            // Converts the scaled duration column into one interval's length. dt = sigma/nb and
            // sigma = ss·z, so dt = (ss/nb)·z.
            double dtPerScaled = coast ? ss / ci : ss / nb;
            double dt = coast ? coastSigma / ci : sigma / nb;
            int jo = k * NX * block;
            for (int i = 0; i < NX; i++)
            {
                int row = jo + i * block;
                double rhs = fRef[k * NX + i];
                // rhs becomes fRef minus the Jacobian times the reference point. The linear model
                // then reproduces fRef exactly at the reference.
                for (int j = 0; j < NX; j++) rhs -= jac[row + j] * x[k * NX + j];
                for (int j = 0; j < nu; j++)
                    rhs -= jac[row + NX + j] * u[k * nu + j] + jac[row + NX + nu + j] * u[(k + 1) * nu + j];
                rhs -= jac[row + NX + 2 * nu] * dt;
                // Dividing by xs[i] keeps the whole row in state i's scaled units.
                int r = s.NewEq(rhs / xs[i]);
                s.Eq.Add((r, Ix(k + 1, i), 1.0));
                // A physical x_j equals xs[j]·z_j, so each partial is multiplied by xs[j]/xs[i] to
                // act on scaled columns.
                for (int j = 0; j < NX; j++) s.Eq.Add((r, Ix(k, j), -jac[row + j] * xs[j] / xs[i]));
                for (int j = 0; j < nu; j++)
                {
                    s.Eq.Add((r, Iu(k, j), -jac[row + NX + j] * us[j] / xs[i]));
                    s.Eq.Add((r, Iu(k + 1, j), -jac[row + NX + nu + j] * us[j] / xs[i]));
                }
                s.Eq.Add((r, timeVar, -jac[row + NX + 2 * nu] * dtPerScaled / xs[i]));
                // The virtual control is what the linear model leaves for the defect: F - x+.
                s.Eq.Add((r, _inu + k * NX + i, 1.0));
            }
        }
        int last = n - 1;
        // The end: each terminal family is held, or priced as a miss cone when it has a weight.
        for (int t = 0; t < 4; t++)
            if (!(_sTerm >= 0 && TerminalPrice(t) > 0.0))
                foreach (var (i, _) in TerminalComponents(t))
                    s.Eq.Add((s.NewEq(_xf[i] / xs[i]), Ix(last, i), 1.0));
        // On coast nodes, controls 0 to 3 are pinned to zero. These are the lateral pair, thrust
        // and roll torque, which the burn rows below bound instead.
        for (int k = 0; k < ci; k++)
            for (int j = 0; j < 4; j++) s.Eq.Add((s.NewEq(0.0), Iu(k, j), 1.0));
        // With no coast intervals the coast duration is held at zero, and a configured fixed coast
        // is held at its value. Otherwise the orthant rows below bound it.
        if (ci == 0) s.Eq.Add((s.NewEq(0.0), _ic, 1.0));
        else if (_cfg.CoastSigmaFixed is { } fixedCoast) s.Eq.Add((s.NewEq(fixedCoast / ss), _ic, 1.0));

        // ---- orthant rows ----
        s.In.Add((s.NewIn(_cfg.SigmaMax / ss), _is, 1.0));
        // SigmaMin is written as −z ≤ −SigmaMin/ss because every orthant row has the form a'z ≤ b.
        s.In.Add((s.NewIn(-_cfg.SigmaMin / ss), _is, -1.0));
        if (ci > 0 && _cfg.CoastSigmaFixed is null)
        {
            s.In.Add((s.NewIn(_cfg.CoastSigmaMax / ss), _ic, 1.0));
            // The coast lower bound is clamped at zero, so a negative configured minimum cannot
            // allow a negative duration.
            s.In.Add((s.NewIn(-Math.Max(_cfg.CoastSigmaMin, 0.0) / ss), _ic, -1.0));
        }
        // The two rows force the _ina column to be at least |ν| for each virtual control. With a
        // linear price on it, this gives an l1 penalty.
        for (int v = 0; v < (n - 1) * NX; v++)
        {
            int r = s.NewIn(0.0);
            s.In.Add((r, _inu + v, 1.0)); s.In.Add((r, _ina + v, -1.0));
            r = s.NewIn(0.0);
            s.In.Add((r, _inu + v, -1.0)); s.In.Add((r, _ina + v, -1.0));
        }
        // The plan ceiling sits part way up the thrust range. For example, Tmin 100, Tmax 300 and
        // share 0.8 give tHigh = 260.
        double tLow = _cfg.Tmin, tHigh = _cfg.Tmin + Math.Clamp(_cfg.PlanThrustShare, 0.0, 1.0) * (_cfg.Tmax - _cfg.Tmin);
        for (int k = 0; k < n; k++)
        {
            bool burn = k >= ci;
            if (burn)
            {
                s.In.Add((s.NewIn(-tLow / us[2]), Iu(k, 2), -1.0));
                s.In.Add((s.NewIn(tHigh / us[2]), Iu(k, 2), 1.0));
                // The engine's roll torque, proportional to thrust when it follows it.
                if (_cfg.RollTorqueFollowsThrust)
                {
                    // Turns |τ| ≤ (TauRollMax/Tmax)·T into scaled columns: τ's scale us[3]
                    // divides, and thrust's scale us[2] multiplies.
                    double per = _cfg.TauRollMax / _cfg.Tmax * us[2] / us[3];
                    int r = s.NewIn(0.0); s.In.Add((r, Iu(k, 3), 1.0)); s.In.Add((r, Iu(k, 2), -per));
                    r = s.NewIn(0.0); s.In.Add((r, Iu(k, 3), -1.0)); s.In.Add((r, Iu(k, 2), -per));
                }
                else
                {
                    s.In.Add((s.NewIn(_cfg.TauRollMax / us[3]), Iu(k, 3), 1.0));
                    s.In.Add((s.NewIn(_cfg.TauRollMax / us[3]), Iu(k, 3), -1.0));
                }
            }
            for (int a = 0; a < 3; a++)
            {
                // Thrusters at their plan share, plus the thrust-proportional demand torque.
                var (pos, neg) = _cfg.RcsBounds(a);
                // per is torque per newton of thrust, scaled by PlanTorqueShare, so the allowed
                // torque grows with the node's thrust. It is zero when TorqueDemand is off.
                double per = _cfg.TorqueDemand ? (a < 2 ? _cfg.DemandTorquePerN : _cfg.DemandRollPerN) * _cfg.PlanTorqueShare : 0.0;
                // An axis with no torque at all is pinned by an equality: two opposite orthant rows
                // would leave the interior-point method no interior.
                if (pos <= 0.0 && neg <= 0.0 && per <= 0.0)
                {
                    s.Eq.Add((s.NewEq(0.0), Iu(k, 4 + a), 1.0));
                    continue;
                }
                double ua = us[4 + a];
                // These mean u_a ≤ pos·PlanRcsShare + per·T and −u_a ≤ neg·PlanRcsShare + per·T,
                // both divided by u_a's scale.
                int r = s.NewIn(pos * _cfg.PlanRcsShare / ua); s.In.Add((r, Iu(k, 4 + a), 1.0)); s.In.Add((r, Iu(k, 2), -per * us[2] / ua));
                r = s.NewIn(neg * _cfg.PlanRcsShare / ua); s.In.Add((r, Iu(k, 4 + a), -1.0)); s.In.Add((r, Iu(k, 2), -per * us[2] / ua));
            }
            for (int f = 0; f < _cfg.FinCount; f++)
            {
                var (lo, hi) = _cfg.FinBounds(f);
                // A fin with a zero range is pinned by an equality, for the same interior reason
                // as the thruster axes.
                if (lo == 0.0 && hi == 0.0)
                {
                    s.Eq.Add((s.NewEq(0.0), Iu(k, 7 + f), 1.0));
                    continue;
                }
                s.In.Add((s.NewIn(hi / us[7 + f]), Iu(k, 7 + f), 1.0));
                s.In.Add((s.NewIn(-lo / us[7 + f]), Iu(k, 7 + f), -1.0));
                // Rate rows link node k to node k+1, so they exist only for intervals, not the
                // last node.
                if (k < n - 1 && _cfg.FinRate(f) > 0.0)
                {
                    // |fin+ - fin| <= rate dt, with dt linear in the interval's duration.
                    int tv = k < ci ? _ic : _is;
                    // per times the scaled duration column gives the largest allowed fin change
                    // over the interval.
                    double per = _cfg.FinRate(f) * (k < ci ? ss / ci : ss / nb) / us[7 + f];
                    int r = s.NewIn(0.0);
                    s.In.Add((r, Iu(k + 1, 7 + f), 1.0)); s.In.Add((r, Iu(k, 7 + f), -1.0)); s.In.Add((r, tv, -per));
                    r = s.NewIn(0.0);
                    s.In.Add((r, Iu(k + 1, 7 + f), -1.0)); s.In.Add((r, Iu(k, 7 + f), 1.0)); s.In.Add((r, tv, -per));
                }
            }
            // Node 0 is skipped because it is fixed by the initial state. The row means z ≥
            // GroundFloor in physical units.
            if (k >= 1)
                s.In.Add((s.NewIn(-_cfg.GroundFloor / xs[2]), Ix(k, 2), -1.0));
        }
        // Slew rows cover burn intervals only, so their length comes from the burn duration column
        // _is.
        if (_cfg.GimbalSlewPerS > 0.0)
            for (int k = ci; k < n - 1; k++)
                for (int j = 0; j < 2; j++)
                {
                    // |lateral thrust change| <= slew rate x full thrust x dt, dt linear in sigma.
                    double per = _cfg.GimbalSlewPerS * _cfg.Tmax * ss / nb / us[j];
                    int r = s.NewIn(0.0);
                    s.In.Add((r, Iu(k + 1, j), 1.0)); s.In.Add((r, Iu(k, j), -1.0)); s.In.Add((r, _is, -per));
                    r = s.NewIn(0.0);
                    s.In.Add((r, Iu(k + 1, j), -1.0)); s.In.Add((r, Iu(k, j), 1.0)); s.In.Add((r, _is, -per));
                }
        // Trust region: a box of the radius about the reference, in scaled units.
        for (int k = 1; k < n; k++)
            for (int i = 0; i < NX; i++) Box(s, Ix(k, i), x[k * NX + i] / xs[i], radius);
        for (int k = 0; k < n; k++)
            for (int j = 0; j < nu; j++) Box(s, Iu(k, j), u[k * nu + j] / us[j], radius);
        Box(s, _is, sigma / ss, radius);
        Box(s, _ic, coastSigma / ss, radius);
        // Every column from _islack to the end is a soft-limit slack and is held nonnegative.
        for (int v = _islack; v < _vars; v++) s.In.Add((s.NewIn(0.0), v, -1.0));
        for (int k = 1; k < n; k++)
        {
            if (_sVz >= 0)
            {
                // Because xs[5] scales the column back, this reads vz ≤ VzMax + slack in physical
                // units.
                int r = s.NewIn(_cfg.VzMax);
                s.In.Add((r, Ix(k, 5), xs[5])); s.In.Add((r, _sVz + k, -1.0));
            }
            if (_sAccel >= 0)
            {
                // T/m <= bound + slack, times the reference mass over the thrust scale.
                bool on = AccelAt(k);
                double m = x[k * NX + 13];
                int r = s.NewIn(0.0);
                // When the bound is off, zero coefficients keep the entries in place. The sparsity
                // pattern stays the same, and the row only leaves the slack nonnegative.
                s.In.Add((r, Iu(k, 2), on ? 1.0 : 0.0));
                s.In.Add((r, Ix(k, 13), on ? -_cfg.AccelBoundAt(k, n) * xs[13] / us[2] : 0.0));
                // Multiplying the row by us[2] gives T − bound·m ≤ m_ref·slack, which is T/m ≤
                // bound + slack with m taken as the reference mass.
                s.In.Add((r, _sAccel + k, -m / us[2]));
            }
        }

        // ---- cones ----
        double tanG = _cfg.TanGimbal + _cfg.GimbalTrim;
        double sinHalf = _cfg.SinHalfTilt;
        for (int k = 0; k < n; k++)
        {
            if (k >= ci)
            {
                // |(Tx, Ty)| <= tan(gimbal) Tz, over the lateral scale
                int r = s.NewSoc(3);
                // Cones take s = b − Az, and the first component must be at least the norm of the
                // rest. Here s = (tanG·T, Tx, Ty), all divided by us[0].
                s.Soc.Add((r, Iu(k, 2), -tanG * us[2] / us[0]));
                s.Soc.Add((r + 1, Iu(k, 0), -1.0));
                s.Soc.Add((r + 2, Iu(k, 1), -us[1] / us[0]));
            }
            if (k >= 1)
            {
                int r = s.NewSoc(3);
                // Bounds the norm of state components 7 and 8 at a node by SinHalfTilt. Node 0 is
                // skipped because it is fixed.
                s.BSoc[r] = sinHalf;
                s.Soc.Add((r + 1, Ix(k, 7), -xs[7]));
                s.Soc.Add((r + 2, Ix(k, 8), -xs[8]));
            }
            if (k >= 1 && _sGlide >= 0)
            {
                // |(x, y) - end| <= R(h) + slack, R taken on its tangent at the reference height.
                double h = x[k * NX + 2] - _xf[2];
                double run = _cfg.GlideSlopeRunPerMAt(h), rad = _cfg.GlideSlopeRadiusAt(h);
                int r = s.NewSoc(3);
                // The constant plus run·z gives R at the reference height plus run·(z − z_ref).
                // For example, rad 50, run 0.3, reference z 110 and end height 10 give 17 + 0.3z,
                // which is 50 at z = 110.
                s.BSoc[r] = rad - run * (h + _xf[2]);
                s.Soc.Add((r, Ix(k, 2), -run * xs[2]));
                s.Soc.Add((r, _sGlide + k, -1.0));
                s.BSoc[r + 1] = -_xf[0];
                s.Soc.Add((r + 1, Ix(k, 0), -xs[0]));
                s.BSoc[r + 2] = -_xf[1];
                s.Soc.Add((r + 2, Ix(k, 1), -xs[1]));
            }
            if (k >= 1 && _sSide >= 0)
            {
                // |(vx, vy) - end| <= floor + per metre of height over the end + slack.
                int r = s.NewSoc(3);
                // The constant and the height term combine into floor + SideSpeedPerM·(z − end
                // height), and the slack is added on top.
                s.BSoc[r] = _cfg.SideSpeedFloorMs - _cfg.SideSpeedPerM * _xf[2];
                s.Soc.Add((r, Ix(k, 2), -_cfg.SideSpeedPerM * xs[2]));
                s.Soc.Add((r, _sSide + k, -1.0));
                s.BSoc[r + 1] = -_xf[3];
                s.Soc.Add((r + 1, Ix(k, 3), -xs[3]));
                s.BSoc[r + 2] = -_xf[4];
                s.Soc.Add((r + 2, Ix(k, 4), -xs[4]));
            }
            if (k >= 1 && _sRate >= 0)
            {
                int comps = _cfg.RateLimitComponents;
                // The first rate components, starting at state 10, are bounded in norm by
                // RateMaxRadS plus the node's slack.
                int r = s.NewSoc(1 + comps);
                s.BSoc[r] = _cfg.RateMaxRadS;
                s.Soc.Add((r, _sRate + k, -1.0));
                for (int i = 0; i < comps; i++) s.Soc.Add((r + 1 + i, Ix(k, 10 + i), -xs[10 + i]));
            }
        }
        // The twist price slopes are summed over nodes below, so they are reset for each build.
        _twistPerBurnS = _twistPerCoastS = 0.0;
        for (int k = 1; k < n; k++)
        {
            int o = k * NX;
            if (_sSink >= 0)
            {
                // vz + floor(h) <= slack, the floor on its tangent at the reference height.
                double h = x[o + 2] - _xf[2], f = _cfg.DescentFloorAt(h, -_xf[5]);
                // A central difference over ±0.01 in h gives the floor's slope at the reference
                // height.
                double slope = (_cfg.DescentFloorAt(h + 0.01, -_xf[5]) - _cfg.DescentFloorAt(h - 0.01, -_xf[5])) / 0.02;
                // Expanded, the row is vz + slope·z − slack ≤ slope·z_ref − f. This is vz + f +
                // slope·(z − z_ref) ≤ slack.
                int r = s.NewIn(-(f - slope * h) + slope * _xf[2]);
                s.In.Add((r, Ix(k, 5), xs[5]));
                s.In.Add((r, Ix(k, 2), slope * xs[2]));
                s.In.Add((r, _sSink + k, -1.0));
            }
            if (_sTwist >= 0)
            {
                // |twist| <= slack; the twist is linear in the quaternion.
                double a0 = -_xf[9], a3 = _xf[6];
                int r = s.NewIn(0.0);
                // With a0 = −xf9 and a3 = xf6, the twist is a0·q6 + a3·q9. The two opposite rows
                // bound its absolute value by the slack.
                s.In.Add((r, Ix(k, 6), a0 * xs[6])); s.In.Add((r, Ix(k, 9), a3 * xs[9])); s.In.Add((r, _sTwist + k, -1.0));
                r = s.NewIn(0.0);
                s.In.Add((r, Ix(k, 6), -a0 * xs[6])); s.In.Add((r, Ix(k, 9), -a3 * xs[9])); s.In.Add((r, _sTwist + k, -1.0));
                // The price grows with the durations: its slope times the reference twist.
                _cfg.CatchTwistNodeWeightRates(k, n, ci, out double perBurn, out double perCoast);
                // The node's reference twist, divided by CatchTwistScale, weights the per-second
                // rates that are added to the duration prices.
                double t = Math.Abs(Scvx6DofConfig.CatchTwist(_xf.AsSpan(6, 4), x.AsSpan(o + 6, 4))) / Scvx6DofConfig.CatchTwistScale;
                _twistPerBurnS += perBurn * t;
                _twistPerCoastS += perCoast * t;
            }
            if (_sPhase >= 0)
            {
                int r = s.NewSoc(3);
                // Each node has two slack columns, 2k and 2k+1. One bounds the norm of states 7
                // and 8, and the other the norm of states 10 to 12.
                s.Soc.Add((r, _sPhase + 2 * k, -1.0));
                s.Soc.Add((r + 1, Ix(k, 7), -xs[7]));
                s.Soc.Add((r + 2, Ix(k, 8), -xs[8]));
                r = s.NewSoc(4);
                s.Soc.Add((r, _sPhase + 2 * k + 1, -1.0));
                for (int i = 0; i < 3; i++) s.Soc.Add((r + 1 + i, Ix(k, 10 + i), -xs[10 + i]));
            }
        }
        if (_sTerm >= 0)
            for (int t = 0; t < 4; t++)
            {
                if (!(TerminalPrice(t) > 0.0)) continue;
                // |factor (x - xf)| <= slack
                var comps = TerminalComponents(t);
                // Only terminal families with a positive price get a miss cone. Unpriced families
                // were held by equalities earlier, so no family is both held and priced.
                int r = s.NewSoc(1 + comps.Length);
                s.Soc.Add((r, _sTerm + t, -1.0));
                for (int c = 0; c < comps.Length; c++)
                {
                    var (i, f) = comps[c];
                    // The constant is −f·xf_i, so the component equals f·(x_i − xf_i) in physical
                    // units.
                    s.BSoc[r + 1 + c] = -f * _xf[i];
                    s.Soc.Add((r + 1 + c, Ix(last, i), -f * xs[i]));
                }
            }
        if (_sCatch >= 0) BuildCatch(s, x);

        // ---- objective ----
        s.Linear.Add((Ix(last, 13), -1.0));
        // The twist slopes are per second, and the column is sigma/ss, so they are multiplied by
        // ss to price the scaled column.
        s.Linear.Add((_is, _cfg.TimeWeight + _twistPerBurnS * ss));
        s.Linear.Add((_ic, _cfg.TimeWeight + _twistPerCoastS * ss));
        for (int k = 0; k < n - 1; k++)
            for (int i = 0; i < NX; i++)
            {
                // Price acts on the |ν| bound column as the l1 weight. lambda acts linearly on ν
                // itself.
                s.Linear.Add((_ina + k * NX + i, Price(i, k, sigma, coastSigma)));
                s.Linear.Add((_inu + k * NX + i, lambda[k * NX + i]));
            }
        foreach (var (col, price) in SlackPrices()) s.Linear.Add((col, price));
        for (int k = 0; k < n; k++)
        {
            // Quadratic costs on states 10 to 12, on the three thruster controls, on the fins, and
            // on control changes between nodes.
            for (int i = 10; i < 13; i++) s.Square(Ix(k, i), RateWeightAt(k));
            for (int a = 4; a < 7; a++) s.Square(Iu(k, a), _cfg.RcsWeight);
            for (int a = 7; a < nu; a++) s.Square(Iu(k, a), _cfg.FinWeight);
            if (k < n - 1)
                for (int a = 0; a < nu; a++) s.Difference(Iu(k, a), Iu(k + 1, a), _cfg.WDu);
            if (_cfg.ProximalWeight > 0.0)
            {
                // The proximal term pulls each column toward its reference value in scaled units.
                // Node 0 states are skipped because they are pinned.
                if (k >= 1)
                    for (int i = 0; i < NX; i++) s.Square(Ix(k, i), _cfg.ProximalWeight, x[k * NX + i] / xs[i]);
                for (int j = 0; j < nu; j++) s.Square(Iu(k, j), _cfg.ProximalWeight, u[k * nu + j] / us[j]);
            }
        }
    }

    private static void Box(Sub s, int col, double center, double radius)
    {
        // The two rows give center − radius ≤ z ≤ center + radius on one scaled column.
        s.In.Add((s.NewIn(center + radius), col, 1.0));
        s.In.Add((s.NewIn(radius - center), col, -1.0));
    }
}
