using AdvancedFlightComputer.Features.MultiPass;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// The panel's visibility conditions, which decide which lines and sections appear at
// all. Plain statics that rendering merely calls, with no engine types beyond the
// panel's own, so a test can hold any of it.
internal static class FormRules
{
    // The saving, in m/s, from which splitting a burn over passes is worth mentioning.
    public const double PassesMatterMs = 1.0;

    public static bool PassesCanMatter(double dvMs, double burnS, double periodS) =>
        PassesSaving(dvMs, burnS, periodS) >= PassesMatterMs;

    // The saving is the single pass's burn loss less the loss of half the burn. NaN when
    // the inputs give nothing to price.
    public static double PassesSaving(double dvMs, double burnS, double periodS)
    {
        if (!(dvMs > 0 && burnS > 0 && periodS > 0 && double.IsFinite(periodS)))
        {
            return double.NaN;
        }

        var f = burnS / periodS;
        return dvMs * (MultiPassLoss.FiniteBurnLossFraction(f) - MultiPassLoss.FiniteBurnLossFraction(f / 2));
    }

    // The ascent method row shows while at least one method can fly this vehicle.
    public static bool AscentRowShows(int availableMethods) => availableMethods >= 1;

    // A site further away than the ground the craft can cover before impact: twice its
    // surface speed times the time to impact, but never less than SiteNearM.
    public static bool SiteOutOfReach(double siteM, double impactS, double surfaceSpeedMs)
    {
        return double.IsFinite(siteM) && double.IsFinite(impactS) && impactS >= 0 && double.IsFinite(surfaceSpeedMs)
            && siteM > System.Math.Max(FormRules.SiteNearM, 2.0 * System.Math.Abs(surfaceSpeedMs) * impactS);
    }

    public const double SiteNearM = 20000.0;

    public const double LegsNoteHeightM = 20000.0;
    public const double LegsNoteImpactS = 300.0;
    public const double LegsUrgentS = 60.0;

    // Whether a mark goes on a row of its own rather than after the last row's content.
    public static bool MarkOwnRow(float lastRowWidth, float markWidth, float rowWidth, float gap, bool longMark) =>
        markWidth > 0f && lastRowWidth > 0f && (longMark || lastRowWidth + gap + markWidth > rowWidth);

    // The flight notice is hidden on the ground and while escaping; in orbit it shows
    // only for a landing flown from orbit.
    public static bool FlightNoticeShows(CraftSituation where, LandWay way) => where switch
    {
        CraftSituation.Ground or CraftSituation.Escaping => false,
        CraftSituation.Orbit => way == LandWay.FromOrbit,
        _ => true,
    };

    public static bool LegsUrgent(double impactS) =>
        double.IsFinite(impactS) && impactS >= 0 && impactS < LegsUrgentS;

    // The landing-legs note shows while falling, or while a landing flies off the ground,
    // once the craft is low or impact is near.
    public static bool LegsNoteShows(CraftSituation where, double heightM, double impactS, bool landingFlies) =>
        (SituationText.IsFalling(where) || landingFlies && where != CraftSituation.Ground)
        && (heightM < LegsNoteHeightM || double.IsFinite(impactS) && impactS >= 0 && impactS < LegsNoteImpactS);

    // A modular vehicle panel shows a plan-for row when there is more than one craft in
    // the frame, or when it plans for another craft.
    public static bool PlanForShows(int craftInFrame, bool plansForOther) => craftInFrame > 1 | plansForOther;

    // The GO page's window line: the countdown while one is known, a note for departures
    // the estimate declines to judge, and a choice when the pitch program flies.
    public static LaunchWindowRow WindowRow(bool hasTarget, bool windowKnown, bool planeUnreachable, bool pitchProgramFlies)
    {
        if (hasTarget)
        {
            return windowKnown ? LaunchWindowRow.Countdown : planeUnreachable ? LaunchWindowRow.NoCrossing : LaunchWindowRow.None;
        }

        return pitchProgramFlies ? LaunchWindowRow.NodeChoice : LaunchWindowRow.None;
    }

    // The page's one map control: 0 with the overlay off, 1 for the aim alone, 2 for aim
    // and plan.
    public static int MapChoice(bool overlayOn, bool planOn) =>
        overlayOn ? (planOn ? 2 : 1) : 0;

    // The overlay and plan switches a picked map choice sets; turning the overlay off
    // leaves the plan switch as it was.
    public static (bool OverlayOn, bool PlanOn) ApplyMapChoice(int picked, bool planOn) => picked switch
    {
        0 => (false, planOn),
        1 => (true, false),
        _ => (true, true),
    };
}
