/*
 * Shoots one boostback arc: the burn is integrated with RK4 on the steered PoweredBurnSystem in
 * equal steps, the coast after cutoff runs on a DragCoastSystem built from the template's coast
 * fields, and ImpactPredictor finds the impact. The impact is turned into the frame fixed to the
 * ground at ignition and split against the target into downrange and crossrange misses. Every
 * step is in Dual arithmetic, so a seeded pitch, yaw, rate or duration reaches the misses.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

public static partial class BoostbackShooter
{
    /// <summary>
    /// One powered arc of <paramref name="duration"/> seconds in <paramref name="nodes"/> RK4
    /// steps from the state <paramref name="x0"/> (position, velocity) and mass
    /// <paramref name="mass0"/>, then the free coast to impact. <paramref name="target"/> is the
    /// aim point in the frame fixed to the ground at ignition; the impact is compared against it
    /// there. Angles in radians. <paramref name="scratch"/> holds at least
    /// <see cref="ScratchLength"/> values.
    /// </summary>
    public static ShotResult ShootAt(
        in PoweredBurnSystem template, in Frame frame, ReadOnlySpan<double> x0, double mass0,
        Dual pitch, Dual yaw, Dual pitchRate, Dual yawRate, Dual duration,
        ReadOnlySpan<double> target, in ImpactOptions coastOpt, Span<Dual> scratch, int nodes)
    {
        if (x0.Length < 6)
            throw new ArgumentException($"Expected 6 states, got {x0.Length}.", nameof(x0));
        if (target.Length < 3)
            throw new ArgumentException($"Expected 3 target components, got {target.Length}.", nameof(target));
        if (scratch.Length < ScratchLength)
            throw new ArgumentException($"scratch must be at least {ScratchLength} long.", nameof(scratch));

        var shot = new ShotResult();
        // A negative or non-finite duration has no arc to fly.
        if (!(duration.V >= 0.0) || !double.IsFinite(duration.V) || !(mass0 > 0.0))
        {
            shot.Infeasible = true;
            return shot;
        }
        // The mass state must stay positive over the burn; the thrust divides by it.
        if (!(mass0 - template.MassFlow * duration.V > 0.0))
        {
            shot.OutOfPropellant = true;
            return shot;
        }

        // One stepper and two burn states, then the predictor's own scratch and the coast start.
        var stepper = scratch.Slice(0, 5 * PoweredBurnSystem.N);
        var cur = scratch.Slice(35, PoweredBurnSystem.N);
        var next = scratch.Slice(42, PoweredBurnSystem.N);
        var coastScratch = scratch.Slice(49, ImpactPredictor.ScratchLength);
        var coastStart = scratch.Slice(97, ImpactPredictor.N);

        PoweredBurnSystem burn = template;
        SteeringVectors(frame, pitch, yaw, pitchRate, yawRate,
            out burn.Lx, out burn.Ly, out burn.Lz, out burn.Dx, out burn.Dy, out burn.Dz);

        for (int i = 0; i < 6; i++) cur[i] = new Dual(x0[i], 0.0);
        cur[6] = new Dual(mass0, 0.0);

        // Equal steps; the step length is Dual, so the duration's seed reaches every node. The
        // steering law L + D·t runs on the same clock, from zero at ignition.
        int steps = Math.Max(nodes, 1);
        Dual h = duration / steps;
        Dual t = new Dual(0.0, 0.0);
        for (int k = 0; k < steps; k++)
        {
            Rk4.Step(in burn, t, cur, h, next, stepper);
            for (int i = 0; i < 3; i++)
                if (!double.IsFinite(next[i].V) || !double.IsFinite(next[3 + i].V))
                {
                    shot.Infeasible = true;
                    return shot;
                }
            // Only the nodes are checked against the surface, as the predictor does.
            if (Math.Sqrt(next[0].V * next[0].V + next[1].V * next[1].V + next[2].V * next[2].V) <= coastOpt.TargetRadius)
            {
                shot.FlewIntoGround = true;
                return shot;
            }
            next.CopyTo(cur);
            t += h;
        }

        Dual massCut = cur[6];
        Dual rCut = Dual.Sqrt(cur[0] * cur[0] + cur[1] * cur[1] + cur[2] * cur[2]);
        shot.CutoffAltitude = rCut - template.MeanRadius;
        shot.CutoffSpeed = Dual.Sqrt(cur[3] * cur[3] + cur[4] * cur[4] + cur[5] * cur[5]);
        shot.PropellantUsed = mass0 - massCut;

        // The coast flies the same body without thrust: area over the cutoff mass, the glide
        // angle of attack with its lift table, and the body table with the roll reference. The
        // roll reference is fixed to the ground at ignition, so its clock starts at the cutoff.
        var coast = new DragCoastSystem
        {
            Mu = template.Mu,
            OmegaZ = template.OmegaZ,
            MeanRadius = template.MeanRadius,
            AreaOverMass = template.ReferenceArea / massCut,
            Alpha = template.GlideAlpha,
            Table = template.Table,
            LiftTable = template.LiftTable,
            Atmosphere = template.Atmosphere,
            BodyAero = template.BodyAero,
            RollRefX = template.RollRefX,
            RollRefY = template.RollRefY,
            RollRefZ = template.RollRefZ,
            RollRefTime = duration,
        };
        cur.Slice(0, ImpactPredictor.N).CopyTo(coastStart);
        ImpactPrediction pred = ImpactPredictor.Predict(coast, coastStart, coastOpt, coastScratch, Span<double>.Empty);
        if (!pred.Hit)
        {
            if (pred.Status == ImpactStatus.StartedBelowSurface) shot.FlewIntoGround = true;
            else shot.Infeasible = true;
            return shot;
        }
        shot.CoastTime = pred.TimeOfFlight.V;

        // The prediction's ground point is turned back over the coast; the burn adds its own
        // duration, so the point lands in the frame fixed to the ground at ignition.
        Dual theta = (-template.OmegaZ) * duration;
        Dual c = Dual.Cos(theta), s = Dual.Sin(theta);
        shot.Fx = pred.Fx * c - pred.Fy * s;
        shot.Fy = pred.Fx * s + pred.Fy * c;
        shot.Fz = pred.Fz;
        shot.MissX = shot.Fx - target[0];
        shot.MissY = shot.Fy - target[1];
        shot.MissZ = shot.Fz - target[2];

        // Downrange is horizontal at the target and along the track (plane normal × up);
        // crossrange is the horizontal part of the plane normal, up × downrange.
        double tr = Math.Sqrt(target[0] * target[0] + target[1] * target[1] + target[2] * target[2]);
        double ux = target[0] / tr, uy = target[1] / tr, uz = target[2] / tr;
        double dx = frame.Sy * uz - frame.Sz * uy, dy = frame.Sz * ux - frame.Sx * uz, dz = frame.Sx * uy - frame.Sy * ux;
        double dl = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (!(dl > 1e-9))
        {
            // The plane normal points at the target: no track direction there.
            shot.Infeasible = true;
            return shot;
        }
        dx /= dl; dy /= dl; dz /= dl;
        double cx = uy * dz - uz * dy, cy = uz * dx - ux * dz, cz = ux * dy - uy * dx;
        shot.MissDownrange = shot.MissX * dx + shot.MissY * dy + shot.MissZ * dz;
        shot.MissCrossrange = shot.MissX * cx + shot.MissY * cy + shot.MissZ * cz;
        shot.Valid = double.IsFinite(shot.MissDownrange.V) && double.IsFinite(shot.MissCrossrange.V);
        shot.Infeasible = !shot.Valid;
        return shot;
    }
}
