/*
 * Plans the three kinds of moon burn: the injection from a closed parking orbit, mid-course
 * corrections on the way, and the capture burn at periapsis inside the moon's sphere. TryPlan
 * scans the impulsive Lambert cost over departure and flight time, keeps the local minima, and
 * hands the cheapest affordable ones to TryAim. TryAim steers the aimed flyby altitude until the
 * flight-plan preview predicts the requested periapsis. TryPlanCorrection tries a gradient nudge
 * of the miss first and falls back on TryAim. Every plan carries the finite-thrust refinement of
 * its burn, and TryPlanCapture also propagates that refined burn through a separate flight plan
 * before accepting it.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Flyby;
using AdvancedFlightComputer.Features.MissionPlanner;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Transfer;

/// <summary>
/// Prograde injection at the parking orbit onto a Lambert transfer that meets the moon, plus the
/// aim that puts its periapsis at the requested altitude above the surface.
///
/// Candidate departures are the local minima of the impulsive cost over one and a half parking
/// revolutions, tried cheapest first among those within 125% of the Hohmann cost; the first one
/// the finite-thrust aim lands becomes the plan. Also plans mid-course corrections and the
/// capture burn at the moon.
/// </summary>
internal static class MoonInjectionPlanner
{
    /// <summary>
    /// Departures are searched over this many parking periods, sampled at StartSamples + 1 evenly
    /// spaced instants starting at notBefore.
    /// </summary>
    private const double SearchRevolutions = 1.5;
    private const int StartSamples = 144;
    private const int FlightSamples = 24;
    /// <summary>
    /// Flight times run from ShortestFlight to LongestFlight times the Hohmann time, in
    /// FlightSamples + 1 steps, so each departure gets 25 Lambert solves.
    /// </summary>
    private const double ShortestFlight = 0.45;
    private const double LongestFlight = 1.05;
    /// <summary>
    /// The fine step is one sixteenth of a coarse step, so the 33 by 33 refinement grid spans
    /// exactly one coarse step either side of a candidate.
    /// </summary>
    private const int FineSamples = 16;
    private const int MaxCandidates = 6;
    /// <summary>
    /// A candidate is dropped when its impulsive cost exceeds this multiple of the Hohmann
    /// first-burn cost.
    /// </summary>
    private const double MaxDvOverHohmann = 1.25;
    /// <summary>
    /// Each flyby side gets PeriapsisCorrections + 1 aims: the first aims straight at rp, the rest
    /// are secant steps.
    /// </summary>
    private const int PeriapsisCorrections = 4;

    /// <summary>
    /// How close to the requested periapsis the aim must land: a share of the requested altitude,
    /// never below <see cref="PeriapsisToleranceFloorM"/>.
    /// </summary>
    private const double PeriapsisTolerance = 0.03;
    /// <summary>
    /// Example: a requested altitude of 100 km gives 3% = 3000 m of tolerance; 50 km gives 1500 m,
    /// which this floor lifts to 2000 m.
    /// </summary>
    private const double PeriapsisToleranceFloorM = 2000d;
    private const double MaxCorrectionDvMs = 250d;
    /// <summary>
    /// A correction with less than an hour between burn and arrival is refused before any aim is
    /// tried.
    /// </summary>
    private const double MinCorrectionFlightS = 3600d;
    /// <summary>
    /// Speed change in m/s applied along each burn axis, in both directions, to estimate the
    /// gradient of the miss.
    /// </summary>
    private const double GradientStepMs = 0.05;
    private const int NudgeIterations = 6;
    private const int ApproachSamples = 400;
    private const double MaxCaptureApoapsisOverSphere = 0.5;
    /// <summary>
    /// Only this share of the available delta-v is ever planned for capture, leaving the rest as
    /// margin.
    /// </summary>
    private const double CaptureBudgetShare = 0.97;

    /// <summary>
    /// Returns true with the plan from the first candidate, cheapest first, that TryAim accepts;
    /// otherwise refusal holds the last reason found.
    /// </summary>
    public static bool TryPlan(
        Vehicle vehicle,
        Celestial moon,
        double periapsisAltitudeM,
        UniverseTime notBefore,
        out MoonInjection plan,
        out string refusal)
    {
        // Both out values are set before any early return.
        plan = default;
        refusal = "";

        var parking = vehicle.Orbit;
        var moonBody = moon as IParentBody;
        var parent = moonBody?.Orbit?.Parent;
        if (moonBody == null || parent == null)
        {
            refusal = "NO MOON TO FLY TO";
            return false;
        }

        // The craft must orbit the same body the moon orbits, compared by Id.
        if (parking?.Parent == null || parking.Parent.Id != parent.Id)
        {
            refusal = "CRAFT DOES NOT ORBIT " + parent.Id.ToUpperInvariant();
            return false;
        }

        // The negated comparison also rejects a NaN period.
        if (!parking.IsBound() || !(parking.Period > 0.0))
        {
            refusal = "NO CLOSED PARKING ORBIT";
            return false;
        }

        var mu = parent.Mu;
        var r1 = parking.SemiMajorAxis;
        var hohmann = LunarTransferGeometry.HohmannTime(mu, r1, moon.Orbit.SemiMajorAxis);
        var t0 = notBefore.Seconds();
        // Example: a 5400 s parking period gives an 8100 s window and 56.25 s departure steps; a
        // Hohmann time of 400000 s gives flights from 180000 s to 420000 s in 10000 s steps.
        var maxDepartureOffset = SearchRevolutions * parking.Period;
        var shortest = ShortestFlight * hohmann;
        var span = (LongestFlight - ShortestFlight) * hohmann;
        var departureStep = maxDepartureOffset / StartSamples;
        var flightStep = span / FlightSamples;

        // For each departure sample, the cheapest cost over all flight times and the flight that
        // gave it.
        var costs = new double[StartSamples + 1];
        var flights = new double[StartSamples + 1];
        for (var i = 0; i <= StartSamples; i++)
        {
            costs[i] = double.MaxValue;
            for (var j = 0; j <= FlightSamples; j++)
            {
                var flight = shortest + j * flightStep;
                var cost = TransferCost(t0 + i * departureStep, flight);
                if (cost < costs[i])
                {
                    costs[i] = cost;
                    flights[i] = flight;
                }
            }
        }

        var candidates = new List<int>();
        for (var i = 0; i <= StartSamples; i++)
        {
            // Departures where no flight gave a finite Lambert cost are skipped.
            if (costs[i] >= double.MaxValue)
            {
                continue;
            }

            // The local-minimum test is not strict, so a flat stretch yields several adjacent
            // candidates, and each end sample is compared with its single neighbour only.
            if (i != 0 && costs[i] > costs[i - 1])
            {
                continue;
            }

            if (i != StartSamples && costs[i] > costs[i + 1])
            {
                continue;
            }

            candidates.Add(i);
        }

        // Cheapest first, so the cap check below can stop at the first candidate over it.
        candidates.Sort((a, b) => costs[a].CompareTo(costs[b]));
        if (candidates.Count == 0)
        {
            refusal = "NO TRANSFER SOLUTION";
            return false;
        }

        var maximumCost = MaxDvOverHohmann * HohmannDv(mu, r1, moon.Orbit.SemiMajorAxis);
        var bestImpulseOffset = candidates[0];
        // When even the cheapest minimum is unaffordable, the refusal reports how far the moon's
        // arrival position lies out of the parking plane.
        if (costs[bestImpulseOffset] > maximumCost)
        {
            var normal = parking.GetOrbitNormalCci();
            var arrivalState = moon.Orbit.GetStateVectorsAt(new UniverseTime(t0 + bestImpulseOffset * departureStep + flights[bestImpulseOffset]));
            // Arcsine of the dot product of the orbit normal with the unit vector to the moon at
            // arrival; the clamp keeps rounding from pushing the argument outside [-1, 1] and
            // giving NaN.
            var planeOffsetRadians = Math.Asin(Math.Clamp(double3.Dot(normal, double3.Normalize(arrivalState.PositionCci)), -1d, 1d));
            var planeOffsetDegrees = planeOffsetRadians * 180d / Math.PI;
            refusal = $"{moon.Id.ToUpperInvariant()} IS {Math.Abs(planeOffsetDegrees):F0} DEG OUT OF THE PARKING PLANE AT ARRIVAL, THE INJECTION WOULD COST {costs[bestImpulseOffset]:F0} M/S. LAUNCH INTO A PLANE THAT HOLDS {moon.Id.ToUpperInvariant()}";
            return false;
        }

        // Radius from the moon's centre, compared directly with predicted periapsis radii.
        var targetPeriapsis = moonBody.MeanRadius + periapsisAltitudeM;
        var minimumSafe = moonBody.GetNearSurfaceRadius();
        // TryAim overwrites this with the most recent reason an aim failed, which becomes the
        // refusal.
        var why = "NO ENCOUNTER IN PREDICTION";

        for (var c = 0; c < Math.Min(candidates.Count, MaxCandidates); c++)
        {
            var i = candidates[c];
            // The list is sorted, so every later candidate costs at least as much.
            if (costs[i] > maximumCost)
            {
                break;
            }

            // Refine each candidate on a finer grid spanning one coarse step either side.
            var minimum = double.MaxValue;
            var bestDeparture = double.NaN;
            var bestFlight = double.NaN;
            for (var id = -FineSamples; id <= FineSamples; id++)
            {
                for (var jf = -FineSamples; jf <= FineSamples; jf++)
                {
                    // Clamped to t0, so for the first sample the earlier fine offsets all collapse
                    // onto notBefore.
                    var departureS = Math.Max(t0, t0 + i * departureStep + id * departureStep / FineSamples);
                    var flightS = flights[i] + jf * flightStep / FineSamples;
                    var cost = TransferCost(departureS, flightS);
                    // Strict comparison: among equal costs the first grid point found is kept.
                    if (cost >= minimum)
                    {
                        continue;
                    }

                    minimum = cost;
                    bestDeparture = departureS;
                    bestFlight = flightS;
                }
            }

            // Every fine point gave MaxValue, so there is no departure to aim.
            if (double.IsNaN(bestDeparture))
            {
                continue;
            }

            // The flight time is passed as a UniverseTime holding seconds of transit.
            if (TryAim(vehicle, moon, moonBody, new UniverseTime(bestDeparture), new UniverseTime(bestFlight), targetPeriapsis, minimumSafe, out plan, ref why))
            {
                return true;
            }
        }

        refusal = why;
        return false;

        // Impulsive cost of the Lambert transfer from the parking orbit to the moon's position at arrival.
        double TransferCost(double startS, double flightS)
        {
            // Non-positive and NaN flight times are rejected so the fine grid can reach past zero
            // without a Lambert solve.
            if (!(flightS > 0d))
            {
                return double.MaxValue;
            }

            var departure = parking.GetStateVectorsAt(new UniverseTime(startS));
            var target = moon.Orbit.GetStateVectorsAt(new UniverseTime(startS + flightS)).PositionCci;
            var departureVelocity = default(double3);
            var arrivalVelocity = default(double3);
            // Only the departure velocity is used: the cost counts the injection burn alone, not
            // the arrival.
            OrbitalTransfers.SuperiorLambert(mu, departure.PositionCci, target, new UniverseTime(flightS), ref departureVelocity, ref arrivalVelocity);
            var transferCost = (departureVelocity - departure.VelocityCci).Length();
            // A non-finite result becomes MaxValue so it can never win a minimum.
            return double.IsFinite(transferCost) ? transferCost : double.MaxValue;
        }
    }

    /// <summary>
    /// Steers the aimed burn altitude by secant until the predicted periapsis lands within
    /// tolerance of rp, trying each flyby side, and keeps the best safe plan with the
    /// finite-thrust refinement of its cut.
    /// </summary>
    private static bool TryAim(
        Vehicle vehicle,
        Celestial moon,
        IParentBody moonBody,
        UniverseTime start,
        UniverseTime transit,
        double rp,
        double surface,
        out MoonInjection plan,
        ref string why)
    {
        plan = default;
        var found = false;

        // Same tolerance rule as the constants above, measured on the requested altitude rp minus
        // the mean radius.
        var periapsisTolerance = Math.Max(PeriapsisToleranceFloorM, PeriapsisTolerance * (rp - moonBody.MeanRadius));
        // Each flyby side restarts the aim from rp, while the kept plan carries across sides, so
        // both sides compete.
        foreach (FlybySide side in Enum.GetValues<FlybySide>())
        {
        var burnAltitude = rp;
        var secantBurn = double.NaN;
        var secantAchieved = double.NaN;

        for (var correction = 0; correction <= PeriapsisCorrections; correction++)
        {
            // The craft, moon, departure, transit, aimed altitude and side feed the finite-thrust
            // flyby solver for this attempt.
            var outcome = FlybyTargeting.ComputeFlybyDeparture(
                vehicle,
                moon,
                start,
                transit,
                burnAltitude,
                side,
                3);
            // No solver result ends the attempts on this side.
            if (outcome.Result is not { } runtimePlan)
            {
                break;
            }

            // The patch in force at the burn time is needed by RefineDeparture below.
            var beforePatch = vehicle.FlightPlan.TryFindPatch(runtimePlan.BurnTime);
            if (beforePatch == null)
            {
                why = "NO FLIGHT-PLAN PATCH AT INJECTION";
                break;
            }

            // The preview applies the candidate burn and reads the periapsis the resulting plan
            // predicts at the moon.
            var prediction = HohmannFlybyUI.BuildPreview(
                vehicle,
                moon,
                moonBody,
                runtimePlan,
                out _,
                allowAnyConic: true);
            double periapsisRadius;
            if (prediction.Status == FlybyPredictionStatus.Available && prediction.PeriapsisRadius is { } availablePeriapsis)
            {
                periapsisRadius = availablePeriapsis;
            }
            else
            {
                // The preview's reason, uppercased with trailing periods trimmed, replaces why
                // only when it is not empty.
                why = prediction.Reason.Length > 0 ? prediction.Reason.ToUpperInvariant().TrimEnd('.') : why;
                break;
            }

            // A periapsis at or below the surface is never kept, but it still drives the secant
            // step below.
            if (!(periapsisRadius > surface))
            {
                why = "PREDICTED PERIAPSIS BELOW THE SURFACE";
            }
            else
            {
                var impulsiveMs = runtimePlan.DvVlf.Length();
                var hits = Math.Abs(periapsisRadius - rp) <= periapsisTolerance;
                var heldHit = found && Math.Abs(plan.PredictedPeriapsisRadius - rp) <= periapsisTolerance;
                // A hit replaces a held miss, a miss never replaces a held hit, and between equal
                // hit states the lower impulsive cost wins.
                if (!found || (hits && !heldHit) || (hits == heldHit && impulsiveMs < plan.ImpulsiveDvMs))
                {
                    // The plan carries the finite-thrust refinement of the cut, never the ideal
                    // impulsive vector.
                    var refinedDv = HohmannFlybyUI.RefineDeparture(vehicle, beforePatch, runtimePlan);
                    plan = new MoonInjection(
                        runtimePlan.BurnTime,
                        refinedDv,
                        impulsiveMs,
                        runtimePlan.Arrival ?? start + transit,
                        periapsisRadius,
                        side);
                    found = true;
                }
            }

            // A hit ends this side's attempts only; the next side is still tried.
            if (Math.Abs(periapsisRadius - rp) <= periapsisTolerance)
            {
                break;
            }

            // Secant step on the aimed burn altitude, with a clamped slope, kept above the surface.
            var slope = double.IsNaN(secantAchieved) || Math.Abs(periapsisRadius - secantAchieved) < 1d
                ? 1d
                : (burnAltitude - secantBurn) / (periapsisRadius - secantAchieved);
            secantBurn = burnAltitude;
            secantAchieved = periapsisRadius;
            // The clamp on slope limits each step to between 0.2 and 5 times the miss, and the
            // floor keeps the aim at least 1% above the surface radius.
            burnAltitude = Math.Max(
                surface * 1.01,
                burnAltitude + (rp - periapsisRadius) * Math.Clamp(slope, 0.2, 5.0));
        }
        }

        // True whenever any above-surface plan was kept, even one outside tolerance.
        return found;
    }

    /// <summary>
    /// The periapsis radius about the moon's centre that the current flight plan predicts, or NaN
    /// when the plan reaches no encounter.
    /// </summary>
    public static double PredictedPeriapsisRadius(Vehicle vehicle, IParentBody moonBody)
    {
        // Reads the periapsis about the moon from a fresh prediction of the vehicle's current
        // flight plan.
        return FlybyPrediction.FromPlan(vehicle.FlightPlan, moonBody).PeriapsisRadius ?? double.NaN;
    }

    /// <summary>
    /// When the plan crosses into a moon's sphere of influence, if it does.
    /// </summary>
    public static UniverseTime? SphereEntryTime(Vehicle vehicle, IParentBody moonBody)
    {
        // Returns the start of the first patch, in plan order, whose parent is the moon.
        foreach (PatchedConic patch in vehicle.FlightPlan.Patches)
        {
            if (patch.Orbit.Parent?.Id == moonBody.Id)
            {
                return patch.StartTime;
            }
        }

        return null;
    }

    /// <summary>
    /// A mid-course correction at <paramref name="burnTime"/> that puts the approach onto the
    /// requested periapsis altitude above the moon.
    ///
    /// Refused when the arrival is less than <see cref="MinCorrectionFlightS"/> after the burn, or
    /// when the correction would cost more than <see cref="MaxCorrectionDvMs"/>.
    /// </summary>
    public static bool TryPlanCorrection(
        Vehicle vehicle,
        Celestial moon,
        double periapsisAltitudeM,
        UniverseTime burnTime,
        out MoonInjection plan,
        out string refusal)
    {
        plan = default;
        refusal = "";

        var orbit = vehicle.Orbit;
        var moonBody = moon as IParentBody;
        var parent = moonBody?.Orbit?.Parent;
        // The craft must still be orbiting the moon's parent, so a craft already inside the moon's
        // sphere is refused.
        if (moonBody == null || parent == null || orbit?.Parent == null || orbit.Parent.Id != parent.Id)
        {
            refusal = "CRAFT IS NOT ON THE WAY TO THE MOON";
            return false;
        }

        // A missing arrival and an arrival closer than MinCorrectionFlightS after the burn are
        // refused alike.
        if (ArrivalOnFlownOrbit(vehicle, orbit, moon, moonBody, burnTime) is not { } arrival
            || (arrival - burnTime).Seconds() < MinCorrectionFlightS)
        {
            refusal = "NO APPROACH LEFT TO CORRECT";
            return false;
        }

        var targetPeriapsis = moonBody.MeanRadius + periapsisAltitudeM;
        var why = "NO ENCOUNTER IN PREDICTION";

        // The gradient nudge first; the full finite-thrust aim when it does not land.
        if (!TryNudge(vehicle, moon, moonBody, burnTime, targetPeriapsis, out plan)
            && !TryAim(vehicle, moon, moonBody, burnTime, arrival - burnTime, targetPeriapsis,
                   moonBody.GetNearSurfaceRadius(), out plan, ref why))
        {
            refusal = why;
            return false;
        }

        // The cap is applied to the refined burn, whichever method produced it, and the plan is
        // cleared on refusal.
        if (plan.DvVlf.Length() > MaxCorrectionDvMs)
        {
            refusal = $"THE CORRECTION WOULD COST {plan.DvVlf.Length():F0} M/S";
            plan = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds a correction along the gradient of the miss whose flow through the preview puts the
    /// next crossing of the moon's sphere onto the requested periapsis. Bounded in iterations and
    /// magnitude: when no such correction is found the caller receives no plan.
    /// </summary>
    private static bool TryNudge(
        Vehicle vehicle,
        Celestial moon,
        IParentBody moonBody,
        UniverseTime burnTime,
        double rp,
        out MoonInjection plan)
    {
        plan = default;

        // The patch at the burn time is needed for refinement, and the current plan must already
        // yield a miss.
        var prePatch = vehicle.FlightPlan.TryFindPatch(burnTime);
        if (prePatch == null
            || !TryMiss(vehicle.FlightPlan, moonBody, rp, out var miss, out _, out _))
        {
            return false;
        }

        // Central-difference gradient of the miss over the three burn axes.
        var gradient = default(double3);
        for (var axis = 0; axis < 3; axis++)
        {
            // A unit step along one burn axis in the vehicle's VLF frame.
            var step = new double3(
                axis == 0 ? GradientStepMs : 0d,
                axis == 1 ? GradientStepMs : 0d,
                axis == 2 ? GradientStepMs : 0d);
            // Each Act call builds a full preview, so the gradient costs six previews.
            if (!Act(step, out var toPlus, out _, out _))
            {
                return false;
            }

            if (!Act(-step, out var toMinus, out _, out _))
            {
                return false;
            }

            // Metres of miss per m/s of burn along this axis.
            var derivative = (toPlus - toMinus) / (2d * GradientStepMs);
            gradient += new double3(
                axis == 0 ? derivative : 0d,
                axis == 1 ? derivative : 0d,
                axis == 2 ? derivative : 0d);
        }

        var length = gradient.Length();
        // A zero, NaN or infinite gradient gives no direction to search.
        if (!(length > 0d) || !double.IsFinite(length))
        {
            return false;
        }

        var unit = gradient / length;
        var tolerance = Math.Max(
            PeriapsisToleranceFloorM,
            PeriapsisTolerance * (rp - moonBody.MeanRadius));

        // Secant search for the correction speed along the gradient, bounded in iterations and
        // magnitude.
        var speed = 0d;
        var previousSpeed = double.NaN;
        var previousMiss = double.NaN;
        for (var i = 0; i < NudgeIterations; i++)
        {
            // On the first pass, or when the miss barely moved, the gradient length stands in for
            // the slope: along the unit direction the miss changes by that many metres per m/s.
            var useGradient = double.IsNaN(previousMiss) || Math.Abs(miss - previousMiss) < 1d;
            var slope = useGradient ? length : (miss - previousMiss) / (speed - previousSpeed);
            if (!(Math.Abs(slope) > 0d))
            {
                return false;
            }

            previousSpeed = speed;
            previousMiss = miss;
            // Example: a miss of 5000 m with slope 2000 m per m/s moves the speed from 0 to -2.5
            // m/s; the result is clamped to plus or minus MaxCorrectionDvMs.
            speed = Math.Clamp(speed - miss / slope, -MaxCorrectionDvMs, MaxCorrectionDvMs);
            // An unchanged speed, for example one held at the clamp, means the search has stalled.
            if (speed == previousSpeed)
            {
                return false;
            }

            // Act replaces miss with the value for the new speed, feeding the next secant step.
            if (!Act(unit * speed, out miss, out var arrivalPeriapsis, out var arrivalTime))
            {
                return false;
            }

            // Success is judged on the predicted periapsis, not on the miss.
            if (Math.Abs(arrivalPeriapsis - rp) <= tolerance)
            {
                var dv = HohmannFlybyUI.RefineDeparture(vehicle, prePatch, Result(unit * speed));
                plan = new MoonInjection(
                    burnTime,
                    dv,
                    Math.Abs(speed),
                    arrivalTime,
                    arrivalPeriapsis,
                    null);
                return true;
            }
        }

        return false;

        // Wraps a VLF burn at burnTime as a flyby result; only the burn, its CCI form, the burn
        // time and rp are filled, the rest are NaN, false or null.
        FlybyTargeting.FlybyResult Result(double3 dvVlf)
        {
            return new FlybyTargeting.FlybyResult(
                dvVlf,
                Core.FiniteBurns.VlfToCci(prePatch.Orbit, burnTime, dvVlf),
                burnTime,
                double.NaN,
                double.NaN,
                rp,
                false,
                double.NaN,
                double.NaN,
                null);
        }

        // Predicted miss, periapsis and arrival with the correction applied, read off the preview
        // plan with TryMiss. False when the edited plan no longer reaches the moon.
        bool Act(double3 dvVlf, out double burnMiss, out double periapsis, out UniverseTime arrival)
        {
            // Outputs are preset so a failed preview leaves NaN and a default arrival.
            burnMiss = periapsis = double.NaN;
            arrival = default;

            // Needs an available preview, an edited plan and a hyperbolic moon patch on that plan.
            return HohmannFlybyUI
                    .BuildPreview(vehicle, moon, moonBody, Result(dvVlf), out var edited, allowAnyConic: true)
                    .Status == FlybyPredictionStatus.Available
                && edited != null
                && TryMiss(edited, moonBody, rp, out burnMiss, out periapsis, out arrival);
        }
    }

    /// <summary>
    /// Miss, periapsis and arrival of the hyperbolic moon patch on the plan. The arrival is the
    /// time at periapsis of that patch. The miss is the difference between the patch's asymptotic
    /// offset and the one a periapsis at <paramref name="rp"/> would need at the same excess speed.
    /// </summary>
    private static bool TryMiss(
        FlightPlan plan,
        IParentBody moonBody,
        double rp,
        out double miss,
        out double periapsis,
        out UniverseTime arrival)
    {
        // Outputs are preset so every false return leaves NaN and a default arrival.
        miss = periapsis = double.NaN;
        arrival = default;

        foreach (PatchedConic patch in plan.Patches)
        {
            // Only the first patch whose parent is the moon is examined.
            if (patch.Orbit.Parent?.Id != moonBody.Id)
            {
                continue;
            }

            var eccentricity = patch.Orbit.Eccentricity;
            periapsis = patch.Orbit.Periapsis;
            // A bound or degenerate moon patch gives no asymptote, so no miss.
            if (patch.Orbit is not Orbit.Hyperbolic || !(eccentricity > 1d) || !(periapsis > 0.0))
            {
                return false;
            }

            // This is the square of the hyperbolic excess speed, from rp = mu(e - 1) / v².
            var speedSquared = moonBody.Mu * (eccentricity - 1d) / periapsis;
            // The first term is the patch's impact parameter; the second is the impact parameter
            // giving periapsis rp at the same excess speed. Example: e = 2 and periapsis 2000 km
            // give an impact parameter of 2000 km times the square root of 3, about 3464 km.
            miss = periapsis * Math.Sqrt((eccentricity + 1d) / (eccentricity - 1d))
                - Math.Sqrt(rp * rp + 2.0 * moonBody.Mu * rp / speedSquared);
            arrival = patch.Orbit.TimeAtPeriapsis;
            return double.IsFinite(miss);
        }

        return false;
    }

    /// <summary>
    /// The arrival at the moon on the craft's current track. When the plan already has a moon
    /// patch, its start (or its periapsis time for an unbound patch) is the arrival.
    ///
    /// Otherwise the distance to the moon is scanned over one revolution of the craft's orbit, or
    /// twice the Hohmann time when that is shorter, and refined where it is smallest.
    /// </summary>
    private static UniverseTime? ArrivalOnFlownOrbit(
        Vehicle vehicle,
        Orbit orbit,
        Celestial moon,
        IParentBody moonBody,
        UniverseTime from)
    {
        // An existing moon patch answers directly: its start when bound, its periapsis time when
        // not.
        foreach (PatchedConic patch in vehicle.FlightPlan.Patches)
        {
            if (patch.Orbit.Parent?.Id == moonBody.Id)
            {
                return patch.Orbit.IsBound() ? patch.StartTime : patch.Orbit.TimeAtPeriapsis;
            }
        }

        // Twice the Hohmann time measured from the craft's periapsis radius, cut to one orbital
        // period when the orbit is closed.
        var span = 2d * LunarTransferGeometry.HohmannTime(orbit.Parent.Mu, orbit.Periapsis, moon.Orbit.SemiMajorAxis);
        if (orbit.IsBound() && orbit.Period > 0.0)
        {
            span = Math.Min(span, orbit.Period);
        }

        var sample = span / ApproachSamples;
        // A zero, negative or NaN span leaves nothing to scan.
        if (!(sample > 0.0))
        {
            return null;
        }

        var best = double.NaN;
        var bestDistance = double.MaxValue;
        // Sampling starts one step after from, so the burn instant itself is never the answer.
        for (var i = 1; i <= ApproachSamples; i++)
        {
            var distance = Difference(i * sample);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i * sample;
            }
        }

        if (double.IsNaN(best))
        {
            return null;
        }

        // Brent minimisation within one sample either side of the best sample, clamped to [sample,
        // span]; a non-finite result falls back on the sampled best.
        var refined = KSA.MathEx.BrentMin(
            Difference,
            Math.Max(sample, best - sample),
            Math.Min(span, best + sample),
            1e-6,
            50);
        return from + (double.IsFinite(refined) ? refined : best);

        // Distance from the craft to the moon dt seconds after the start.
        double Difference(double dt)
        {
            var at = from + dt;
            var distance = (orbit.GetStateVectorsAt(at).PositionCci - moon.Orbit.GetStateVectorsAt(at).PositionCci).Length();
            // A non-finite distance becomes MaxValue so it never wins the scan.
            return double.IsFinite(distance) ? distance : double.MaxValue;
        }
    }

    /// <summary>
    /// Everything the preview and the node need, derived once, so the shown delta-v, the
    /// scheduled burn and the injection node cannot disagree.
    ///
    /// <see cref="Side"/> is the flyby side the aim was solved for; null for a gradient correction.
    /// </summary>
    internal readonly record struct MoonInjection(
        UniverseTime BurnTime,
        double3 DvVlf,
        double ImpulsiveDvMs,
        UniverseTime Arrival,
        double PredictedPeriapsisRadius,
        FlybySide? Side);

    /// <summary>
    /// The burn that captures the craft at the moon, and the orbit it leaves.
    /// </summary>
    internal readonly record struct MoonCapture(
        UniverseTime BurnTime,
        double3 DvVlf,
        double PeriapsisRadius,
        double ApoapsisRadius,
        bool Circular);

    /// <summary>
    /// The retrograde burn at the next periapsis of an unbound patch inside
    /// <paramref name="moonBody"/>'s sphere that captures the craft.
    ///
    /// Circles when <see cref="CaptureBudgetShare"/> of the available delta-v covers the cut down
    /// to circular speed; otherwise spends that share and accepts the ellipse it leaves when its
    /// apoapsis stays within half the sphere of influence. The burn is refined on the
    /// finite-thrust model, never longer than the budget share for an elliptic capture, and
    /// accepted only if the propagated orbit is bound, above the surface and inside the sphere.
    /// </summary>
    public static bool TryPlanCapture(
        Vehicle vehicle,
        IParentBody moonBody,
        double availableDvMs,
        UniverseTime notBefore,
        out MoonCapture plan,
        out string refusal)
    {
        plan = default;
        refusal = "";

        var orbit = vehicle.Orbit;
        var moonId = moonBody.Id.ToUpperInvariant();
        // The craft must already be inside the moon's sphere, compared by Id.
        if (orbit?.Parent == null || orbit.Parent.Id != moonBody.Id)
        {
            refusal = $"CRAFT IS NOT IN THE SPHERE OF {moonId}";
            return false;
        }

        if (orbit.IsBound())
        {
            refusal = $"CRAFT ALREADY ORBITS {moonId}";
            return false;
        }

        // The next periapsis must lie strictly after notBefore.
        if (orbit.GetNextPeriapsisTime(notBefore) is not { } time || time <= notBefore)
        {
            refusal = "THE PERIAPSIS IS TOO CLOSE OR HAS PASSED";
            return false;
        }

        var radius = orbit.Periapsis;
        if (!(radius > moonBody.GetNearSurfaceRadius()))
        {
            refusal = "THE PERIAPSIS IS BELOW THE SURFACE";
            return false;
        }

        // The flight plan must have a patch at the periapsis that is still inside the moon's
        // sphere, for propagation below.
        if (vehicle.FlightPlan.TryFindPatch(time) is not { } patch || patch.Orbit.Parent?.Id != moonBody.Id)
        {
            refusal = "NO FLIGHT-PLAN PATCH AT THE PERIAPSIS";
            return false;
        }

        var state = orbit.GetStateVectorsAt(time);
        var speed = state.VelocityCci.Length();
        var mu = moonBody.Mu;
        // Circular speed at the periapsis radius; at periapsis the velocity is perpendicular to
        // the radius, so a retrograde cut reaches it directly.
        var circularSpeed = Math.Sqrt(mu / radius);
        // Circle when the budget share covers the cut; else spend the share and check the
        // apoapsis it leaves.
        var deltaV = speed - circularSpeed;
        var circularDv = deltaV;
        var circular = true;
        // Example: 2400 m/s at periapsis and 1600 m/s circular need 800 m/s; with 700 m/s
        // available the share is 679 m/s, so the capture is elliptic at 1721 m/s. The negated test
        // also routes a NaN cut here.
        if (!(availableDvMs * CaptureBudgetShare >= deltaV))
        {
            circular = false;
            deltaV = availableDvMs * CaptureBudgetShare;
            var speedAfter = speed - deltaV;
            // Specific orbital energy after the cut; a negative value gives 2a = -mu / energy, and
            // the apoapsis radius is 2a minus the periapsis radius.
            var energy = 0.5 * speedAfter * speedAfter - mu / radius;
            var apoapsisRadius = energy < 0.0 ? -mu / energy - radius : double.PositiveInfinity;

            // No burn at all, or an apoapsis beyond half the sphere of influence, is no capture.
            if (!(deltaV > 0.0) || !(apoapsisRadius <= 0.5 * moonBody.SphereOfInfluence))
            {
                // The refusal reports the circular cut and the budget, floored at zero.
                refusal = $"A CAPTURE AT {moonId} NEEDS {circularDv:F0} M/S FOR A CIRCLE, THE CRAFT HAS {Math.Max(availableDvMs, 0.0):F0} M/S";
                return false;
            }
        }

        // The retrograde vector of size deltaV in the moon's CCI frame, rotated into the VLF frame
        // by the inverse of the VLF-to-parent rotation.
        var burn = Double3Ex.Transform(
            state.VelocityCci * (-deltaV / speed),
            QuaternionEx.Inverse(QuaternionEx.OrIdentity(state.GetVlf2ParentCci())));
        var goal = circular ? FiniteBurnGoal.Circular : FiniteBurnGoal.Apsis;
        // The circular goal is used for a full capture and the apsis goal for a partial one; Item2
        // is the refined VLF burn.
        var dvVlf = Core.FiniteBurns.Refine(orbit, time, burn, Core.FiniteBurns.FullThrottlePhases(vehicle), in goal, null).Item2;
        // For an elliptic capture the refined burn is scaled back so it never exceeds the budget
        // share.
        if (!circular && dvVlf.Length() > deltaV)
        {
            dvVlf *= deltaV / dvVlf.Length();
        }

        // The refined burn must complete in propagation and leave a bound orbit above the surface
        // with its apoapsis inside the sphere.
        if (!TryPropagateBurn(vehicle, patch, time, dvVlf, out var after)
            || after is not { } result
            || !result.IsBound()
            || !(result.Periapsis > moonBody.GetNearSurfaceRadius())
            || !(result.Apoapsis <= moonBody.SphereOfInfluence))
        {
            // A burn that does not survive propagation is no burn.
            refusal = "THE PREDICTED ORBIT AFTER THE CAPTURE BURN IS NOT A SAFE ORBIT";
            return false;
        }

        plan = new MoonCapture(time, dvVlf, result.Periapsis, result.Apoapsis, circular);
        return true;
    }

    /// <summary>
    /// Predicts the orbit after <paramref name="dvVlf"/> the way the scheduled node will execute
    /// it, through <see cref="Core.FiniteBurns.TryAddFiniteBurn"/>; false when it would not
    /// complete.
    /// </summary>
    private static bool TryPropagateBurn(
        Vehicle vehicle,
        PatchedConic prePatch,
        UniverseTime burnTime,
        double3 dvVlf,
        out Orbit after)
    {
        after = null;
        try
        {
            // A freshly created plan, not the vehicle's own, so the vehicle's plan is left
            // unchanged by the preview.
            var plan = FlightPlan.CreateUninitialized(vehicle.Hash);
            // The vehicle's bounding radius is used as the impact clearance margin.
            plan.ImpactClearanceMargin = vehicle.BoundingSphereRadiusBody;
            PatchedConic node = Core.FiniteBurns.TryAddFiniteBurn(
                plan,
                prePatch,
                burnTime,
                dvVlf,
                Core.FiniteBurns.FullThrottlePhases(vehicle),
                out var failed);
            // A finite burn that reports failure is refused outright, without the impulsive
            // fallback.
            if (failed)
            {
                return false;
            }

            // Fall back on the impulsive burn patch when no finite burn patch was added.
            node ??= plan.CalculateBurnPatch(
                prePatch,
                prePatch.Orbit.GetTimeSincePeriapsisThisOrbit(burnTime),
                dvVlf,
                burnTime);
            after = node?.Orbit;
            return after != null;
        }
        catch (Exception ex)
        {
            // The warning is keyed by exception type, so each type is logged once.
            LogHelper.WarnOnce(
                "moon-capture-preview:" + ex.GetType().Name,
                $"[AFC] Capture preview: vehicle='{((Astronomical)vehicle).Id}' burn={burnTime.Seconds():F1}s: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Delta-v of the first Hohmann burn from a circular orbit of radius r1 to apoapsis r2;
    /// negative when r2 is less than r1.
    /// </summary>
    public static double HohmannDv(double mu, double r1, double r2)
    {
        return Math.Sqrt(mu / r1) * (Math.Sqrt(2.0 * r2 / (r1 + r2)) - 1.0);
    }
}
