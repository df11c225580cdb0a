namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Integration control for <see cref="ImpactPredictor.Predict"/>.
/// The default value leaves the target radius 0, which Predict rejects —
/// use <see cref="Default"/>.
/// </summary>
public struct ImpactOptions
{
    public double TargetRadius;
    /// <summary>Step size above the dense atmosphere.</summary>
    public double StepVacuum;
    /// <summary>Step size in the dense atmosphere.</summary>
    public double StepAir;
    /// <summary>Time horizon, in the entry dual's own units.</summary>
    public double MaxTime;
    /// <summary>Hard step ceiling.</summary>
    public int MaxSteps;
    /// <summary>Record every this-many steps (≤0 disables capture).</summary>
    public int PathStride;

    /// <summary>Defaults: vacuum 8 / air 1 / horizon 3600 / 20000 steps / stride 4.</summary>
    public static ImpactOptions Default(double targetRadius) => new()
    {
        TargetRadius = targetRadius, StepVacuum = 8.0, StepAir = 1.0,
        MaxTime = 3600.0, MaxSteps = 20000, PathStride = 4,
    };
}

/// <summary>Result of an impact prediction.</summary>
public struct ImpactPrediction
{
    public ImpactStatus Status;
    public Dual TimeOfFlight;
    /// <summary>Inertial impact position.</summary>
    public Dual Rx, Ry, Rz;
    /// <summary>Planet-fixed impact position.</summary>
    public Dual Fx, Fy, Fz;
    /// <summary>Inertial impact velocity.</summary>
    public Dual Vx, Vy, Vz;
    public int Steps;
    public int PathPoints;
    public double MinAltitude;

    public readonly bool Hit => Status == ImpactStatus.Impact;
}

/// <summary>
/// Integrates an entry state with <see cref="DragCoastSystem"/> until it
/// reaches the target radius; on a surface crossing the impact point
/// (inertial and planet-fixed) and time of flight carry the Dual
/// derivative of whatever input was seeded. No heap allocation; throws
/// only on wrongly sized state or scratch spans.
/// </summary>
public static class ImpactPredictor
{
    /// <summary>State slots: rx,ry,rz,vx,vy,vz.</summary>
    public const int N = 6;

    /// <summary>Newton iterations for the surface-crossing refinement.</summary>
    private const int RefineIterations = 3;

    /// <summary>
    /// Scratch keeps the method allocation-free: 30 Duals of RK4 workspace,
    /// then three 6-Dual slots — current (30), next (36), trial step (42).
    /// </summary>
    public const int ScratchLength = 48;

    /// <summary>Path capture: per recorded point, rx, ry, rz, t.
    /// Callers allocate their own workspace.</summary>
    public const int PathStrideDoubles = 4;

    private static readonly double FineStepDensityRatio = System.Math.Exp(-8.0);

