/*
 * Plans a mid-course correction toward a target periapsis at the moon and places it in the flight
 * plan. TryPlan builds a list of candidate burn times and asks MoonInjectionPlanner for a
 * correction at each one. For times late in the coast, it first previews the resulting trajectory
 * through TryCheckLateTrim. OnCourse is the periapsis test shared by these steps. TryAddNode then
 * turns the chosen dv and time into a stock burn, refuses when another burn is already planned or
 * running, and withdraws the burn if the flight computer does not take it up as its first
 * executable one.
 */
using Brutal.Numerics;
using KSA;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Flyby;

namespace AdvancedFlightComputer.Features.Transfer;

/// <summary>
/// Course correction for the moon intercept: plans a corrective burn at one of several times along the coast to the moon's
/// sphere of influence and adds it to the vehicle's flight plan.
/// </summary>
internal static class CourseCorrector
{
    // ---------------------------------------------------------------- tunables

    internal const double SettleS = 30.0;
    internal const int SettleSteps = 30;            // SettleS / SettleSteps = 1 s per step
    internal const int MaxCorrections = 2;

    /// <summary>
    /// Together with the floor, the allowed periapsis error is max(10 km, 10 % of altitude),
    /// measured from MeanRadius + altitude: 50 km of altitude allows 10 km, and 200 km allows 20
    /// km.
    /// </summary>
    private const double PeriapsisTolerance = 0.1;   // relative
    private const double PeriapsisToleranceFloorM = 10000;

    // Shares of the coast time to the sphere entry at which a correction is tried.
    private static readonly double[] CorrectionShares = [.25, .5, .75];
    private static readonly double[] LateCorrectionShares = [.875, .9375, .96875];
    private const double FirstCorrectionS = 1800.0;   // 30 min
    private const double LeastDvMs = 1.0;             // a plan with at least this much dv ends the search

    // ---------------------------------------------------------------- helpers

    public static bool OnCourse(double periapsisRadius, IParentBody moonBody, double altitudeM) =>
        Math.Abs(periapsisRadius - (moonBody.MeanRadius + altitudeM)) <= Math.Max(PeriapsisToleranceFloorM, PeriapsisTolerance * altitudeM);

    /// <summary>A burn is planned or executing in the vehicle's flight computer.</summary>
    public static bool BurnPlanned(Vehicle vehicle)
    {
        var fc = vehicle.FlightComputer;
        // A queued burn, a loaded burn and one in execution all count, so TryAddNode refuses in
        // each of these states.
        return fc.BurnPlan.BurnCount > 0 || fc.Burn is not null || fc.BurnMode == FlightComputerBurnMode.Executing;
    }

    /// <summary>
    /// Tries the correction times in order and keeps the last usable plan, stopping at the first whose ‖dv‖ ≥ <see cref="LeastDvMs"/>;
    /// "" on success, otherwise the first planning error.
    /// </summary>
    public static string TryPlan(Vehicle vehicle, Celestial moon, IParentBody moonBody, double altitudeM, double now, out MoonInjectionPlanner.MoonInjection plan)
    {
        plan = default;

        // Correction times in seconds from now: the fixed first one, then shares of the coast to the sphere entry.
        var shares = new List<double> { FirstCorrectionS };
        // Without a sphere-entry time this stays 1, so only the fixed 1800 s time is tried and no
        // time counts as late.
        int injectionShares = shares.Count;
        if (MoonInjectionPlanner.SphereEntryTime(vehicle, moonBody) is { } tEntry)
        {
            double span = tEntry.Seconds() - now;
            // A share is kept only if it comes later than the previous time, so a short coast
            // drops shares that fall below 1800 s.
            foreach (var share in CorrectionShares)
                if (share * span > shares[^1])
                    shares.Add(share * span);
            injectionShares = shares.Count;   // shares from here on are late ones and must pass TryCheckLateTrim
            // For a 40000 s coast, the base times are 1800, 10000, 20000 and 30000; the late times
            // 35000 and 37500 leave 5000 s and 2500 s before entry and are kept, while 38750
            // leaves 1250 s and is dropped.
            foreach (var late in LateCorrectionShares)
            {
                double t = late * span;
                if (t > shares[^1] && span - t >= FirstCorrectionS)
                    shares.Add(t);
            }
        }

        string lastError = "";
        bool planned = false;
        for (int i = 0; i < shares.Count; i++)
        {
            if (!MoonInjectionPlanner.TryPlanCorrection(vehicle, moon, altitudeM, new(now + shares[i]), out var candidate, out string error))
            {
                // Only the first failure is kept, and it is returned only when no time yields a
                // plan.
                if (lastError.Length == 0) lastError = error;
                continue;
            }

            if (i >= injectionShares)
            {
                if (!TryCheckLateTrim(vehicle, moon, moonBody, altitudeM, candidate, out double lateTrimPeriapsis))
                    continue;
                // A late candidate is also skipped when an on-course plan is already held and the
                // candidate needs no more dv than that plan.
                if (planned && OnCourse(plan.PredictedPeriapsisRadius, moonBody, altitudeM) &&
                    candidate.DvVlf.Length() <= plan.DvVlf.Length())
                    continue;
                // A late plan carries the periapsis from the preview, which is the value the
                // on-course check compared.
                candidate = candidate with { PredictedPeriapsisRadius = lateTrimPeriapsis };
            }
            plan = candidate;
            planned = true;
            // Each accepted candidate replaces plan, so a run of tiny corrections keeps the latest
            // one until a plan reaches 1 m/s.
            if (candidate.DvVlf.Length() >= LeastDvMs) break;
        }
        return planned ? "" : lastError;
    }

