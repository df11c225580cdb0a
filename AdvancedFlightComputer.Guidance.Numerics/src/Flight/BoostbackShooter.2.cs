/*
 * Finds burn parameters that bring a predicted impact onto a target. Solve builds one steering
 * frame from the initial state. It then scans pitch in 10-degree steps until SolveBurn converges,
 * and pattern-searches pitch and both steering rates, keeping the candidate with the shortest
 * converged burn. SolveBurn runs Newton on yaw and duration, taking the miss and its two partial
 * derivatives from three Shoot calls per iteration, each seeding a different Dual input.
 * SteeringVectors turns pitch, yaw and their rates into a thrust direction and its rate through
 * Frame.Direction. The same scratch span is handed to every shot in turn.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Aims a powered burn at an impact point: a Newton solve in yaw and duration at a
/// fixed pitch, wrapped in a pitch scan and a pattern search over pitch and the
/// steering rates.
/// </summary>
public static partial class BoostbackShooter
{
    /// <summary>
    /// Every public angle is in degrees; multiplying by this gives radians, and dividing (as in
    /// stepY / Deg) goes back.
    /// </summary>
    private const double Deg = Math.PI / 180.0;

    /// <summary>
    /// Node count that Shoot passes on for every shot.
    /// </summary>
    public const int BurnNodes = 16;

    public const int ScratchLength = 104;

    /// <summary>Pitch scan used when the guess does not converge: steps of
    /// <see cref="PitchScanDeg"/> each way, up to <see cref="PitchScanSteps"/> steps,
    /// never above <see cref="PitchScanMaxDeg"/>.</summary>
    private const double PitchScanDeg = 10.0;
    private const int    PitchScanSteps = 6;
    private const double PitchScanMaxDeg = 80.0;

    /// <summary>
    /// The thrust direction at (pitch, yaw) in <paramref name="frame"/>, and its rate of
    /// change under (pitchRate, yawRate), from finite differences of the frame direction.
    /// The yaw difference is normalised; the pitch difference is not.
    /// </summary>
    public static void SteeringVectors(in Frame frame,
        Dual pitch, Dual yaw, Dual pitchRate, Dual yawRate,
        out Dual lx, out Dual ly, out Dual lz,
        out Dual dx, out Dual dy, out Dual dz)
    {
        frame.Direction(pitch, yaw, out lx, out ly, out lz);
        // Forward differences with a step of 1e-4 rad; multiplying the differences by 1e4 divides
        // by that step.
        frame.Direction(pitch + 1e-4, yaw, out Dual lxP, out Dual lyP, out Dual lzP);
        frame.Direction(pitch, yaw + 1e-4, out Dual lxY, out Dual lyY, out Dual lzY);

        // The pitch partial is left as is; from Direction its length is already 1 for any pitch.
        Dual ux = (lxP - lx) * 1e4;
        Dual uy = (lyP - ly) * 1e4;
        Dual uz = (lzP - lz) * 1e4;
        Dual vx = (lxY - lx) * 1e4;
        Dual vy = (lyY - ly) * 1e4;
        Dual vz = (lzY - lz) * 1e4;

        // From Direction, the yaw partial has length cos(pitch), e.g. 0.5 at 60 degrees, so
        // normalising makes yawRate a turn rate of the direction itself. The 1e-18 keeps the root
        // positive near pitch ±90, where that partial vanishes.
        Dual r = Dual.Sqrt(vx * vx + vy * vy + vz * vz + 1e-18);
        vx /= r; vy /= r; vz /= r;   // unit yaw direction

        // The direction rate combines both unit partials, weighted by the rates in rad/s.
        dx = ux * pitchRate + vx * yawRate;
        dy = uy * pitchRate + vy * yawRate;
        dz = uz * pitchRate + vz * yawRate;
    }

    /// <summary>The unit thrust direction <paramref name="tau"/> seconds into the burn,
    /// to first order in the steering rates.</summary>
    public static void SteeringAt(in Frame frame, in BurnParameters bp, double tau,
        out double dx, out double dy, out double dz)
    {
        SteeringVectors(frame,
            new Dual(bp.PitchDeg * Deg), new Dual(bp.YawDeg * Deg),
            new Dual(bp.PitchRateDegS * Deg), new Dual(bp.YawRateDegS * Deg),
            out Dual lx, out Dual ly, out Dual lz, out Dual vx, out Dual vy, out Dual vz);
        // First-order step along the rate, then renormalised. For example, l=(1,0,0), d=(0,0.01,0)
        // and tau=10 give (1,0.1,0), which divides by about 1.005.
        double x = lx.V + vx.V * tau;
        double y = ly.V + vy.V * tau;
        double z = lz.V + vz.V * tau;
        double m = Math.Sqrt(x * x + y * y + z * z);
        // If the sum is near zero or NaN, the negated test catches it and the unadvanced direction
        // is returned.
        if (!(m > 1e-12)) { dx = lx.V; dy = ly.V; dz = lz.V; return; }
        dx = x / m; dy = y / m; dz = z / m;
    }

    /// <summary>A copy of <paramref name="template"/> steered by <paramref name="bp"/>
    /// in <paramref name="frame"/>.</summary>
    public static PoweredBurnSystem WithSteering(in PoweredBurnSystem template,
        in Frame frame, in BurnParameters bp)
    {
        SteeringVectors(frame,
            new Dual(bp.PitchDeg * Deg), new Dual(bp.YawDeg * Deg),
            new Dual(bp.PitchRateDegS * Deg), new Dual(bp.YawRateDegS * Deg),
            out Dual lx, out Dual ly, out Dual lz, out Dual dx, out Dual dy, out Dual dz);
        // Only the six steering fields are set; every other field comes from template.
        var s = template;
        s.Lx = lx; s.Ly = ly; s.Lz = lz; s.Dx = dx; s.Dy = dy; s.Dz = dz;
        return s;
    }

    /// <summary>
    /// SolveBurn reads miss derivatives from results in which one Dual input was made with
    /// Dual.Seed.
    /// </summary>
    public static ShotResult Shoot(in PoweredBurnSystem template, in Frame frame,
        ReadOnlySpan<double> x0, double mass0,
        Dual pitch, Dual yaw, Dual pitchRate, Dual yawRate, Dual duration,
        ReadOnlySpan<double> target, in ImpactOptions coastOpt, Span<Dual> scratch)
        => ShootAt(template, frame, x0, mass0,
            pitch, yaw, pitchRate, yawRate, duration, target, coastOpt, scratch,
            BurnNodes);

    public struct InnerResult
    {
        /// <summary>
        /// The three failure flags are copied from an invalid plain shot; Infeasible is also set by
        /// the stall rule.
        /// </summary>
        public bool Converged, Infeasible, OutOfPropellant, FlewIntoGround;
        public bool PropellantLimited;   // duration hit maxDuration without converging
        public bool Stalled;             // Newton iteration stalled
        public double YawDeg, Duration, MissM;
        public int Iterations;
        public ShotResult Shot;
    }

    /// <summary>
    /// Bivariate Newton (yaw, duration) at a fixed pitch onto the impact target.
    /// </summary>
    public static InnerResult SolveBurn(in PoweredBurnSystem template, in Frame frame,
        ReadOnlySpan<double> x0, double mass0,
        double pitchDeg, double pitchRateDegS, double yawRateDegS,
        double yawGuessDeg, double durationGuess, ReadOnlySpan<double> target,
        in ImpactOptions coastOpt, Span<Dual> scratch, double maxDuration = double.PositiveInfinity,
        double tolM = 25.0, int maxIter = 12)
    {
        // The start is capped at maxDuration but not floored; the 0.1 floor only applies after the
        // first Newton step.
        var r = new InnerResult { YawDeg = yawGuessDeg, Duration = Math.Min(durationGuess, maxDuration) };
        // Starting at infinity means the first iteration can never count as a stall.
        double previousMiss = double.PositiveInfinity;
        int stall = 0;
        for (int it = 0; it < maxIter; ++it)
        {
            // Counts every started iteration, including the one that returns; Evaluate turns this
            // into a shot count.
            r.Iterations = it + 1;
            ShotResult s = Shoot(template, in frame, x0, mass0,
                new Dual(pitchDeg * Deg), new Dual(r.YawDeg * Deg),
                new Dual(pitchRateDegS * Deg), new Dual(yawRateDegS * Deg),
                new Dual(r.Duration), target, coastOpt, scratch);
            // Shot still holds the previous iteration's result (default on the first), and
            // Converged stays false.
            if (!s.Valid) { r.Infeasible = s.Infeasible; r.OutOfPropellant = s.OutOfPropellant; r.FlewIntoGround = s.FlewIntoGround; return r; }
            r.Shot = s;
            double dx = s.MissDownrange.V, cx = s.MissCrossrange.V;
            // Radial miss from the two components, e.g. 30 m and 40 m give 50 m.
            r.MissM = Math.Sqrt(dx * dx + cx * cx);
            if (r.MissM < tolM) { r.Converged = true; return r; }
            // A miss that drops by less than 1% counts as a stall, e.g. 99.5 after 100. Any real
            // drop resets the counter, so three stalls must come in a row.
            if (r.MissM > 0.99 * previousMiss)
            {
                if (++stall >= 3)
                {
                    // Stalled and Infeasible are exclusive here. Near convergence (under 20 tolM,
                    // 500 m by default) without hitting the duration cap gives Stalled; anything
                    // else gives Infeasible.
                    bool propLimited = r.Duration >= maxDuration - 1e-6;
                    r.PropellantLimited = propLimited;
                    bool nearConverged = r.MissM < 20.0 * tolM;
                    r.Stalled = nearConverged && !propLimited;
                    r.Infeasible = propLimited || !nearConverged;
                    return r;
                }
            }
            else stall = 0;
            // Updated on stalled iterations too, so each miss is compared with the one just before
            // it, not the best one.
            previousMiss = r.MissM;
            // The miss partials come from two extra shots: one with yaw seeded (derivative per
            // radian) and one with duration seeded (per second).
            var sy = Shoot(template, in frame, x0, mass0, new Dual(pitchDeg * Deg), Dual.Seed(r.YawDeg * Deg),
                new Dual(pitchRateDegS * Deg), new Dual(yawRateDegS * Deg), new Dual(r.Duration),
                target, coastOpt, scratch);
            var st = Shoot(template, in frame, x0, mass0, new Dual(pitchDeg * Deg), new Dual(r.YawDeg * Deg),
                new Dual(pitchRateDegS * Deg), new Dual(yawRateDegS * Deg), Dual.Seed(r.Duration),
                target, coastOpt, scratch);
            // A failed perturbed shot or a singular Jacobian returns unconverged with no flag set,
            // so Evaluate counts all three shots of this iteration.
            if (!sy.Valid || !st.Valid) return r;
            double ddyD = sy.MissDownrange.D, ddtD = st.MissDownrange.D;
            double dcyD = sy.MissCrossrange.D, dctD = st.MissCrossrange.D;
            // Determinant of the Jacobian [[dDown/dyaw, dDown/dt], [dCross/dyaw, dCross/dt]].
            double det = ddyD * dctD - ddtD * dcyD;
            if (!(Math.Abs(det) > 1e-12)) return r;
            // Cramer's rule
            double stepY = (-dx * dctD + cx * ddtD) / det;
            double stepT = (-cx * ddyD + dx * dcyD) / det;
            double scale = 1.0;
            double stepYawDeg = stepY / Deg;
            // One common scale keeps the step's direction. It limits yaw to 20 degrees and the
            // duration change to half the duration, with a floor of 0.5 s. For example, a
            // 40-degree, 1 s step at a 10 s duration scales by 0.5, giving 20 degrees and 0.5 s.
            if (Math.Abs(stepYawDeg) > 20.0)
                scale = Math.Min(scale, 20.0 / Math.Abs(stepYawDeg));
            if (Math.Abs(stepT) > 0.5 * Math.Max(r.Duration, 1.0))
                scale = Math.Min(scale, 0.5 * Math.Max(r.Duration, 1.0) / Math.Abs(stepT));
            r.YawDeg += scale * stepYawDeg;
            // Math.Clamp requires maxDuration to be at least 0.1.
            r.Duration = Math.Clamp(r.Duration + scale * stepT, 0.1, maxDuration);
        }
        // Running out of iterations returns unconverged with no flag set.
        return r;
    }

    /// <summary>
    /// Shots totals the shot count; PropellantKg is read from the accepted converged shot.
    /// </summary>
    public struct SolveResult
    {
        public bool Converged;
        public BurnParameters Parameters;
        public double MissM, PropellantKg;
        public int Shots;
        public ShotResult Shot;
    }

    /// <summary>
    /// Full solve: pitch and the steering rates on the outside, yaw and duration by
    /// Newton on the inside. A pitch scan finds a converging start, then a coordinate
    /// pattern search shortens the burn.
    /// </summary>
    public static SolveResult Solve(in PoweredBurnSystem template,
        ReadOnlySpan<double> x0, double mass0, ReadOnlySpan<double> target,
        in BurnParameters guess, in ImpactOptions coastOpt, Span<Dual> scratch,
        double minPitchDeg = -90.0, double maxDuration = double.PositiveInfinity,
        bool searchRates = true, int maxSweeps = 12, double initialPitchStepDeg = 8.0,
        double hintX = 0.0, double hintY = 0.0, double hintZ = 0.0)
    {
        // The frame is fixed from the initial state and shared by every evaluation, so pitch and
        // yaw always mean the same directions.
        var frame = Frame.FromState(x0, hintX, hintY, hintZ);
        var res = new SolveResult { Parameters = guess };
        // The starting pitch is raised to minPitchDeg, but it is not capped at PitchScanMaxDeg.
        double aimPitch = Math.Max(guess.PitchDeg, minPitchDeg);
        double pitchRate = guess.PitchRateDegS;
        double yawRate = guess.YawRateDegS;
        double yaw = guess.YawDeg, dur = guess.Duration;
        int shots = 0;
        double bestObj = Evaluate(template, in frame, x0, mass0, aimPitch, pitchRate, yawRate,
            target, coastOpt, scratch, maxDuration, ref yaw, ref dur, ref shots, out var inner);
        // Tries pitches that alternate above and below, e.g. 30, 10, 40, 0 for a start of 20. Each
        // starts from the guessed yaw and duration, and the scan stops at the first one that
        // converges.
        for (int k = 1; !inner.Converged && k <= PitchScanSteps; ++k)
        {
            for (int side = 0; side < 2 && !inner.Converged; ++side)
            {
                double p = aimPitch + (side == 0 ? 1 : -1) * k * PitchScanDeg;
                if (p < minPitchDeg || p > PitchScanMaxDeg) continue;
                double yw = guess.YawDeg, du = guess.Duration;
                double obj = Evaluate(template, in frame, x0, mass0, p, pitchRate, yawRate,
                    target, coastOpt, scratch, maxDuration, ref yw, ref du, ref shots, out var ir);
                if (ir.Converged) { bestObj = obj; aimPitch = p; inner = ir; yaw = yw; dur = du; }
            }
        }
        if (!inner.Converged)
        {
            res.Shot = inner.Shot; res.MissM = inner.MissM; res.Shots = shots;
            return res;
        }

        // Each sweep with no move halves both steps and stops once the pitch step falls under
        // 0.25. A start of 8 allows at most six sweeps without a move (8, 4, 2, 1, 0.5, 0.25), and
        // a start of 0.25 stops after the first.
        double hStep = Math.Max(initialPitchStepDeg, 0.25), hStepR = 0.25;
        for (int sweep = 0; sweep < maxSweeps; ++sweep)
        {
            bool moved = false;
            for (int side = 0; side < 2; ++side)
            {
                double s = side == 0 ? 1 : -1;
                // Candidates are held at minPitchDeg; one clamped onto the current pitch is
                // skipped. No upper limit applies here.
                double cand = Math.Max(aimPitch + s * hStep, minPitchDeg);
                if (cand == aimPitch) continue;
                // yaw and dur are overwritten by any converged evaluation, even a rejected one, so
                // later candidates start from the most recent converged solution.
                double obj = Evaluate(template, in frame, x0, mass0, cand, pitchRate, yawRate,
                    target, coastOpt, scratch, maxDuration, ref yaw, ref dur, ref shots, out var ir);
                // Only a strictly shorter converged burn is accepted; ties keep the current point.
                if (obj < bestObj) { bestObj = obj; aimPitch = cand; inner = ir; moved = true; }
            }
            // Both rates move by the same hStepR, and neither is bounded.
            if (searchRates)
            {
                for (int side = 0; side < 2; ++side)
                {
                    double s = side == 0 ? 1 : -1;
                    double candR = pitchRate + s * hStepR;
                    double objR = Evaluate(template, in frame, x0, mass0, aimPitch, candR, yawRate,
                        target, coastOpt, scratch, maxDuration, ref yaw, ref dur, ref shots, out var irR);
                    if (objR < bestObj) { bestObj = objR; pitchRate = candR; inner = irR; moved = true; }
                }
                for (int side = 0; side < 2; ++side)
                {
                    double s = side == 0 ? 1 : -1;
                    double candY = yawRate + s * hStepR;
                    double objY = Evaluate(template, in frame, x0, mass0, aimPitch, pitchRate, candY,
                        target, coastOpt, scratch, maxDuration, ref yaw, ref dur, ref shots, out var irY);
                    if (objY < bestObj) { bestObj = objY; yawRate = candY; inner = irY; moved = true; }
                }
            }
            if (!moved)
            {
                hStep *= 0.5; hStepR *= 0.5;
                if (hStep < 0.25) break;
            }
        }
        // Every accepted inner result converged, so this path always reports Converged.
        res.Converged = inner.Converged;
        res.Parameters = new BurnParameters
        {
            PitchDeg = aimPitch, YawDeg = inner.YawDeg, PitchRateDegS = pitchRate,
            YawRateDegS = yawRate, Duration = inner.Duration
        };
        res.MissM = inner.MissM;
        res.PropellantKg = inner.Shot.PropellantUsed.V;
        res.Shot = inner.Shot;
        res.Shots = shots;
        return res;
    }

    /// <summary>
    /// Runs SolveBurn from the given seeds, adds its shots to the count, and returns the burn
    /// duration as the objective. A failure returns infinity, which never beats a converged point.
    /// </summary>
    private static double Evaluate(in PoweredBurnSystem template, in Frame frame,
        ReadOnlySpan<double> x0, double mass0, double pitchDeg, double pitchRate, double yawRate,
        ReadOnlySpan<double> target, in ImpactOptions coastOpt, Span<Dual> scratch,
        double maxDuration, ref double yawSeed, ref double durSeed, ref int shots,
        out InnerResult inner)
    {
        inner = SolveBurn(template, in frame, x0, mass0, pitchDeg, pitchRate, yawRate,
            yawSeed, durSeed, target, coastOpt, scratch, maxDuration);
        shots += inner.Iterations * 3;   // each Newton iteration: shot + two perturbations
        if (inner.Converged || inner.Stalled || inner.Infeasible || inner.OutOfPropellant || inner.FlewIntoGround)
            shots -= 2;                  // the last one stopped after its plain shot
        // On failure the seeds are left unchanged.
        if (!inner.Converged) return double.PositiveInfinity;
        yawSeed = inner.YawDeg; durSeed = inner.Duration;
        return inner.Duration;
    }

    /// <summary>
    /// Steering frame: U is radial up, S the orbit normal, and B horizontal, opposite
    /// the direction of travel.
    /// </summary>
    public struct Frame
    {
        public double Ux, Uy, Uz;
        public double Bx, By, Bz;
        public double Sx, Sy, Sz;

        /// <summary>
        /// Without a hint the normal is r×v, or +Z when that is exactly zero.
        /// </summary>
        public static Frame FromState(ReadOnlySpan<double> x) => FromState(x, 0.0, 0.0, 0.0);

        /// <summary>Builds the frame from a position/velocity state. When the velocity is
        /// nearly radial the hint, if given, supplies the normal; it also fixes the normal's sign.</summary>
        public static Frame FromState(ReadOnlySpan<double> x, double hintX, double hintY, double hintZ)
        {
            // x holds position in 0..2 and velocity in 3..5; a zero position yields NaN
            // components.
            double r = Math.Sqrt(x[0] * x[0] + x[1] * x[1] + x[2] * x[2]);
            double ux = x[0] / r, uy = x[1] / r, uz = x[2] / r;
            // n = r × v, normal to the orbit plane.
            double nx = x[1] * x[5] - x[2] * x[4];
            double ny = x[2] * x[3] - x[0] * x[5];
            double nz = x[0] * x[4] - x[1] * x[3];
            double n = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            double hint = Math.Sqrt(hintX * hintX + hintY * hintY + hintZ * hintZ);
            bool hasHint = hint > 0.5;
            double speed = Math.Sqrt(x[3] * x[3] + x[4] * x[4] + x[5] * x[5]);
            // The hint replaces r×v when its length is at most 0.001·r·v, i.e. velocity within
            // about 0.057 degrees of radial. It counts only if its length exceeds 0.5.
            if (n <= 0.001 * r * speed && hasHint) { nx = hintX; ny = hintY; nz = hintZ; n = hint; }
            else if (n <= 0.0) { nx = 0.0; ny = 0.0; nz = 1.0; n = 1.0; }
            nx /= n; ny /= n; nz /= n;
            if (hasHint && nx * hintX + ny * hintY + nz * hintZ < 0.0) { nx = -nx; ny = -ny; nz = -nz; }
            // B = −(n × u) = u × n. For r=(1,0,0) and v=(0,1,0): n=(0,0,1), n×u=(0,1,0),
            // B=(0,−1,0), opposite v.
            double cx = ny * uz - nz * uy;
            double cy = nz * ux - nx * uz;
            double cz = nx * uy - ny * ux;
            return new Frame
            {
                Ux = ux, Uy = uy, Uz = uz,
                Bx = -cx, By = -cy, Bz = -cz,
                Sx = nx, Sy = ny, Sz = nz
            };
        }

        /// <summary>Unit direction at (pitch, yaw): pitch above B toward U, yaw from B toward S.</summary>
        public readonly void Direction(Dual pitch, Dual yaw, out Dual dx, out Dual dy, out Dual dz)
        {
            // Pitch 0 and yaw 0 give B, pitch 90 gives U, and pitch 0 with yaw 90 gives S.
            Dual cp = Dual.Cos(pitch), sp = Dual.Sin(pitch);
            Dual cy = Dual.Cos(yaw), sy = Dual.Sin(yaw);
            Dual back = cp * cy;
            Dual side = cp * sy;
            dx = back * Bx + sp * Ux + side * Sx;
            dy = back * By + sp * Uy + side * Sy;
            dz = back * Bz + sp * Uz + side * Sz;
        }
    }
}