    public static ImpactPrediction Predict(
        in DragCoastSystem sys, System.ReadOnlySpan<Dual> x0,
        in ImpactOptions opt, System.Span<Dual> scratch, System.Span<double> path)
    {
        var p = new ImpactPrediction { Status = ImpactStatus.Invalid };
        if (x0.Length != N)
            throw new System.ArgumentException($"Expected {N} states, got {x0.Length}.", nameof(x0));
        if (scratch.Length < ScratchLength)
            throw new System.ArgumentException($"scratch must be at least {ScratchLength} long.", nameof(scratch));
        if (!(opt.TargetRadius > 0.0) || !(opt.StepVacuum > 0.0) || !(opt.StepAir > 0.0)) return p;

        for (int i = 0; i < N; i++) if (!double.IsFinite(x0[i].V)) return p;

        var buf = scratch.Slice(0, 30);
        var cur = scratch.Slice(30, N);
        var nxt = scratch.Slice(36, N);
        var tmp = scratch.Slice(42, N);
        x0.CopyTo(cur);

        double rInit = Radius(cur);
        if (rInit <= opt.TargetRadius) { p.Status = ImpactStatus.StartedBelowSurface; return p; }

        // Below this altitude the air is dense enough to need the fine step.
        double threshold = sys.Atmosphere == null ? 0.0
                         : sys.Atmosphere.AltitudeAtDensity(FineStepDensityRatio * sys.Atmosphere.SeaLevelDensity);

        double minHg = rInit - opt.TargetRadius;
        int capacity = path.Length / PathStrideDoubles;
        int count = 0;
        if (capacity > 0) WritePath(path, count++, cur, 0.0);

        var t = new Dual(0.0, 0.0);
        int steps = 0;
        while (true)
        {
            if (steps >= opt.MaxSteps) { p.Status = ImpactStatus.StepLimit; break; }
            if (t.V >= opt.MaxTime) { p.Status = ImpactStatus.NoImpactWithinHorizon; break; }

            double dt = Radius(cur) - sys.MeanRadius > threshold ? opt.StepVacuum : opt.StepAir;
            if (t.V + dt > opt.MaxTime) dt = opt.MaxTime - t.V; // clamp to exact horizon

            Rk4.Step(in sys, t, cur, (Dual)dt, nxt, buf);
            steps++;
            if (!double.IsFinite(nxt[0].V) || !double.IsFinite(nxt[3].V))
            { p.Status = ImpactStatus.Invalid; break; }

            double rNext = Radius(nxt);
            minHg = System.Math.Min(minHg, rNext - opt.TargetRadius);
            if (rNext <= opt.TargetRadius)
            {
                // Newton on the length of the final step, seeded by linear
                // interpolation of the radius: the partial step is refined
                // until the state's radius equals the target radius.
                double hg = Radius(cur) - opt.TargetRadius, resid = rNext - opt.TargetRadius;
                double frac = hg / (hg - resid); // untrusted seed: a non-finite guess must not escape
                if (!double.IsFinite(frac) || frac <= 0.0 || frac >= 1.0) frac = 0.5;
                var h = new Dual(dt * frac, 0.0);
                for (int it = 0; it < RefineIterations; it++)
                {
                    Rk4.Step(in sys, t, cur, h, tmp, buf);
                    var rx = tmp[0]; var ry = tmp[1]; var rz = tmp[2];
                    Dual rad = Dual.Sqrt(rx * rx + ry * ry + rz * rz + (Dual)1e-12);
                    Dual g = rad - (Dual)opt.TargetRadius;
                    Dual gDot = (rx * tmp[3] + ry * tmp[4] + rz * tmp[5]) / rad;
                    if (System.Math.Abs(gDot.V) < 1e-6) break;
                    Dual step = h - g / gDot;
                    if (!double.IsFinite(step.V) || step.V < 0.0 || step.V > dt) break; // runaway: keep last good iterate
                    h = step;
                }

                // The accepted iterate IS the surface state; record that.
                Rk4.Step(in sys, t, cur, h, tmp, buf);
                p.Status = ImpactStatus.Impact;
                p.TimeOfFlight = t + h;
                p.Rx = tmp[0]; p.Ry = tmp[1]; p.Rz = tmp[2];
                p.Vx = tmp[3]; p.Vy = tmp[4]; p.Vz = tmp[5];
                // Planet-fixed impact point: undo the planet's rotation
                // about the z-axis over the time of flight.
                Dual thetaE = (Dual)(-sys.OmegaZ) * p.TimeOfFlight;
                Dual cosThe = Dual.Cos(thetaE), sinThe = Dual.Sin(thetaE);
                p.Fx = p.Rx * cosThe - p.Ry * sinThe;
                p.Fy = p.Rx * sinThe + p.Ry * cosThe;
                p.Fz = p.Rz;
                if (count < capacity) WritePath(path, count++, tmp, p.TimeOfFlight.V);
                break;
            }

            for (int i = N - 1; i >= 0; i--) cur[i] = nxt[i];
            t += (Dual)dt;
            if (opt.PathStride > 0 && steps % opt.PathStride == 0 && count < capacity)
                WritePath(path, count++, cur, t.V);
        }

        p.Steps = steps;
        p.PathPoints = count;
        p.MinAltitude = minHg;
        return p;
    }

    /// <summary>
    /// 3×3 impact sensitivity assembly: seeds each entry velocity component
    /// in turn and harvests the impact Duals' derivative parts. The outputs
    /// are row-major, rows (Fx,Fy,Fz) or (Rx,Ry,Rz), columns vx,vy,vz
    /// (entry state slots 3,4,5); dTofDv holds ∂TimeOfFlight/∂(vx,vy,vz).
    /// An output span shorter than 9 (9, 3) is left untouched. No heap
    /// allocation: the caller owns the workspace. The first non-impacting
    /// solve is returned as is; otherwise the first column's prediction.
    /// </summary>
    public static ImpactPrediction VelocityJacobian(
        in DragCoastSystem sys, System.ReadOnlySpan<double> x0,
        in ImpactOptions opt, System.Span<Dual> scratch,
        System.Span<double> dGroundDv, System.Span<double> dInertialDv, System.Span<double> dTofDv)
    {
        if (x0.Length != N)
            throw new System.ArgumentException($"Expected {N} states, got {x0.Length}.", nameof(x0));

        System.Span<Dual> seeded = stackalloc Dual[N];
        var baseline = default(ImpactPrediction);
        for (int col = 0; col < 3; col++)
        {
            for (int i = 0; i < N; i++)
                seeded[i] = (i == 3 + col) ? Dual.Seed(x0[i]) : new Dual(x0[i], 0.0);
            var pred = Predict(in sys, seeded, in opt, scratch, default);
            if (col == 0) baseline = pred;
            if (!pred.Hit) return pred;
            if (dGroundDv.Length >= 9) { dGroundDv[col] = pred.Fx.D; dGroundDv[3 + col] = pred.Fy.D; dGroundDv[6 + col] = pred.Fz.D; }
            if (dInertialDv.Length >= 9) { dInertialDv[col] = pred.Rx.D; dInertialDv[3 + col] = pred.Ry.D; dInertialDv[6 + col] = pred.Rz.D; }
            if (dTofDv.Length >= 3) dTofDv[col] = pred.TimeOfFlight.D;
        }
        return baseline;
    }

    private static double Radius(System.ReadOnlySpan<Dual> x)
        => System.Math.Sqrt(x[0].V * x[0].V + x[1].V * x[1].V + x[2].V * x[2].V);

    private static void WritePath(System.Span<double> path, int index, System.ReadOnlySpan<Dual> x, double t)
    {
        path[index * PathStrideDoubles] = x[0].V; path[index * PathStrideDoubles + 1] = x[1].V;
        path[index * PathStrideDoubles + 2] = x[2].V; path[index * PathStrideDoubles + 3] = t;
    }
}
