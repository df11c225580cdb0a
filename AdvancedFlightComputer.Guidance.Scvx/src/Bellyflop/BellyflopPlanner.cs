/*
 * Plans the attitude schedule by successive convexification. Solve first seeds a control guess,
 * either by resampling the previous plan or by easing the present attitude toward zero. It then
 * shoots that guess through the RK4 model to get a reference. Each pass linearises every interval
 * by central differences, builds attitude limits, prices and cone flags from the reference, and
 * hands a quadratic cone problem to Clarabel. A trust-region ratio test decides whether the
 * candidate replaces the reference in place or the region shrinks. The final controls are reshot
 * from the start state and gated on defect and miss. ShotMiss and FallRange reuse the same
 * integrator without solving.
 */
using System.Diagnostics;
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

/// <summary>
/// Plans the bellyflop by successive convexification. The controls are angle of attack,
/// sideslip and yaw, and the flight time is free.
/// 
/// Each pass shoots the trajectory, relinearises it and solves one convex problem: minimise
/// control effort and rate, the miss and the dynamics defects as penalties, and the priced
/// approach and lateral cones, subject to the angle and rate limits and a trust region in
/// state, control and end time. Solved by the Clarabel solver.
/// </summary>
public sealed partial class BellyflopPlanner
{
    /// <summary>
    /// State indices 0 and 1 are horizontal position with the site at the origin, and 2 is height,
    /// as Miss and ConeNodes read them. Indices 3 to 5 are the velocity components, laid out as in
    /// FallRange.
    /// </summary>
    private const int NX = 6, NU = 3;
    private const int IA = 0, IB = 1, IPsi = 2;
    private const double Deg = Math.PI / 180.0;
    /// <summary>
    /// Per-state scales that divide defects, steps and the trust region so that positions and
    /// velocities compare. A 50 position defect and a 0.5 velocity defect both score 0.05.
    /// </summary>
    private static readonly double[] XS = [1000.0, 1000.0, 1000.0, 10.0, 10.0, 10.0];
    /// <summary>
    /// One degree in radians; dividing a control by it lets the subproblem price effort, rate and
    /// proximity in degrees.
    /// </summary>
    private const double US = Math.PI / 180.0;
    /// <summary>
    /// Central-difference steps per state component for the interval Jacobians in Linearise.
    /// </summary>
    private static readonly double[] Hx = [1.0, 1.0, 1.0, 0.01, 0.01, 0.01];
    private const double Hu = 1e-4;
    private const double Hs = 1e-3;
    /// <summary>
    /// Trust-region half widths at eta = 1: 5 degrees per control and 10 s on the flight time. They
    /// also scale those parts of MaxScaledStep.
    /// </summary>
    private const double UT = 5.0 * Deg, SS = 10.0;

    /// <summary>
    /// Plan stays null when Solve refuses to plan; Why is empty only when the returned plan passed
    /// both gates.
    /// </summary>
    public sealed class Result
    {
        public BellyflopPlan Plan { get; init; }
        public string Why { get; init; } = "";
    }

