/*
 * The TRANSFER page's flyby request: when TARGET FLYBY PERIAPSIS is on, the departure of the
 * selected transfer is aimed at a periapsis beside the destination moon (its height, what it is
 * measured from, and the side it passes) instead of the moon's centre. This half holds the request
 * and the planning the committer and the moon-course planner use: the armed departure for the
 * session's selection, its finite-burn refinement, and the preview of the plan the burn gives.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MissionPlanner;
using AdvancedFlightComputer.Features.Transfer;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Flyby;

internal static partial class HohmannFlybyUI
{
    /// <summary>TARGET FLYBY PERIAPSIS.</summary>
    internal static bool Enabled;
    /// <summary>The asked periapsis height (m) above <see cref="Reference"/>.</summary>
    internal static double PeriapsisAltitudeM = 100_000;
    internal static FlybyReference Reference = FlybyReference.Surface;
    internal static FlybySide Side = FlybySide.Outer;

    /// <summary>The last armed departure and the selection it was aimed for.</summary>
    private static (UniverseTime Start, UniverseTime Transit, double Pe, FlybySide Side, string Vehicle)? _armedFor;
    private static FlybyTargeting.FlybyResult? _armed;

    internal static void Reset()
    {
        Enabled = false;
        PeriapsisAltitudeM = 100_000;
        Reference = FlybyReference.Surface;
        Side = FlybySide.Outer;
        _armedFor = null;
        _armed = null;
        ClearPreview();
    }

    /// <summary>Whether the settings ask for a flyby of the session's destination.</summary>
    internal static bool FlybyRequested => Enabled && TransferSession.Info?.Target is IParentBody target && TryGetRequest(target, out _, out _);

    /// <summary>The asked periapsis radius about <paramref name="target"/>'s centre and the side.</summary>
    internal static bool TryGetRequest(IParentBody target, out double periapsisRadius, out FlybySide side)
    {
        side = Side;
        periapsisRadius = Reference switch
        {
            FlybyReference.Center => PeriapsisAltitudeM,
            FlybyReference.Atmosphere => target.GetAtmosphereRadius() + PeriapsisAltitudeM,
            _ => target.MeanRadius + PeriapsisAltitudeM,
        };
        return Enabled && periapsisRadius > 0 && double.IsFinite(periapsisRadius);
    }

    /// <summary>Why a requested flyby cannot be made for this craft; empty when it can (or none is asked).</summary>
    internal static string CreateRefusal(Vehicle vehicle)
    {
        if (!FlybyRequested) return "";
        if (TransferSession.Info?.Target is not Celestial moon || moon.Orbit?.Parent?.Id != vehicle.Orbit?.Parent?.Id)
            return "FLYBY ONLY TO A MOON OF THE CRAFT'S BODY";
        if (moon.MeanRadius + 1 > PeriapsisRadiusOrNaN(moon))
            return "FLYBY PERIAPSIS BELOW THE SURFACE";
        return "";
    }

    /// <summary>The flyby departure for the session's selection, aimed at the request.</summary>
    internal static bool TryGetArmed(Vehicle vehicle, out FlybyTargeting.FlybyResult result)
    {
        result = default;
        if (!FlybyRequested || !ReferenceEquals(TransferSession.Source, vehicle) || TransferSession.SelectedEntry is not { } entry
            || TransferSession.Info?.Target is not Celestial moon || !TryGetRequest(moon, out double pe, out FlybySide side))
            return false;
        var key = (entry.TransferData.Start, entry.TransferData.Transit, pe, side, vehicle.Id);
        if (_armedFor != key)
        {
            _armedFor = key;
            _armed = FlybyTargeting.ComputeFlybyDeparture(vehicle, moon, key.Start, key.Transit, pe, side, 3).Result;
        }
        if (_armed is not { } armed) return false;
        result = armed;
        return true;
    }

    /// <summary>The single-burn flyby departure when passes cannot fly it: the same aim as armed.</summary>
    internal static bool TryGetSingleDeparture(Vehicle vehicle, out FlybyTargeting.FlybyResult result) => TryGetArmed(vehicle, out result);

    /// <summary>The departure's finite burn on <paramref name="patch"/> that flies the impulsive arc to its arrival.</summary>
    internal static double3 RefineDeparture(Vehicle vehicle, PatchedConic patch, FlybyTargeting.FlybyResult flyby)
    {
        var (_, dv) = FiniteBurns.Refine(patch.Orbit, flyby.BurnTime, flyby.DvVlf, FiniteBurns.FullThrottlePhases(vehicle),
            FiniteBurnGoal.Transfer(flyby.Arrival));
        return dv;
    }

    /// <summary>
    /// The plan the departure gives, followed into the moon's sphere of influence, and the
    /// periapsis it predicts there. The burn goes on the craft's current conic, or with
    /// allowAnyConic on any conic of its plan; with surface on, a periapsis under the
    /// surface is refused.
    /// </summary>
    internal static FlybyPrediction BuildPreview(Vehicle vehicle, Celestial moon, IParentBody moonBody, FlybyTargeting.FlybyResult flyby,
        out FlightPlan? copy, bool surface = true, bool allowAnyConic = false)
    {
        copy = null;
        if (!double.IsFinite(flyby.DvVlf.Length()))
            return FlybyPrediction.Fail(FlybyPredictionStatus.NoDeparture, "No departure burn.");
        var patches = vehicle.FlightPlan.Patches;
        var patch = vehicle.FlightPlan.TryFindPatch(flyby.BurnTime);
        if (patch is null || (!allowAnyConic && !ReferenceEquals(patch, patches[0])))
            return FlybyPrediction.Fail(FlybyPredictionStatus.NoCoveringPatch, "The burn time is on no conic of the plan.");
        var plan = FlightPlan.CreateUninitialized(vehicle.Hash);
        var coast = new PatchedConic(patch) { EndTime = flyby.BurnTime };
        plan.Patches.Add(coast);
        plan.Patches.Add(plan.CalculateBurnPatch(coast, coast.Orbit.GetTimeSincePeriapsisThisOrbit(flyby.BurnTime), flyby.DvVlf, flyby.BurnTime));
        plan.ComputeCompleteTrajectory(out bool invalid, 6, 8, moon, false);
        if (invalid)
            return FlybyPrediction.Fail(FlybyPredictionStatus.PropagationFailed, "The plan could not be followed.");
        copy = plan;
        var prediction = FlybyPrediction.FromPlan(plan, moonBody);
        if (surface && prediction.PeriapsisRadius is { } pe && pe <= moonBody.MeanRadius)
            return FlybyPrediction.Fail(FlybyPredictionStatus.InvalidPeriapsis, "The periapsis is under the surface.");
        return prediction;
    }

    private static double PeriapsisRadiusOrNaN(IParentBody target) => TryGetRequest(target, out double pe, out _) ? pe : double.NaN;
}
