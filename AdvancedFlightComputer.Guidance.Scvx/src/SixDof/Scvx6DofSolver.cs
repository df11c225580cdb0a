/*
 * Successive convexification of the 6-DoF powered descent. The horizon has Nodes nodes: the first
 * CoastIntervals intervals coast with the engine off over coastSigma seconds, the rest burn over
 * sigma seconds, and both durations are free within the config's bounds (the coast's may be
 * fixed). Controls are linear between nodes. Each iteration propagates every interval from its
 * reference node with RK4, takes the interval's sensitivities to the node state, both node
 * controls and the duration by forward-mode Dual passes, and solves one convex subproblem through
 * ScvxConicWorkspaces: the linearised dynamics with a virtual control per interval, priced by the
 * L1 penalty and the defect multipliers of an augmented Lagrangian; the thrust band, gimbal cone,
 * torque, fin, gimbal-slew and tilt limits; the ground floor; the end state, held or priced as
 * the config's soft terminal; the soft glide funnel, rate, climb, acceleration and descent-floor
 * limits; the catch twist and terminal-phase prices; the catch corridor's rows; and a box trust
 * region with the config's proximal term. The subproblem keeps one sparsity pattern for the whole
 * solve (CcsAssembler), so the conic workspace updates its solver in place. A step is taken or
 * refused by the ratio of the merit's actual to predicted decrease, which also grows or shrinks
 * the trust radius; the solve converges when the defects are under the gate and the step no
 * longer moves the cost, the predicted decrease has vanished, or the trust radius has come down to
 * the step tolerance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>The 6-DoF SCVX landing solver.</summary>
public sealed partial class Scvx6DofSolver : IDisposable
{
    private const int NX = Dynamics6Dof.NX;

    /// <summary>Least price of a slack that has rows, so that an unpriced one stays bounded.</summary>
    private const double MinPrice = 1e-6;

    /// <summary>Conic tolerance of a subproblem, the workspace's loosest.</summary>
    private const double SubproblemEps = ClarabelWorkspace.MaxPrimaryTolerance;

    /// <summary>Iteration settings of the solver itself (the problem's are in the config).</summary>
    public sealed record Options
    {
        public int MaxIterations { get; init; } = 60;

        /// <summary>Largest accepted defect per interval, as a share of the component's
        /// virtual-control scale.</summary>
        public double GateDefect { get; init; } = 1e-3;

        /// <summary>Trust radius at the start, in scaled units (state over XScale, control over
        /// the control scale, durations over SigmaScale).</summary>
        public double TrustRadius { get; init; } = 0.25;
        public double TrustRadiusMin { get; init; } = 1e-4;
        public double TrustRadiusMax { get; init; } = 10.0;

        /// <summary>Relative change of the cost, or predicted decrease of the merit, under which a
        /// step counts as nothing left to gain.</summary>
        public double Tolerance { get; init; } = 1e-4;

        /// <summary>Trust radius at or under which an accepted step with the defects under the
        /// gate ends the solve.</summary>
        public double StepTolerance { get; init; } = 1e-3;

        /// <summary>RK4 steps per interval.</summary>
        public int SubSteps { get; init; } = 6;
    }

    /// <summary>A solve's answer: the plan and how it ended.</summary>
    /// <param name="X">States, 14 per node.</param>
    /// <param name="U">Controls, NU per node.</param>
    /// <param name="Gate">Largest interval defect over the gate; at most 1 when accepted.</param>
    /// <param name="IntervalDefects">Propagated minus planned next state, 14 per interval.</param>
    public sealed record Result(ScvxStatus Status, double[] X, double[] U, double Sigma, double CoastSigma,
        int Iterations, double Gate, double[] IntervalDefects, double Merit, double SolveMs, string Why);

    private readonly Scvx6DofConfig _cfg;
    private readonly Dynamics6Dof.Params _dyn;
    private readonly Dynamics6Dof.Params _coast;
    private readonly Options _opt;
    private readonly ScvxConicWorkspaces _ws = new();
    private readonly CcsAssembler _a;
    private readonly CcsAssembler _p;
    private readonly int _n, _nu, _ci;

    /// <summary>A solver for one craft and config; <paramref name="catchValues"/> are the catch
    /// corridor's numbers for the rows the config's <see cref="Scvx6DofConfig.CatchLayout"/> asks for.</summary>
    public Scvx6DofSolver(Scvx6DofConfig cfg, Dynamics6Dof.Params dyn, Options? options = null,
        CatchCorridorValues? catchValues = null)
    {
        _cfg = cfg;
        _catch = catchValues;
        _dyn = dyn;
        _coast = dyn.WithEngineOff();
        _opt = options ?? new Options();
        _n = cfg.Nodes;
        _nu = cfg.NU;
        _ci = Math.Max(cfg.CoastIntervals, 0);
        if (_n < 3 || _ci > _n - 3)
            throw new ArgumentException("The solve needs three nodes and two burn intervals at least.");
        Layout();
        _a = new CcsAssembler(_rowsTotal, _vars);
        _p = new CcsAssembler(_vars, _vars);
    }

    public void Dispose() => _ws.Dispose();

    /// <summary>
    /// Time of node <paramref name="k"/> from the plan's start: the coast nodes evenly over
    /// <paramref name="coastSigma"/>, then the burn nodes evenly over <paramref name="sigma"/>.
    /// </summary>
    public static double NodeTime(int k, int nodes, int coastIntervals, double sigma, double coastSigma)
    {
        if (coastIntervals > 0 && k < coastIntervals)
            return k * coastSigma / coastIntervals;
        int burn = Math.Max(nodes - 1 - coastIntervals, 1);
        return (coastIntervals > 0 ? coastSigma : 0.0) + (k - Math.Max(coastIntervals, 0)) * sigma / burn;
    }

    // ---- variable layout ------------------------------------------------------------------------
    private int _iu, _is, _ic, _inu, _ina, _islack, _vars;
    private int _rowsTotal;
    private double[] _x0 = [], _xf = [];
    // Soft-limit slacks: one per node for each enabled family, then the catch families.
    private int _sGlide = -1, _sRate = -1, _sVz = -1, _sAccel = -1, _sTerm = -1, _sCatch = -1, _catchRows;
    private int _sSink = -1, _sTwist = -1, _sPhase = -1, _sSide = -1;
    // The reference durations the subproblem's prices were taken at, and the twist price's slope
    // in them (per second of burn and of coast).
    private double _refSigma, _refCoast, _twistPerBurnS, _twistPerCoastS;

    private int Ix(int k, int i) => k * NX + i;
    private int Iu(int k, int j) => _iu + k * _nu + j;

    private void Layout()
    {
        int n = _n;
        _iu = n * NX;
        _is = _iu + n * _nu;
        _ic = _is + 1;
        _inu = _ic + 1;
        _ina = _inu + (n - 1) * NX;
        _islack = _ina + (n - 1) * NX;
        int s = _islack;
        if (_cfg.GlideSlopeEnabled) { _sGlide = s; s += n; }
        if (_cfg.SideSpeedEnabled) { _sSide = s; s += n; }
        if (_cfg.RateLimitEnabled) { _sRate = s; s += n; }
        if (_cfg.VzLimitEnabled) { _sVz = s; s += n; }
        if (_cfg.AccelLimitEnabled || _cfg.TerminalAccelEnabled) { _sAccel = s; s += n; }
        if (_cfg.SoftTerminal) { _sTerm = s; s += 4; }
        if (_cfg.DescentFloorEnabled) { _sSink = s; s += n; }
        if (_cfg.CatchTwistEnabled) { _sTwist = s; s += n; }
        if (_cfg.TerminalPhaseS > 0.0) { _sPhase = s; s += 2 * n; }
        _catchRows = CatchFamilies();
        if (_catchRows > 0) { _sCatch = s; s += n * _catchRows; }
        _vars = s;
        // Count the rows once by building a subproblem on a zero reference.
        var probe = new Sub();
        _x0 = new double[NX];
        _xf = new double[NX];
        var xs = new double[n * NX];
        for (int k = 0; k < n; k++) xs[k * NX + 6] = xs[k * NX + 13] = 1.0;
        Build(probe, xs, new double[n * _nu], 1.0, 1.0, new double[(n - 1) * NX], new double[(n - 1) * NX],
            new double[(n - 1) * NX * (NX + 2 * _nu + 1)], 1.0);
        _rowsTotal = probe.Rows;
    }

    // ---- the solve --------------------------------------------------------------------------------
    // A solve's iterate between Solve and Resume: the point, its multipliers, defects and sensitivities, its merit,
    // the trust radius, the iterations run and the time spent.
    private double[] _x = [], _u = [], _lambda = [], _defects = [], _jac = [];
    private double _sigma, _coastSigma, _merit, _radius;
    private int _iter;
    private readonly Stopwatch _clock = new();

    /// <summary>
    /// Solves from <paramref name="x0"/> to <paramref name="xf"/> (14 each), starting from the
    /// burn time <paramref name="sigma"/> and coast time <paramref name="coastSigma"/>, seeded by
    /// <paramref name="xWarm"/>/<paramref name="uWarm"/> or, without them, by the cold seed. With
    /// <paramref name="iterations"/> short of the budget, a solve that has not ended by then answers
    /// IterationLimit with fewer iterations than the budget, and <see cref="Resume"/> goes on with it.
    /// </summary>
    public Result Solve(ReadOnlySpan<double> x0, ReadOnlySpan<double> xf, double sigma, double coastSigma = 0.0,
        double[]? xWarm = null, double[]? uWarm = null, int iterations = int.MaxValue)
    {
        _clock.Restart();
        int n = _n, nu = _nu;
        _x0 = x0[..NX].ToArray();
        _xf = xf[..NX].ToArray();
        sigma = Math.Clamp(sigma, _cfg.SigmaMin, _cfg.SigmaMax);
        coastSigma = _ci == 0 ? 0.0 : _cfg.CoastSigmaFixed ?? Math.Clamp(coastSigma, _cfg.CoastSigmaMin, _cfg.CoastSigmaMax);
        double[] x, u;
        if (xWarm is { } xw && uWarm is { } uw && xw.Length == n * NX && uw.Length == n * nu)
        {
            x = (double[])xw.Clone();
            u = (double[])uw.Clone();
        }
        else ColdSeed6Dof.BuildWithCoast(x0, xf, coastSigma, sigma, n, _ci, _cfg, _dyn, out x, out u);
        x0[..NX].CopyTo(x);
        Pin(x, xf);
        for (int k = 0; k < _ci; k++)
            for (int j = 0; j < 4; j++) u[k * nu + j] = 0.0;

        var lambda = new double[(n - 1) * NX];
        var defects = new double[(n - 1) * NX];
        var jac = new double[(n - 1) * NX * (NX + 2 * nu + 1)];
        (_x, _u, _sigma, _coastSigma, _lambda, _defects, _jac) = (x, u, sigma, coastSigma, lambda, defects, jac);
        _merit = Merit(x, u, sigma, coastSigma, lambda, defects, jac);
        _radius = _opt.TrustRadius;
        _iter = 0;
        return Resume(iterations);
    }

    /// <summary>Goes on with the last solve for at most <paramref name="iterations"/> more of its budget.</summary>
    public Result Resume(int iterations)
    {
        _clock.Start();
        int n = _n;
        var (x, u, sigma, coastSigma, lambda, defects, jac) = (_x, _u, _sigma, _coastSigma, _lambda, _defects, _jac);
        double merit = _merit, radius = _radius;
        int iter = _iter, stop = (int)Math.Min((long)iter + iterations, _opt.MaxIterations);
        var sub = new Sub();
        string why = "";
        ScvxStatus status = ScvxStatus.IterationLimit;
        while (iter < stop)
        {
            iter++;
            sub.Clear();
            var fRef = new double[(n - 1) * NX];
            for (int k = 0; k < n - 1; k++)
                for (int i = 0; i < NX; i++) fRef[k * NX + i] = defects[k * NX + i] + x[(k + 1) * NX + i];
            Build(sub, x, u, sigma, coastSigma, fRef, lambda, jac, radius);
            if (!SolveSub(sub, iter > 1, out var z))
            {
                // A subproblem the conic solver could not finish is a refused step: the next one
                // is tried in a smaller trust region.
                why = "the subproblem: " + _ws.Last?.StatusText;
                radius *= 0.5;
                if (radius < _opt.TrustRadiusMin) { status = ScvxStatus.Failed; break; }
                continue;
            }
            why = "";
            Unpack(z, out var xn, out var un, out double sn, out double cn);
            double predicted = merit - Linearised(z, xn, un, sn, cn, lambda);
            var defN = new double[(n - 1) * NX];
            var jacN = new double[jac.Length];
            double meritN = Merit(xn, un, sn, cn, lambda, defN, jacN);
            double gateRef = Gate(defects, sigma, coastSigma);
            double cost = Cost(x, u, sigma, coastSigma), costN = Cost(xn, un, sn, cn);
            if (Gate(defN, sn, cn) <= 1.0 && Math.Abs(costN - cost) <= _opt.Tolerance * (1.0 + Math.Abs(cost)))
            {
                // Acceptance test: the defects are under the gate and the step no longer moves
                // the cost.
                x = xn; u = un; sigma = sn; coastSigma = cn; defects = defN;
                merit = meritN;
                status = ScvxStatus.Converged;
                break;
            }
            if (predicted <= _opt.Tolerance * (1.0 + Math.Abs(merit)))
            {
                if (gateRef <= 1.0) { status = ScvxStatus.Converged; break; }
                radius *= 0.5;
                if (radius < _opt.TrustRadiusMin) { status = ScvxStatus.TrustRegionCollapsed; break; }
                continue;
            }
            double rho = (merit - meritN) / predicted;
            if (rho < 0.0)
            {
                radius *= 0.5;
                if (radius < _opt.TrustRadiusMin) { status = ScvxStatus.TrustRegionCollapsed; break; }
                continue;
            }
            x = xn; u = un; sigma = sn; coastSigma = cn;
            defects = defN; jac = jacN;
            // Multiplier step of the augmented Lagrangian, kept inside the L1 price so the
            // penalty stays exact.
            for (int k = 0; k < n - 1; k++)
                for (int i = 0; i < NX; i++)
                {
                    double w = Price(i, k, sigma, coastSigma);
                    int at = k * NX + i;
                    lambda[at] = Math.Clamp(lambda[at] + w * defects[at] / _cfg.XScale[i], -0.5 * w, 0.5 * w);
                }
            merit = Merit(x, u, sigma, coastSigma, lambda, defects, null);
            if (radius <= _opt.StepTolerance && Gate(defects, sigma, coastSigma) <= 1.0)
            {
                // Steps this small under the gate: nothing left to gain at the model's resolution.
                status = ScvxStatus.Converged;
                break;
            }
            if (rho < 0.25) radius *= 0.5;
            else if (rho > 0.7) radius = Math.Min(2.0 * radius, _opt.TrustRadiusMax);
            if (radius < _opt.TrustRadiusMin) { status = ScvxStatus.TrustRegionCollapsed; break; }
        }
        (_x, _u, _sigma, _coastSigma, _lambda, _defects, _jac) = (x, u, sigma, coastSigma, lambda, defects, jac);
        (_merit, _radius, _iter) = (merit, radius, iter);
        _clock.Stop();
        double gate = Gate(defects, sigma, coastSigma);
        if (status == ScvxStatus.IterationLimit && gate <= 1.0 && iter >= _opt.MaxIterations)
            why = "iteration budget spent; the defects are under the gate";
        return new Result(status, x, u, sigma, coastSigma, iter, gate, defects, merit, _clock.Elapsed.TotalMilliseconds, why);
    }

    /// <summary>The end node carries xf's position, velocity and rates; its attitude too unless the
    /// roll is free, which keeps only the tilt.</summary>
    private void Pin(double[] x, ReadOnlySpan<double> xf)
    {
        int o = (_n - 1) * NX;
        for (int i = 0; i < 6; i++) x[o + i] = xf[i];
        for (int i = 10; i < 13; i++) x[o + i] = xf[i];
        if (!_cfg.TerminalRollFree)
            for (int i = 6; i < 10; i++) x[o + i] = xf[i];
    }

    private bool SolveSub(Sub s, bool warm, out double[] z)
    {
        s.Assemble(_a, out var b, _vars);
        var c = new double[_vars];
        foreach (var (col, v) in s.Linear) c[col] += v;
        foreach (var (r, col, v) in s.Quad) _p.Add(Math.Min(r, col), Math.Max(r, col), v);
        _p.Assemble();
        var ws = _ws.ForSolve();
        var st = ws.Solve(_a, b, c, _p, s.EqRows, s.InRows, s.SocDims.ToArray(), warm, false, 200, SubproblemEps, SubproblemEps);
        z = ws.X;
        return st.IsUsable() && z.Length == _vars;
    }

    private void Unpack(double[] z, out double[] x, out double[] u, out double sigma, out double coast)
    {
        int n = _n, nu = _nu;
        var us = _cfg.ResolvedUScale;
        x = new double[n * NX];
        u = new double[n * nu];
        for (int k = 0; k < n; k++)
        {
            for (int i = 0; i < NX; i++) x[k * NX + i] = z[Ix(k, i)] * _cfg.XScale[i];
            for (int j = 0; j < nu; j++) u[k * nu + j] = z[Iu(k, j)] * us[j];
        }
        sigma = z[_is] * _cfg.SigmaScale;
        coast = _ci > 0 ? z[_ic] * _cfg.SigmaScale : 0.0;
    }

    // ---- merit --------------------------------------------------------------------------------------
    /// <summary>Price of one scaled unit of defect or virtual control on component i of interval k.</summary>
    private double Price(int i, int k, double sigma, double coastSigma)
    {
        double dt = k < _ci ? coastSigma / _ci : sigma / (_n - 1 - _ci);
        return _cfg.RhoVc * _cfg.VirtualControlIntervalWeight(dt) * _cfg.XScale[i] / _cfg.VirtualControlScaleOf(i, k);
    }

    /// <summary>Largest |defect| over its virtual-control scale, over the gate.</summary>
    private double Gate(double[] defects, double sigma, double coastSigma)
    {
        double worst = 0.0;
        for (int k = 0; k < _n - 1; k++)
            for (int i = 0; i < NX; i++)
                worst = Math.Max(worst, Math.Abs(defects[k * NX + i]) / _cfg.VirtualControlScaleOf(i, k));
        return double.IsFinite(worst) ? worst / _opt.GateDefect : double.PositiveInfinity;
    }

    /// <summary>The nonlinear merit: cost, soft-limit excesses and the defects' augmented
    /// Lagrangian terms. Fills the defects, and the sensitivities when <paramref name="jac"/> is given.</summary>
    private double Merit(double[] x, double[] u, double sigma, double coastSigma, double[] lambda, double[] defects, double[]? jac)
    {
        int n = _n, nu = _nu;
        Span<double> f = stackalloc double[NX];
        int block = NX + 2 * nu + 1;
        double aug = 0.0;
        for (int k = 0; k < n - 1; k++)
        {
            bool coast = k < _ci;
            double dt = coast ? coastSigma / _ci : sigma / (n - 1 - _ci);
            Propagate(x.AsSpan(k * NX, NX), u.AsSpan(k * nu, nu), u.AsSpan((k + 1) * nu, nu), dt, coast ? _coast : _dyn,
                f, jac is null ? null : jac.AsSpan(k * NX * block, NX * block));
            for (int i = 0; i < NX; i++)
            {
                double d = f[i] - x[(k + 1) * NX + i];
                defects[k * NX + i] = d;
                double ds = d / _cfg.XScale[i];
                aug += Price(i, k, sigma, coastSigma) * Math.Abs(ds) + lambda[k * NX + i] * ds;
            }
        }
        return Cost(x, u, sigma, coastSigma) + SoftExcess(x, u, sigma, coastSigma) + aug;
    }

    /// <summary>The merit the subproblem predicts at its solution z.</summary>
    private double Linearised(double[] z, double[] x, double[] u, double sigma, double coastSigma, double[] lambda)
    {
        double aug = 0.0;
        for (int k = 0; k < _n - 1; k++)
            for (int i = 0; i < NX; i++)
            {
                double v = z[_inu + k * NX + i];
                aug += Price(i, k, sigma, coastSigma) * Math.Abs(v) + lambda[k * NX + i] * v;
            }
        double soft = 0.0;
        foreach (var (col, price) in SlackPrices())
            soft += price * Math.Max(z[col], 0.0);
        soft += _twistPerBurnS * (sigma - _refSigma) + _twistPerCoastS * (coastSigma - _refCoast);
        return Cost(x, u, sigma, coastSigma) + soft + aug;
    }

    /// <summary>The convex part of the objective, in the subproblem's scaled units.</summary>
    private double Cost(double[] x, double[] u, double sigma, double coastSigma)
    {
        int n = _n, nu = _nu;
        var us = _cfg.ResolvedUScale;
        double j = -x[(n - 1) * NX + 13] / _cfg.XScale[13] + _cfg.TimeWeight * (sigma + coastSigma) / _cfg.SigmaScale;
        for (int k = 0; k < n; k++)
        {
            for (int i = 10; i < 13; i++) { double w = x[k * NX + i] / _cfg.XScale[i]; j += RateWeightAt(k) * w * w; }
            for (int a = 4; a < 7; a++) { double w = u[k * nu + a] / us[a]; j += _cfg.RcsWeight * w * w; }
            for (int a = 7; a < nu; a++) { double w = u[k * nu + a] / us[a]; j += _cfg.FinWeight * w * w; }
            if (k < n - 1)
                for (int a = 0; a < nu; a++)
                {
                    double w = (u[(k + 1) * nu + a] - u[k * nu + a]) / us[a];
                    j += _cfg.WDu * w * w;
                }
        }
        return j;
    }

    private double RateWeightAt(int k) => k < _ci ? _cfg.WW + _cfg.CoastRateWeight : _cfg.WW;

    /// <summary>The soft limits' nonlinear excess, priced: each slack is in physical units
    /// (m, rad/s, m/s, m/s²) at the config's weight per unit.</summary>
    private double SoftExcess(double[] x, double[] u, double sigma, double coastSigma)
    {
        double sum = 0.0;
        for (int k = 1; k < _n; k++)
        {
            int o = k * NX;
            if (_sSink >= 0)
                sum += _cfg.DescentFloorWeight * Math.Max(0.0, x[o + 5] + _cfg.DescentFloorAt(x[o + 2] - _xf[2], -_xf[5]));
            if (_sTwist >= 0)
                sum += _cfg.CatchTwistNodeWeight(k, _n, _ci, sigma, coastSigma) / Scvx6DofConfig.CatchTwistScale
                    * Math.Abs(Scvx6DofConfig.CatchTwist(_xf.AsSpan(6, 4), x.AsSpan(o + 6, 4)));
            if (_sPhase >= 0)
            {
                double share = _cfg.TerminalPhaseShare(k, _n, _ci, sigma, coastSigma);
                sum += share * _cfg.TerminalPhaseTiltWeight / Scvx6DofConfig.PhaseTiltScaleQuat * Math.Sqrt(x[o + 7] * x[o + 7] + x[o + 8] * x[o + 8]);
                sum += share * _cfg.TerminalPhaseRateWeight / Scvx6DofConfig.PhaseRateScaleRadS
                    * Math.Sqrt(x[o + 10] * x[o + 10] + x[o + 11] * x[o + 11] + x[o + 12] * x[o + 12]);
            }
            if (_sGlide >= 0)
            {
                double dx = x[o] - _xf[0], dy = x[o + 1] - _xf[1];
                sum += _cfg.GlideSlopeWeight * Math.Max(0.0, Math.Sqrt(dx * dx + dy * dy) - _cfg.GlideSlopeRadiusAt(x[o + 2] - _xf[2]));
            }
            if (_sSide >= 0)
            {
                double dvx = x[o + 3] - _xf[3], dvy = x[o + 4] - _xf[4];
                sum += _cfg.SideSpeedWeight * Math.Max(0.0, Math.Sqrt(dvx * dvx + dvy * dvy) - SideSpeedAt(x[o + 2] - _xf[2]));
            }
            if (_sRate >= 0)
            {
                double w2 = x[o + 10] * x[o + 10] + x[o + 11] * x[o + 11] + (_cfg.RateLimitIncludesRoll ? x[o + 12] * x[o + 12] : 0.0);
                sum += _cfg.RateWeight * Math.Max(0.0, Math.Sqrt(w2) - _cfg.RateMaxRadS);
            }
            if (_sVz >= 0)
                sum += _cfg.VzWeight * Math.Max(0.0, x[o + 5] - _cfg.VzMax);
            if (AccelAt(k))
                sum += _cfg.AccelWeightAt(k, _n) * Math.Max(0.0, u[k * _nu + 2] / x[o + 13] - _cfg.AccelBoundAt(k, _n));
            if (_sCatch >= 0)
                sum += CatchExcessAt(x, k);
        }
        if (_sTerm >= 0)
            for (int t = 0; t < 4; t++)
                if (TerminalPrice(t) > 0.0) sum += TerminalPrice(t) * TerminalMiss(x, t);
        return sum;
    }

    // ---- soft terminal ------------------------------------------------------------------------
    // Families: 0 position, 1 velocity, 2 attitude, 3 body rates. A family with no weight stays an
    // equality.

    /// <summary>Price per metre, m/s, quaternion unit or rad/s of the end's miss in family t.</summary>
    private double TerminalPrice(int t) => t switch
    {
        0 => _cfg.TerminalMissWeight > 0.0 ? _cfg.TerminalMissWeight / _cfg.TerminalMissPriceScale : 0.0,
        1 => _cfg.TerminalSpeedWeight > 0.0 ? _cfg.TerminalSpeedWeight / _cfg.TerminalSpeedPriceScale : 0.0,
        2 => _cfg.TerminalAttitudeWeight > 0.0 ? _cfg.TerminalAttitudeWeight / Scvx6DofConfig.TerminalAttitudePriceQuat : 0.0,
        _ => _cfg.TerminalRateWeight > 0.0 ? _cfg.TerminalRateWeight / Scvx6DofConfig.TerminalRatePriceRadS : 0.0,
    };

    /// <summary>State components of family t and the factor each miss is read with: the height
    /// miss over its tolerance factor, the side speeds over theirs; roll left out when free.</summary>
    private (int index, double factor)[] TerminalComponents(int t) => t switch
    {
        0 => [(0, 1.0), (1, 1.0), (2, 1.0 / Math.Max(_cfg.TerminalHeightMissFactor, 1e-9))],
        1 => [(3, 1.0 / Math.Max(_cfg.TerminalSideSpeedFactor, 1e-9)), (4, 1.0 / Math.Max(_cfg.TerminalSideSpeedFactor, 1e-9)), (5, 1.0)],
        2 => _cfg.TerminalRollFree ? [(7, 1.0), (8, 1.0)] : [(6, 1.0), (7, 1.0), (8, 1.0), (9, 1.0)],
        _ => _cfg.TerminalRollFree ? [(10, 1.0), (11, 1.0)] : [(10, 1.0), (11, 1.0), (12, 1.0)],
    };

    private double TerminalMiss(double[] x, int t)
    {
        int o = (_n - 1) * NX;
        double sum = 0.0;
        foreach (var (i, f) in TerminalComponents(t))
        {
            double d = f * (x[o + i] - _xf[i]);
            sum += d * d;
        }
        return Math.Sqrt(sum);
    }

    /// <summary>The side speed allowed at a height over the end (m/s): SideSpeedPerM a metre over the floor.</summary>
    private double SideSpeedAt(double heightM) => _cfg.SideSpeedFloorMs + _cfg.SideSpeedPerM * heightM;

    private bool AccelAt(int k) => _sAccel >= 0 && k >= _cfg.AccelFirstNode(_n) && k >= _ci;

    /// <summary>Slack variables and their prices per unit, in the subproblem's objective. Slacks
    /// that no row uses (node 0, nodes outside the acceleration window, unpriced terminal families)
    /// are priced too, so that they rest at zero.</summary>
    private IEnumerable<(int col, double price)> SlackPrices()
    {
        for (int k = 0; k < _n; k++)
        {
            if (_sGlide >= 0) yield return (_sGlide + k, _cfg.GlideSlopeWeight);
            if (_sSide >= 0) yield return (_sSide + k, _cfg.SideSpeedWeight);
            if (_sRate >= 0) yield return (_sRate + k, _cfg.RateWeight);
            if (_sVz >= 0) yield return (_sVz + k, _cfg.VzWeight);
            if (_sAccel >= 0) yield return (_sAccel + k, _cfg.AccelWeightAt(k, _n));
            if (_sCatch >= 0)
                for (int r = 0; r < _catchRows; r++) yield return (_sCatch + k * _catchRows + r, CatchPrice(r));
            if (_sSink >= 0) yield return (_sSink + k, _cfg.DescentFloorWeight);
            // Duration-weighted prices at the reference durations. Node 0 has no rows (unit
            // price); elsewhere a zero price is kept just above zero so the slack stays bounded.
            if (_sTwist >= 0)
            {
                double w = _cfg.CatchTwistNodeWeight(k, _n, _ci, _refSigma, _refCoast) / Scvx6DofConfig.CatchTwistScale;
                yield return (_sTwist + k, k == 0 ? 1.0 : Math.Max(w, MinPrice));
            }
            if (_sPhase >= 0)
            {
                double share = _cfg.TerminalPhaseShare(k, _n, _ci, _refSigma, _refCoast);
                double wt = share * _cfg.TerminalPhaseTiltWeight / Scvx6DofConfig.PhaseTiltScaleQuat;
                double wr = share * _cfg.TerminalPhaseRateWeight / Scvx6DofConfig.PhaseRateScaleRadS;
                yield return (_sPhase + 2 * k, k == 0 ? 1.0 : Math.Max(wt, MinPrice));
                yield return (_sPhase + 2 * k + 1, k == 0 ? 1.0 : Math.Max(wr, MinPrice));
            }
        }
        if (_sTerm >= 0)
            for (int t = 0; t < 4; t++) yield return (_sTerm + t, TerminalPrice(t) > 0.0 ? TerminalPrice(t) : 1.0);
    }

    // ---- discretisation -------------------------------------------------------------------------
    /// <summary>
    /// Flies one interval of <paramref name="dt"/> seconds from <paramref name="x0"/> with the
    /// control linear from <paramref name="ua"/> to <paramref name="ub"/>. With
    /// <paramref name="sens"/> it also writes, row by row, the end state's derivatives by the start
    /// state (NX), by ua (nu), by ub (nu) and by dt (1).
    /// </summary>
    private void Propagate(ReadOnlySpan<double> x0, ReadOnlySpan<double> ua, ReadOnlySpan<double> ub, double dt,
        Dynamics6Dof.Params p, Span<double> end, Span<double> sens)
    {
        int nu = ua.Length, dirs = sens.IsEmpty ? 1 : NX + 2 * nu + 1, block = NX + 2 * nu + 1;
        Span<Dual> x = stackalloc Dual[NX];
        Span<Dual> a = stackalloc Dual[nu];
        Span<Dual> b = stackalloc Dual[nu];
        Span<Dual> uu = stackalloc Dual[nu];
        Span<Dual> t = stackalloc Dual[NX];
        Span<Dual> k1 = stackalloc Dual[NX], k2 = stackalloc Dual[NX], k3 = stackalloc Dual[NX], k4 = stackalloc Dual[NX];
        int steps = Math.Max(_opt.SubSteps, 1);
        for (int d = 0; d < dirs; d++)
        {
            bool seeded = !sens.IsEmpty;
            for (int i = 0; i < NX; i++) x[i] = new Dual(x0[i], seeded && d == i ? 1.0 : 0.0);
            for (int j = 0; j < nu; j++)
            {
                a[j] = new Dual(ua[j], seeded && d == NX + j ? 1.0 : 0.0);
                b[j] = new Dual(ub[j], seeded && d == NX + nu + j ? 1.0 : 0.0);
            }
            Dual h = new Dual(dt, seeded && d == NX + 2 * nu ? 1.0 : 0.0) / steps;
            for (int s = 0; s < steps; s++)
            {
                Blend(a, b, (double)s / steps, uu);
                Dynamics6Dof.Eval(x, uu, p, k1);
                for (int i = 0; i < NX; i++) t[i] = x[i] + 0.5 * h * k1[i];
                Blend(a, b, (s + 0.5) / steps, uu);
                Dynamics6Dof.Eval(t, uu, p, k2);
                for (int i = 0; i < NX; i++) t[i] = x[i] + 0.5 * h * k2[i];
                Dynamics6Dof.Eval(t, uu, p, k3);
                for (int i = 0; i < NX; i++) t[i] = x[i] + h * k3[i];
                Blend(a, b, (s + 1.0) / steps, uu);
                Dynamics6Dof.Eval(t, uu, p, k4);
                for (int i = 0; i < NX; i++) x[i] += h / 6.0 * (k1[i] + 2.0 * k2[i] + 2.0 * k3[i] + k4[i]);
            }
            if (d == 0) for (int i = 0; i < NX; i++) end[i] = x[i].V;
            if (seeded) for (int i = 0; i < NX; i++) sens[i * block + d] = x[i].D;
        }
    }

    private static void Blend(ReadOnlySpan<Dual> a, ReadOnlySpan<Dual> b, double f, Span<Dual> u)
    {
        for (int j = 0; j < u.Length; j++) u[j] = (1.0 - f) * a[j] + f * b[j];
    }
}