    public Result Solve(BellyflopModel model, BellyflopConfig cfg, ReadOnlySpan<double> x0In,
        double now, double alphaNow, double betaNow, double psiNow, BellyflopPlan warm)
    {
        var sw = Stopwatch.StartNew();
        // At least 6 nodes; N nodes split the flight time Sr into N-1 equal intervals.
        int N = Math.Max(cfg.Nodes, 6);
        var x0 = x0In.ToArray();
        // Refuses before any work, so callers get a null Plan rather than a zero-length schedule.
        if (model.Altitude(x0) <= cfg.TargetAltitude)
            return new Result { Why = "at or under the target altitude" };
        double rate = cfg.AngleRateDegS * Deg, yawRate = cfg.YawRateDegS * Deg;
        // The pitch-up limit is never below the pitch-down limit aMax, because of the Max with
        // AngleMaxDeg.
        double aMax = cfg.AngleMaxDeg * Deg, aUp = Math.Max(cfg.PitchUpMaxDeg, cfg.AngleMaxDeg) * Deg, bMax = cfg.BankMaxDeg * Deg, yMax = cfg.YawMaxDeg * Deg;

        var xr = new double[N, NX]; var ur = new double[N, NU];
        double Sr;
        // Warm only when a plan exists and has more than SigmaMin left. The negated comparison
        // also sends a NaN end time to the cold branch.
        bool cold = warm == null || !(warm.EndTime - now > cfg.SigmaMin);
        if (!cold)
        {
            Sr = Math.Clamp(warm.EndTime - now, cfg.SigmaMin, cfg.SigmaMax);
            for (int k = 0; k < N; k++)
            {
                // The old plan is sampled at the new node times, evenly spaced over the remaining
                // time from now.
                var (wa, wb, wp) = warm.ControlAt(now + Sr * k / (N - 1));
                ur[k, IA] = wa; ur[k, IB] = wb;
                // The yaw bound widens to the present |psi| so that a warm guess can keep the yaw
                // the vehicle already holds.
                ur[k, IPsi] = Math.Clamp(wp, -Math.Max(yMax, Math.Abs(psiNow)), Math.Max(yMax, Math.Abs(psiNow)));
            }
            // Node 0 is pinned to the measured attitude because every interval ramps from its
            // start node.
            ur[0, IA] = alphaNow; ur[0, IB] = betaNow; ur[0, IPsi] = psiNow;
        }
        else
        {
            Sr = SeedTime(model, cfg, x0, alphaNow, betaNow, psiNow, rate);
            for (int k = 0; k < N; k++)
            {
                double t = Sr * k / (N - 1);
                // Cold guess eases each angle to zero at the angle rate. With alphaNow 20°, rate
                // 5°/s: 10° at t = 2 s and 0 from t = 4 s.
                ur[k, IA] = Ease(alphaNow, rate * t);
                ur[k, IB] = Ease(betaNow, rate * t);
                double yref = YawRef(cfg);
                // Yaw instead eases toward the configured reference, at the yaw rate.
                ur[k, IPsi] = yref + Ease(psiNow - yref, yawRate * t);
            }
        }
        // xr is built by chaining Propagate, so the first Linearise finds exactly zero defects.
        Shoot(model, cfg, x0, ur, Sr, xr);

        var limA = new double[N]; var limADown = new double[N]; var limB = new double[N]; var limY = new double[N];
        var lin = new Linearisation(N);
        // Trust-region multiplier on XS, UT and SS. Cold starts wider because its guess is cruder.
        double eta = cold ? 2.0 : 1.0;
        int maxIter = cold ? cfg.ColdIterations : cfg.WarmIterations;
        // prevStepMax holds the scaled size of the last accepted step; infinity keeps the first
        // pass from stopping.
        int iterations = 0; double prevStepMax = double.PositiveInfinity;
        for (; iterations < maxIter; iterations++)
        {
            Linearise(model, cfg, xr, ur, Sr, lin);
            double md = MaxScaledDefect(lin.Defect, N);
            // Early exit from the second pass on, once defect and miss are within a quarter of
            // their gates and the last accepted step was under 0.02 scaled units.
            if (iterations > 0 && md <= 0.25 * cfg.GateDefect && prevStepMax < 0.02 && Miss(xr, N) <= 0.25 * cfg.GateMissM) break;
            // A shortened horizon, never below SigmaMin, over which the limits below taper.
            double fall = Math.Max(cfg.SigmaMin, Sr - eta * SS);
            for (int k = 0; k < N; k++)
            {
                double shrink = fall * k / (N - 1);
                double tk = Sr * k / (N - 1);
                // Each limit is the configured bound, or, when the present angle is already past
                // it, a bound that decays toward it at the rate. Example: psiNow 30°, yMax 10°,
                // yawRate 2°/s, shrink 5 s gives max(10°, 20°) = 20°.
                limY[k] = Math.Max(yMax, Math.Abs(psiNow) - yawRate * shrink);
                // Nodes later than MarginAfterS use limits scaled by LimitMargin, clamped to [0.1,
                // 1].
                double caution = (tk <= cfg.MarginAfterS) ? 1.0 : Math.Clamp(cfg.LimitMargin, 0.1, 1.0);
                limA[k] = Math.Max(aUp * caution, alphaNow - rate * shrink);
                // Bounds -alpha; a negative alphaNow can widen it the same way a large positive
                // one widens limA.
                limADown[k] = Math.Max(aMax * caution, -alphaNow - rate * shrink);
                limB[k] = Math.Max(bMax * caution, Math.Abs(betaNow) - rate * shrink);
            }
            // Prices and cone flags come from the reference and stay fixed within the pass. Both
            // merits below therefore use the same prices and the ratio test compares like with
            // like.
            var yawW = YawPrices(cfg, ur, N);
            var quad = QuadPrices(cfg, Sr, N);
            var cone = ConeNodes(cfg, xr, N);

            double incumbentJ = Merit(model, cfg, xr, ur, lin.Defect, N, yawW, quad, cone);
            var sol = BuildAndSolve(model, cfg, x0, xr, ur, Sr, lin,
                eta, limA, limADown, limB, limY, rate, yawRate, alphaNow, betaNow, psiNow, yawW, quad, cone, out double jLin);
            // A failed or non-optimal solve halves the region and retries the same reference. The
            // loop gives up once eta falls below Hs.
            if (sol == null) { eta *= 0.5; if (eta < Hs) break; continue; }
            var (xc, uc, Sc) = sol.Value;
            var defC = new double[N - 1, NX];
            // The solver's states satisfy only the linear model, so true defects come from
            // repropagating the candidate.
            Defects(model, cfg, xc, uc, Sc, defC);
            double jTrue = Merit(model, cfg, xc, uc, defC, N, yawW, quad, cone);
            double actualRed = incumbentJ - jTrue;
            double predRed = incumbentJ - jLin;
            double stepMax = MaxScaledStep(xr, ur, Sr, xc, uc, Sc, N);
            // When the model promises almost nothing, the candidate is kept only if it is not
            // worse, and the loop ends either way.
            if (predRed <= 1e-9 * (1.0 + Math.Abs(incumbentJ)))
            {
                if (actualRed >= 0.0) { Copy(xc, uc, xr, ur); Sr = Sc; }
                break;
            }
            // Ratio of actual to predicted gain. Incumbent 10, jLin 6, jTrue 8 gives rho 0.5:
            // accepted with eta unchanged. rho 0.05 is rejected and eta is halved.
            double rho = actualRed / predRed;
            if (rho < 0.1) { eta *= 0.5; if (eta < Hs) break; continue; }
            Copy(xc, uc, xr, ur); Sr = Sc; prevStepMax = stepMax;
            // Poor agreement shrinks the region, good agreement doubles it, and eta is capped at
            // 20.
            if (rho < 0.25) eta *= 0.5; else if (rho > 0.7) eta = Math.Min(eta * 2.0, 20.0);
        }

        // Score the plan the way the fall will fly it, not the way it was solved.
        var endX = new double[N, NX];
        // The reported states are reshot from x0 with the final controls, so the reported miss
        // comes from integration rather than from the solver's states.
        Shoot(model, cfg, x0, ur, Sr, endX);
        var endDef = new double[N - 1, NX];
        // The defect gate is still measured on the reference xr, which can differ from endX when
        // defects remain.
        Defects(model, cfg, xr, ur, Sr, endDef);
        double md2 = MaxScaledDefect(endDef, N);
        double miss = Miss(endX, N);
        bool ok = md2 <= cfg.GateDefect && miss <= cfg.GateMissM;
        var plan = new BellyflopPlan
        {
            StartTime = now, Sigma = Sr,
            X = endX, U = (double[,])ur.Clone(),
            Converged = ok, Iterations = iterations,
            MaxDefect = md2, MissM = miss, SolveMs = sw.Elapsed.TotalMilliseconds, Cold = cold
        };
        // A defect failure is reported in preference to a miss failure.
        string why = ok ? "" : md2 > cfg.GateDefect ? $"defect {md2:F3} over the gate" : $"misses the site by {miss / 1000.0:F2} km";
        return new Result { Plan = plan, Why = why };
    }

    /// <summary>
    /// The ground a fall from <paramref name="x0In"/> covers to the target altitude at a pitch held (belly first, 0,
    /// the least; the pitch-up limit, gliding, the most), bank and yaw nil: the reach the entry leaves it.
    /// </summary>
    public static double FallGroundM(BellyflopModel model, BellyflopConfig cfg, ReadOnlySpan<double> x0In, double alpha)
    {
        var x0 = x0In.ToArray();
        int N = Math.Max(cfg.Nodes, 6);
        var u = new double[N, NU];
        for (int k = 0; k < N; k++) u[k, IA] = alpha;
        var x = new double[N, NX];
        Shoot(model, cfg, x0, u, SeedTime(model, cfg, x0, alpha, 0, 0, 0), x);
        return Math.Sqrt((x[N - 1, 0] - x0[0]) * (x[N - 1, 0] - x0[0]) + (x[N - 1, 1] - x0[1]) * (x[N - 1, 1] - x0[1]));
    }

