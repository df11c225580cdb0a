/*
 * Tunes a planned burn's delta-v, and for plane goals its start time, so that the finite-length
 * burn reaches the chosen goal. Callers take the throttle table from FullThrottlePhases and pass
 * it to Refine, which picks a correction by goal kind. Most kinds go to FiniteBurnRefiner, while
 * apsis and period goals use a local search that rescales the delta-v against FiniteBurnPredictor
 * results. Whenever the input or the result is not finite, the unrefined burn comes back.
 * TryAddFiniteBurn then commits a burn to the plan, and LastBurnPiece finds the leg that follows
 * it.
 */
using System;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
///     finite burn code.
///     
///     asks for the stock throttle table from <see cref="FlightComputer.GetFullThrottlePhases"/> rather than rebuilding
///     it from engine nozzles, then runs the reentrant <see cref="FiniteBurnRefiner"/> and
///     <see cref="FiniteBurnPredictor"/> on that table. 
///     
///     add possible burn goals here.
/// </summary>
internal static partial class FiniteBurns
{
    /// <summary>
    ///     a basically circular orbit falls back to the circular correction.
    /// </summary>
    private const double CircularEccentricity = 1e-3;

    // secant step on a scalar miss, with the same halving backtrack the
    // stock magnitude refiner uses, so the peak-thrust ramp cannot blow it up.
    private const int MaxIterations = 12;
    /// <summary>
    /// A rejected step is halved before retrying, so the eighth and last trial uses one 128th of
    /// the first step.
    /// </summary>
    private const int MaxHalvings = 8;
    /// <summary>
    /// Forward-difference increment on the dimensionless delta-v scale: the slope is measured from
    /// a burn 0.01% larger.
    /// </summary>
    private const double ScaleStep = 1e-4;
    /// <summary>
    /// Floor on the stop tolerance, in metres, used by the apsis and period search.
    /// </summary>
    private const double RadiusToleranceM = 0.1;

    /// <summary>
    /// The same table goes to both Refine and TryAddFiniteBurn, so predictions and the committed
    /// burn use one thrust model.
    /// </summary>
    public static ReadOnlySpan<FiniteBurnPhase> FullThrottlePhases(Vehicle vehicle) =>
        vehicle.FlightComputer.GetFullThrottlePhases();

    /// <summary>
    ///  Refines a spent-delta-v burn onto a <see cref="FiniteBurnGoal"/> from the
    ///  stock full throttle phase table. Each correction is reentrant: it predicts through
    ///  candidate burns by direct integration instead of mutating
    ///   the live orbit, so it may run on a background copy.
    /// </summary>
    public static (UniverseTime BurnTime, double3 DvVlf) Refine(
        Orbit orbit,
        UniverseTime burnTime,
        double3 dvVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        in FiniteBurnGoal goal,
        UniverseTime? notBefore = null)
    {
        // Nothing to refine when the phases give no thrust per HasThrust, or the delta-v is
        // non-finite or zero; the input passes through unchanged.
        if (!HasThrust(phases) || !IsFinite(dvVlf) || dvVlf.LengthSquared() <= 0.0)
        {
            return (burnTime, dvVlf);
        }

        // Only the plane correction can move the burn, so every other kind returns the original
        // start time.
        var refinedTime = burnTime;
        double3 refined;

        switch (goal.Kind)
        {
            case FiniteBurnGoalKind.Circular:
                refined = FiniteBurnRefiner.RefineToCircular(orbit, burnTime, dvVlf, phases);
                break;
            case FiniteBurnGoalKind.Plane:
            {
                // Without a given target, the plane is taken from the impulsive post-burn orbit,
                // so the finite burn is steered to the plane an instant burn would reach.
                var burn = FiniteBurnRefiner.RefineToPlane(
                    orbit, burnTime, dvVlf, phases, goal.PlaneTarget ?? InstantOrbit(orbit, burnTime, dvVlf));
                refinedTime = burn.BurnTime;
                refined = burn.DvVlf;
                // The notBefore limit is only checked here, since only this branch changes the
                // time.
                if (notBefore.HasValue && refinedTime < notBefore.Value)
                {
                    // refinement moved the burn earlier than allowed,
                    // so keep the unrefined burn.
                    return (burnTime, dvVlf);
                }

                break;
            }
            case FiniteBurnGoalKind.Transfer:
                refined = FiniteBurnRefiner.RefineTransfer(orbit, burnTime, dvVlf, phases, goal.Arrival);
                break;
            case FiniteBurnGoalKind.Apsis:
            case FiniteBurnGoalKind.Period:
                refined = RefineConicSize(orbit, burnTime, dvVlf, phases, goal.Kind);
                break;
            // SameOrbit and any unhandled kind land here: a transfer refinement with no arrival
            // time.
            default:
                refined = FiniteBurnRefiner.RefineTransfer(orbit, burnTime, dvVlf, phases);
                break;
        }

        // Last guard: a NaN or infinite vector or time from any branch throws away the whole
        // refinement, not just the bad part.
        return IsFinite(refined) && double.IsFinite(refinedTime.Seconds())
            ? (refinedTime, refined)
            : (burnTime, dvVlf);
    }

