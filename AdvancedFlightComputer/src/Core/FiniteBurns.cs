/*
 * Converts an impulsive tangential delta-v into a finite burn that reaches the same goal, then
 * adds it to a flight plan. Refine dispatches on the goal kind. Circular, plane, transfer and
 * default goals go to the game's refiner. Apsis and period goals are solved here by scaling the
 * delta-v with damped Newton steps, and each step predicts the finite burn and measures the
 * resulting conic with vis-viva. Any non-finite result falls back to the impulsive inputs.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// Mod-local layer over <see cref="KSA.FiniteBurnRefiner"/> and
/// <see cref="KSA.FlightPlan.TryAddFiniteBurn"/>. Walks a tangential delta-v through the
/// actual thruster profile, then picks the last finite-burn piece of a burn out of a plan.
/// </summary>
internal static partial class FiniteBurns
{
    /// <summary>Eccentricity at or below which a target apsis is treated as a circular orbit.</summary>
    private const double CircularEccentricity = 0.001;

    /// <summary>Iteration cap for geometry targeting, before or after finite-burn halvings.</summary>
    private const int MaxIterations = 12;

    /// <summary>Maximum iterative geometry halvings per Newton solve.</summary>
    private const int MaxHalvings = 8;

    /// <summary>Scale-derivative perturbation.</summary>
    private const double ScaleStep = 0.0001;

    /// <summary>Apsis convergence window.</summary>
    private const double RadiusToleranceM = 0.1;

    /// <summary>
    /// Chooses which conic size a scaled burn is judged by. The period goal uses the semi-major
    /// axis, and the apsis goal uses whichever apsis the burn moves.
    /// </summary>
    private enum SizeQuantity
    {
        SemiMajorAxis,
        Apoapsis,
        Periapsis
    }

    private readonly record struct SizeTarget(SizeQuantity Quantity, double Value);

    /// <summary>
    /// Full-throttle burn phases of the vehicle, for finite-burn previews.
    /// </summary>
    public static ReadOnlySpan<KSA.FiniteBurnPhase> FullThrottlePhases(KSA.Vehicle vehicle)
        => PlannedBurnPhases.For(vehicle);

    /// <summary>
    /// Refines a tangential delta-v to the finite-burn version that produces the described goal.
    /// Returns the refined (time, delta-v); falls back to the inputs on failure.
    /// </summary>
    /// <param name="orbit">Pre-burn orbit being burnt against.</param>
    /// <param name="burnTime">Impulsive burn time (refined for Plane).</param>
    /// <param name="dvVlf">Tangential delta-v in the local orbital frame.</param>
    /// <param name="phases">Vehicle burn phases from <see cref="FiniteBurns.FullThrottlePhases" />.</param>
    /// <param name="goal">Target conic shape.</param>
    /// <param name="notBefore">Optional earliest allowed refined <see cref="KSA.UniverseTime"/>.</param>
    public static (KSA.UniverseTime BurnTime, double3 DvVlf) Refine(
        KSA.Orbit orbit,
        KSA.UniverseTime burnTime,
        double3 dvVlf,
        ReadOnlySpan<KSA.FiniteBurnPhase> phases,
        in FiniteBurnGoal goal,
        KSA.UniverseTime? notBefore = null)
    {
        // With no thrust in the phases, or with a zero or non-finite delta-v, there is nothing to
        // refine, so the impulsive inputs come back unchanged.
        if (!HasThrust(phases) || !IsFinite(dvVlf) || dvVlf.LengthSquared() <= 0)
            return (burnTime, dvVlf);

        // Only the plane goal moves the burn time; every other branch keeps the impulsive time.
        var refinedTime = burnTime;
        double3 refinedDv;

        switch (goal.Kind)
        {
            case FiniteBurnGoalKind.Circular:
                refinedDv = KSA.FiniteBurnRefiner.RefineToCircular(orbit, burnTime, dvVlf, phases);
                break;

            // Without a target from the caller, the plane to match is the one the impulsive burn
            // would give, and InstantOrbit is built only when PlaneTarget is null.
            case FiniteBurnGoalKind.Plane:
            {
                // A plane-match root earlier than notBefore falls back to the impulsive inputs.
                var target = goal.PlaneTarget ?? InstantOrbit(orbit, burnTime, dvVlf);
                var result = KSA.FiniteBurnRefiner.RefineToPlane(orbit, burnTime, dvVlf, phases, target);
                refinedTime = result.Item1;
                refinedDv = result.Item2;
                if (notBefore is { } earliest && refinedTime < earliest)
                    return (burnTime, dvVlf);
                break;
            }

            case FiniteBurnGoalKind.Transfer:
                refinedDv = KSA.FiniteBurnRefiner.RefineTransfer(orbit, burnTime, dvVlf, phases, goal.Arrival);
                break;

            case FiniteBurnGoalKind.Apsis:
            case FiniteBurnGoalKind.Period:
                refinedDv = RefineConicSize(orbit, burnTime, dvVlf, phases, goal.Kind);
                break;

            // SameOrbit, and any kind not listed above, refines as a transfer with no arrival
            // time.
            default:
                refinedDv = KSA.FiniteBurnRefiner.RefineTransfer(orbit, burnTime, dvVlf, phases);
                break;
        }

        // Every branch's output is checked here, so a NaN or infinite result returns the impulsive
        // burn rather than a broken one.
        if (!IsFinite(refinedDv) || !double.IsFinite(refinedTime.Seconds()))
            return (burnTime, dvVlf);

        return (refinedTime, refinedDv);
    }

    /// <summary>Rotates a VLF delta-v into CCI, falling back to identity on degenerate state.</summary>
    public static double3 VlfToCci(KSA.Orbit orbit, KSA.UniverseTime burnTime, double3 dvVlf)
    {
        // Uses the same rotation as RefineConicSize and InstantOrbit, so all three agree on the
        // frame.
        var state = orbit.GetStateVectorsAt(burnTime);
        var rotation = KSA.QuaternionEx.OrIdentity(state.GetVlf2ParentCci());
        return KSA.Double3Ex.Transform(dvVlf, rotation);
    }

    /// <summary>
    /// Adds a finite-burn piece to <paramref name="plan"/> and returns the new
    /// post-burn conic, or <c>null</c> if the burn could not be added.
    /// </summary>
    public static KSA.PatchedConic? TryAddFiniteBurn(
        KSA.FlightPlan plan,
        KSA.PatchedConic prePatch,
        KSA.UniverseTime burnTime,
        double3 dvVlf,
        ReadOnlySpan<KSA.FiniteBurnPhase> phases,
        out bool impacted)
    {
        // Set before any early return, so callers always get a defined value.
        impacted = false;
        if (prePatch.PrimaryBody is null) return null;

        if (!plan.TryAddFiniteBurn(burnTime, dvVlf, prePatch, phases, ref impacted)) return null;

        // The trailing patch that has a burn trajectory is taken as the piece just added.
        return LastBurnPiece(plan);
    }

    /// <summary>Finds the trailing burn piece of a plan, or <c>null</c> if the plan has none.</summary>
    public static KSA.PatchedConic? LastBurnPiece(KSA.FlightPlan plan)
    {
        // Scanning backwards returns the latest burn. A plan with no patches, or with no burn,
        // yields null.
        for (int i = plan.Patches.Count - 1; i >= 0; i--)
        {
            if (plan.Patches[i].BurnTrajectory.HasValue) return plan.Patches[i];
        }
        return null;
    }

    /// <summary>
    /// Scales the delta-v so the finite burn reaches the impulsive burn's semi-major axis
    /// (period goal) or the apsis it moves (apsis goal), by damped Newton steps on the scale;
    /// falls back to <see cref="KSA.FiniteBurnRefiner.RefineToCircular"/> for a near-circular
    /// apsis goal.
    /// </summary>
    private static double3 RefineConicSize(
        KSA.Orbit orbit,
        KSA.UniverseTime burnTime,
        double3 dvVlf,
        ReadOnlySpan<KSA.FiniteBurnPhase> phases,
        FiniteBurnGoalKind kind)
    {
        // The impulsive post-burn state fixes the target size: position at the burn, plus velocity
        // with the delta-v rotated into CCI.
        var mu = orbit.Parent.Mu;
        var pre = orbit.GetStateVectorsAt(burnTime);
        var burnedVelocity = pre.VelocityCci
            + KSA.Double3Ex.Transform(dvVlf, KSA.QuaternionEx.OrIdentity(pre.GetVlf2ParentCci()));
        // If even the impulsive result is not a bound ellipse, there is no size to aim at, so the
        // transfer refiner takes over.
        if (!TryConicSize(mu, pre.PositionCci, burnedVelocity, out var requiredSemiMajorAxis, out var preEccentricity))
            return KSA.FiniteBurnRefiner.RefineTransfer(orbit, burnTime, dvVlf, phases);

        SizeTarget target;
        if (kind == FiniteBurnGoalKind.Period)
        {
            // A period target has no eccentricity threshold; an already-circular orbit can
            // still need its semi-major axis corrected in place.
            target = new SizeTarget(SizeQuantity.SemiMajorAxis, requiredSemiMajorAxis);
        }
        else
        {
            // Below this eccentricity both apsides sit near the burn radius and the selection
            // below would be ill defined, so the circular refiner is used instead.
            if (preEccentricity < CircularEccentricity)
                return KSA.FiniteBurnRefiner.RefineToCircular(orbit, burnTime, dvVlf, phases);

            // The apsis farther from the burn radius is the one the burn moves; aim at it.
            var preRadius = pre.PositionCci.Length();
            // Example: a = 7000 km and e = 0.1 give an apoapsis of 7700 km and a periapsis of 6300
            // km. Burning at r = 6300 km, the distances are 1400 km and 0 km, so the apoapsis is
            // targeted; equal distances also pick the apoapsis.
            double apoapsis = requiredSemiMajorAxis * (1.0 + preEccentricity);
            double periapsis = requiredSemiMajorAxis * (1.0 - preEccentricity);
            target = Math.Abs(apoapsis - preRadius) >= Math.Abs(periapsis - preRadius)
                ? new SizeTarget(SizeQuantity.Apoapsis, apoapsis)
                : new SizeTarget(SizeQuantity.Periapsis, periapsis);
        }

        // The 0.1 m floor dominates for ordinary orbits, since 7.7e6 m × 1e-12 is far smaller. The
        // relative term only exceeds it beyond 1e11 m.
        var tolerance = Math.Max(RadiusToleranceM, 1e-12 * target.Value);
        // The scale multiplies the whole delta-v vector, so the direction is kept and only the
        // magnitude is solved for.
        double scale = 1.0;
        double miss = SizeMiss(orbit, burnTime, dvVlf, scale, phases, mu, target);
        for (int iter = 0; iter < MaxIterations && Math.Abs(miss) > tolerance; iter++)
        {
            // Forward-difference slope of the miss with respect to scale; it costs one extra
            // finite-burn prediction per iteration.
            var dMiss = (SizeMiss(orbit, burnTime, dvVlf, scale + ScaleStep, phases, mu, target) - miss) / ScaleStep;
            // An infinite miss, such as a hyperbolic result at the starting scale, makes this
            // slope non-finite and ends the search with the scale reached so far.
            if (!double.IsFinite(dMiss) || dMiss == 0) break;

            var step = -miss / dMiss;
            bool improved = false;
            // Backtracking accepts the Newton step only if it shrinks the miss. Otherwise the step
            // is halved, down to one 128th of the full step on the eighth try.
            for (int halving = 0; halving < MaxHalvings; halving++)
            {
                var candidateScale = scale + step;
                var candidateMiss = SizeMiss(orbit, burnTime, dvVlf, candidateScale, phases, mu, target);
                if (Math.Abs(candidateMiss) < Math.Abs(miss))
                {
                    scale = candidateScale;
                    miss = candidateMiss;
                    improved = true;
                    break;
                }
                step *= 0.5;
            }
            // If no halved step helps, the solve stops rather than accept a worse scale.
            if (!improved) break;
        }

        // Returns the best scale found, even when the tolerance was not reached within
        // MaxIterations.
        return dvVlf * scale;
    }

    /// <summary>Signed miss between the post-burn selected apsis and the target value.</summary>
    private static double SizeMiss(
        KSA.Orbit orbit,
        KSA.UniverseTime burnTime,
        double3 dvVlf,
        double scale,
        ReadOnlySpan<KSA.FiniteBurnPhase> phases,
        double mu,
        SizeTarget target)
    {
        // Each call runs a full finite-burn prediction with the scaled delta-v, so the solve costs
        // several predictions per iteration.
        var result = KSA.FiniteBurnPredictor.Predict(orbit, burnTime, dvVlf * scale, phases);
        if (!TryConicSize(mu, result.PositionCci, result.VelocityCci,
            out var sma, out var ecc))
            // A hyperbolic transient during iteration must not converge onto the target.
            return double.PositiveInfinity;
        // Uses the same apsis formulas as the target, so the miss is zero exactly when the chosen
        // quantity matches.
        var achieved = target.Quantity switch
        {
            SizeQuantity.Apoapsis => sma * (1.0 + ecc),
            SizeQuantity.Periapsis => sma * (1.0 - ecc),
            _ => sma,
        };
        return achieved - target.Value;
    }

    /// <summary>Semi-major axis and eccentricity of a CCI state, or
    /// <c>false</c> for non-elliptical (hyperbolic or degenerate) states.</summary>
    private static bool TryConicSize(
        double mu,
        double3 positionCci,
        double3 velocityCci,
        out double semiMajorAxisMeters,
        out double eccentricity)
    {
        semiMajorAxisMeters = double.NaN;
        eccentricity = double.NaN;

        var r = positionCci.Length();
        // The negated comparisons also reject a NaN radius or mu.
        if (!(r > 0) || !(mu > 0)) return false;

        // Vis-viva gives 1/a = 2/r − v²/μ. A non-positive value means an escape or parabolic
        // state, which has no ellipse.
        var invSma = 2.0 / r - velocityCci.LengthSquared() / mu;
        if (!(invSma > 0)) return false;

        semiMajorAxisMeters = 1.0 / invSma;
        var h = double3.Cross(positionCci, velocityCci).Length();
        // Follows from h² = μa(1 − e²). The clamp keeps rounding from putting a negative value
        // under the root for near-circular states.
        eccentricity = Math.Sqrt(Math.Max(0.0, 1.0 - h * h / (mu * semiMajorAxisMeters)));
        return double.IsFinite(semiMajorAxisMeters) && double.IsFinite(eccentricity);
    }

    /// <summary>Impulsive-at-state orbit used when the caller doesn’t supply a plane reference.</summary>
    private static KSA.Orbit InstantOrbit(KSA.Orbit orbit, KSA.UniverseTime burnTime, double3 dvVlf)
    {
        var state = orbit.GetStateVectorsAt(burnTime);
        // Position is unchanged and the full delta-v is added to the velocity at once, giving the
        // orbit an impulsive burn would leave.
        return KSA.Orbit.CreateFromStateCci(
            orbit.Parent,
            burnTime,
            state.PositionCci,
            state.VelocityCci + KSA.Double3Ex.Transform(dvVlf, KSA.QuaternionEx.OrIdentity(state.GetVlf2ParentCci())),
            orbit.OrbitLineColor);
    }

    private static bool IsFinite(double3 v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>Whether any phase gives thrust for some time, so a finite burn can be flown.</summary>
    public static bool HasThrust(ReadOnlySpan<KSA.FiniteBurnPhase> phases)
    {
        foreach (var phase in phases)
            if (phase.Thrust > 0f && phase.Duration > 0) return true;
        return false;
    }
}
