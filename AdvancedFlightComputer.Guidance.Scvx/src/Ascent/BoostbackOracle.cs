/*
 * Finds the boostback impulse that puts a separating booster's predicted drag-and-coast impact
 * within a metre of its landing site, and turns that impulse into propellant. The separation state
 * may first coast unpowered through an ignition delay. The site is then turned about the spin axis
 * to the burn time, and the impulse is corrected with backtracking until the miss falls below
 * tolerance. Afterwards the impulse's component along the impact Jacobian's null direction is
 * removed, and the impulse is re-solved after each removal. Evaluate retries from a zero seed when
 * the seeded solve fails, and on request finite-differences the impulse, scaled by the fuel slope.
 * Every call reuses one scratch buffer and overwrites LastFailure.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>
/// What a booster needs from its separation state to fly back to its own site: the boostback
/// found on the drag-and-coast map, with the same atmosphere and the same propellant equation
/// that fuel the rest of the recovery.
///
/// <para><b>How it is obtained.</b> The impulse is corrected, differentially, until the booster's
/// own predicted numerical impact lands on the site, and afterwards the part of it the impact
/// does not see is removed again. The site is turned with the planet to the time of the burn;
/// landing on the site is not landing at a point, and the tolerance says how close.</para>
///
/// <para><b>No fallback.</b> If the coast does not end on the ground or the correction cannot
/// converge, the answer is a failure and <see cref="LastFailure"/> says which — never a smaller
/// fuel figure with a distance attached.</para>
///
/// <para><b>An optimal return is not flown back.</b> A booster that flies the optimal return
/// needs no boostback, only its correction and landing burns.</para>
/// </summary>
public sealed class BoostbackOracle
{
    /// <summary>How close the predicted impact has to come to the site, in metres.</summary>
    public const double MissToleranceM = 1.0;

    /// <summary>
    /// The count is shared by every Solve in one Boostback call, including the re-solves after
    /// null-direction removals.
    /// </summary>
    private const int MaxIterations = 40;
    /// <summary>
    /// Allows up to seven tries per correction, with scales 1, 1/2, … down to 1/64 of the capped
    /// step.
    /// </summary>
    private const int BacktrackSteps = 6;
    /// <summary>Passes that remove the impulse's component along the map's null direction.</summary>
    private const int NullPasses = 6;
    /// <summary>
    /// A null-direction component smaller than this in m/s ends the removal passes.
    /// </summary>
    private const double NullToleranceMs = 0.5;
    /// <summary>
    /// Caps the length of a correction: a 3000 m/s step is scaled by 0.5 before any halving.
    /// </summary>
    private const double MaxStepMs = 1500;
    /// <summary>Perturbations for the finite differences of the fuel's gradient.</summary>
    private const double StepPositionM = 200, StepVelocityMs = 2.0, StepTimeS = 2.0;

    private readonly AscentRecovery _r;
    private readonly DragCoastSystem _sys;
    private readonly ImpactOptions _opt;
    private readonly double _omega;
    /// <summary>Landing reserve and terminal speed — facts of the vehicle, sized once here.</summary>
    public double LandingDv { get; }
    public double TerminalVelocity { get; }

    public BoostbackOracle(AscentProblem p, AscentRecovery r) : this(p.Mu, p.BodyRadius, p.Omega, r) { }

    /// <summary>
    /// Shared by the delay coast and the impact predictor on every call.
    /// </summary>
    private readonly Dual[] _scratch = new Dual[48];

    /// <summary>
    /// Holds the reason for the most recent failure; a success does not clear it.
    /// </summary>
    public string LastFailure { get; private set; } = "";

    public BoostbackOracle(double mu, double bodyRadius, double omega, AscentRecovery r)
    {
        _r = r;
        _omega = omega;
        // Surface gravity mu/R², used for terminal speed and the landing burn.
        double g = mu / (bodyRadius * bodyRadius);
        double cd = r.Drag.Cd(0.30, 0);
        // The stage's dry mass is split per booster; the Max keeps a zero booster count from
        // dividing by zero.
        double dryEach = r.BoosterDryKg / Math.Max(r.BoostersOnStage, 1);
        // Drag balance gives v = sqrt(2·m·g/(ρ·Cd·A)). A non-positive Cd or sea-level density
        // gives 0, so the landing burn becomes 0 as well.
        TerminalVelocity = cd > 0 && r.Air.SeaLevelDensity > 0
            ? Math.Sqrt(2 * dryEach * g / (r.Air.SeaLevelDensity * cd * r.ReferenceArea)) : 0;
        LandingDv = LandingBurn(r, TerminalVelocity, g);
        // Mass at the start of the landing burn, dry·exp(ΔV/Ve). The coast's area-to-mass ratio
        // uses this mass, so only landing propellant is taken as aboard during descent.
        double massEnd = dryEach * Math.Exp(LandingDv / r.LandingVe);

        _sys = new DragCoastSystem
        {
            Mu = mu, OmegaZ = omega, MeanRadius = bodyRadius,
            AreaOverMass = (Dual)(r.ReferenceArea / massEnd),
            Alpha = r.Alpha, ClimbNoseFirst = r.OptimalReturn, Table = r.Drag, LiftTable = r.Lift,
            Atmosphere = r.Air,
        };
        // The site's distance from the centre sets the impact radius the predictor stops at.
        double siteRadius = Math.Sqrt(r.SiteCci[0] * r.SiteCci[0] + r.SiteCci[1] * r.SiteCci[1] + r.SiteCci[2] * r.SiteCci[2]);
        _opt = ImpactOptions.Default(siteRadius);
        _opt.MaxTime = 1800;
        _opt.PathStride = 0; // only the end matters here
    }

    /// <summary>
    /// Impulse that arrests the stage over its pad, in m/s. Thrust-limited, and held no lower
    /// than the terminal speed, because a thruster has to hold the booster against gravity as
    /// well as reverse the motion.
    /// </summary>
    public static double LandingBurn(AscentRecovery r, double terminal, double g)
    {
        // Written as !(x > 0), so a NaN factor also returns 0.
        if (!(r.LandingFactor > 0)) return 0;
        // With no usable thrust acceleration, the impulse is LandingFactor times the terminal
        // speed.
        if (!(r.LandingAccel > 0) || !double.IsFinite(r.LandingAccel))
            return r.LandingFactor * terminal;
        // Flooring a at 1.2g keeps a − g positive. With a = 1.2g the factor a/(a−g) is 6, so 50
        // m/s terminal speed and margin 1 give 300 m/s.
        double a = Math.Max(r.LandingAccel, 1.2 * g);
        return r.LandingMargin * terminal * a / (a - g);
    }

    /// <summary>Propellant, in kg, the booster needs for this boostback impulse together with its
    /// correction and landing burns.</summary>
    public double RequiredKg(double boostbackDv) =>
        _r.BoosterDryKg * (Math.Exp((_r.BoostbackMargin * boostbackDv + _r.CorrectionDv) / _r.ExhaustVelocity
                                    + LandingDv / _r.LandingVe) - 1.0);

    /// <summary>d(fuel)/d(impulse).</summary>
    public double RequiredKgSlope(double boostbackDv) =>
        _r.BoosterDryKg * _r.BoostbackMargin / _r.ExhaustVelocity
        * Math.Exp((_r.BoostbackMargin * boostbackDv + _r.CorrectionDv) / _r.ExhaustVelocity
                   + LandingDv / _r.LandingVe);

    /// <summary>
    /// The boostback that puts this booster's own predicted impact on the site, from its state
    /// at separation, and the error the answer was left with. The seed is the impulse passed in
    /// <paramref name="dv"/>, which holds the answer on return; the iteration stops the instant
    /// the impact comes within <see cref="MissToleranceM"/>.
    /// </summary>
    public bool Boostback(ReadOnlySpan<double> r, ReadOnlySpan<double> v, double tSep,
                          double[] dv, out double dvMag, out double missM)
    {
        // Stays NaN on any early false return.
        dvMag = double.NaN;
        // Copies, because the delay coast overwrites the starting state.
        double[] r0 = r.ToArray(), v0 = v.ToArray();

        // A coast before any thrust, when the ignition is late.
        double tb = Math.Max(_r.BurnDelayS, 0);
        // The state is integrated as Dual values over tb, and only their values are kept.
        if (tb > 0)
        {
            Span<Dual> yState = stackalloc Dual[6], next = stackalloc Dual[6];
            for (int i = 0; i < 3; i++) { yState[i] = (Dual)r0[i]; yState[3 + i] = (Dual)v0[i]; }
            Rk4.Integrate(in _sys, (Dual)0.0, yState, tb, 1, next,
                _scratch.AsSpan(0, Rk4.IntegrateScratch(6)));
            for (int i = 0; i < 3; i++) { r0[i] = next[i].V; v0[i] = next[3 + i].V; }
        }
        // Turns the site about z by ω·(tSep+tb) so that it matches the frame at the burn; when
        // both times are zero the site is unrotated.
        double theta = _omega * (tSep + tb);
        double c = Math.Cos(theta), s = Math.Sin(theta);
        var site = _r.SiteCci;
        double sx = c * site[0] - s * site[1], sy = s * site[0] + c * site[1], sz = site[2];

        // Allocated once per call and captured by Predict and Solve; dG, miss and nrm always
        // describe the last accepted impulse.
        double[] dG = new double[9], miss = new double[3], nrm = new double[3];
        double[] cand = new double[3], cG = new double[9], cMiss = new double[3], cNrm = new double[3];
        double[] step = new double[3];
        int iterations = 0;
        // The first solve starts from the caller's seed in dv.
        if (!Solve(out missM)) return false;

        // Remove the part of the impulse the impact does not see, as long as the site stays hit.
        for (int pass = 0; pass < NullPasses; pass++)
        {
            // Uses the Jacobian of the last accepted solve.
            if (!NullDirection(dG, out double qx, out double qy, out double qz)) break;
            // The projection of the impulse onto the unit null direction.
            double a = dv[0] * qx + dv[1] * qy + dv[2] * qz;
            if (Math.Abs(a) < NullToleranceMs) break;
            var before = (double[])dv.Clone();
            dv[0] -= a * qx; dv[1] -= a * qy; dv[2] -= a * qz;
            // If the reduced impulse can no longer be solved, the previous impulse is restored and
            // solved again so that missM and dG match it.
            if (!Solve(out missM)) { Array.Copy(before, dv, 3); Solve(out missM); break; }
        }
        dvMag = Math.Sqrt(dv[0] * dv[0] + dv[1] * dv[1] + dv[2] * dv[2]);
        // True only when the final miss is within tolerance.
        return missM <= MissToleranceM;

        // Adds imp to the separation velocity and predicts the impact, with the impact's Jacobian
        // with respect to velocity in g. It writes the miss vector from the turned site into m,
        // and the unit vertical at the impact point into n.
        bool Predict(double[] imp, double[] g, double[] m, double[] n, out double mm)
        {
            Span<double> state = stackalloc double[6];
            state[0] = r0[0]; state[1] = r0[1]; state[2] = r0[2];
            state[3] = v0[0] + imp[0]; state[4] = v0[1] + imp[1]; state[5] = v0[2] + imp[2];
            var pr = ImpactPredictor.VelocityJacobian(in _sys, state, in _opt,
                _scratch, g, default, default);
            // Infinity makes any comparison with a miss fail when the coast does not hit.
            mm = double.PositiveInfinity;
            if (!pr.Hit) { LastFailure = $"the coast after a {Math.Sqrt(imp[0] * imp[0] + imp[1] * imp[1] + imp[2] * imp[2]):F0} m/s impulse ends {pr.Status}"; return false; }
            double fx = pr.Fx.V, fy = pr.Fy.V, fz = pr.Fz.V;
            m[0] = fx - sx; m[1] = fy - sy; m[2] = fz - sz;
            mm = Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]);
            double glen = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            n[0] = fx / glen; n[1] = fy / glen; n[2] = fz / glen;
            return true;
        }

        // Corrects dv until the miss is within tolerance. Each accepted candidate's impulse,
        // Jacobian, miss and vertical replace the current ones together.
        bool Solve(out double mm)
        {
            if (!Predict(dv, dG, miss, nrm, out mm)) return false;
            while (mm > MissToleranceM)
            {
                if (++iterations > MaxIterations)
                { LastFailure = $"still {mm:F0} m off after {MaxIterations} iterations"; return false; }
                if (!ImpactSteering.Correction(dG, miss, nrm, 1.0, step, default))
                { LastFailure = "the correction could not be solved"; return false; }
                double mag = Math.Sqrt(step[0] * step[0] + step[1] * step[1] + step[2] * step[2]);
                // The capped step is then halved on each failed try.
                double scale = mag > MaxStepMs ? MaxStepMs / mag : 1.0;
                bool backed = false;
                for (int tried = 0; tried <= BacktrackSteps && !backed; tried++, scale *= 0.5)
                {
                    for (int a = 0; a < 3; a++) cand[a] = dv[a] + scale * step[a];
                    // A candidate is accepted only if its coast hits and its miss is strictly
                    // smaller; a failed prediction counts as a rejection.
                    backed = Predict(cand, cG, cMiss, cNrm, out double mc) && mc < mm;
                    if (backed)
                    {
                        mm = mc;
                        Array.Copy(cand, dv, 3); Array.Copy(cG, dG, 9);
                        Array.Copy(cMiss, miss, 3); Array.Copy(cNrm, nrm, 3);
                    }
                }
                if (!backed)
                { LastFailure = $"no step nearer the site from {mm:F0} m off"; return false; }
            }
            return true;
        }
    }

    /// <summary>
    /// Takes the cross products of each pair of rows of the row-major 3×3 matrix. The longest,
    /// normalised, is orthogonal to those two rows and so approximates the null direction of a
    /// rank-deficient Jacobian. Returns false when every cross product is zero.
    /// </summary>
    private static bool NullDirection(double[] g, out double nx, out double ny, out double nz)
    {
        nx = ny = nz = 0;
        double len = 0;
        for (int a = 0; a < 3; a++)
            for (int b = a + 1; b < 3; b++)
            {
                double cx = g[a * 3 + 1] * g[b * 3 + 2] - g[a * 3 + 2] * g[b * 3 + 1];
                double cy = g[a * 3 + 2] * g[b * 3] - g[a * 3] * g[b * 3 + 2];
                double cz = g[a * 3] * g[b * 3 + 1] - g[a * 3 + 1] * g[b * 3];
                double m = Math.Sqrt(cx * cx + cy * cy + cz * cz);
                if (m > len) { len = m; nx = cx / m; ny = cy / m; nz = cz / m; }
            }
        return len > 0;
    }

    /// <summary>
    /// The boostback for this booster — none when it flies the optimal return — the fuel it
    /// implies, and on request that fuel's finite-difference gradient with respect to the
    /// separation position, velocity and time.
    /// </summary>
    public Need Evaluate(ReadOnlySpan<double> r, ReadOnlySpan<double> v, double tSep, double[] guess, bool gradient)
    {
        // An optimal return needs no boostback; its fuel covers only the correction and landing
        // burns, and its gradients are zero.
        if (_r.OptimalReturn)
            return new Need(true, 0.0, RequiredKg(0), new double[3], new double[3], new double[3], 0.0);

        // The guess is cloned so that the caller's array is left unchanged.
        var dv = guess != null ? (double[])guess.Clone() : new double[3];
        if (!Boostback(r, v, tSep, dv, out double impulse, out _))
        {
            // A failed seeded solve is retried once from zero, and LastFailure then describes the
            // second attempt.
            dv = new double[3];
            if (!Boostback(r, v, tSep, dv, out impulse, out _))
                return new Need(false, double.NaN, double.NaN, Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), double.NaN);
        }
        double fuel = RequiredKg(impulse);
        if (!gradient)
            return new Need(true, impulse, fuel, dv, Array.Empty<double>(), Array.Empty<double>(), double.NaN);

        // Chain rule: d(fuel)/dx = d(fuel)/d(impulse) · d(impulse)/dx.
        double dKgDv = RequiredKgSlope(impulse);
        var gp = new double[3]; var gvv = new double[3];
        var r0 = r.ToArray(); var v0 = v.ToArray();
        // Re-solves from the converged impulse as seed. which 0–2 shifts position, 3–5 shifts
        // velocity, and −1 shifts only the time; a failed solve gives NaN.
        double Perturbed(int which, double dmag, double dt)
        {
            var rr = (double[])r0.Clone(); var vv = (double[])v0.Clone();
            if (which >= 0 && which < 3) rr[which] += dmag; else if (which >= 3) vv[which - 3] += dmag;
            var trial = (double[])dv.Clone();
            return Boostback(rr, vv, tSep + dt, trial, out double d, out _) ? d : double.NaN;
        }
        for (int i = 0; i < 3; i++)
        {
            double d = Perturbed(i, StepPositionM, 0);
            // Forward difference: an impulse of 800 m/s that becomes 801 m/s over 200 m gives
            // 0.005 times the slope. A component whose solve failed is set to 0.
            gp[i] = double.IsFinite(d) ? dKgDv * (d - impulse) / StepPositionM : 0;
            d = Perturbed(3 + i, StepVelocityMs, 0);
            gvv[i] = double.IsFinite(d) ? dKgDv * (d - impulse) / StepVelocityMs : 0;
        }
        double impulseLater = Perturbed(-1, 0, StepTimeS);
        // Same forward difference over the time step; 0 if that solve failed.
        double gt = double.IsFinite(impulseLater) ? dKgDv * (impulseLater - impulse) / StepTimeS : 0;
        return new Need(true, impulse, fuel, dv, gp, gvv, gt);
    }

    /// <summary>
    /// Walks the booster's arc from separation to the ground: the ignition delay's coast first and
    /// then the <paramref name="boost"/> impulse when one is given, else the unpowered arc. Appends
    /// the body-fixed positions (three values a point) to <paramref name="ground"/> and their times
    /// on the plan's clock to <paramref name="time"/>, and gives the body-fixed impact. False, with
    /// <see cref="LastFailure"/> set, when the arc does not end on the ground.
    /// </summary>
    public bool Path(ReadOnlySpan<double> r, ReadOnlySpan<double> v, double tSep, double[]? boost,
                     List<double> ground, List<double> time, out double[] impact)
    {
        impact = Array.Empty<double>();
        Span<Dual> y = stackalloc Dual[6], next = stackalloc Dual[6];
        for (int i = 0; i < 3; i++) { y[i] = (Dual)r[i]; y[3 + i] = (Dual)v[i]; }
        double t = tSep;
        Add(y, t);
        // The boostback is lit only after the ignition delay, so its arc coasts through the delay
        // first, in steps of about a second so the track shows it.
        double tb = boost != null ? Math.Max(_r.BurnDelayS, 0) : 0;
        if (tb > 0)
        {
            int steps = (int)Math.Ceiling(tb);
            double h = tb / steps;
            for (int k = 0; k < steps; k++)
            {
                Rk4.Step(in _sys, (Dual)(t - tSep), y, (Dual)h, next, _scratch.AsSpan(0, Rk4.IntegrateScratch(6)));
                next.CopyTo(y);
                t += h;
                Add(y, t);
            }
        }
        if (boost != null)
            for (int i = 0; i < 3; i++) y[3 + i] = y[3 + i] + boost[i];

        // The predictor records every few steps; the points are inertial with their time from
        // the start of this coast.
        var opt = _opt;
        opt.PathStride = 4;
        var path = new double[(opt.MaxSteps / opt.PathStride + 2) * ImpactPredictor.PathStrideDoubles];
        var pr = ImpactPredictor.Predict(in _sys, y, in opt, _scratch, path);
        if (!pr.Hit) { LastFailure = $"the booster's coast ends {pr.Status}"; return false; }
        for (int k = 0; k < pr.PathPoints; k++)
        {
            int at = k * ImpactPredictor.PathStrideDoubles;
            double tk = t + path[at + 3];
            // The first point repeats the start already added.
            if (k == 0 && path[at + 3] == 0) continue;
            Fixed(path[at], path[at + 1], path[at + 2], tk);
        }
        double tImpact = t + pr.TimeOfFlight.V;
        Fixed(pr.Rx.V, pr.Ry.V, pr.Rz.V, tImpact);
        // The plan's inertial frame meets the body-fixed one at time zero, so a point at time t is
        // turned back by the body's rotation over t.
        double th = -_omega * tImpact, c = Math.Cos(th), s = Math.Sin(th);
        impact = new[] { c * pr.Rx.V - s * pr.Ry.V, s * pr.Rx.V + c * pr.Ry.V, pr.Rz.V };
        return true;

        void Add(ReadOnlySpan<Dual> st, double at) => Fixed(st[0].V, st[1].V, st[2].V, at);

        void Fixed(double x, double yy, double z, double at)
        {
            double a = -_omega * at, ca = Math.Cos(a), sa = Math.Sin(a);
            ground.Add(ca * x - sa * yy); ground.Add(sa * x + ca * yy); ground.Add(z);
            time.Add(at);
        }
    }

    /// <summary>
    /// On failure the arrays are empty and the numbers NaN. Without a gradient request the gradient
    /// arrays are empty and GradTime is NaN.
    /// </summary>
    public readonly record struct Need(bool Ok, double BoostbackDv, double RequiredKg, double[] Impulse, double[] GradPosition, double[] GradVelocity, double GradTime);
}
