/*
 * Decides each tick whether to deploy the landing legs, and words the result. ToGo picks the first
 * finite clock from LegsClocks, DeployAtS gives the threshold, and Decide compares the two to
 * answer Wait, Deploy or Rearm. The caller keeps firedThisLanding between ticks. PlanToGo and
 * FallSeconds return NaN where they have no time, and ToGo skips such values. Every number is
 * printed with the invariant culture.
 */
using System;
using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The clocks the landing plan offers for the deploy moment.</summary>
internal readonly record struct LegsClocks(double TouchdownPlanS, double EntryPlanS, double GfoldPlanS,
    double StandbyPlanS, double ImpactS, double FallS);

/// <summary>
/// The legs-deploy rule, with no game calls in it: deploy once the flying
/// landing holds the craft and the time to go has fallen to the deploy
/// moment, unless the legs already fired this landing, are switched off, or
/// the craft touches ground; rearm once the landing lets go after firing.
/// </summary>
internal static class LegsRules
{
    /// <summary>What the caller should do with the legs this tick.</summary>
    public static LegsStep Decide(bool enabled, bool landingFlies, bool holdsCraft, bool firedThisLanding,
        bool groundContact, double toGoS, double deployAtS)
    {
        // Rearm comes only after a firing, and only once both flying and holding have ended; while
        // either is still on, or before anything has fired, it waits.
        if(!landingFlies || !holdsCraft)
            return !firedThisLanding || landingFlies || holdsCraft ? LegsStep.Wait : LegsStep.Rearm;

        // Already fired, switched off, or on the ground: nothing to do.
        if(firedThisLanding || !enabled || groundContact)
            return LegsStep.Wait;

        // IsFinite rejects NaN and both infinities, so an unreadable clock or threshold never
        // deploys. Example: 4.6 s to go against a 5.0 s moment deploys, while 5.1 s waits.
        return double.IsFinite(toGoS) && double.IsFinite(deployAtS) && toGoS <= deployAtS
            ? LegsStep.Deploy
            : LegsStep.Wait;
    }

    /// <summary>
    /// The moment to deploy at: the legs' deploy time plus a buffer, each
    /// taken as zero where it is not a finite positive number.
    /// </summary>
    public static double DeployAtS(double legsDeployS, double bufferS)
        => Math.Max(0.0, double.IsFinite(legsDeployS) ? legsDeployS : 0.0) +
           Math.Max(0.0, double.IsFinite(bufferS) ? bufferS : 0.0);

    /// <summary>The time to go from a plan's end instant, where moving on.</summary>
    public static double PlanToGo(double endS, double nowS)
        => double.IsFinite(endS) && double.IsFinite(nowS) && endS > nowS ? endS - nowS : double.NaN;

    /// <summary>
    /// The time to fall a height at a downward speed sinkMs under gravity:
    /// t = 2h / (sqrt(v^2 + 2gh) + v). Infinite where the fall never gets
    /// there.
    /// </summary>
    public static double FallSeconds(double heightM, double sinkMs, double gravity)
    {
        if(!double.IsFinite(heightM) || !double.IsFinite(sinkMs)) return double.NaN;
        // At or under zero height the fall is already done.
        if(heightM <= 0.0) return 0.0;
        // Without usable gravity the formula reduces to h / v, a fall at constant speed.
        double g = double.IsFinite(gravity) && gravity > 0.0 ? gravity : 0.0;
        // This rationalized form needs no division by g, so zero gravity still works, and it
        // avoids cancellation when v is large. Example: h 100, v 10, g 10 gives 200 / (45.83 +
        // 10), about 3.58 s.
        double root = Math.Sqrt(sinkMs * sinkMs + 2.0 * g * heightM) + sinkMs;
        // The root is zero or less only with zero gravity and a sink of zero or upward, where the
        // craft never comes down.
        return root > 0.0 ? 2.0 * heightM / root : double.PositiveInfinity;
    }