    /// <summary>
    /// The miss of flying the remainder of <paramref name="plan"/> from this state, starting from
    /// the present attitude. Infinite when the plan has no time left.
    /// </summary>
    public static double ShotMiss(BellyflopModel model, BellyflopConfig cfg, ReadOnlySpan<double> x0In,
        double now, double alphaNow, double betaNow, double psiNow, BellyflopPlan plan)
    {
        // Same node rule as Solve, so the plan is sampled on a comparable grid.
        int N = Math.Max(cfg.Nodes, 6);
        // The negated test also returns infinity for a NaN end time.
        if (!(plan.EndTime - now > cfg.SigmaMin)) return double.PositiveInfinity;
        double sigma = Math.Clamp(plan.EndTime - now, cfg.SigmaMin, cfg.SigmaMax);
        var u = new double[N, NU];
        for (int k = 0; k < N; k++)
        {
            var (pa, pb, pp) = plan.ControlAt(now + sigma * k / (N - 1));
            u[k, IA] = pa; u[k, IB] = pb; u[k, IPsi] = pp;
        }
        // The first interval ramps from the measured attitude, not from the plan's value at now.
        u[0, IA] = alphaNow; u[0, IB] = betaNow; u[0, IPsi] = psiNow;
        var x = new double[N, NX];
        Shoot(model, cfg, x0In.ToArray(), u, sigma, x);
        return Miss(x, N);
    }

    /// <summary>Moves <paramref name="from"/> toward zero by <paramref name="by"/>, stopping at zero.</summary>
    private static double Ease(double from, double by) =>
        Math.Abs(from) <= by ? 0.0 : from - Math.Sign(from) * by;

    /// <summary>
    /// Zero means the body sets the attitude itself and nothing is commanded.
    /// A non-finite value means the same.
    /// </summary>
    private static double YawRef(BellyflopConfig cfg)
    {
        // Otherwise returns radians, clamped to ±|YawMaxDeg|.
        if (!double.IsFinite(cfg.YawRefDeg) || cfg.YawRefDeg == 0.0) return 0.0;
        return Math.Clamp(cfg.YawRefDeg, -Math.Abs(cfg.YawMaxDeg), Math.Abs(cfg.YawMaxDeg)) * Deg;
    }

    /// <summary>
    /// Where holding <paramref name="alphaStart"/> to level and then for as long as it lands,
    /// from <paramref name="altitude"/> at <paramref name="speed"/> down <paramref name="gammaRad"/>, ends.
    /// <paramref name="alphaHold"/> is what the dive is held at after it has been reached.
    /// </summary>
    public static double FallRange(BellyflopModel model, BellyflopConfig cfg, double altitude,
        double speed, double gammaRad, double alphaStart, double alphaHold = 0.0)
    {
        // RK4 with fixed 0.5 s steps, zero sideslip and yaw, and alpha easing from alphaStart to
        // alphaHold at the angle rate. It stops at the first step ending at or below the target,
        // or at SigmaMax, without interpolating the crossing, so the range can include up to one
        // step of overshoot.
        var bx = model.BearingX; var by = model.BearingY;
        // Starts along the bearing the descent is already heading, not straight down.
        var x = new[] { 0.0, 0.0, altitude, speed * Math.Cos(gammaRad) * bx, speed * Math.Cos(gammaRad) * by, speed * Math.Sin(gammaRad) };
        Span<double> f0 = stackalloc double[6], f1 = stackalloc double[6], f2 = stackalloc double[6], f3 = stackalloc double[6],
                     f4 = stackalloc double[6], sx = stackalloc double[6];
        x.CopyTo(f0);
        double h = 0.5, rate = cfg.AngleRateDegS * Deg;
        for (double t = 0.0; t < cfg.SigmaMax; t += h)
        {
            if (model.Altitude(f0) <= cfg.TargetAltitude) break;
            // Alpha is evaluated at the step's start, middle and end to match the RK4 stages.
            double a  = alphaHold + Ease(alphaStart - alphaHold, rate * t);
            double a2 = alphaHold + Ease(alphaStart - alphaHold, rate * (t + h / 2));
            double a4 = alphaHold + Ease(alphaStart - alphaHold, rate * (t + h));
            model.Derivative(f0, a, 0, 0, f1);
            for (int i = 0; i < 6; i++) sx[i] = f0[i] + 0.5 * h * f1[i];
            model.Derivative(sx, a2, 0, 0, f2);
            for (int i = 0; i < 6; i++) sx[i] = f0[i] + 0.5 * h * f2[i];
            model.Derivative(sx, a2, 0, 0, f3);
            for (int i = 0; i < 6; i++) sx[i] = f0[i] + h * f3[i];
            model.Derivative(sx, a4, 0, 0, f4);
            for (int i = 0; i < 6; i++) f0[i] += h / 6.0 * (f1[i] + 2 * f2[i] + 2 * f3[i] + f4[i]);
        }
        // Horizontal distance from the start point, which sits at the origin.
        return Math.Sqrt(f0[0] * f0[0] + f0[1] * f0[1]);
    }

    /// <summary>
    /// The time to fall to the target altitude while the attitude eases to zero at the angle rate.
    /// </summary>
    private static double SeedTime(BellyflopModel model, BellyflopConfig cfg, double[] x0,
        double a0, double b0, double p0, double rate)
    {
        // RK4 in 0.5 s steps with all three angles easing to zero, interpolating the crossing time
        // linearly within the last step.
        Span<double> x = stackalloc double[6], f0 = stackalloc double[6], f1 = stackalloc double[6], f2 = stackalloc double[6], f3 = stackalloc double[6], sx = stackalloc double[6];
        x0.CopyTo(x);
        double h = 0.5;
        double t = 0;
        while (t < cfg.SigmaMax)
        {
            double alt = model.Altitude(x);
            double alpha = Ease(a0, rate * t), beta = Ease(b0, rate * t), psi = Ease(p0, rate * t);
            double alphaHalf = Ease(a0, rate * (t + 0.5 * h)), betaHalf = Ease(b0, rate * (t + 0.5 * h)), psiHalf = Ease(p0, rate * (t + 0.5 * h));
            double alphaEnd = Ease(a0, rate * (t + h)), betaEnd = Ease(b0, rate * (t + h)), psiEnd = Ease(p0, rate * (t + h));
            // Integrate by RK4 on the same rule the guided flight runs.
            model.Derivative(x, alpha, beta, psi, f0);
            for (int i = 0; i < 6; i++) sx[i] = x[i] + 0.5 * h * f0[i];
            model.Derivative(sx, alphaHalf, betaHalf, psiHalf, f1);
            for (int i = 0; i < 6; i++) sx[i] = x[i] + 0.5 * h * f1[i];
            model.Derivative(sx, alphaHalf, betaHalf, psiHalf, f2);
            for (int i = 0; i < 6; i++) sx[i] = x[i] + h * f2[i];
            model.Derivative(sx, alphaEnd, betaEnd, psiEnd, f3);
            for (int i = 0; i < 6; i++) x[i] += h / 6.0 * (f0[i] + 2 * f1[i] + 2 * f2[i] + f3[i]);
            t += h;
            double altEnd = model.Altitude(x);
            // Example: altitude 1200 before and 900 after a step ending at t = 10 with target 1000
            // gives frac = 2/3 and 9.5 + 0.333 = 9.833 s. The 1e-9 floor guards a step that does
            // not descend.
            if (altEnd <= cfg.TargetAltitude) { double frac = (alt - cfg.TargetAltitude) / Math.Max(alt - altEnd, 1e-9); return Math.Clamp(t - h + frac * h, cfg.SigmaMin, cfg.SigmaMax); }
        }
        // No crossing within SigmaMax returns SigmaMax itself.
        return cfg.SigmaMax;
    }

