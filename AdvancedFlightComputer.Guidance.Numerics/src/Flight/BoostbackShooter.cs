/*
 * Plans a boostback burn by shooting. Frame builds an up / back / normal basis from the start
 * state. SteeringVectors turns pitch, yaw and their rates into a thrust direction and its rate of
 * change, and WithSteering installs these into a burn system. Shoot runs one arc through ShootAt.
 * SolveBurn wraps Shoot in a two-variable Newton loop on yaw and duration, reading the Jacobian
 * from the derivative parts of seeded shots. Solve drives SolveBurn through Evaluate: it first
 * scans pitch until some solve converges, then pattern-searches pitch and the rates for the
 * shortest burn, with every shot given the same scratch span.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>Parameters of one boostback burn.</summary>
public struct BurnParameters
{
    /// <summary>Initial pitch toward local up, in degrees.</summary>
    public double PitchDeg;
    /// <summary>Initial heading offset out of the orbit plane, in degrees.</summary>
    public double YawDeg;
    /// <summary>Attitude rates in degrees per second.</summary>
    public double PitchRateDegS;
    public double YawRateDegS;
    /// <summary>Burn duration in seconds.</summary>
    public double Duration;
}

/// <summary>Result of shooting one powered arc. <see cref="Valid"/> is false when the shot failed.</summary>
public struct ShotResult
{
    public bool Valid;
    public Dual MissX, MissY, MissZ;
    /// <summary>Miss split into downrange and crossrange components, signed.</summary>
    public Dual MissDownrange, MissCrossrange;
    public Dual Fx, Fy, Fz;
    /// <summary>Burnout altitude above the central body.</summary>
    public Dual CutoffAltitude, CutoffSpeed;
    public Dual PropellantUsed;
    /// <summary>Ballistic time from burnout to impact in seconds.</summary>
    public double CoastTime;
    // Failure reasons.
    public bool Infeasible;
    public bool OutOfPropellant;
    public bool FlewIntoGround;
}

/// <summary>Shooting solver for the boostback burn: propagates a powered arc with linearly varying pitch and
/// yaw, projects the free coast to impact, Newton-solves yaw and duration onto the target, and then searches
/// pitch and the attitude rates for the shortest burn.</summary>
public static partial class BoostbackShooter
{
    private const double Deg = Math.PI / 180.0;
    /// <summary>
    /// Node count that Shoot passes to ShootAt for every arc.
    /// </summary>
    public const int BurnNodes = 16;
    public const int ScratchLength = 104;
    /// <summary>
    /// The pitch scan in Solve tries offsets of ±10, ±20 … ±60 degrees around the start pitch and
    /// never goes above 80 degrees.
    /// </summary>
    private const double PitchScanDeg = 10.0;
    private const int PitchScanSteps = 6;
    private const double PitchScanMaxDeg = 80.0;

    /// <summary>Local-up / in-plane / plane-normal basis built from the state at the start of the burn.</summary>
    public struct Frame
    {
        /// <summary>
        /// Unit local up at the start of the burn.
        /// </summary>
        public double Ux, Uy, Uz;
        /// <summary>
        /// B = up × normal. When the normal comes from R × V, B is horizontal and opposite the
        /// horizontal velocity, so pitch 0 and yaw 0 thrust back along the track.
        /// </summary>
        public double Bx, By, Bz;
        /// <summary>
        /// Unit plane normal; positive yaw tilts the thrust toward it.
        /// </summary>
        public double Sx, Sy, Sz;

        public static Frame FromState(ReadOnlySpan<double> x) => FromState(x, 0.0, 0.0, 0.0);

        /// <summary>A hint longer than 0.5 supplies the plane normal when the state is nearly radial and
        /// fixes the normal's sign.</summary>
        public static Frame FromState(ReadOnlySpan<double> x, double hintX, double hintY, double hintZ)
        {
            double r = Math.Sqrt(x[0] * x[0] + x[1] * x[1] + x[2] * x[2]);
            double ux = x[0] / r, uy = x[1] / r, uz = x[2] / r;
            // Ω_I = R × V
            double ox = x[1] * x[5] - x[2] * x[4], oy = x[2] * x[3] - x[0] * x[5], oz = x[0] * x[4] - x[1] * x[3];
            double on = Math.Sqrt(ox * ox + oy * oy + oz * oz);
            double hintNorm = Math.Sqrt(hintX * hintX + hintY * hintY + hintZ * hintZ);
            bool hasHint = hintNorm > 0.5;
            double v = Math.Sqrt(x[3] * x[3] + x[4] * x[4] + x[5] * x[5]);
            // R × V is shorter than 1e-3·r·v when the velocity is within about 0.06 degrees of
            // radial (sin θ < 1e-3), and then the hint supplies the normal. Without a hint, only
            // an exactly zero R × V is replaced, by the inertial z axis.
            if (on <= 1e-3 * r * v && hasHint) { ox = hintX; oy = hintY; oz = hintZ; on = hintNorm; }
            else if (on <= 0) { ox = 0; oy = 0; oz = 1; on = 1; }
            ox /= on; oy /= on; oz /= on;
            // Flipping the normal to agree with the hint also fixes which side positive yaw points
            // to.
            if (hasHint && ox * hintX + oy * hintY + oz * hintZ < 0) { ox = -ox; oy = -oy; oz = -oz; }
            double sx = oy * uz - oz * uy, sy = oz * ux - ox * uz, sz = ox * uy - oy * ux; // ŝ = ω̂ × up

            return new Frame
            {
                Ux = ux, Uy = uy, Uz = uz,
                Bx = -sx, By = -sy, Bz = -sz,
                Sx = ox, Sy = oy, Sz = oz,
            };
        }

        /// <summary>d̂_b in the inertial frame: cpitch cyaw · B + sin(pitch) · U + cpitch syaw · Ŝ.</summary>
        public readonly void Direction(Dual pitch, Dual yaw, out Dual dx, out Dual dy, out Dual dz)
        {
            // Pitch 90° gives U whatever the yaw. At pitch 0 the direction sweeps from B at yaw 0
            // to S at yaw 90°. The result has unit length when the normal is perpendicular to up,
            // as R × V is.
            Dual cp = Dual.Cos(pitch), sp = Dual.Sin(pitch);
            Dual cy = Dual.Cos(yaw), sy = Dual.Sin(yaw);
            Dual cpCy = cp * cy, cpSy = cp * sy;
            dx = cpCy * Bx + sp * Ux + cpSy * Sx;
            dy = cpCy * By + sp * Uy + cpSy * Sy;
            dz = cpCy * Bz + sp * Uz + cpSy * Sz;
        }
    }

    /// <summary>Thrust direction and its rate of change from pitch, yaw and their rates; the partials come
    /// from forward differences, the yaw partial normalised.</summary>
    public static void SteeringVectors(in Frame frame, Dual pitch, Dual yaw, Dual pitchRate, Dual yawRate,
        out Dual lx, out Dual ly, out Dual lz, out Dual dx, out Dual dy, out Dual dz)
    {
        frame.Direction(pitch, yaw, out lx, out ly, out lz);
        // Forward differences with a 1e-4 rad step. The Dual parts carry through the difference,
        // so the rate vector keeps its derivative with respect to a seeded angle.
        frame.Direction(pitch + (Dual)1e-4, yaw, out Dual lpx, out Dual lpy, out Dual lpz);
        frame.Direction(pitch, yaw + (Dual)1e-4, out Dual lyx, out Dual lyy, out Dual lyz);
        Dual pu = (lpx - lx) * 1e4, pv = (lpy - ly) * 1e4, pw = (lpz - lz) * 1e4;
        Dual su = (lyx - lx) * 1e4, sv = (lyy - ly) * 1e4, sw = (lyz - lz) * 1e4;
        // The yaw partial has length about cos(pitch), for example 0.5 at 60° pitch. Normalising
        // it makes a yaw rate of 1 rad/s move the direction at about 1 rad/s at any pitch. The
        // 1e-18 keeps the root above zero where the partial vanishes.
        Dual n = Dual.Sqrt(su * su + sv * sv + sw * sw + (Dual)1e-18);
        su /= n; sv /= n; sw /= n;
        dx = pu * pitchRate + su * yawRate;
        dy = pv * pitchRate + sv * yawRate;
        dz = pw * pitchRate + sw * yawRate;
    }

    /// <summary>Unit thrust direction at time tau into the burn, extrapolated linearly from the steering
    /// vectors and renormalised. Plain doubles.</summary>
    public static void SteeringAt(in Frame frame, in BurnParameters bp, double tau,
        out double dx, out double dy, out double dz)
    {
        SteeringVectors(frame, new Dual(bp.PitchDeg * Deg, 0), new Dual(bp.YawDeg * Deg, 0),
            new Dual(bp.PitchRateDegS * Deg, 0), new Dual(bp.YawRateDegS * Deg, 0),
            out Dual lx, out Dual ly, out Dual lz, out Dual hx, out Dual hy, out Dual hz);
        // The extrapolation is linear, not a rotation. For a rate vector of length w nearly at
        // right angles to l, tau seconds turn the direction by about atan(w·tau): w = 0.1 rad/s
        // and tau = 10 s give 45°, not 57°.
        double ux = lx.V + hx.V * tau, uy = ly.V + hy.V * tau, uz = lz.V + hz.V * tau;
        double m = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        // Falls back to the starting direction when the sum vanishes or is NaN.
        if (!(m > 1e-12)) { dx = lx.V; dy = ly.V; dz = lz.V; return; }
        dx = ux / m; dy = uy / m; dz = uz / m;
    }

    /// <summary>Copy a propagation template and install the steering vectors of the given parameters.</summary>
    public static PoweredBurnSystem WithSteering(in PoweredBurnSystem template, in Frame frame, in BurnParameters bp)
    {
        // The parameters enter as plain values with zero derivative, so the installed steering
        // carries no sensitivities.
        SteeringVectors(frame, new Dual(bp.PitchDeg * Deg, 0), new Dual(bp.YawDeg * Deg, 0),
            new Dual(bp.PitchRateDegS * Deg, 0), new Dual(bp.YawRateDegS * Deg, 0),
            out Dual lx, out Dual ly, out Dual lz, out Dual lxp, out Dual lyp, out Dual lzp);
        PoweredBurnSystem s = template;
        s.Lx = lx; s.Ly = ly; s.Lz = lz; s.Dx = lxp; s.Dy = lyp; s.Dz = lzp;
        return s;
    }

    /// <summary>Shoot one powered arc plus free coast with the default node count. Angles in radians.</summary>
    public static ShotResult Shoot(
        in PoweredBurnSystem template, in Frame frame, ReadOnlySpan<double> x0, double mass0,
        Dual pitch, Dual yaw, Dual pitchRate, Dual yawRate, Dual duration,
        ReadOnlySpan<double> target, in ImpactOptions coastOpt, Span<Dual> scratch)
    {
        return ShootAt(template, frame, x0, mass0,
            pitch, yaw, pitchRate, yawRate, duration, target, coastOpt, scratch, BurnNodes);
    }

    /// <summary>Inner two-target shooter: with pitch and both rates fixed, Newton-solve yaw and duration
    /// against the downrange and crossrange miss. The Jacobian comes from two seeded shots per iteration;
    /// the step is capped at 20 degrees of yaw and half the current duration, and the duration is kept
    /// within [0.1, <paramref name="maxDuration"/>]. Three iterations without a 1 % improvement stop the solve.</summary>
    public static InnerResult SolveBurn(
        in PoweredBurnSystem template, in Frame frame, ReadOnlySpan<double> x0, double mass0,
        double pitchDeg, double pitchRateDegS, double yawRateDegS, double yawGuessDeg, double durationGuess,
        ReadOnlySpan<double> target, in ImpactOptions coastOpt, Span<Dual> scratch,
        double maxDuration = double.PositiveInfinity, double tolM = 25.0, int maxIter = 12)
    {
        // Duration starts capped at maxDuration; the 0.1 s floor only applies from the first
        // update onward.
        var result = new InnerResult { YawDeg = yawGuessDeg, Duration = Math.Min(durationGuess, maxDuration) };
        double previousMiss = double.PositiveInfinity;
        int noProgress = 0;
        Dual pitch = new Dual(pitchDeg * Deg, 0);
        Dual pitchRate = new Dual(pitchRateDegS * Deg, 0);
        Dual yawRate = new Dual(yawRateDegS * Deg, 0);

        // Each iteration issues up to three shots: one plain shot for the miss and two seeded ones
        // for the Jacobian columns.
        for (int iter = 0; iter < maxIter; iter++)
        {
            result.Iterations = iter + 1;
            ShotResult shot = Shoot(template, frame, x0, mass0, pitch, new Dual(result.YawDeg * Deg, 0),
                pitchRate, yawRate, new Dual(result.Duration, 0), target, coastOpt, scratch);
            // An invalid plain shot ends the solve at once and passes its failure flags up, with
            // Converged left false.
            if (!shot.Valid)
            {
                result.Infeasible = shot.Infeasible;
                result.OutOfPropellant = shot.OutOfPropellant;
                result.FlewIntoGround = shot.FlewIntoGround;
                return result;
            }
            result.Shot = shot;
            double down = shot.MissDownrange.V, cross = shot.MissCrossrange.V;
            result.MissM = Math.Sqrt(down * down + cross * cross);
            // tolM defaults to 25 m and applies to the combined downrange and crossrange miss.
            if (result.MissM < tolM)
            {
                result.Converged = true;
                return result;
            }

            // A miss above 99 % of the previous one counts as no progress. Only an improvement
            // resets the counter, so three such iterations in a row end the solve.
            if (result.MissM > 0.99 * previousMiss)
            {
                if (++noProgress >= 3)
                {
                    // Classifies the stall. At the duration cap it is propellant-limited and
                    // infeasible. Otherwise a miss within 20·tolM (500 m at the default) is
                    // Stalled, and a larger one is Infeasible. Example: a 300 m miss below the cap
                    // sets only Stalled.
                    bool atCap = result.Duration >= maxDuration - 1e-6;
                    result.PropellantLimited = atCap;
                    bool near = result.MissM < 20.0 * tolM;
                    result.Stalled = near && !atCap;
                    result.Infeasible = atCap || !near;
                    return result;
                }
            }
            else
            {
                noProgress = 0;
            }
            previousMiss = result.MissM;

            // Dual.Seed marks yaw, in radians, as the differentiated input, so this shot's
            // MissDownrange.D and MissCrossrange.D form the yaw column of the Jacobian. The next
            // shot seeds duration to get the second column.
            ShotResult yawShot = Shoot(template, frame, x0, mass0, pitch, Dual.Seed(result.YawDeg * Deg),
                pitchRate, yawRate, new Dual(result.Duration, 0), target, coastOpt, scratch);
            ShotResult durationShot = Shoot(template, frame, x0, mass0, pitch, new Dual(result.YawDeg * Deg, 0),
                pitchRate, yawRate, Dual.Seed(result.Duration), target, coastOpt, scratch);
            // A failed derivative shot or a near-singular Jacobian returns the last valid plain
            // shot with no convergence or failure flag set.
            if (!yawShot.Valid || !durationShot.Valid)
                return result;

            double downYaw = yawShot.MissDownrange.D, downDuration = durationShot.MissDownrange.D;
            double crossYaw = yawShot.MissCrossrange.D, crossDuration = durationShot.MissCrossrange.D;
            double det = downYaw * crossDuration - downDuration * crossYaw;
            if (!(Math.Abs(det) > 1e-12))
                return result;

            // Cramer's rule solves J·[Δyaw, Δduration] = −[down, cross] with J = [[downYaw,
            // downDuration], [crossYaw, crossDuration]]; Δyaw comes out in radians.
            double yawStep = (-down * crossDuration + cross * downDuration) / det;
            double durationStep = (-cross * downYaw + down * crossYaw) / det;
            // One common scale shortens both steps, so the Newton direction is kept. Example: Δyaw
            // 40° and Δduration 3 s at duration 4 s (cap 2 s) give scale min(0.5, 0.667) = 0.5, so
            // the steps become 20° and 1.5 s.
            double scale = 1.0;
            double yawStepDeg = yawStep / Deg;
            if (Math.Abs(yawStepDeg) > 20.0)
                scale = Math.Min(scale, 20.0 / Math.Abs(yawStepDeg));
            // Below 1 s the cap stays at 0.5 s, so very short burns can still grow.
            double durationCap = 0.5 * Math.Max(result.Duration, 1.0);
            if (Math.Abs(durationStep) > durationCap)
                scale = Math.Min(scale, durationCap / Math.Abs(durationStep));
            result.YawDeg += scale * yawStepDeg;
            result.Duration = Math.Clamp(result.Duration + scale * durationStep, 0.1, maxDuration);
        }
        // Running out of iterations returns with Converged false and the last shot's miss.
        return result;
    }

    /// <summary>Outer solve: first scan pitch in 10 degree steps until the inner solve converges, then
    /// pattern-search pitch (and optionally both rates) for the shortest converged burn, halving the steps
    /// whenever a sweep finds no improvement.</summary>
    public static SolveResult Solve(
        in PoweredBurnSystem template, ReadOnlySpan<double> x0, double mass0, ReadOnlySpan<double> target,
        in BurnParameters guess, in ImpactOptions coastOpt, Span<Dual> scratch,
        double minPitchDeg = -90.0, double maxDuration = double.PositiveInfinity, bool searchRates = true,
        int maxSweeps = 12, double initialPitchStepDeg = 8.0,
        double hintX = 0.0, double hintY = 0.0, double hintZ = 0.0)
    {
        // The hint only matters when the start state is nearly radial, or to choose the sign of
        // the normal.
        Frame frame = Frame.FromState(x0, hintX, hintY, hintZ);
        var result = new SolveResult { Parameters = guess };
        // The guess pitch is raised to minPitchDeg; the rates start from the guess unchanged.
        double pitch = Math.Max(guess.PitchDeg, minPitchDeg);
        double pitchRate = guess.PitchRateDegS;
        double yawRate = guess.YawRateDegS;
        double yaw = guess.YawDeg;
        double duration = guess.Duration;
        int shots = 0;

        // First inner solve at the guess pitch. If it converges, the scan below does nothing.
        double best = Evaluate(template, frame, x0, mass0, pitch, pitchRate, yawRate, target, coastOpt, scratch,
            maxDuration, ref yaw, ref duration, ref shots, out InnerResult inner);

        // The scan alternates sides with a growing offset. From 30° it tries 40, 20, 50, 10, 60,
        // 0, 70, −10, 80, −20, skips 90 and tries −30. The first converged trial ends the scan.
        for (int step = 1; !inner.Converged && step <= PitchScanSteps; step++)
        {
            for (int side = 0; side < 2 && !inner.Converged; side++)
            {
                double trialPitch = pitch + (side == 0 ? 1.0 : -1.0) * step * PitchScanDeg;
                if (trialPitch < minPitchDeg || trialPitch > PitchScanMaxDeg)
                    continue;
                // Each scan trial starts from the guess yaw and duration, so failed trials do not
                // bias later ones.
                double trialYaw = guess.YawDeg;
                double trialDuration = guess.Duration;
                double cost = Evaluate(template, frame, x0, mass0, trialPitch, pitchRate, yawRate, target, coastOpt,
                    scratch, maxDuration, ref trialYaw, ref trialDuration, ref shots, out InnerResult trial);
                if (trial.Converged)
                {
                    best = cost;
                    pitch = trialPitch;
                    inner = trial;
                    yaw = trialYaw;
                    duration = trialDuration;
                }
            }
        }

        // When no pitch converged, the result keeps the guess parameters with the miss and shot of
        // the solve at the guess pitch, and Converged stays false.
        if (!inner.Converged)
        {
            result.Shot = inner.Shot;
            result.MissM = inner.MissM;
            result.Shots = shots;
            return result;
        }

        // In the pattern search the cost is the burn duration from Evaluate, and a trial is
        // accepted only when its cost is strictly lower.
        double pitchStep = Math.Max(initialPitchStepDeg, 0.25);
        double rateStep = 0.25;
        for (int sweep = 0; sweep < maxSweeps; sweep++)
        {
            bool improved = false;
            for (int side = 0; side < 2; side++)
            {
                double sign = side == 0 ? 1.0 : -1.0;
                // Pitch is clamped at minPitchDeg, and a clamped trial equal to the current pitch
                // is skipped.
                double trialPitch = Math.Max(pitch + sign * pitchStep, minPitchDeg);
                if (trialPitch == pitch)
                    continue;
                // yaw and duration are shared seeds. Every converged trial, accepted or not, moves
                // them to its solution, so the next trial starts from the latest converged burn.
                double cost = Evaluate(template, frame, x0, mass0, trialPitch, pitchRate, yawRate, target, coastOpt,
                    scratch, maxDuration, ref yaw, ref duration, ref shots, out InnerResult trial);
                if (cost < best)
                {
                    best = cost;
                    pitch = trialPitch;
                    inner = trial;
                    improved = true;
                }
            }

            // Rate trials step in degrees per second, pitch rate first and then yaw rate, each
            // from the current best values.
            if (searchRates)
            {
                for (int side = 0; side < 2; side++)
                {
                    double sign = side == 0 ? 1.0 : -1.0;
                    double cost = Evaluate(template, frame, x0, mass0, pitch, pitchRate + sign * rateStep, yawRate,
                        target, coastOpt, scratch, maxDuration, ref yaw, ref duration, ref shots, out InnerResult trial);
                    if (cost < best)
                    {
                        best = cost;
                        pitchRate += sign * rateStep;
                        inner = trial;
                        improved = true;
                    }
                }
                for (int side = 0; side < 2; side++)
                {
                    double sign = side == 0 ? 1.0 : -1.0;
                    double cost = Evaluate(template, frame, x0, mass0, pitch, pitchRate, yawRate + sign * rateStep,
                        target, coastOpt, scratch, maxDuration, ref yaw, ref duration, ref shots, out InnerResult trial);
                    if (cost < best)
                    {
                        best = cost;
                        yawRate += sign * rateStep;
                        inner = trial;
                        improved = true;
                    }
                }
            }

            // Steps halve only after a sweep with no improvement. From 8° the pitch step runs 8,
            // 4, 2, 1, 0.5, 0.25, and halving below 0.25 ends the search, as does reaching
            // maxSweeps.
            if (!improved)
            {
                pitchStep *= 0.5;
                rateStep *= 0.5;
                if (pitchStep < 0.25)
                    break;
            }
        }

        // Here inner is always converged: the scan guarantees a converged start, and inner is only
        // replaced by converged trials.
        result.Converged = inner.Converged;
        result.Parameters = new BurnParameters
        {
            PitchDeg = pitch, YawDeg = inner.YawDeg,
            PitchRateDegS = pitchRate, YawRateDegS = yawRate,
            Duration = inner.Duration,
        };
        result.MissM = inner.MissM;
        result.PropellantKg = inner.Shot.PropellantUsed.V;
        result.Shot = inner.Shot;
        result.Shots = shots;
        return result;
    }

    /// <summary>Run the inner solve and return its burn duration as the cost, or infinity when it did not
    /// converge. A converged solve updates the yaw and duration seeds.</summary>
    private static double Evaluate(
        in PoweredBurnSystem template, in Frame frame, ReadOnlySpan<double> x0, double mass0,
        double pitchDeg, double pitchRate, double yawRate, ReadOnlySpan<double> target, in ImpactOptions coastOpt,
        Span<Dual> scratch, double maxDuration, ref double yawSeed, ref double durSeed, ref int shots,
        out InnerResult inner)
    {
        inner = SolveBurn(template, frame, x0, mass0, pitchDeg, pitchRate, yawRate, yawSeed, durSeed,
            target, coastOpt, scratch, maxDuration, 25.0, 12);
        // Counts three shots per iteration: the plain one and the two seeded ones. A solve that
        // converged, stalled or failed on its plain shot issued only the plain one last.
        shots += inner.Iterations * 3;
        if (inner.Converged || inner.Stalled || inner.Infeasible || inner.OutOfPropellant || inner.FlewIntoGround)
            shots -= 2;
        // Unconverged trials cost infinity and leave the seeds untouched, so they never beat a
        // finite best and never steer later trials.
        if (!inner.Converged)
            return double.PositiveInfinity;
        yawSeed = inner.YawDeg;
        durSeed = inner.Duration;
        return inner.Duration;
    }

    /// <summary>
    /// Outcome of SolveBurn: the final yaw in degrees and the duration, the last valid shot with
    /// its miss in metres, and the failure flags.
    /// </summary>
    public struct InnerResult
    {
        public bool Converged;
        public bool Infeasible;
        public bool OutOfPropellant;
        public bool FlewIntoGround;
        public bool PropellantLimited;
        public bool Stalled;
        public double YawDeg;
        public double Duration;
        public double MissM;
        public int Iterations;
        public ShotResult Shot;
    }

    /// <summary>
    /// Outcome of Solve; Parameters echo the guess when Converged is false.
    /// </summary>
    public struct SolveResult
    {
        public bool Converged;
        public BurnParameters Parameters;
        public double MissM;
        public double PropellantKg;
        /// <summary>Number of propagations the solver issued.</summary>
        public int Shots;
        public ShotResult Shot;
    }
}