    /// <summary>
    /// The first clock that has a time, in order of preference. Returns the
    /// time and which clock it is.
    /// </summary>
    public static double ToGo(in LegsClocks c, out LegsClock clock)
    {
        // The order is a preference, not a minimum: a finite touchdown plan wins even when impact
        // is sooner, and an infinite fall counts as no clock.
        clock = double.IsFinite(c.TouchdownPlanS) ? LegsClock.TouchdownPlan
            : double.IsFinite(c.EntryPlanS) ? LegsClock.EntryPlan
            : double.IsFinite(c.GfoldPlanS) ? LegsClock.GfoldPlan
            : double.IsFinite(c.StandbyPlanS) ? LegsClock.TouchdownStandby
            : double.IsFinite(c.ImpactS) ? LegsClock.Impact
            : double.IsFinite(c.FallS) ? LegsClock.Fall
            : LegsClock.None;
        // LegsClock.None yields NaN, which Decide reads as Wait.
        return clock switch
        {
            LegsClock.TouchdownPlan => c.TouchdownPlanS,
            LegsClock.EntryPlan => c.EntryPlanS,
            LegsClock.GfoldPlan => c.GfoldPlanS,
            LegsClock.TouchdownStandby => c.StandbyPlanS,
            LegsClock.Impact => c.ImpactS,
            LegsClock.Fall => c.FallS,
            _ => double.NaN
        };
    }

    /// <summary>Spoken name of a clock: "4.6 s to go on touchdown plan".</summary>
    public static string ClockName(LegsClock clock) => clock switch
    {
        LegsClock.TouchdownPlan => "touchdown plan",
        LegsClock.EntryPlan => "entry plan",
        LegsClock.GfoldPlan => "G-FOLD plan",
        LegsClock.TouchdownStandby => "touchdown plan on standby",
        LegsClock.Impact => "predicted impact",
        LegsClock.Fall => "fall at the descent rate",
        _ => "no clock",
    };

    /// <summary>The line the Landing page's legs row shows, state then time.</summary>
    public static string Summary(bool enabled, double deployAtS, int legs)
        => legs <= 0 ? "NONE ON CRAFT" : enabled ? $"AUTO AT {ToGo(deployAtS)}" : "OFF";

    /// <summary>The line the landing console's legs lever bar reads.</summary>
    public static string Label(bool enabled, double deployAtS, int legs)
        => $"LEGS: {Summary(enabled, deployAtS, legs)}";

    /// <summary>
    /// The legs trigger's outcome line: the time to go and the height at
    /// which it fired, and whether the commands deployed the legs or found
    /// them already down. Empty while it has not fired.
    ///
    /// "DEPLOYED AT 40.3 s TO GO, 3103 m." / "ALREADY DOWN AT 40.3 s TO GO, 3103 m."
    /// </summary>
    public static string Done(bool fired, double firedToGoS, double firedAtM, int commanded)
    {
        if(!fired) return "";
        // A firing with no recorded time still gets a line, just without figures.
        if(!double.IsFinite(firedToGoS)) return "DEPLOYED BY THIS LANDING.";
        // The height is added only when finite, rounded by Math.Round with halves to even, so
        // 3102.5 prints as 3102 m.
        string at = ToGo(firedToGoS) + (double.IsFinite(firedAtM) ? $", {Height(firedAtM)}" : "");
        // Zero commands sent reads as ALREADY DOWN; any positive count reads as DEPLOYED.
        return commanded > 0 ? $"DEPLOYED AT {at}." : $"ALREADY DOWN AT {at}.";
    }

    /// <summary>Spoken time to go, to a tenth of a second.</summary>
    public static string ToGo(double s) => $"{s.ToString("F1", CultureInfo.InvariantCulture)} s TO GO";

    /// <summary>Spoken height in whole metres.</summary>
    private static string Height(double m)
        => Math.Round(m).ToString("F0", CultureInfo.InvariantCulture) + " m";
}
