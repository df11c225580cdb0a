using KSA.Ui;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Carries one verb's verdict and its counter-offer together, so the sentence under an idle verb and the
/// button that offers the next step always come from the same reason.
/// </summary>
/// <param name="Reason">Why the verb is idle, or "" when it is live (see <see cref="Yes"/>).</param>
/// <param name="NextPage">The screen the counter-offer leads to. Null means none is being made.</param>
/// <param name="NextWay">The way the next screen opens on.</param>
/// <param name="Plain">The reason is drawn calmly even without a next page or solver (see <see cref="Calm"/>).</param>
/// <param name="NextSolver">The solver the counter-offer lands on. Null when none is offered.</param>
/// <param name="NextLabel">What the button on the other screen is called, when that differs from the verb.</param>
/// <param name="NextPicksSite">The counter-offer is to pick a site.</param>
/// <param name="NextQuiet">The counter-offer needs no prompt of its own.</param>
internal readonly record struct VerbFit(
    string Reason,
    ConsolePage? NextPage = null,
    LandWay? NextWay = null,
    bool Plain = false,
    LandSolver? NextSolver = null,
    string NextLabel = "",
    bool NextPicksSite = false,
    bool NextQuiet = false)
{
    /// <summary>True when the verb is live. Read this rather than testing <see cref="Reason"/>.</summary>
    public bool Fits => string.IsNullOrEmpty(Reason);

    /// <summary>The sentence to draw, "" when the verb is live.</summary>
    public string Text => Reason ?? "";

    /// <summary>
    /// True when the counter-offer fits on the idle verb: a plain reason, a next page, or a solver to switch to.
    /// </summary>
    public bool Calm => Plain || NextPage != null || NextSolver != null;

    /// <summary>The verbs' all-clear: no reason to idle.</summary>
    public static readonly VerbFit Yes = new("");
}

/// <summary>
/// Decides, from the craft's situation and the commit gates, whether a guidance verb can start from here,
/// and if not, which reason to show and where to point next. An empty reason means it fits.
/// </summary>
internal static class SituationVerbs
{
    // Wording lives here, once, so the verb that grays out and the panel that
    // explains why it cannot do its job can never drift into two different accounts.
    public const string OnGround = "LAUNCH FIRST.";
    public const string InOrbitShape = "NEXT: SHAPE ORBIT.";
    // Sub-orbital, still climbing: the mirror of EscapingShape below.
    public const string CoastingShape = "NEXT: SHAPE ORBIT.";
    public const string EscapingShape = "NEXT: SHAPE ORBIT.";
    public const string FallingLand = "NEXT: LAND.";
    public const string NoStageHome = "NO STAGE CAN FLY HOME.";
    public const string AfterSeparation = "STARTS AFTER SEPARATION.";
    public const string NoImpact = "NO IMPACT PREDICTED.";
    public const string NeedsOrbit = "NEEDS ORBIT.";
    public const string BelowBrakingStart = "TOO LOW FOR DEORBIT.";
    public const string DeorbitFirst = "DEORBIT FIRST.";
    // Airless: a boostback would end in impact, so it is refused at commit time.
    public const string BoostbackNoAir = "NO AIR. ENDS IN IMPACT.";
    // A different program already has the conn, so a new one would override it.
    public const string AscentFlies = "ASCENT ACTIVE. PLAN AFTER CUTOFF.";
    public const string GuidanceFlies = "AFC ACTIVE. PLAN AFTER IT ENDS.";
    public const string AscentFliesLand = "ASCENT ACTIVE. LAND AFTER CUTOFF.";
    public const string AscentFliesEnds = "ASCENT ACTIVE. G-FOLD CANNOT START.";
    public const string BackToFlight = "BACK TO FLIGHT >";

    /// <summary>
    /// The reason landing verbs carry while an ascent is flying, pointing back to the launch screen.
    /// </summary>
    public static readonly VerbFit AscentFliesLandFit = new(AscentFliesLand,
                                                            NextPage: ConsolePage.Launch,
                                                            Plain: true,
                                                            NextLabel: BackToFlight,
                                                            NextQuiet: true);