    /// <summary>
    /// One step of the flight. The commands change across the step, so a single evaluation
    /// at either end would be a constant-control step: the controls are ramped linearly
    /// across RK4 substeps.
    /// </summary>
    private static void Propagate(BellyflopModel model, int subSteps, int n, ReadOnlySpan<double> xa,
        ReadOnlySpan<double> ua, ReadOnlySpan<double> ub, double sigma, Span<double> xb)
    {
        // Integrates one node interval of length sigma/(n-1) in subSteps RK4 steps. The dependence
        // on sigma enters only through the step length, which is what the time derivative in
        // Linearise captures.
        Span<double> f1 = stackalloc double[6], f2 = stackalloc double[6], f3 = stackalloc double[6], f4 = stackalloc double[6], sx = stackalloc double[6], cur = stackalloc double[6];
        xa.CopyTo(cur);
        // Example: sigma 60 s, n 21, subSteps 4 gives 0.75 s steps.
        double h = sigma / (n - 1) / subSteps;
        for (int s = 0; s < subSteps; s++)
        {
            // Fractions of the interval at the substep's start, middle and end, at which the
            // controls are interpolated.
            double f0a = (double)s / subSteps, f0b = (s + 0.5) / subSteps, f0c = (s + 1.0) / subSteps;
            double a0 = ua[0] + f0a * (ub[0] - ua[0]), b0 = ua[1] + f0a * (ub[1] - ua[1]), p0 = ua[2] + f0a * (ub[2] - ua[2]);
            double a5 = ua[0] + f0b * (ub[0] - ua[0]), b5 = ua[1] + f0b * (ub[1] - ua[1]), p5 = ua[2] + f0b * (ub[2] - ua[2]);
            double a1 = ua[0] + f0c * (ub[0] - ua[0]), b1 = ua[1] + f0c * (ub[1] - ua[1]), p1 = ua[2] + f0c * (ub[2] - ua[2]);
            model.Derivative(cur, a0, b0, p0, f1);
            for (int i = 0; i < 6; i++) sx[i] = cur[i] + 0.5 * h * f1[i];
            model.Derivative(sx, a5, b5, p5, f2);
            for (int i = 0; i < 6; i++) sx[i] = cur[i] + 0.5 * h * f2[i];
            model.Derivative(sx, a5, b5, p5, f3);
            for (int i = 0; i < 6; i++) sx[i] = cur[i] + h * f3[i];
            model.Derivative(sx, a1, b1, p1, f4);
            for (int i = 0; i < 6; i++) cur[i] += h / 6.0 * (f1[i] + 2 * f2[i] + 2 * f3[i] + f4[i]);
        }

        cur.CopyTo(xb);
    }

    /// <summary>
    /// Chains Propagate from x0 so that each node starts exactly where the previous interval ended;
    /// x[0] is always x0.
    /// </summary>
    private static void Shoot(BellyflopModel model, BellyflopConfig cfg, double[] x0, double[,] u, double sigma, double[,] x)
    {
        int N = x.GetLength(0);
        Span<double> f = stackalloc double[6], x1 = stackalloc double[6], a = stackalloc double[3], b = stackalloc double[3];
        x0.CopyTo(f);
        for (int i = 0; i < NX; i++) x[0, i] = x0[i];
        for (int k = 0; k < N - 1; k++)
        {
            for (int j = 0; j < NU; j++) { a[j] = u[k, j]; b[j] = u[k + 1, j]; }
            Propagate(model, cfg.SubSteps, N, f, a, b, sigma, x1);
            for (int i = 0; i < NX; i++) x[k + 1, i] = x1[i];
            x1.CopyTo(f);
        }
    }

    /// <summary>
    /// Per interval, fills Phi with the nominal end state and Defect with its gap to the next node.
    /// It fills A, Bm and Bp with central differences of the end state with respect to the start
    /// state, start control and end control, and Bs with respect to flight time. That costs 27
    /// Propagate calls per interval.
    /// </summary>
    private static void Linearise(BellyflopModel model, BellyflopConfig cfg, double[,] x, double[,] u, double sigma,
        Linearisation lin)
    {
        int N = x.GetLength(0);
        Span<double> f = stackalloc double[6], sh = stackalloc double[6], hi = stackalloc double[6], lo = stackalloc double[6];
        Span<double> a = stackalloc double[3], b = stackalloc double[3], du = stackalloc double[3];
        for (int k = 0; k < N - 1; k++)
        {
            for (int j = 0; j < NX; j++) f[j] = x[k, j];
            for (int j = 0; j < NU; j++) { a[j] = u[k, j]; b[j] = u[k + 1, j]; }
            Propagate(model, cfg.SubSteps, N, f, a, b, sigma, hi);
            for (int j = 0; j < NX; j++) { lin.Phi[k, j] = hi[j]; lin.Defect[k, j] = hi[j] - x[k + 1, j]; }
            for (int i = 0; i < NX; i++)
            {
                // Each state component is shifted by its own Hx step, both ways, from the same
                // start.
                f.CopyTo(sh); sh[i] += Hx[i]; Propagate(model, cfg.SubSteps, N, sh, a, b, sigma, hi);
                f.CopyTo(sh); sh[i] -= Hx[i]; Propagate(model, cfg.SubSteps, N, sh, a, b, sigma, lo);
                for (int j = 0; j < NX; j++) lin.A[k, j, i] = (hi[j] - lo[j]) / (2 * Hx[i]);
            }
            for (int j = 0; j < NU; j++)
            {
                // Bm perturbs only the start-node control and Bp only the end-node control,
                // because Propagate ramps between the two.
                a.CopyTo(du); du[j] += Hu; Propagate(model, cfg.SubSteps, N, f, du, b, sigma, hi);
                a.CopyTo(du); du[j] -= Hu; Propagate(model, cfg.SubSteps, N, f, du, b, sigma, lo);
                for (int j1 = 0; j1 < NX; j1++) lin.Bm[k, j1, j] = (hi[j1] - lo[j1]) / (2 * Hu);
                b.CopyTo(du); du[j] += Hu; Propagate(model, cfg.SubSteps, N, f, a, du, sigma, hi);
                b.CopyTo(du); du[j] -= Hu; Propagate(model, cfg.SubSteps, N, f, a, du, sigma, lo);
                for (int j2 = 0; j2 < NX; j2++) lin.Bp[k, j2, j] = (hi[j2] - lo[j2]) / (2 * Hu);
            }
            Propagate(model, cfg.SubSteps, N, f, a, b, sigma + Hs, hi);
            Propagate(model, cfg.SubSteps, N, f, a, b, sigma - Hs, lo);
            for (int j = 0; j < NX; j++) lin.Bs[k, j] = (hi[j] - lo[j]) / (2 * Hs);
        }
    }