    /// <summary>
    ///     the stock VLF burn delta-v rotated into the state's parent inertial frame, the frame the refiners take.
    /// </summary>
    public static double3 VlfToCci(Orbit orbit, UniverseTime burnTime, double3 dvVlf)
    {
        var state = orbit.GetStateVectorsAt(burnTime);
        // A rotation only, so the delta-v keeps its length and changes frame from VLF to the
        // parent CCI at the burn's state.
        return Double3Ex.Transform(dvVlf, QuaternionEx.OrIdentity(state.GetVlf2ParentCci()));
    }

    /// <summary>
    ///     Adds a finite burn and returns the post-burn leg, or null when the burn
    ///   could not be placed (for example its full magnitude impacts the planet).
    /// </summary>
    public static PatchedConic? TryAddFiniteBurn(
        FlightPlan plan,
        PatchedConic prePatch,
        UniverseTime burnTime,
        double3 dvVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        out bool impacted)
    {
        impacted = false;
        // Without a primary body nothing is added to the plan and impacted stays false.
        if (prePatch.PrimaryBody == null)
        {
            return null;
        }

        // The plan sets impacted through the ref. On success the new leg is found by scanning, not
        // by position.
        return plan.TryAddFiniteBurn(burnTime, dvVlf, prePatch, phases, ref impacted)
            ? LastBurnPiece(plan)
            : null;
    }

    /// <summary>
    ///     The post-burn leg of a burn just added to the plan, found by its burn trajectory rather than by index,
    ///     since the closing deceleration leg the planner appends lands at the end.
    /// </summary>
    public static PatchedConic? LastBurnPiece(FlightPlan plan)
    {
        // Scans from the end, so the first patch with a burn trajectory is the newest burn leg;
        // null if the plan holds no burn.
        for (var i = plan.Patches.Count - 1; i >= 0; i--)
        {
            if (plan.Patches[i].BurnTrajectory.HasValue)
            {
                return plan.Patches[i];
            }
        }

        return null;
    }

    /// <summary>
    ///     Refines the delta-v size so the predicted post-burn orbit hits the targeted
    ///     apoapsis or periapsis radius, by a secant search on the scalar size miss.
    ///     The target is measured from the impulsive post-burn orbit, so this holds
    ///     the burn's own apsis fixed. A basically circular orbit falls back to the
    ///     circular correction.
    /// </summary>
    private static double3 RefineConicSize(
        Orbit orbit,
        UniverseTime burnTime,
        double3 dvVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        FiniteBurnGoalKind kind)
    {
        var mu = orbit.Parent.Mu;
        var preState = orbit.GetStateVectorsAt(burnTime);
        // Impulsive post-burn velocity: the pre-burn velocity plus the rotated delta-v, all at one
        // instant.
        var postVelocity = preState.VelocityCci
                           + Double3Ex.Transform(dvVlf, QuaternionEx.OrIdentity(preState.GetVlf2ParentCci()));
        if (!TryConicSize(mu, preState.PositionCci, postVelocity, out var currentSma, out var currentEcc))
        {
            // An impulsive result that is not a closed ellipse has no apsis or period to hold, so
            // the general transfer refinement is used instead.
            return FiniteBurnRefiner.RefineTransfer(orbit, burnTime, dvVlf, phases);
        }

        SizeTarget target;
        if (kind == FiniteBurnGoalKind.Period)
        {
            // Period depends only on the semi-major axis, so holding the impulsive axis holds the
            // period.
            target = new SizeTarget(SizeQuantity.SemiMajorAxis, currentSma);
        }
        else
        {
            if (currentEcc < CircularEccentricity)
            {
                // Below 1e-3 eccentricity the two apses are nearly equal and the choice below
                // would be unstable.
                return FiniteBurnRefiner.RefineToCircular(orbit, burnTime, dvVlf, phases);
            }

            // the apsis farther from the post-burn radius is the one this burn controls
            var radius = preState.PositionCci.Length();
            // Example: axis 7000 km, eccentricity 0.1 gives apoapsis 7700 km and periapsis 6300
            // km. Burning at radius 6300 km, the apoapsis is 1400 km away against 0, so it becomes
            // the target.
            var apoapsis = currentSma * (1.0 + currentEcc);
            var periapsis = currentSma * (1.0 - currentEcc);
            target = Math.Abs(apoapsis - radius) >= Math.Abs(periapsis - radius)
                ? new SizeTarget(SizeQuantity.Apoapsis, apoapsis)
                : new SizeTarget(SizeQuantity.Periapsis, periapsis);
        }

        // a tenth of a metre, or a relative 1e-12 on very large targets.
        var tolerance = Math.Max(RadiusToleranceM, 1e-12 * target.Value);

        // The scale multiplies the whole vector, so the search keeps the burn direction and
        // changes only its size.
        var scale = 1.0;
        // At scale 1 the finite burn misses the impulsive target by however much the burn's length
        // shifts the result.
        var miss = SizeMiss(orbit, burnTime, dvVlf, scale, phases, mu, target);
        // The stop tolerance is 0.1 m up to a 1e11 m target, and grows above it: a 1e12 m target
        // allows 1 m.
        for (var iteration = 0; iteration < MaxIterations && Math.Abs(miss) > tolerance; iteration++)
        {
            var slope = (SizeMiss(orbit, burnTime, dvVlf, scale + ScaleStep, phases, mu, target) - miss) / ScaleStep;
            // An infinite miss from an unclosed orbit makes the slope infinite or NaN, which also
            // ends the search.
            if (!double.IsFinite(slope) || slope == 0.0)
            {
                break;
            }

            // Newton step: a 2000 m miss with slope 4e7 m per unit scale gives step -5e-5, so
            // scale 0.99995.
            var step = -miss / slope;
            var accepted = false;
            for (var halving = 0; halving < MaxHalvings; halving++)
            {
                var trial = scale + step;
                var trialMiss = SizeMiss(orbit, burnTime, dvVlf, trial, phases, mu, target);
                // Only a strictly smaller miss is accepted, so infinite trial misses are always
                // rejected.
                if (Math.Abs(trialMiss) < Math.Abs(miss))
                {
                    scale = trial;
                    miss = trialMiss;
                    accepted = true;
                    break;
                }

                step *= 0.5;
            }

            // No halving helped, so more iterations from the same point would repeat the same
            // trials.
            if (!accepted)
            {
                break;
            }
        }

        // If no step was ever accepted, the scale is still 1 and the original delta-v returns.
        return dvVlf * scale;
    }

