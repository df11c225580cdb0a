namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The line a finished action hands back, pointing at the page that picks up where it stopped. Numeric and tool-specific outcomes build
/// their own line next to the action that produced them; what repeats is the phase and the button, and that has one place to change.
/// </summary>
internal static class NextStep
{
    /// <summary>Ascent done. A non-circular orbit points at the circularize screen when it fits; a circular one needs nothing but the page.</summary>
    public static StatusLine AfterAscent(double eccentricity, bool circularizeFits = true)
    {
        if (eccentricity >= OrbitToolCatalog.CircularEccentricity)
            return circularizeFits
                ? new StatusLine(Severity.Cue, "ASCENT COMPLETE", ConsolePages.CueTarget(ConsolePage.Orbit, OrbitToolCatalog.CueCircularize))
                : new StatusLine(Severity.Cue, "ASCENT COMPLETE", ConsolePages.Key(ConsolePage.Orbit));
        return new StatusLine(Severity.Cue, "ASCENT COMPLETE. ORBIT CIRCULAR.", ConsolePages.Key(ConsolePage.Orbit));
    }

    /// <summary>True when the goal is not reached yet, or the goal apses lie within 5 km or 2 % of the goal apoapsis of each other.</summary>
    public static bool CircularizeFits(double peKm, double apKm, double goalPeKm, double goalApKm)
    {
        return !PageText.GoalReached(peKm, apKm, goalPeKm, goalApKm)
               || Math.Abs(goalApKm - goalPeKm) <= Math.Max(5, 0.02 * Math.Abs(goalApKm));
    }

    /// <summary>One passage executed, more remain. Names the next line and when it's due.</summary>
    public static StatusLine AfterPass(int done, int next, string inTime, ConsolePage page) =>
        new(Severity.Cue, PageText.PassDone(done, next, inTime), ConsolePages.Key(page), PageText.PassLink(next));

    /// <summary>Last passage executed, the orbit is settled. Points at the page for where the craft is now.</summary>
    public static StatusLine AfterPasses(in SituationFacts f, ConsolePage page) =>
        new(Severity.Cue, PageText.Finished("PASSES COMPLETE", f), Target(f.Where, page));

    /// <summary>Burn executed. When another burn follows, its countdown is named instead.</summary>
    public static StatusLine AfterBurn(in SituationFacts f, string nextBurnIn, ConsolePage page = ConsolePage.Orbit)
    {
        return string.IsNullOrEmpty(nextBurnIn)
            ? new StatusLine(Severity.Cue, PageText.Finished("BURN COMPLETE", f), Target(f.Where, page))
            : new StatusLine(Severity.Cue, PageText.NextBurnIn(nextBurnIn), ConsolePages.Key(ConsolePage.Rcs));
    }

    /// <summary>Landed. Points back at LAUNCH, the page that opened this flight.</summary>
    public static StatusLine AfterLanding(string body) =>
        new(Severity.Cue, PageText.Landed(body), ConsolePages.Key(ConsolePage.Launch));

    // Where the craft is now decides the page the close-out points at.
    static string Target(CraftSituation where, ConsolePage inOrbit)
    {
        switch (where)
        {
            case CraftSituation.FallingAir:
            case CraftSituation.FallingNoAir:
                return ConsolePages.Key(ConsolePage.Land);
            case CraftSituation.Escaping:
                return ConsolePages.Key(ConsolePage.Transfer);
            case CraftSituation.Ground:
                return ConsolePages.Key(ConsolePage.Launch);
            default:
                return ConsolePages.Key(inOrbit);
        }
    }

    /// <summary>The label the mode line shows for a line's target. A target that can't be read gets a bare MORE.</summary>
    public static string LinkLabel(in StatusLine line)
    {
        if (!string.IsNullOrEmpty(line.CueLabel)) return line.CueLabel;
        if (!ConsolePages.TryParseCue(line.CueTarget, out var page, out var sub))
            return "MORE >";
        if (page == ConsolePage.Land && !string.IsNullOrEmpty(sub))
            return PageText.NextLabel(page, ConsolePages.EnumFromKey<LandWay>(sub, LandWay.FromOrbit));
        if (page == ConsolePage.Orbit)
        {
            var field = OrbitToolCatalog.KeyOfCue(sub);
            if (field is not null) return OrbitToolCatalog.ToolLabels[OrbitToolCatalog.ToolIndex(field)] + " >";
        }
        return PageText.NextLabel(page);
    }
}