    /// <summary>
    /// The defect part of Linearise without derivatives, used to score candidates and the final
    /// reference.
    /// </summary>
    private static void Defects(BellyflopModel model, BellyflopConfig cfg, double[,] x, double[,] u, double sigma, double[,] def)
    {
        int N = x.GetLength(0);
        Span<double> f = stackalloc double[6], res = stackalloc double[6], a = stackalloc double[3], b = stackalloc double[3];
        for (int k = 0; k < N - 1; k++)
        {
            for (int j = 0; j < NX; j++) f[j] = x[k, j];
            for (int j = 0; j < NU; j++) { a[j] = u[k, j]; b[j] = u[k + 1, j]; }
            Propagate(model, cfg.SubSteps, N, f, a, b, sigma, res);
            for (int j = 0; j < NX; j++) def[k, j] = res[j] - x[k + 1, j];
        }
    }

    /// <summary>
    /// Largest defect over all intervals and components after scaling by XS; zero when every
    /// interval closes.
    /// </summary>
    private static double MaxScaledDefect(double[,] def, int N)
    {
        double m = 0.0;
        for (int k = 0; k < N - 1; k++)
            for (int i = 0; i < NX; i++) m = Math.Max(m, Math.Abs(def[k, i]) / XS[i]);
        return m;
    }

    /// <summary>
    /// Largest scaled change between reference and candidate across time, states and controls,
    /// measured in the trust region's own units.
    /// </summary>
    private static double MaxScaledStep(double[,] x, double[,] u, double s, double[,] xc, double[,] uc, double sc, int N)
    {
        double m = Math.Abs(sc - s) / SS;
        for (int k = 0; k < N; k++)
        {
            for (int i = 0; i < NX; i++) m = Math.Max(m, Math.Abs(xc[k, i] - x[k, i]) / XS[i]);
            for (int j = 0; j < NU; j++) m = Math.Max(m, Math.Abs(uc[k, j] - u[k, j]) / UT);
        }
        return m;
    }

    private static double Miss(double[,] x, int N) => Math.Sqrt(x[N - 1, 0] * x[N - 1, 0] + x[N - 1, 1] * x[N - 1, 1]);

    /// <summary>
    /// Copies whole arrays, so source and destination must have the same shapes.
    /// </summary>
    private static void Copy(double[,] xs, double[,] us, double[,] xd, double[,] ud) { Array.Copy(xs, xd, xs.Length); Array.Copy(us, ud, us.Length); }

    /// <summary>
    /// The yaw L1 weight fades linearly as alpha rises from AngleMaxDeg to YawGlideFromDeg, which
    /// is kept at least 1° higher. Example: onset 10, until 20, scale 0.4, alpha 15° gives g 0.5
    /// and 0.7 × YawWeight.
    /// </summary>
    private static double[] YawPrices(BellyflopConfig cfg, double[,] u, int n)
    {
        double onset = cfg.AngleMaxDeg, until = Math.Max(cfg.YawGlideFromDeg, onset + 1.0);
        double scale = Math.Clamp(cfg.YawGlideScale, 0.0, 1.0);
        var qv = new double[n];
        for (int i = 0; i < n; i++)
        {
            double g = Math.Clamp((u[i, IA] / Deg - onset) / (until - onset), 0.0, 1.0);
            qv[i] = cfg.YawWeight * (1.0 - g * (1.0 - scale));
        }

        return qv;
    }

    /// <summary>
    /// Effort pricing that steepens as the end of the flight approaches.
    /// </summary>
    private static double[,] QuadPrices(BellyflopConfig cfg, double sigma, int N)
    {
        // At 0 the endgame prices do nothing.
        double qpEnd = Math.Max(cfg.EndLevelPitchWeight, 0), qbOverall = double.IsFinite(cfg.BankWeight) ? Math.Max(cfg.BankWeight, 0) : cfg.EffortWeight;
        // Endgame weights are clamped to be non-negative, and a non-finite BankWeight falls back
        // to EffortWeight.
        double qEnd = Math.Max(cfg.EndLevelWeight, 0), qyOver = Math.Max(cfg.YawQuadWeight, 0);
        var quad = new double[N, NU];
        for (int i = 0; i < N; i++)
        {
            double endGate = 0;
            // ms is the time left at node i. With EndLevelS 10, the gate is 0 at 10 s left, 0.5 at
            // 7.5 s and 1 from 5 s on.
            if (cfg.EndLevelS > 0) { double ms = sigma * (1.0 - (double)i / (N - 1)); endGate = Math.Clamp((cfg.EndLevelS - ms) / (0.5 * cfg.EndLevelS), 0.0, 1.0); }
            quad[i, IA] = cfg.EffortWeight + endGate * qpEnd;
            quad[i, IB] = qbOverall + endGate * qEnd;
            quad[i, IPsi] = qyOver + endGate * qEnd;
        }
        return quad;
    }

    /// <summary>
    /// Which nodes get the approach-cone charge: those at or below the top of the cone.
    /// </summary>
    private static bool[] ConeNodes(BellyflopConfig cfg, double[,] x, int N)
    {
        var cone = new bool[N];
        // An approach cone angle that is non-positive or NaN charges no node; node 0 is never
        // charged.
        if (!(cfg.ApproachConeDeg > 0)) return cone;
        for (int k = 1; k < N; k++) cone[k] = x[k, 2] <= cfg.ApproachConeTopM;
        return cone;
    }

    /// <summary>
    /// The cone charge per node, scaled by the number of charged nodes so a given violation
    /// charges the same objective whatever N is.
    /// </summary>
    private static double ConeNodePrice(BellyflopConfig cfg, bool[] cone)
    {
        int n = 0; foreach (bool c in cone) if (c) n++;
        // Example: share 0.1, PenaltyWeight 1000, 5 charged nodes gives 20; with ConeWeight 50 the
        // minimum is 20, so each node is charged 0.02 per unit of excess.
        return Math.Min(cfg.ConeWeight, cfg.ConeShareOfPenalty * cfg.PenaltyWeight / Math.Max(n, 1)) / 1000.0;
    }

    /// <summary>
    /// The mean sideways offset from the line along the bearing, priced per node.
    /// </summary>
    private static double CrossCost(BellyflopModel model, BellyflopConfig cfg, double[,] x, int N)
    {
        double ray = 0.0;
        for (int k = 1; k < N; k++) ray += Math.Abs(Cross(model, x[k, 0], x[k, 1]));
        // Sums nodes 1 to N-1 but divides by N, matching the per-node price cw in BuildAndSolve.
        return cfg.CrossWeight / 1000.0 * ray / N;
    }

