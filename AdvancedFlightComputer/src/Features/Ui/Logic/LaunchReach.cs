/*
 * Works out how a launch site's latitude limits the orbit planes it reaches directly, and what a
 * plane change costs. The window of direct inclinations runs from the latitude
 * (LowestDirectIncDeg) to its mirror, 180 minus that (HighestDirectIncDeg). LeastPlaneChangeDeg
 * and NearestDirectIncDeg measure against this window. AzimuthCostMs compares
 * GroundRelativeSpeedMs at the asked inclination with its value at the window's low end.
 * ReachFacts carries the results so the note card and the button read one set of numbers. Its
 * Shows and OutOfReach both compare against PlaneChangeShownDeg, and it offers a nearest
 * inclination only when out of reach with no target.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The LAUNCH shelf's orbit-plane arithmetic: the site's reach in inclination, the plane change to a target, and its cost.</summary>
internal static class LaunchReach
{
    /// <summary>The smallest plane change the ledger prints.</summary>
    public const double PlaneChangeShownDeg = 0.5;

    /// <summary>The cost of the asked inclination against the lowest the site reaches directly, in delta-v: the difference of the ground-relative speeds at the two inclinations. NaN when the orbit's plane does not reach the site.</summary>
    public static double AzimuthCostMs(double siteLatDeg, double incDeg, double orbitSpeedMs, double equatorSpeedMs)
        => GroundRelativeSpeedMs(siteLatDeg, incDeg, orbitSpeedMs, equatorSpeedMs)
           - GroundRelativeSpeedMs(siteLatDeg, LowestDirectIncDeg(siteLatDeg), orbitSpeedMs, equatorSpeedMs);

    /// <summary>The angle between the vector s and the orbit plane with normal n, degrees. Zero when either vector is zero.</summary>
    public static double PlaneChangeDeg(double nx, double ny, double nz, double sx, double sy, double sz)
    {
        var n = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        var s = Math.Sqrt(sx * sx + sy * sy + sz * sz);
        // A vector of zero length has no direction, so the angle is taken as 0 instead of dividing
        // by zero.
        if (n <= 0.0 || s <= 0.0)
        {
            return 0.0;
        }

        // The absolute dot product over both lengths is the sine of the angle to the plane, so the
        // result runs from 0 to 90 whichever way n points. Min clamps rounding above 1, where Asin
        // would give NaN. Example: s along n gives 90, and s lying in the plane gives 0.
        return Math.Asin(Math.Min(Math.Abs(nx * sx + ny * sy + nz * sz) / (n * s), 1.0)) * 180.0 / Math.PI;
    }

    /// <summary>The delta-v of a plane change of <paramref name="deg"/> degrees made at apoapsis: twice the apoapsis speed times the sine of half the angle. Zero for a non-positive mu, periapsis radius or angle.</summary>
    public static double PlaneChangeMs(double mu,
                                       double periapsisRadiusM,
                                       double apoapsisRadiusM,
                                       double deg)
    {
        // Each test is written as !(x > 0.0), so a NaN input also returns 0.
        if (!(mu > 0.0) || !(periapsisRadiusM > 0.0) || !(deg > 0.0))
        {
            return 0.0;
        }

        // An apoapsis below the periapsis falls back to the circular orbit.
        var apoapsisR = Math.Max(apoapsisRadiusM, periapsisRadiusM);
        // Semi-major axis from the two radii. For a circular orbit both radii are r, so a = r and
        // the speed below is sqrt(mu/r).
        var semiMajorM = 0.5 * (periapsisRadiusM + apoapsisR);
        // Vis-viva speed at the apoapsis radius: v squared equals mu(2/r - 1/a).
        var speed = Math.Sqrt(mu * (2.0 / apoapsisR - 1.0 / semiMajorM));
        // Turning a velocity of size v through an angle without changing its size takes 2v
        // sin(angle/2). Example: v = 1000 m/s and 90 degrees gives about 1414 m/s, while 60
        // degrees gives exactly 1000 m/s.
        return 2.0 * speed * Math.Sin(0.5 * deg * Math.PI / 180.0);
    }

    /// <summary>The orbit speed relative to the launch site's ground at the given inclination, m/s: the orbit velocity at the site's latitude less the body's eastward spin there. NaN at a pole or where the orbit's plane does not reach the site's latitude.</summary>
    public static double GroundRelativeSpeedMs(double siteLatDeg, double incDeg, double orbitSpeedMs, double equatorSpeedMs)
    {
        var latRad = siteLatDeg * Math.PI / 180.0;
        var incRad = incDeg * Math.PI / 180.0;
        var c = Math.Cos(latRad);
        // Within 1e-9 of a pole, cos(lat) is too small to divide by.
        if (c < 1e-9)
        {
            return double.NaN; // At a pole no azimuth is defined
        }

        // z is the east share of the orbit velocity at the site, from cos(inc) = cos(lat) times
        // the sine of the launch azimuth. Example: lat 0 and inc 0 give z = 1, which is straight
        // east.
        var z = Math.Cos(incRad) / c;
        // The small tolerance admits an asked inclination equal to the latitude, where rounding
        // can push z just past 1. The clamp that follows keeps the square root's argument from
        // going negative.
        if (Math.Abs(z) > 1.0 + 1e-12)
        {
            return double.NaN; // Outside the window: no launch azimuth reaches this site at this orbit
        }

        z = Math.Clamp(z, -1.0, 1.0);
        // East component of the orbit velocity less the ground's eastward speed, equatorSpeedMs
        // times cos(lat). The north component is unaffected by the body's spin. Example: a 7800
        // m/s orbit, a 465 m/s equator speed, lat 0 and inc 0 give 7335 m/s.
        var eastMs = orbitSpeedMs * z - equatorSpeedMs * c;
        var northMs = orbitSpeedMs * Math.Sqrt(1.0 - z * z);
        // The ground-relative speed is the length of the east and north components together.
        return Math.Sqrt(eastMs * eastMs + northMs * northMs);
    }

    /// <summary>The highest inclination the site's latitude reaches, degrees: 180 minus the lowest.</summary>
    public static double HighestDirectIncDeg(double siteLatDeg) => 180.0 - LowestDirectIncDeg(siteLatDeg);

    /// <summary>The lowest inclination the site's latitude reaches, degrees: the latitude itself, at most 90.</summary>
    public static double LowestDirectIncDeg(double siteLatDeg) => Math.Min(Math.Abs(siteLatDeg), 90.0);

    /// <summary>The least orbit-plane change that reaches the site, degrees: zero inside the window between the lowest and highest direct inclination, otherwise the distance to its nearer end.</summary>
    public static double LeastPlaneChangeDeg(double siteLatDeg, double incDeg)
    {
        // A latitude beyond 90 in magnitude is capped at 90 by LowestDirectIncDeg, which leaves a
        // window of the single value 90.
        var lowDeg = LowestDirectIncDeg(siteLatDeg);
        // The result is the distance below the low end or above the high end, whichever is
        // positive. Example: latitude 28.5 gives a window of 28.5 to 151.5. An inclination of 10
        // needs 18.5, 160 needs 8.5, and 50 needs 0.
        return Math.Max(0.0, Math.Max(lowDeg - incDeg, incDeg - (180.0 - lowDeg)));
    }

    /// <summary>The nearest inclination the site reaches, degrees, for the reach warning's button: the asked one clamped into the window rounded inward to a tenth; 90 when the window is empty.</summary>
    public static double NearestDirectIncDeg(double siteLatDeg, double incDeg)
    {
        // Both ends are rounded inward to a tenth, so the offered value lies inside the window.
        // Example: latitude 28.53 gives 28.6 to 151.4, so an asked 10 is offered 28.6.
        var lowDeg = Math.Ceiling(LowestDirectIncDeg(siteLatDeg) * 10.0) / 10.0;
        var highDeg = Math.Floor(HighestDirectIncDeg(siteLatDeg) * 10.0) / 10.0;
        // If the rounded ends cross, 90 is offered instead.
        return lowDeg > highDeg ? 90.0 : Math.Clamp(incDeg, lowDeg, highDeg);
    }
}

/// <summary>The LAUNCH shelf's orbit-plane facts for the note card and the offer: the site's latitude, the asked inclination and the reach arithmetic, so the card and the button read the same numbers.</summary>
internal readonly record struct ReachFacts(double SiteLatDeg,
                                           double IncDeg,
                                           double PlaneChangeDeg,
                                           double LeastPlaneChangeDeg,
                                           double PlaneChangeMs,
                                           bool HasTarget)
{
    /// <summary>Whether the plane change is large enough for the ledger to print.</summary>
    public bool Shows => PlaneChangeDeg >= LaunchReach.PlaneChangeShownDeg;

    /// <summary>Whether the asked inclination lies outside what the site reaches by more than the ledger prints.</summary>
    public bool OutOfReach => LeastPlaneChangeDeg >= LaunchReach.PlaneChangeShownDeg;

    /// <summary>The nearest reachable inclination offered for the asked one, NaN while the reach holds or a target stands.</summary>
    public double OfferIncDeg => OutOfReach && !HasTarget
                                     ? LaunchReach.NearestDirectIncDeg(SiteLatDeg, IncDeg)
                                     : double.NaN;
}
