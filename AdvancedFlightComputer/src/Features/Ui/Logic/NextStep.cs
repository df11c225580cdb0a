/*
 * Builds the one-shot StatusLine values shown after an ascent, a pass, a burn or a landing, each a
 * Severity.Cue with its wording and the key of the console page to open next. AfterPasses and
 * AfterBurn route through Target by the craft's situation, and AfterBurn treats an empty
 * nextBurnIn as no next burn. CircularizeFits gates the CIRCULARIZE cue in AfterAscent: a reached
 * goal of 200 by 210 km differs by 10 km, which is over max(5, 4.2), so the line points at the
 * orbit page with no cue. LinkLabel reads such a line back into a link label.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The status-line wording for moments that only go by once: the ascent,
/// pass or burn that just finished, the landing that just ended. Each names
/// the console page the crew goes to next.
/// </summary>
internal static class NextStep
{
    /// <summary>The ascent that just reached its goal: a circular orbit
    /// points at the orbit page, an elliptic one at its CIRCULARIZE step
    /// unless that step does not fit.</summary>
    public static StatusLine AfterAscent(double eccentricity, bool circularizeFits = true)
        => eccentricity < OrbitToolCatalog.CircularEccentricity
            ? new StatusLine(Severity.Cue, "ASCENT COMPLETE. ORBIT CIRCULAR.", ConsolePages.Key(ConsolePage.Orbit))
            : circularizeFits
                ? new StatusLine(Severity.Cue, "ASCENT COMPLETE",
                    ConsolePages.CueTarget(ConsolePage.Orbit, "CIRCULARIZE"))
                : new StatusLine(Severity.Cue, "ASCENT COMPLETE", ConsolePages.Key(ConsolePage.Orbit));

    /// <summary>Whether the CIRCULARIZE step fits the ascent's end: where the
    /// goal was not reached, or where the goal itself is a circle to within
    /// 5 km or 2 %.</summary>
    public static bool CircularizeFits(double peKm, double apKm, double goalPeKm, double goalApKm)
        => !PageText.GoalReached(peKm, apKm, goalPeKm, goalApKm) ||
           Math.Abs(goalApKm - goalPeKm) <= Math.Max(5.0,
               0.02 * Math.Abs(goalApKm));

    /// <summary>The flight plan's pass completion line: the pass done, the
    /// next one and the time to it, with a link to the next pass.</summary>
    public static StatusLine AfterPass(int done, int next, string inTime, ConsolePage page)
        => new(Severity.Cue, PageText.PassDone(done, next, inTime), ConsolePages.Key(page),
            PageText.PassLink(next));

    /// <summary>The last pass's completion line, pointing where the craft's
    /// situation leads.</summary>
    public static StatusLine AfterPasses(in SituationFacts f, ConsolePage page)
        => new(Severity.Cue, PageText.Finished("PASSES COMPLETE", in f), Target(f.Where, page));

    /// <summary>A burn's completion line: with no next burn, BURN COMPLETE
    /// pointing where the craft's situation leads; otherwise the time to the
    /// next burn, pointing at the RCS page.</summary>
    public static StatusLine AfterBurn(in SituationFacts f, string nextBurnIn,
        ConsolePage page = ConsolePage.Orbit)
        => nextBurnIn.Length <= 0
            ? new StatusLine(Severity.Cue, PageText.Finished("BURN COMPLETE", in f), Target(f.Where, page))
            : new StatusLine(Severity.Cue, PageText.NextBurnIn(nextBurnIn),
                ConsolePages.Key(ConsolePage.Rcs));

    /// <summary>A landing completion line: the step is a launch.</summary>
    public static StatusLine AfterLanding(string body)
        => new(Severity.Cue, PageText.Landed(body), ConsolePages.Key(ConsolePage.Launch));

    /// <summary>The page a finished line points at: the landing while
    /// falling, the transfer while escaping, the launch on the ground, the
    /// given page otherwise.</summary>
    private static string Target(CraftSituation where, ConsolePage inOrbit) => where switch
    {
        // Both falling situations lead to the landing page. Every situation not named here, Orbit
        // and CoastingUp included, takes the default arm and gets the page the caller passed,
        // which AfterBurn defaults to Orbit. The situation comes from SituationFacts.Where, the
        // same facts value PageText.Finished receives for the wording, so the line's text and its
        // target follow one reading of the craft.
        CraftSituation.FallingAir or CraftSituation.FallingNoAir => ConsolePages.Key(ConsolePage.Land),
        CraftSituation.Escaping => ConsolePages.Key(ConsolePage.Transfer),
        CraftSituation.Ground => ConsolePages.Key(ConsolePage.Launch),
        _ => ConsolePages.Key(inOrbit),
    };

    /// <summary>The label a link names a status line's step under: the line's
    /// own cue label where it has one, the tool's label for an orbit tool
    /// cue, the next page's label otherwise, and "MORE >" for a cue that does
    /// not parse.</summary>
    public static string LinkLabel(in StatusLine line)
        => line.CueLabel.Length > 0
            ? line.CueLabel
            : !ConsolePages.TryParseCue(line.CueTarget, out ConsolePage page, out string subPage)
                ? "MORE >"
                : page == ConsolePage.Land && subPage.Length > 0
                    ? PageText.NextLabel(page, ConsolePages.EnumFromKey(
                        subPage, LandWay.FromOrbit))
                    : page == ConsolePage.Orbit
                        ? OrbitToolCatalog.KeyOfCue(subPage) is { } tool
                            ? $"{OrbitToolCatalog.ToolLabels[OrbitToolCatalog.ToolIndex(tool)]} >"
                            : PageText.NextLabel(page)
                        : PageText.NextLabel(page);
}