    private static double Cross(BellyflopModel model, double px, double py)
    {
        // 2-D cross product of the bearing with the position: the signed offset across the line
        // through the site along the bearing.
        return -model.BearingY * px + model.BearingX * py;
    }

    /// <summary>
    /// How far outside the lateral cone the most exposed node stands: its sideways offset from
    /// the line against the clearance its standoff along the bearing allows.
    /// </summary>
    private static double LateralConeExcess(BellyflopModel model, BellyflopConfig cfg, double[,] x, int N)
    {
        if (!(cfg.LateralConeDeg > 0)) return 0.0;
        double slope = Math.Tan(cfg.LateralConeDeg * Deg), worst = 0.0;
        for (int k = 1; k < N; k++)
        {
            // How far the craft is ahead along the descent bearing.
            double standoff = -(model.BearingX * x[k, 0] + model.BearingY * x[k, 1]);
            // Starting worst at zero makes the result never negative. These are the same
            // quantities bounded by the two iLat rows in BuildAndSolve.
            worst = Math.Max(worst, Math.Abs(Cross(model, x[k, 0], x[k, 1])) - slope * standoff - cfg.LateralConeFloorM);
        }
        return worst;
    }

    /// <summary>
    /// Excess of node <paramref name="k"/> outside the approach cone with its apex at the site:
    /// an octagonal cone about the vertical, matching the linear rows the solver is given,
    /// widening from the floor at the site as the craft climbs. Zero when inside.
    /// </summary>
    private static double ConeExcess(BellyflopConfig cfg, double[,] x, int k)
    {
        // Negative heights are clamped to zero, so the radius never drops below the floor.
        double radius = Math.Tan(cfg.ApproachConeDeg * Deg) * Math.Max(x[k, 2], 0.0) + cfg.ApproachConeFloorM;
        double ax = Math.Abs(x[k, 0]), ay = Math.Abs(x[k, 1]);
        // Example: tan 1, height 100, floor 20 gives radius 120. A node at (100, 50) has excesses
        // -20, -70 and 150 - 169.7, so the result is 0.
        return Math.Max(0.0, Math.Max(Math.Max(ax - radius, ay - radius), ax + ay - Math.Sqrt(2.0) * radius));
    }

    /// <summary>
    /// Mirrors the subproblem objective in degrees: per-node quadratic and yaw L1 terms averaged
    /// over N, plus rate terms summed over intervals.
    /// </summary>
    private static double ControlCost(BellyflopConfig cfg, double[,] u, int N, double[] yawW, double[,] quad)
    {
        double j = 0.0; double yref = YawRef(cfg) / Deg;
        for (int k = 0; k < N; k++)
        {
            double dpg = u[k, IA] / Deg, dbg = u[k, IB] / Deg, dyg = u[k, IPsi] / Deg - yref;
            j += (quad[k, IA] * dpg * dpg + quad[k, IB] * dbg * dbg + quad[k, IPsi] * dyg * dyg + yawW[k] * Math.Abs(dyg)) / N;
        }
        for (int k = 0; k < N - 1; k++) for (int i = 0; i < NU; i++) { double dr = (u[k + 1, i] - u[k, i]) / Deg; j += cfg.RateWeight * dr * dr; }
        return j;
    }