    /// <summary>
    /// <see cref="AscentFliesLandFit"/> with the G-FOLD wording.
    /// </summary>
    public static readonly VerbFit AscentFliesEndsFit = AscentFliesLandFit with { Reason = AscentFliesEnds };

    public const string EntryNeedsAir = "No air. Use G-FOLD or TOUCHDOWN.";
    public const string GfoldNoAir = "G-FOLD needs an airless body.";
    public const string GfoldNeedsNoAir = "G-FOLD needs an airless body. Use TOUCHDOWN.";
    public const string GfoldEndsDeorbit = "G-FOLD needs an airless body. END LANDING only ends the deorbit.";

    private static readonly VerbFit Grounded = new(OnGround, ConsolePage.Launch);

    public static string VerbName(GuidanceModeId mode) => mode switch
    {
        GuidanceModeId.DeorbitLand => "DEORBIT + LAND",
        GuidanceModeId.Boostback => "BOOSTBACK",
        GuidanceModeId.GfoldHere => LandSolvers.Label(LandSolver.Gfold),
        GuidanceModeId.SixDofHere => LandSolvers.Label(LandSolver.Touchdown),
        GuidanceModeId.EntryHere => LandSolvers.Label(LandSolver.Entry),
        _ => "HOVER",
    };

    public static string DeorbitFlies(GuidanceModeId mode) =>
        "TAKE OVER replaces the deorbit with " + VerbName(mode) + ".";

    /// <summary>
    /// How a verb says what taking over from a running deorbit would do, pointing back at the deorbit's page.
    /// </summary>
    public static VerbFit DeorbitFliesFitFor(GuidanceModeId mode, in CommitGates g) =>
        new(
            // A hover with a problem says that problem; G-FOLD with air cannot take over from the deorbit.
            mode == GuidanceModeId.Hover && g.HoverProblem.Length > 0
                ? g.HoverProblem
                : mode == GuidanceModeId.GfoldHere && g.HasAir
                    ? GfoldEndsDeorbit
                    : DeorbitFlies(mode),
            ConsolePage.Land,
            LandWay.FromOrbit,
            NextLabel: BackToFlight);

    /// <summary>
    /// <c>for (mode, situation)</c>: the verb-specific gates from <see cref="CommitGates"/>, then the panel's
    /// two site notes in one order - no site, then a site too far.
    /// </summary>
    public static VerbFit For(GuidanceModeId mode, in CommitGates g)
    {
        var hold = ForSituation(mode, g);
        if (!hold.Fits)
            return hold;

        return g.NoSiteNote.Length > 0 && mode is (GuidanceModeId.DeorbitLand or GuidanceModeId.Boostback
                                               or GuidanceModeId.GfoldHere or GuidanceModeId.SixDofHere
                                               or GuidanceModeId.EntryHere)
            ? new VerbFit(g.NoSiteNote, Plain: true, NextPicksSite: true)
            : g.FarSiteNote.Length > 0 && mode is (GuidanceModeId.GfoldHere or GuidanceModeId.SixDofHere)
                ? new VerbFit(g.FarSiteNote, NextPicksSite: true)
                : hold;
    }

    private static VerbFit ForSituation(GuidanceModeId mode, in CommitGates g)
    {
        if (mode == GuidanceModeId.Hover)
        {
            if (g.Where == CraftSituation.Ground)
                return g.HoverProblem.Length <= 0 ? VerbFit.Yes : Grounded;

            return FirstOf(FromHere(g.Where),
                           g.HoverProblem.Length <= 0
                               ? VerbFit.Yes
                               : new VerbFit(PageText.HoverProblemLine(g.HoverProblem), ConsolePage.Land, LandWay.FromHere));
        }

        // No situation read yet: nothing to refuse on.
        if (g.Where == default)
            return VerbFit.Yes;

        return mode switch
        {
            GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn => Launch(g.Where),
            GuidanceModeId.DeorbitLand => Deorbit(g),
            GuidanceModeId.Boostback => Boostback(g),
            GuidanceModeId.GfoldHere => FirstOf(FromHere(g.Where),
                                                !g.HasAir
                                                    ? VerbFit.Yes
                                                    : new VerbFit(GfoldNeedsNoAir, NextSolver: LandSolver.Touchdown)),
            GuidanceModeId.SixDofHere => FromHere(g.Where),
            GuidanceModeId.EntryHere => FirstOf(FromHere(g.Where),
                                                !g.HasAir
                                                    ? new VerbFit(EntryNeedsAir, NextSolver: LandSolver.Gfold)
                                                    : VerbFit.Yes),
            _ => VerbFit.Yes,
        };
    }