    /// <summary>
    /// Previews a late correction: it passes when the predicted periapsis is on course and the moon patch starts at least
    /// <see cref="FirstCorrectionS"/> after the burn's cutoff.
    /// </summary>
    private static bool TryCheckLateTrim(Vehicle vehicle, Celestial moon, IParentBody moonBody, double altitudeM, MoonInjectionPlanner.MoonInjection candidate, out double periapsis)
    {
        periapsis = double.NaN;
        double target = moonBody.MeanRadius + altitudeM;
        var preview = HohmannFlybyUI.BuildPreview(
            vehicle,
            moon,
            moonBody,
            new FlybyTargeting.FlybyResult(candidate.DvVlf, default, candidate.BurnTime, double.NaN, double.NaN, target, false, double.NaN, double.NaN, null),
            out var copy,
            surface: false);
        // A missing trajectory copy, a missing periapsis or an off-course one rejects the
        // candidate, and periapsis is left NaN.
        if (copy is null || preview.PeriapsisRadius is not double pr || !OnCourse(pr, moonBody, altitudeM))
            return false;

        var injectionPiece = FiniteBurns.LastBurnPiece(copy);
        // Without a finite-burn piece, the cutoff falls back to the burn's start time.
        var cutoff = injectionPiece?.BurnTrajectory?.Cutoff ?? candidate.BurnTime;

        // Only the first patch around the moon is checked; if there is none, the candidate fails.
        foreach (var patch in copy.Patches)
            if (patch.Orbit.Parent?.Id == moonBody.Id)
            {
                periapsis = pr;
                double since = (patch.StartTime - cutoff).Seconds();
                return since >= FirstCorrectionS;
            }
        return false;
    }

    /// <summary>
    /// Adds a correction burn to the vehicle's flight plan at <paramref name="burnTime"/>; "" on success, otherwise the reason.
    /// </summary>
    public static string TryAddNode(Vehicle vehicle, UniverseTime burnTime, Brutal.Numerics.double3 dvVlf, out Burn node)
    {
        node = null;

        // The checks stop at the first one that fails and return its message, so a refused burn
        // never reaches the flight computer.
        if (BurnPlanned(vehicle)) return "A BURN IS ALREADY PLANNED";
        if (!vehicle.IsControllable) return "THE CRAFT HAS NO CONTROL";
        if (vehicle.FlightPlan.TryFindPatch(burnTime) is not { } patch) return "NO FLIGHT-PLAN PATCH AT THE BURN";

        var fc = vehicle.FlightComputer;
        var burn = Burn.Create(patch.Orbit.GetPointAt(burnTime), burnTime.Seconds(), dvVlf, patch, vehicle);
        burn.IsGizmoActive = false;
        fc.AddBurn(burn);

        // The burn must be the first executable one and loaded by the flight computer; otherwise it is taken out again.
        if (fc.BurnPlan.FindFirstExecutableBurn() != burn || fc.Burn is null)
        {
            if (fc.BurnPlan.TryGetBurn(burn))
                fc.RemoveBurn(burn);
            return "STOCK COULD NOT LOAD THE BURN";
        }

        node = burn;
        return "";
    }
}