    /// <summary>
    /// Builds the convex subproblem about the reference and solves it. The cost is priced in
    /// degrees and seconds. Null when the solver fails or does not reach an optimum.
    /// </summary>
    private static (double[,] X, double[,] U, double Sigma)? BuildAndSolve(
        BellyflopModel model, BellyflopConfig cfg, double[] x0, double[,] xr, double[,] ur, double sr,
        Linearisation lin,
        double eta, double[] limA, double[] limADown, double[] limB, double[] limY, double rate, double yawRate,
        double alphaNow, double betaNow, double psiNow, double[] yawW, double[,] quad, bool[] cone, out double jLin)
    {
        jLin = double.PositiveInfinity;
        int N = xr.GetLength(0), M = N - 1;
        // Variable layout: states, controls, flight time, defect slacks w and their bounds t, yaw
        // magnitudes, positive and negative miss parts, altitude parts, then cone, cross and
        // lateral excesses. For N = 6: iU 36, iV 54, iW 55, iT 85, iYaw 115, iMissX 121, iMissY
        // 123, iAlt 125, iCone 127, iCross 133, iLat 139, nV 140.
        int iX = 0; int iU = NX * N; int iV = iU + NU * N; int iW = iV + 1; int iT = iW + NX * M;
        int iYaw = iT + NX * M; int iMissX = iYaw + N; int iMissY = iMissX + 2; int iAlt = iMissY + 2;
        int iCone = iAlt + 2; int iCross = iCone + N; int iLat = iCross + N; int nV = iLat + 1;
        int xIdx(int k, int j) => iX + NX * k + j;
        int uIdx(int k, int i) => iU + NU * k + i;
        int wIdx(int k, int j) => iW + NX * k + j;
        int tIdx(int k, int j) => iT + NX * k + j;

        var c = new double[nV];
        var P = new SparseCcs(nV, nV);
        var hP = new double[nV];
        double yref = YawRef(cfg);
        for (int k = 0; k < N; k++)
        {
            // Clarabel minimises ½vᵀPv + cᵀv, so a diagonal 2q/(N·US²) yields q/N times the
            // control squared in degrees.
            hP[uIdx(k, IA)] += 2.0 * quad[k, IA] / (N * US * US);
            hP[uIdx(k, IB)] += 2.0 * quad[k, IB] / (N * US * US);
            hP[uIdx(k, IPsi)] += 2.0 * quad[k, IPsi] / (N * US * US);
            // This linear term completes the square, so yaw is priced as q/N·((psi - yref)/US)²
            // plus a constant.
            if (yref != 0.0) c[uIdx(k, IPsi)] += -2.0 * quad[k, IPsi] * yref / (N * US * US);
            c[iYaw + k] = yawW[k] / (N * US);
        }
        double rateW = cfg.RateWeight / (US * US);
        for (int k = 0; k < M; k++) for (int i = 0; i < NU; i++)
        {
            hP[uIdx(k, i)] += 2 * rateW; hP[uIdx(k + 1, i)] += 2 * rateW;
            // With this single off-diagonal entry read as the upper triangle, as Clarabel takes P,
            // the rate terms sum to rateW(u_{k+1} - u_k)².
            P.Add(uIdx(k, i), uIdx(k + 1, i), -2 * rateW);
        }
        // The proximal terms pull the solution toward the reference in scaled units, again by
        // completing the square with the c entries.
        double prox = cfg.ProximalWeight;
        for (int k = 0; k < N; k++)
        {
            for (int i = 0; i < NX; i++)
            {
                double s2 = XS[i] * XS[i];
                hP[xIdx(k, i)] += 2 * prox / s2;
                c[xIdx(k, i)] += -2 * prox * xr[k, i] / s2;
            }
            for (int i = 0; i < NU; i++)
            {
                hP[uIdx(k, i)] += 2 * prox / (US * US);
                c[uIdx(k, i)] += -2 * prox * ur[k, i] / (US * US);
            }
        }

        hP[iV] += 2 * prox / (SS * SS);
        c[iV] += -2 * prox * sr / (SS * SS);
        // Only non-zero diagonals are stored.
        for (int i = 0; i < nV; i++) if (hP[i] != 0.0) P.Add(i, i, hP[i]);

        double sw = cfg.PenaltyWeight;
        for (int k = 0; k < M; k++)
            for (int i = 0; i < NX; i++) c[tIdx(k, i)] = sw / XS[i];
        double ms = cfg.MissWeight / 1000.0;
        // Each miss axis is split into non-negative positive and negative parts, both priced, so
        // at an optimum one part is zero and their sum is |x|.
        c[iMissX] = c[iMissX + 1] = c[iMissY] = c[iMissY + 1] = ms;
        c[iAlt] = c[iAlt + 1] = sw / XS[2];

        double conePrice = ConeNodePrice(cfg, cone);
        for (int i = 0; i < N; i++) c[iCone + i] = cone[i] ? conePrice : 0.0;
        double cw = cfg.CrossWeight / 1000.0 / N;
        for (int i = 1; i < N; i++) c[iCross + i] = cw;
        double lw = cfg.LateralConeWeight / 1000.0;
        c[iLat] = cfg.LateralConeDeg > 0 ? lw : 0.0;

        // Equality rows: 6 pin the start state, 6 per interval carry the dynamics, 2 split the
        // miss and 1 holds the end altitude.
        int nRow = 6 + 6 * M + 3;
        var A2 = new SparseCcs(nRow, nV);
        var b = new double[nRow]; int r = 0;
        for (int i = 0; i < NX; i++)
        {
            A2.Add(r, xIdx(0, i), 1.0);
            b[r] = x0[i]; r++;
        }

        for (int k = 0; k < M; k++)
        {
            for (int i = 0; i < NX; i++)
            {
                // Row: x_{k+1} = Phi + A(x_k - xr_k) + Bm(u_k - ur_k) + Bp(u_{k+1} - ur_{k+1}) +
                // Bs(σ - sr) + w_k, with all reference terms moved to b.
                A2.Add(r, xIdx(k + 1, i), 1.0);
                double rhs = lin.Phi[k, i];
                for (int jx = 0; jx < NX; jx++) { A2.Add(r, xIdx(k, jx), -lin.A[k, i, jx]); rhs -= lin.A[k, i, jx] * xr[k, jx]; }
                for (int jj = 0; jj < NU; jj++)
                {
                    A2.Add(r, uIdx(k, jj), -lin.Bm[k, i, jj]); A2.Add(r, uIdx(k + 1, jj), -lin.Bp[k, i, jj]);
                    rhs -= lin.Bm[k, i, jj] * ur[k, jj] + lin.Bp[k, i, jj] * ur[k + 1, jj];
                }
                A2.Add(r, iV, -lin.Bs[k, i]); rhs -= lin.Bs[k, i] * sr;
                A2.Add(r, wIdx(k, i), -1.0); b[r] = rhs; r++;
            }
        }
        A2.Add(r, xIdx(N - 1, 0), 1); A2.Add(r, iMissX, -1); A2.Add(r, iMissX + 1, 1); b[r++] = 0;
        A2.Add(r, xIdx(N - 1, 1), 1); A2.Add(r, iMissY, -1); A2.Add(r, iMissY + 1, 1); b[r++] = 0;
        {
            // The end altitude is the distance from the body centre minus BodyRadius, linearised
            // about the reference end node with unit gradient n.
            double lxi = xr[N - 1, 0], lyi = xr[N - 1, 1], lhi = xr[N - 1, 2] + model.BodyRadius;
            double Rn = Math.Sqrt(lxi * lxi + lyi * lyi + lhi * lhi);
            double rn = Rn - model.BodyRadius;
            double nx_ = lxi / Rn, ny_ = lyi / Rn, nh_ = lhi / Rn;
            A2.Add(r, xIdx(N - 1, 0), nx_); A2.Add(r, xIdx(N - 1, 1), ny_); A2.Add(r, xIdx(N - 1, 2), nh_); A2.Add(r, iAlt, -1.0); A2.Add(r, iAlt + 1, 1.0);
            // The row reads rn + n·(x - xr) - target = altPos - altNeg, so any altitude error is
            // paid through the two priced slacks.
            b[r++] = cfg.TargetAltitude - rn + nx_ * xr[N - 1, 0] + ny_ * xr[N - 1, 1] + nh_ * xr[N - 1, 2];
        }

        var gRows = new List<(int, double)[]>();
        var h = new List<double>();
        // Each call appends a row of G·v ≤ h; every such row goes into the non-negative cone.
        void add(double rhs, params (int v, double c)[] terms) { gRows.Add(terms); h.Add(rhs); }

        for (int k = 0; k < M; k++)
            for (int i = 0; i < NX; i++)
            {
                // These two rows give |w| ≤ t, so t carries the defect magnitude into the cost.
                add(0, (wIdx(k, i), 1), (tIdx(k, i), -1));
                add(0, (wIdx(k, i), -1), (tIdx(k, i), -1));
            }

        for (int k = 0; k < N; k++)
        {
            // |psi - yref| ≤ yaw variable, for the L1 yaw price.
            add(yref, (uIdx(k, IPsi), 1), (iYaw + k, -1));
            add(-yref, (uIdx(k, IPsi), -1), (iYaw + k, -1));
            add(limA[k], (uIdx(k, IA), 1));
            add(limADown[k], (uIdx(k, IA), -1));
            add(limB[k], (uIdx(k, IB), 1));
            add(limB[k], (uIdx(k, IB), -1));
            add(limY[k], (uIdx(k, IPsi), 1));
            add(limY[k], (uIdx(k, IPsi), -1));
        }
        double x0s = cfg.StartSlackS;
        // The first node stays within rate × StartSlackS of the measured angle. Example: 10°,
        // 5°/s, 0.2 s gives [9°, 11°].
        add(alphaNow + rate * x0s, (uIdx(0, IA), 1));
        add(-alphaNow + rate * x0s, (uIdx(0, IA), -1));
        add(betaNow + rate * x0s, (uIdx(0, IB), 1));
        add(-betaNow + rate * x0s, (uIdx(0, IB), -1));
        add(psiNow + yawRate * x0s, (uIdx(0, IPsi), 1));
        add(-psiNow + yawRate * x0s, (uIdx(0, IPsi), -1));

        // The flight time is a variable, so the per-interval change bound rate·σ/(N-1) stays
        // linear. σ 40 s, N 21 and 5°/s allow 10° per interval.
        double dtu = 1.0 / (N - 1);
        for (int k = 0; k < M; k++)
        {
            for (int j = 0; j < NU - 1; j++)
            {
                add(0, (uIdx(k + 1, j), 1), (uIdx(k, j), -1), (iV, -rate * dtu));
                add(0, (uIdx(k + 1, j), -1), (uIdx(k, j), 1), (iV, -rate * dtu));
            }
            add(0, (uIdx(k + 1, IPsi), 1), (uIdx(k, IPsi), -1), (iV, -yawRate * dtu));
            add(0, (uIdx(k + 1, IPsi), -1), (uIdx(k, IPsi), 1), (iV, -yawRate * dtu));
        }

        // Miss and altitude parts are non-negative.
        for (int i = 0; i < 2; i++) { add(0, (iMissX + i, -1)); add(0, (iMissY + i, -1)); add(0, (iAlt + i, -1)); }
        double tan1 = Math.Tan(cfg.ApproachConeDeg * Deg), sqrt2 = Math.Sqrt(2.0);
        for (int i = 0; i < N; i++)
        {
            // Every cone variable is non-negative, but only charged nodes get the octagon rows,
            // which match ConeExcess.
            add(0, (iCone + i, -1));
            if (cone[i])
            {
                double floor = cfg.ApproachConeFloorM;
                foreach (int si in new[] { -1, 1 })
                {
                    add(floor, (xIdx(i, 0), si), (xIdx(i, 2), -tan1), (iCone + i, -1));
                    add(floor, (xIdx(i, 1), si), (xIdx(i, 2), -tan1), (iCone + i, -1));
                    foreach (int so in new[] { -1, 1 })
                        add(sqrt2 * floor, (xIdx(i, 0), si), (xIdx(i, 1), so), (xIdx(i, 2), -sqrt2 * tan1), (iCone + i, -1));
                }
            }
        }
        for (int i = 0; i < N; i++)
        {
            // Node 0's cross variable is only bounded below and unpriced; the other nodes bound
            // |Cross| from above.
            add(0, (iCross + i, -1));
            if (i != 0) { add(0, (xIdx(i, 0), -model.BearingY), (xIdx(i, 1), model.BearingX), (iCross + i, -1)); add(0, (xIdx(i, 0), model.BearingY), (xIdx(i, 1), -model.BearingX), (iCross + i, -1)); }
        }
        add(0, (iLat, -1));
        if (cfg.LateralConeDeg > 0)
        {
            // The lateral bound on the line's own axes, taken at every node.
            double slope = Math.Tan(cfg.LateralConeDeg * Deg);
            double ax = model.BearingX, ay_ = model.BearingY;
            for (int i = 1; i < N; i++)
            {
                double floor = cfg.LateralConeFloorM;
                // Each row expands to ±Cross - slope·standoff ≤ floor + iLat, one lateral variable
                // serving every node.
                add(floor, (xIdx(i, 0), -ay_ + slope * ax), (xIdx(i, 1), ax + slope * ay_), (iLat, -1));
                add(floor, (xIdx(i, 0), ay_ + slope * ax), (xIdx(i, 1), -ax + slope * ay_), (iLat, -1));
            }
        }

        // The flight time is held within [SigmaMin, SigmaMax].
        add(cfg.SigmaMax, (iV, 1)); add(-cfg.SigmaMin, (iV, -1));
        // The state trust box starts at node 1, because node 0 is fixed by the equality rows.
        for (int k = 1; k < N; k++)
            for (int i = 0; i < NX; i++)
            {
                add(xr[k, i] + eta * XS[i], (xIdx(k, i), 1));
                add(-xr[k, i] + eta * XS[i], (xIdx(k, i), -1));
            }
        for (int k = 0; k < N; k++)
            for (int i = 0; i < NU; i++)
            {
                add(ur[k, i] + eta * UT, (uIdx(k, i), 1));
                add(-ur[k, i] + eta * UT, (uIdx(k, i), -1));
            }

        add(sr + eta * SS, (iV, 1));
        add(-sr + eta * SS, (iV, -1));

        var G = new SparseCcs(gRows.Count, nV);
        for (int rr = 0; rr < gRows.Count; rr++)
            foreach (var (v, cc) in gRows[rr]) G.Add(rr, v, cc);
        // Every inequality row lies in the non-negative orthant.
        var prob = new ConicProblem { C = c, P = P, A = A2, B = b, G = G, H = h.ToArray(), PositiveOrthantDim = gRows.Count };
        ConicResult res;
        try { res = ClarabelSolver.Solve(prob, false, 200, 1e-8, 0.0); }
        catch (Exception) { return null; }
        if (!res.IsOptimal) return null;
        var v_ = res.X;
        var cx = new double[N, NX]; var cu = new double[N, NU];
        for (int k = 0; k < N; k++)
        {
            for (int i = 0; i < NX; i++) cx[k, i] = v_[xIdx(k, i)];
            for (int i = 0; i < NU; i++) cu[k, i] = v_[uIdx(k, i)];
        }

        double Sc = v_[iV];
        // Predicted merit from the solver's own slacks, priced as in the subproblem without the
        // proximal terms. The miss enters as the L1 sum of the end coordinates.
        var ctrl = ControlCost(cfg, cu, N, yawW, quad) + ms * (Math.Abs(cx[N - 1, 0]) + Math.Abs(cx[N - 1, 1]));
        double slack = 0;
        for (int k = 0; k < M; k++) for (int i = 0; i < NX; i++) slack += Math.Abs(v_[wIdx(k, i)]) / XS[i];
        slack += (v_[iAlt] + v_[iAlt + 1]) / XS[2];
        jLin = ctrl + sw * slack;
        for (int i = 1; i < N; i++) jLin += cw * Math.Max(v_[iCross + i], 0);
        for (int i = 0; i < N; i++) if (cone[i]) jLin += conePrice * Math.Max(v_[iCone + i], 0);
        jLin += c[iLat] * Math.Max(v_[iLat], 0);

        return (cx, cu, Sc);
    }

    /// <summary>
    /// Interval Jacobians and nominal end states, each first dimension sized N-1. Solve allocates
    /// one and Linearise overwrites it every pass.
    /// </summary>
    private sealed class Linearisation
    {
        public readonly double[,,] A;
        public readonly double[,,] Bm;
        public readonly double[,,] Bp;
        public readonly double[,] Bs;
        public readonly double[,] Phi;
        public readonly double[,] Defect;

        public Linearisation(int n)
        {
            A = new double[n - 1, NX, NX];
            Bm = new double[n - 1, NX, NU];
            Bp = new double[n - 1, NX, NU];
            Bs = new double[n - 1, NX];
            Phi = new double[n - 1, NX];
            Defect = new double[n - 1, NX];
        }
    }
}
