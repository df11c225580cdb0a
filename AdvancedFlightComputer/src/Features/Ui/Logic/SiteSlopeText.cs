/*
 * Builds every string of the landing-site slope readout from plain numbers, formatting them with
 * FormattableString.Invariant so decimals always print with a dot. Verdict tests the stand limit
 * before the tip limit, with strict comparisons: with tip 12 and stand 20, a slope of 12 fits, 15
 * tips over and 25 cannot stand. Fact and Refusal speak only for the verdicts they name and return
 * an empty string otherwise. FindVerbFor turns a radius of 2500 m past a first radius of 1000 m
 * into "FIND IN 2.5 km". IsBetter rejects 4.95 against a site of 5.0, so Found then reports no
 * flatter ground.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The site slope readout: the fact, the words its verdict is spoken in,
/// the cards, and the searching line held while the widening runs, written
/// down once.
///
/// The formatted strings live here rather than in the panel, so they can be
/// read and tested without it, and the line a pilot runs is the one the
/// panel prints.
/// </summary>
internal static class SiteSlopeText
{
    /// <summary>The search's only command.</summary>
    public const string FindVerb = "FIND FLAT";

    /// <summary>Spoken from the command until the first verdict.</summary>
    public const string SearchingVerb = "SEARCHING";

    /// <summary>The notice that the site has to be moved.</summary>
    public const string MoveVerb = "MOVE SITE";

    /// <summary>
    /// The card's verdict between the two slopes. Any value that is not finite
    /// gives Unknown rather than a comparison that falls through.
    /// </summary>
    public static SlopeVerdict Verdict(double slopeDeg, double tipDeg, double standDeg)
        => !double.IsFinite(slopeDeg) || !double.IsFinite(tipDeg) || !double.IsFinite(standDeg)
            ? SlopeVerdict.Unknown
            : slopeDeg > standDeg ? SlopeVerdict.CannotStand
            : slopeDeg > tipDeg ? SlopeVerdict.TipsOver
            : SlopeVerdict.Fits;

    /// <summary>
    /// The command's own name: FIND FLAT, then FIND IN the search's radius once
    /// the radius has grown past the first one, so the line the pilot runs
    /// describes what it will do.
    /// </summary>
    public static string FindVerbFor(double radiusM, double firstRadiusM)
        => radiusM <= firstRadiusM
            ? FindVerb
            : FormattableString.Invariant($"FIND IN {radiusM / 1000:0.0} km");

    /// <summary>
    /// A search has run and the widening goes on.
    /// </summary>
    public static string WiderCard(double answerDeg, double tipDeg, double radiusM)
        => FormattableString.Invariant($"The flattest ground found is {answerDeg:F1} deg, and this craft goes over above {tipDeg:F1} deg. The next search looks {radiusM:F0} m around the site.");

    /// <summary>
    /// The widening stopped at its largest radius without finding ground the
    /// craft can land on.
    /// </summary>
    public static string WidestCard(double answerDeg, double tipDeg, double radiusM)
        => FormattableString.Invariant($"The flattest ground within {radiusM:F0} m of the site is {answerDeg:F1} deg, and this craft goes over above {tipDeg:F1} deg. No search looks further. Pick another site.");

    /// <summary>
    /// The site's slope as a state word: ALL CAPS, one decimal, the unit in
    /// letters, no punctuation inside it.
    /// </summary>
    public static string SlopeLabel(double slopeDeg)
        => FormattableString.Invariant($"GROUND {slopeDeg:F1} DEG");

    /// <summary>
    /// The limit as it is named beside the slope, kept as state rather than a
    /// sentence: the hint is the sentence.
    /// </summary>
    public static string LimitDetail(double tipDeg)
        => FormattableString.Invariant($"TIPS OVER ABOVE {tipDeg:F1}");

    /// <summary>
    /// The explanation of the readout: where the slope is measured, the slope
    /// the craft goes over above, the slope no heading stands on, and the
    /// command that looks for flatter ground.
    /// </summary>
    public static string Card(double slopeDeg, double tipDeg, double standDeg, double footprintM)
        => FormattableString.Invariant($"The slope of the ground at the site, from terrain samples over the footprint of the legs ({footprintM:F1} m from the axis). This craft goes over above {tipDeg:F1} deg: it lands upright, meets the ground with the uphill feet first and falls onto the downhill feet, and above that slope the fall carries it over them, for the worst heading of the legs and for any propellant left at the touchdown, also with the lowest tanks run empty first, which keeps the centre of mass highest. No heading stands above {standDeg:F1} deg. {FindVerb} looks for flatter ground near the site.");

    /// <summary>
    /// The fact, in state wording, for a site the craft cannot land on: the
    /// slope, the limit it passes and the command to use. Empty otherwise.
    /// </summary>
    public static string Fact(SlopeVerdict verdict, double slopeDeg, double tipDeg, double standDeg)
        => verdict switch
        {
            SlopeVerdict.TipsOver => FormattableString.Invariant($"GROUND {slopeDeg:F0} DEG: TIPS OVER ABOVE {tipDeg:F0} DEG. {FindVerb}."),
            SlopeVerdict.CannotStand => FormattableString.Invariant($"GROUND {slopeDeg:F0} DEG: NO STAND ABOVE {standDeg:F0} DEG. {FindVerb}."),
            _ => "",
        };

    /// <summary>The refusal's sentence, for a site no heading stands on.</summary>
    public static string Refusal(SlopeVerdict verdict, double slopeDeg, double standDeg)
        => verdict is SlopeVerdict.CannotStand
            ? FormattableString.Invariant($"The ground at the site slopes {slopeDeg:F1} deg, and this craft cannot stand on more than {standDeg:F1} deg with any heading. Pick another site or use {FindVerb}.")
            : "";

    /// <summary>
    /// The line while a search runs: the ring reached so far, and the share of
    /// it the search has covered.
    /// </summary>
    public static string Searching(double radiusM, double share)
        => FormattableString.Invariant($"SEARCHING {radiusM:F0} m: {share * 100:F0} %");

    /// <summary>
    /// The answer the search delivered: where the flattest ground is and which
    /// way to go, or that none of it beats the pilot's site.
    /// </summary>
    public static string Found(double slopeDeg, double distanceM, double bearingDeg,
        double siteSlopeDeg, double radiusM)
        => IsBetter(slopeDeg, siteSlopeDeg)
            ? FormattableString.Invariant($"FLAT {slopeDeg:F1} DEG, {distanceM:F0} m {Compass(bearingDeg)}")
            : FormattableString.Invariant($"NO FLATTER GROUND IN {radiusM:F0} m");

    /// <summary>
    /// Whether a search answer is worth sending the pilot anywhere: flatter
    /// than the site by at least a tenth of a degree, or any finite answer when
    /// the site's own slope is unknown. An equal answer is never better.
    /// </summary>
    public static bool IsBetter(double slopeDeg, double siteSlopeDeg)
        => double.IsFinite(slopeDeg) && (!double.IsFinite(siteSlopeDeg) || slopeDeg <= siteSlopeDeg - 0.1);

    /// <summary>
    /// The eight-point compass for an east-from-north azimuth: rounding to the
    /// nearest point rather than truncating, so a bearing two degrees shy of a
    /// point reads as that point.
    /// </summary>
    public static string Compass(double bearingDeg)
    {
        // The points run clockwise from north in 45-degree steps, so a sector number indexes its
        // name directly.
        string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        // C#'s % keeps the sign of the dividend, so a bearing of -10 first gives -10; adding 360
        // and taking % again maps any finite bearing into [0, 360), here 350.
        double a = ((bearingDeg % 360.0) + 360.0) % 360.0;
        // Shifting by half a sector before dividing rounds to the nearest point: 350 gives
        // floor(8.28) = 8, which % 8 wraps to N, and 43 gives floor(1.46) = 1, NE. A bearing
        // exactly halfway, such as 22.5, goes to the next point clockwise.
        return names[(int)Math.Floor((a + 22.5) / 45.0) % 8];
    }
}
