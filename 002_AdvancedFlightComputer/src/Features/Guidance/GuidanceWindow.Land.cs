/*
 * The land slice of GuidanceWindow, the part that compiles without the console: the fall the head
 * reads (height over the ground, seconds to impact), the facts LandPage picks a way from (below the
 * braking start, an airless entry body) and the site pick's arm switch. The drawing members of the
 * LAND page come with the console's PageKit.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>Whether the next click on the map or in the world moves the landing site.</summary>
    internal static bool PickSiteArmed { get; private set; }

    /// <summary>Arms the site pick, or cancels it when armed.</summary>
    internal static void TogglePickSite() => PickSiteArmed = !PickSiteArmed;

    /// <summary>The vehicle's height over the ground beneath it (terrain, or the sea where it is higher) (m).</summary>
    internal static double GroundHeightM(Vehicle vehicle)
    {
        IParentBody body = vehicle.Parent;
        double3 r = vehicle.PositionCci;
        double3 dirCcf = double3.NormalizeOrZero(r).Transform(body.GetCci2Ccf());
        return r.Length() - body.MeanRadius - KsaSurfaceHeight.At(body, dirCcf);
    }

    /// <summary>
    /// Seconds until the vehicle meets the ground: with guidance on and a G-FOLD plan flying, the plan's
    /// time left; otherwise the unpowered fall from the present height and vertical speed under the local
    /// gravity. NaN on the ground.
    /// </summary>
    internal static double ImpactSeconds(Vehicle vehicle, bool guidanceOn)
    {
        if (vehicle.Situation != VehicleSituation.Flying) return double.NaN;
        if (guidanceOn && LandingGuidanceController.FlightOf(vehicle) is { Phase: LandingGuidanceController.Phase.Gfold, Plan: { } plan } flight)
            return Math.Max(0, flight.PlanStart + plan.TimeOfFlight - Universe.GetElapsedSeconds());
        double3 r = vehicle.PositionCci;
        double h = Math.Max(0, GroundHeightM(vehicle));
        double vz = double3.Dot(vehicle.VelocityCci, double3.NormalizeOrZero(r));
        double g = vehicle.Parent.Mu / r.LengthSquared();
        // h + vz t - g t^2 / 2 = 0, the root ahead.
        return (vz + Math.Sqrt(vz * vz + 2 * g * h)) / g;
    }

    /// <summary>Whether the vehicle is below the height over the ground where the braking burn starts (BrakingAltitudeKm).</summary>
    internal static bool BelowBrakingStart(Vehicle vehicle)
        => GroundHeightM(vehicle) < VehicleAutopilotState.For(vehicle).BrakingAltitudeKm * 1000;

    /// <summary>Whether the body the vehicle would enter has no atmosphere.</summary>
    internal static bool EntryBodyAirless(Vehicle vehicle) => vehicle.Parent.GetPhysicalAtmosphere() is null;
}