    /// <summary>
    ///     Predicted post-burn size miss at a delta-v scale.
    /// </summary>
    private static double SizeMiss(
        Orbit orbit,
        UniverseTime burnTime,
        double3 dvVlf,
        double scale,
        ReadOnlySpan<FiniteBurnPhase> phases,
        double mu,
        SizeTarget target)
    {
        // Each call runs a full finite-burn prediction, and each iteration makes at least two.
        var result = FiniteBurnPredictor.Predict(orbit, burnTime, dvVlf * scale, phases);
        if (!TryConicSize(mu, result.PositionCci, result.VelocityCci, out var sma, out var ecc))
        {
            // a candidate that does not close an orbit misses everything
            return double.PositiveInfinity;
        }

        switch (target.Quantity)
        {
            case SizeQuantity.Apoapsis:
                // Signed miss: positive when the predicted apsis or axis is larger than the
                // target.
                return sma * (1.0 + ecc) - target.Value;
            case SizeQuantity.Periapsis:
                return sma * (1.0 - ecc) - target.Value;
            default:
                return sma - target.Value;
        }
    }

    /// <summary>
    ///     Semi major axis and eccentricity from a single CCI state, or false past
    ///     escape.
    /// </summary>
    private static bool TryConicSize(
        double mu,
        double3 positionCci,
        double3 velocityCci,
        out double sma,
        out double ecc)
    {
        sma = double.NaN;
        ecc = double.NaN;
        var radius = positionCci.Length();
        // The negated comparisons also reject NaN radius or mu.
        if (!(radius > 0.0) || !(mu > 0.0))
        {
            return false;
        }

        // Vis-viva, 1/a = 2/r - v²/mu. Zero or below means parabolic or hyperbolic, which has no
        // finite ellipse.
        var energyTerm = 2.0 / radius - velocityCci.LengthSquared() / mu;
        if (!(energyTerm > 0.0))
        {
            return false;
        }

        sma = 1.0 / energyTerm;
        var h = double3.Cross(positionCci, velocityCci).Length();
        // e = sqrt(1 - h²/(mu a)), clamped at zero against rounding. A circular state with v² =
        // mu/r gives a = r and h² = mu r, so e = 0.
        ecc = Math.Sqrt(Math.Max(0.0, 1.0 - h * h / (mu * sma)));
        return double.IsFinite(sma) && double.IsFinite(ecc);
    }

    /// <summary>
    ///   The pre-burn orbit with the delta-v folded into its state, the frame-free orbit a plane correction compares against.
    /// </summary>
    private static Orbit InstantOrbit(Orbit orbit, UniverseTime burnTime, double3 dvVlf)
    {
        var stateVectors = orbit.GetStateVectorsAt(burnTime);
        // Builds a new orbit at the burn time from the impulsive post-burn state and leaves the
        // input orbit unchanged. It also keeps the input's line color.
        return Orbit.CreateFromStateCci(
            orbit.Parent,
            burnTime,
            stateVectors.PositionCci,
            stateVectors.VelocityCci + Double3Ex.Transform(dvVlf, QuaternionEx.OrIdentity(stateVectors.GetVlf2ParentCci())),
            orbit.OrbitLineColor);
    }

    private static bool IsFinite(double3 v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>
    ///     What the conic correction drives: a size measured off the
    ///     post-burn state.
    /// </summary>
    private readonly record struct SizeTarget(SizeQuantity Quantity, double Value);

    /// <summary>
    /// Selects which of the orbit's sizes SizeMiss measures against the target value.
    /// </summary>
    private enum SizeQuantity
    {
        SemiMajorAxis,
        Apoapsis,
        Periapsis
    }
}
