/*
 * Holds pure math for the catch or landing final phase and reads no game state. Constants size the
 * final window and the late uprightness band that WithLateTilt writes into a corridor spec. The
 * heading helpers work in radians in a plane, wrap angles to (-pi, pi] and treat a line's
 * direction modulo pi, so LineBaseYaw, NearestLineYaw and BellyflopNoseHeading chain into a target
 * heading. Quaternion helpers extract the body x heading and the fitting position, and DivertSite
 * picks a pad by preferred id or by nearest distance.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// System-independent rules of the recovery/catch phase -- the closed-form constants, the heading
/// geometry and the divert-site selection.
/// </summary>
internal static class CatchAimRules
{
    /// <summary>Clearance added to the measured fitting height when deriving the vehicle height (m).</summary>
    public const double ApproachClearanceM = 0.0;

    /// <summary>Twist price, weight per deg^2 per node interval.</summary>
    public const double TwistPricePerDeg2S = 10.0;

    /// <summary>Final-phase deceleration added on top of gravity (m/s^2).</summary>
    public const double FinalDecelMs2 = 5.0;

    /// <summary>Catch/landing final-window design duration (seconds).</summary>
    public const double FinalWindowS = 4.0;

    /// <summary>Late-window uprightness band parameters applied by <see cref="WithLateTilt"/>.</summary>
    public const double LateTiltDeg = 1.0;
    /// <summary>
    /// These fill UprightAboveM, UprightRampM and UprightWeight in WithLateTilt, which always marks
    /// the band soft.
    /// </summary>
    public const double LateTiltBelowM = 30.0;
    public const double LateTiltRampM = 20.0;
    public const double LateTiltWeight = 10000.0;

    /// <summary>Divert horizon in meters; the default cap of <see cref="DivertSite"/>.</summary>
    public const double MaxDivertM = 3000.0;

    /// <summary>Expected remaining stroke (m).</summary>
    public const double StripStrokeM = 0.4;

    /// <summary>Adds the catch late-window uprightness band unless the plan already carries its own.</summary>
    public static CatchCorridorSpec WithLateTilt(CatchCorridorSpec spec)
    {
        // A non-finite UprightTiltDeg marks a spec that has no band of its own; any finite value,
        // even 0, is kept as given.
        if (!double.IsFinite(spec.UprightTiltDeg))
            return spec with { UprightTiltDeg = LateTiltDeg, UprightAboveM = LateTiltBelowM,
                UprightRampM = LateTiltRampM, UprightSoft = true, UprightWeight = LateTiltWeight };
        return spec;
    }

    /// <summary>Vehicle height from the measured fitting height above the vehicle root.</summary>
    public static double VehicleHeightM(double fittingAboveComM) => fittingAboveComM + ApproachClearanceM;

    /// <summary>Final-phase thrust acceleration guess: gravity plus <see cref="FinalDecelMs2"/>.</summary>
    public static double FinalThrustAccelMs2(double gravityMs2) => gravityMs2 + FinalDecelMs2;

    /// <summary>Node count of the final window: the node intervals left after the coast intervals share
    /// the burn time, and the window covers as many of them as <paramref name="windowS"/> needs, plus one
    /// node; at least 2, at most one more than the burning intervals, 0 when nothing burns.</summary>
    public static int FinalWindowNodes(int nodes, int coastIntervals, double burnS, double windowS = FinalWindowS)
    {
        // Negative coast counts are treated as zero. Example: 21 nodes and 4 coast intervals leave
        // 16 burning intervals.
        int burningIntervals = nodes - 1 - Math.Max(coastIntervals, 0);
        // A zero, negative, NaN or infinite burn time, or a window that is not positive, yields 0
        // nodes.
        if (burningIntervals < 1 || !(burnS > 0) || !double.IsFinite(burnS) || !(windowS > 0)) return 0;
        // Each burning interval gets an equal share of the burn: 32 s over 16 intervals gives 2 s
        // per node.
        double nodeS = burnS / burningIntervals;
        // The 1e-9 guard keeps an exact ratio from rounding up. With 2 s nodes, a 4 s window gives
        // ceil(2)+1 = 3 nodes and a 5 s window gives ceil(2.5)+1 = 4. The result is clamped to [2,
        // 17] in that example.
        return Math.Clamp((int)Math.Ceiling(windowS / nodeS - 1e-9) + 1, 2, burningIntervals + 1);
    }

    /// <summary>
    /// The catch line's azimuth relative to the craft line (wrapped), or false when either direction
    /// is too short to define one.
    /// </summary>
    public static bool LineBaseYaw(double craftLineX, double craftLineY,
        double catchLineX, double catchLineY, out double baseYaw)
    {
        // Set before any early return, so callers see NaN whenever false comes back.
        baseYaw = double.NaN;
        double nCraft = Math.Sqrt(craftLineX * craftLineX + craftLineY * craftLineY);
        double nCatch = Math.Sqrt(catchLineX * catchLineX + catchLineY * catchLineY);
        // The negated comparisons reject lengths of 0.2 or less and also NaN.
        if (!(nCraft > 0.2) || !(nCatch > 0.2)) return false;
        // A catch line at 90 deg and a craft line at 30 deg give a base yaw of 60 deg.
        baseYaw = Wrap(Math.Atan2(catchLineY, catchLineX) - Math.Atan2(craftLineY, craftLineX));
        return true;
    }

    /// <summary>Heading nearest to <paramref name="currentYaw"/> that is equivalent to
    /// <paramref name="baseYaw"/> modulo pi; NaN for non-finite input.</summary>
    public static double NearestLineYaw(double currentYaw, double baseYaw)
    {
        if (!double.IsFinite(currentYaw) || !double.IsFinite(baseYaw)) return double.NaN;
        // Folding d by pi into (-pi/2, pi/2] picks whichever end of the line is closer. With
        // current 0 and base 170 deg, d = 170 folds to -10, so the result is -10 deg.
        double d = Wrap(baseYaw - currentYaw);
        if (d > Math.PI / 2) d -= Math.PI;
        else if (d <= -Math.PI / 2) d += Math.PI;
        return Wrap(currentYaw + d);
    }

    /// <summary>
    /// Nose heading nearest to <paramref name="preferHeading"/> that lays the hull line
    /// (lineNose, lineSpan) along the catch line, modulo pi. False when either line is too short or
    /// the preferred heading is not finite.
    /// </summary>
    public static bool BellyflopNoseHeading(double lineNose, double lineSpan, double catchLineX, double catchLineY,
        double preferHeading, out double noseHeading)
    {
        noseHeading = double.NaN;
        double nHull = Math.Sqrt(lineNose * lineNose + lineSpan * lineSpan);
        double nCatch = Math.Sqrt(catchLineX * catchLineX + catchLineY * catchLineY);
        if (!(nHull > 0.2) || !(nCatch > 0.2) || !double.IsFinite(preferHeading)) return false;
        double baseYaw = Wrap(Math.Atan2(catchLineY, catchLineX) - Math.Atan2(lineSpan, lineNose));
        noseHeading = NearestLineYaw(preferHeading, baseYaw);
        return double.IsFinite(noseHeading);
    }

    /// <summary>Wrap to (-pi, pi].</summary>
    public static double Wrap(double a)
    {
        // IEEERemainder returns values in [-pi, pi], and mapping -pi to pi makes the range
        // half-open. For example, 3*pi comes back as -pi and is returned as pi.
        a = Math.IEEERemainder(a, 2.0 * Math.PI);
        return a <= -Math.PI ? a + 2.0 * Math.PI : a;
    }

    /// <summary>
    /// Yaw-reference offset for the engine-down glide: the wrapped bearing error clamped to
    /// ±<paramref name="maxYaw"/>; 0 for non-finite input or a negative cap.
    /// </summary>
    public static double BellyflopYawRef(double bearingHeading, double noseHeading, double maxYaw)
    {
        // A negative cap would put the lower bound above the upper, which Math.Clamp rejects, so
        // it returns 0 here instead.
        if (!double.IsFinite(bearingHeading) || !double.IsFinite(noseHeading) || !(maxYaw >= 0.0)) return 0.0;
        // A bearing of 170 deg and a nose of -170 deg give a wrapped error of -20 deg before
        // clamping.
        return Math.Clamp(Wrap(bearingHeading - noseHeading), -maxYaw, maxYaw);
    }

    /// <summary>
    /// <paramref name="headingNow"/> turned by the wrapped difference noseTarget - noseNow.
    /// Returns NaN for non-finite input.
    /// </summary>
    public static double TurnedHeading(double headingNow, double noseNow, double noseTarget)
    {
        if (!double.IsFinite(headingNow) || !double.IsFinite(noseNow) || !double.IsFinite(noseTarget)) return double.NaN;
        // The inner wrap takes the short way round: a nose at 170 deg turning to -170 deg turns by
        // +20 deg, not -340.
        return Wrap(headingNow + Wrap(noseTarget - noseNow));
    }

    /// <summary>
    /// Heading (radians) of the body x axis rotated by the quaternion. Returns NaN for a degenerate
    /// quaternion or a near-vertical axis.
    /// </summary>
    public static double BodyXHeading(double qw, double qx, double qy, double qz)
    {
        // bx and by are the horizontal components of the rotated x axis scaled by |q|^2, so q need
        // not be normalized.
        double bx = qw * qw + qx * qx - qy * qy - qz * qz;
        double by = 2.0 * (qx * qy + qw * qz);
        double mag = qw * qw + qx * qx + qy * qy + qz * qz;
        // A horizontal part of 0.2 * |q|^2 or less means the axis is within about 11.5 deg of
        // vertical, where a heading is unreliable.
        if (!(mag > 0) || !(Math.Sqrt(bx * bx + by * by) > 0.2 * mag)) return double.NaN;
        return Math.Atan2(by, bx);
    }

    /// <summary>
    /// Twist of <paramref name="heading"/> off <paramref name="baseYaw"/> modulo pi, in degrees
    /// (0 to 90); NaN for non-finite input.
    /// </summary>
    public static double LineTwistDeg(double heading, double baseYaw)
    {
        if (!double.IsFinite(heading) || !double.IsFinite(baseYaw)) return double.NaN;
        // Doubling before wrapping folds the modulo-pi symmetry: 170 deg off gives 340, which
        // wraps to -20, is halved to -10 and is reported as 10 deg.
        return Math.Abs(Wrap(2.0 * Wrap(heading - baseYaw)) / 2.0) * 180.0 / Math.PI;
    }

    /// <summary>
    /// The fitting position from <see cref="FittingAt"/> split into its height (z) and its distance
    /// from the z axis; both NaN when the position cannot be computed.
    /// </summary>
    public static void FittingOffsets(double rx, double ry, double rz,
        double qw, double qx, double qy, double qz, double fittingAboveComM,
        out double aboveM, out double offAxisM)
    {
        // Height is the fitting point's z, and the off-axis distance is its horizontal distance
        // from the z axis; both are NaN on failure.
        if (!FittingAt(rx, ry, rz, qw, qx, qy, qz, fittingAboveComM, out double px, out double py, out aboveM))
        { aboveM = offAxisM = double.NaN; return; }
        offAxisM = Math.Sqrt(px * px + py * py);
    }

    /// <summary>The fitting world position: r + fittingAboveComM * body-up, with body-up the
    /// quaternion-rotated z axis divided by |q|^2. Returns false when magSq is degenerate or the
    /// height is not finite.</summary>
    public static bool FittingAt(double rx, double ry, double rz,
        double qw, double qx, double qy, double qz, double fittingAboveComM,
        out double px, out double py, out double pz)
    {
        double magSq = qw * qw + qx * qx + qy * qy + qz * qz;
        if (!(magSq > 0) || !double.IsFinite(magSq) || !double.IsFinite(fittingAboveComM))
        { px = py = pz = double.NaN; return false; }
        // These are the third column of q's rotation matrix, divided by |q|^2 so an unnormalized q
        // still yields a unit vector.
        double ux = 2.0 * (qx * qz + qw * qy) / magSq;
        double uy = 2.0 * (qy * qz - qw * qx) / magSq;
        double uz = (qw * qw - qx * qx - qy * qy + qz * qz) / magSq;
        px = rx + fittingAboveComM * ux; py = ry + fittingAboveComM * uy; pz = rz + fittingAboveComM * uz;
        return true;
    }

    /// <summary>
    /// The site with <paramref name="preferredId"/> if present, else the nearest site that
    /// <paramref name="isPad"/> accepts within <paramref name="maxM"/> (ties broken by ordinal id);
    /// null when there is none.
    /// </summary>
    public static LandingSite DivertSite(IReadOnlyList<LandingSite> sites, string preferredId,
        Func<LandingSite, bool> isPad, double fromLatDeg, double fromLonDeg, double radiusM, double maxM = MaxDivertM)
    {
        // Null or empty site lists return null before the preferred id is even checked.
        if (sites == null || sites.Count == 0) return null;
        if (!string.IsNullOrEmpty(preferredId))
            foreach (LandingSite s in sites) if (string.Equals(s.Id, preferredId, StringComparison.Ordinal)) return s;
        LandingSite best = null;
        double bestD = double.PositiveInfinity;
        foreach (LandingSite s in sites)
        {
            if (!isPad(s)) continue;
            double d = LandingSiteRules.DistanceM(fromLatDeg, fromLonDeg, s.LatDeg, s.LonDeg, radiusM);
            // Sites beyond maxM are skipped, so with the default cap a pad 3001 m away is never
            // picked, even when it is the only pad.
            if (d > maxM) continue;
            // Equal distances go to the ordinally smaller id, so the choice does not depend on
            // list order.
            if (d < bestD || (d == bestD && best != null && string.CompareOrdinal(s.Id, best.Id) < 0)) { best = s; bestD = d; }
        }
        return best;
    }
}