    private static VerbFit FirstOf(in VerbFit first, in VerbFit second) => !first.Fits ? first : second;

    private static VerbFit FromHere(CraftSituation where) => where switch
    {
        CraftSituation.Ground => Grounded,
        CraftSituation.Orbit => new VerbFit(DeorbitFirst, ConsolePage.Land, LandWay.FromOrbit),
        CraftSituation.Escaping => new VerbFit(NoImpact, Plain: true),
        _ => VerbFit.Yes,
    };

    private static VerbFit Launch(CraftSituation where) =>
        where == CraftSituation.Ground
            ? VerbFit.Yes
            : (where is CraftSituation.FallingAir or CraftSituation.FallingNoAir)
                ? new VerbFit(FallingLand, ConsolePage.Land)
                : new VerbFit(InOrbitShape, ConsolePage.Orbit);

    private static VerbFit Deorbit(in CommitGates g)
    {
        if (g.Where == CraftSituation.Ground)
            return Grounded;
        if (SituationText.IsFalling(g.Where) && g.BelowBrakingStart)
            return new VerbFit(BelowBrakingStart, ConsolePage.Land, LandWay.FromHere);
        return !g.HasAir || !g.GfoldChosen
            ? VerbFit.Yes
            : new VerbFit(GfoldNeedsNoAir, NextSolver: LandSolver.Touchdown);
    }

    private static VerbFit Boostback(in CommitGates g) => g.Where switch
    {
        CraftSituation.Ground => !g.NoStageHome
            ? new VerbFit(AfterSeparation, ConsolePage.Launch)
            : new VerbFit(NoStageHome, Plain: true),
        CraftSituation.Orbit or CraftSituation.Escaping => FromHere(g.Where),
        CraftSituation.CoastingUp or CraftSituation.FallingNoAir when !g.HasAir =>
            new VerbFit(BoostbackNoAir, ConsolePage.Land,
                        LandWays.FitsNow(g.Where, false, g.BelowBrakingStart) ?? LandWay.FromHere),
        _ => VerbFit.Yes,
    };

    /// <summary>The reason a landing way cannot start from this situation, or "" when it can.</summary>
    public static string WayNow(LandWay way, CraftSituation where, bool hasAir, bool belowBrakingStart, bool noStageHome = false)
    {
        var mode = way switch
        {
            LandWay.FromOrbit => GuidanceModeId.DeorbitLand,
            LandWay.Boostback => GuidanceModeId.Boostback,
            LandWay.FromHere => GuidanceModeId.SixDofHere,
            _ => GuidanceModeId.Hover,
        };
        var gates = new CommitGates(false, false, "", "", false, false, false, where, hasAir, belowBrakingStart, false,
                                    "", "", "", "", null, null, false, noStageHome);
        return ForSituation(mode, gates).Text;
    }

    public static VerbFit ForManeuver(CraftSituation where, bool ascentFlies = false, bool otherModeFlies = false) =>
        where is not CraftSituation.Ground ? WhileFlying(ascentFlies, otherModeFlies)
        : Grounded;

    public static VerbFit ForTransfer(CraftSituation where, bool ascentFlies = false, bool otherModeFlies = false) =>
            where is not CraftSituation.Ground
                ? (where is CraftSituation.FallingAir or CraftSituation.FallingNoAir)
                    ? new VerbFit(FallingLand, ConsolePage.Land)
                    : WhileFlying(ascentFlies, otherModeFlies)
            : Grounded;

    private static VerbFit WhileFlying(bool ascentFlies, bool otherModeFlies) =>
        ascentFlies ? new VerbFit(AscentFlies, Plain: true)
        : otherModeFlies ? new VerbFit(GuidanceFlies, Plain: true)
        : VerbFit.Yes;
}
