/*
 * The targets slice of GuidanceWindow: what the TARGETS window's SET, HERE and row marks ask of the
 * guidance. SET on a pad or a custom point aims the craft's LAND AT (its site setting); SET on a
 * catch aims the 6-DoF landing at the catch point (a CatchAim set on LandingGuidanceController) and
 * puts the site on the point too, so a wave-off diverts there.
 */
using AdvancedFlightComputer.Features.LandingSites;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    // Two coordinates closer than this are the same site (deg; about 0.1 m on a body of Earth's size).
    private const double SameSiteDeg = 1e-6;

    /// <summary>
    /// Aims the craft's LAND AT at a point on a body and drops a set catch point. Empty on success,
    /// otherwise the reason it was not set.
    /// </summary>
    internal static string SetLandSiteFromTargets(Vehicle? craft, IParentBody body, double latDeg, double lonDeg)
    {
        if (craft is null) return "NO CRAFT";
        if (craft.Parent != body) return "THE CRAFT IS NOT AT " + body.Id.ToUpperInvariant();
        var state = VehicleAutopilotState.For(craft);
        state.SiteLatDeg = latDeg;
        state.SiteLonDeg = lonDeg;
        LandingGuidanceController.SetCatch(craft, null);
        return "";
    }

    /// <summary>
    /// Aims the craft's 6-DoF landing at a catch point, its LAND AT at the same place. Empty on
    /// success, otherwise the reason it was not set.
    /// </summary>
    internal static string SetCatchFromTargets(Vehicle? craft, CatchTarget target)
    {
        if (craft is null) return "NO CRAFT";
        if (craft.Parent != target.Body) return "THE CRAFT IS NOT AT " + target.Body.Id.ToUpperInvariant();
        var state = VehicleAutopilotState.For(craft);
        state.SiteLatDeg = target.LatDeg;
        state.SiteLonDeg = target.LonDeg;
        LandingGuidanceController.SetCatch(craft, new CatchAim
        {
            Catcher = target.Vehicle,
            PartId = target.PartId,
            Spec = target.Spec,
            Body = target.Body,
            LatDeg = target.LatDeg,
            LonDeg = target.LonDeg,
            AltitudeM = target.AltitudeM,
            SetLatDeg = target.LatDeg,
            SetLonDeg = target.LonDeg,
            Target = target,
            Name = target.Name,
        });
        return "";
    }

    /// <summary>The latitude and longitude under the craft (deg); NaN without a craft.</summary>
    internal static (double Lat, double Lon) CraftLatLon(Vehicle? craft)
    {
        if (craft is null) return (double.NaN, double.NaN);
        IParentBody body = craft.Parent;
        var lla = body.GetLlaFromCcf(craft.PositionCci.Transform(body.GetCci2Ccf()));
        return (lla.X, lla.Y);
    }

    /// <summary>Whether the craft's LAND AT is at this latitude and longitude.</summary>
    internal static bool LandSiteIs(Vehicle? craft, double latDeg, double lonDeg)
    {
        if (craft is null || !VehicleAutopilotState.TryGet(craft, out var state)) return false;
        double dLon = Math.IEEERemainder(state.SiteLonDeg - lonDeg, 360);
        return Math.Abs(state.SiteLatDeg - latDeg) < SameSiteDeg && Math.Abs(dLon) < SameSiteDeg;
    }

    /// <summary>Whether the craft's guidance aims at a catch point rather than at ground.</summary>
    internal static bool AimsAtCatch(Vehicle? craft)
        => craft is not null && LandingGuidanceController.CatchOf(craft) is not null;
}
