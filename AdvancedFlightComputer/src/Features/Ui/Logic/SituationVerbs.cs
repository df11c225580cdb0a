/*
 * Maps a guidance mode and the craft's situation to a VerbFit that says whether the mode may be
 * offered and, if not, the line and page to show. For runs the situation checks in ForSituation
 * first and only then the missing-site and far-site notes carried in CommitGates. ForSituation
 * hands each mode to a small helper, and FirstOf chains two checks so the earlier refusal wins.
 * WayNow reuses the same checks for a Land way with blank gates, and ForManeuver and ForTransfer
 * cover planning while the craft flies. VerbGuard keeps per-instance state across frames: Update
 * takes the current listing and cursor each frame, MayLight is read before it, and TakesClicks
 * gates the click.
 */
using KSA;
using KSA.Guidance.Types;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Whether a guidance verb fits the craft's situation, and if not, the short line its button shows and the page that
/// answers it.
/// </summary>
internal static class SituationVerbs
{
    public const string OnGround = "LAUNCH FIRST.";
    public const string InOrbitShape = "NEXT: SHAPE ORBIT.";
    public const string CoastingShape = "NEXT: SHAPE ORBIT.";
    public const string EscapingShape = "NEXT: SHAPE ORBIT.";
    public const string FallingLand = "NEXT: LAND.";
    public const string AfterSeparation = "STARTS AFTER SEPARATION.";
    public const string NoStageHome = "NO STAGE CAN FLY HOME.";
    public const string NoImpact = "NO IMPACT PREDICTED.";
    public const string NeedsOrbit = "NEEDS ORBIT.";
    public const string BelowBrakingStart = "TOO LOW FOR DEORBIT.";
    public const string DeorbitFirst = "DEORBIT FIRST.";
    public const string BoostbackNoAir = "NO AIR. ENDS IN IMPACT.";
    public const string AscentFlies = "ASCENT ACTIVE. PLAN AFTER CUTOFF.";
    public const string GuidanceFlies = "AFC ACTIVE. PLAN AFTER IT ENDS.";
    public const string AscentFliesLand = "ASCENT ACTIVE. LAND AFTER CUTOFF.";
    public const string AscentFliesEnds = "ASCENT ACTIVE. G-FOLD CANNOT START.";
    public const string BackToFlight = "BACK TO FLIGHT >";

    /// <summary>
    /// One shared answer for landing requests made while the ascent still flies; it is built once
    /// and handed out as is.
    /// </summary>
    public static readonly VerbFit AscentFliesLandFit =
        new(AscentFliesLand, ConsolePage.Launch, null, true, null, BackToFlight, false, true);

    /// <summary>
    /// A copy of AscentFliesLandFit with only the reason changed, so both keep the same page, flags
    /// and action line.
    /// </summary>
    public static readonly VerbFit AscentFliesEndsFit = AscentFliesLandFit with { Reason = AscentFliesEnds };

    public const string EntryNeedsAir = "No air. Use TOUCHDOWN.";
    public const string OrbitalEntryNeedsAir = "No air on this body.";
    public const string GfoldNoAir = "G-FOLD needs an airless body.";
    public const string GfoldNeedsNoAir = "G-FOLD needs an airless body. Use TOUCHDOWN.";
    public const string GfoldEndsDeorbit = "G-FOLD needs an airless body. END LANDING only ends the deorbit.";

    /// <summary>
    /// The single refusal every check returns for a craft on the ground, so all grounded refusals
    /// point to the Launch page with one line.
    /// </summary>
    private static readonly VerbFit Grounded =
        new(OnGround, ConsolePage.Launch, null, false, null, "", false, false);

    /// <summary>The name the pilot sees for a guidance mode.</summary>
    public static string VerbName(GuidanceModeId mode) => mode switch
    {
        GuidanceModeId.DeorbitLand => "DEORBIT + LAND",
        GuidanceModeId.Boostback => "BOOSTBACK",
        GuidanceModeId.GfoldHere => LandSolvers.Label(LandSolver.Gfold),
        GuidanceModeId.SixDofHere => LandSolvers.Label(LandSolver.Touchdown),
        GuidanceModeId.EntryHere => LandSolvers.Label(LandSolver.Entry),
        GuidanceModeId.OrbitalEntry => "ORBITAL ENTRY",
        _ => "HOVER",
    };

    /// <summary>
    /// Builds the take-over line from the pilot-facing name, e.g. Boostback gives "TAKE OVER
    /// replaces the deorbit with BOOSTBACK.".
    /// </summary>
    public static string DeorbitFlies(GuidanceModeId mode) =>
        "TAKE OVER replaces the deorbit with " + VerbName(mode) + ".";

    /// <summary>The line shown while the deorbit flies and another mode would take over from it.</summary>
    public static VerbFit DeorbitFliesFitFor(GuidanceModeId mode, in CommitGates g) =>
        new(mode == GuidanceModeId.Hover && g.HoverProblem.Length > 0
                ? g.HoverProblem
                : mode == GuidanceModeId.GfoldHere && g.HasAir
                    ? GfoldEndsDeorbit
                    : DeorbitFlies(mode),
            ConsolePage.Land, LandWay.FromOrbit, false, null, BackToFlight, false, false);

    /// <summary>The situation's answer first; then a missing or far site for the modes that fly to one.</summary>
    public static VerbFit For(GuidanceModeId mode, in CommitGates g)
    {
        // Situation refusals always win over site notes, so a grounded craft sees LAUNCH FIRST.
        // even when no site is chosen.
        VerbFit situation = ForSituation(mode, in g);
        if (!situation.Fits) return situation;

        // Every mode that flies to a site is blocked by a missing site; Hover and the ascent modes
        // never are.
        if (g.NoSiteNote.Length > 0
            && mode is GuidanceModeId.DeorbitLand or GuidanceModeId.Boostback or GuidanceModeId.GfoldHere
                or GuidanceModeId.SixDofHere or GuidanceModeId.EntryHere or GuidanceModeId.OrbitalEntry)
            return new VerbFit(g.NoSiteNote, null, null, true, null, "", true, false);

        // A far site only blocks the two landing modes that fly from here; the other site modes
        // pass it.
        if (g.FarSiteNote.Length > 0 && mode is GuidanceModeId.GfoldHere or GuidanceModeId.SixDofHere)
            return new VerbFit(g.FarSiteNote, null, null, false, null, "", true, false);

        return situation;
    }

    private static VerbFit ForSituation(GuidanceModeId mode, in CommitGates g)
    {
        // Hover is settled before the Unknown check, so an unknown situation still runs FromHere,
        // which lets it through.
        if (mode == GuidanceModeId.Hover)
        {
            // On the ground a hover problem gives the shared grounded line, not the problem's own
            // text.
            if (g.Where == CraftSituation.Ground)
                return g.HoverProblem.Length > 0 ? Grounded : VerbFit.Yes;

            VerbFit here = FromHere(g.Where);
            VerbFit problem = g.HoverProblem.Length > 0
                ? new VerbFit(PageText.HoverProblemLine(g.HoverProblem), ConsolePage.Land, LandWay.FromHere, false, null, "", false, false)
                : VerbFit.Yes;
            // The situation refusal is shown before the hover problem; the problem only appears
            // once the craft may land from here.
            return FirstOf(in here, in problem);
        }

        // Without a known situation nothing can be judged, so every remaining mode is let through.
        if (g.Where == CraftSituation.Unknown) return VerbFit.Yes;

        switch (mode)
        {
            case GuidanceModeId.AscentUpfg:
            case GuidanceModeId.AscentGravityTurn:
                return Launch(g.Where);
            case GuidanceModeId.DeorbitLand:
                return Deorbit(in g);
            case GuidanceModeId.Boostback:
                return Boostback(in g);
            case GuidanceModeId.GfoldHere:
            {
                // For G-FOLD the situation is checked before air: an orbiting craft on an airy
                // body sees DEORBIT FIRST. rather than the air line.
                VerbFit here = FromHere(g.Where);
                VerbFit air = g.HasAir
                    ? new VerbFit(GfoldNeedsNoAir, null, null, false, LandSolver.Touchdown, "", false, false)
                    : VerbFit.Yes;
                return FirstOf(in here, in air);
            }
            case GuidanceModeId.SixDofHere:
                return FromHere(g.Where);
            case GuidanceModeId.EntryHere:
            {
                // Entry is the mirror of G-FOLD: it needs air, and without it the pilot is pointed
                // at TOUCHDOWN.
                VerbFit here = FromHere(g.Where);
                VerbFit air = g.HasAir
                    ? VerbFit.Yes
                    : new VerbFit(EntryNeedsAir, null, null, false, LandSolver.Touchdown, "", false, false);
                return FirstOf(in here, in air);
            }
            case GuidanceModeId.OrbitalEntry:
                return OrbitalEntry(in g);
            default:
                return VerbFit.Yes;
        }
    }

    /// <summary>
    /// Returns the first refusal; when both fit, the second is returned, which is then the fitting
    /// answer.
    /// </summary>
    private static VerbFit FirstOf(in VerbFit first, in VerbFit second) => first.Fits ? second : first;

    /// <summary>
    /// The shared check for modes that start from the present state: ground, orbit and escape
    /// refuse, while coasting, falling and unknown pass.
    /// </summary>
    private static VerbFit FromHere(CraftSituation @where) => @where switch
    {
        CraftSituation.Ground => Grounded,
        CraftSituation.Orbit => new VerbFit(DeorbitFirst, ConsolePage.Land, LandWay.FromOrbit, false, null, "", false, false),
        CraftSituation.Escaping => new VerbFit(NoImpact, null, null, true, null, "", false, false),
        _ => VerbFit.Yes,
    };

    /// <summary>
    /// Unlike FromHere, an orbiting craft is not sent to deorbit first; orbit and every other
    /// flying state pass when the body has air.
    /// </summary>
    private static VerbFit OrbitalEntry(in CommitGates g) => g.Where switch
    {
        CraftSituation.Ground => Grounded,
        CraftSituation.Escaping => new VerbFit(NoImpact, null, null, true, null, "", false, false),
        _ => g.HasAir ? VerbFit.Yes : new VerbFit(OrbitalEntryNeedsAir, null, null, true, null, "", false, false),
    };

    /// <summary>
    /// Ascent only fits on the ground; a falling craft is sent to Land, and orbit, escape or
    /// coasting up to the Orbit page.
    /// </summary>
    private static VerbFit Launch(CraftSituation @where) => @where switch
    {
        CraftSituation.Ground => VerbFit.Yes,
        CraftSituation.FallingAir or CraftSituation.FallingNoAir =>
            new VerbFit(FallingLand, ConsolePage.Land, null, false, null, "", false, false),
        _ => new VerbFit(InOrbitShape, ConsolePage.Orbit, null, false, null, "", false, false),
    };

    private static VerbFit Deorbit(in CommitGates g)
    {
        // A deorbit-only plan is checked before the ground case, so a grounded craft with it sees
        // NEEDS PARKING ORBIT rather than LAUNCH FIRST.
        if (g.DeorbitOnly)
            return g.Where == CraftSituation.Orbit
                ? VerbFit.Yes
                : new VerbFit("NEEDS PARKING ORBIT", ConsolePage.Orbit, null, false, null, "", false, false);

        if (g.Where == CraftSituation.Ground) return Grounded;

        // Below the braking start the deorbit can no longer run, so the pilot is sent to landing
        // from here instead.
        if (SituationText.IsFalling(g.Where) && g.BelowBrakingStart)
            return new VerbFit(BelowBrakingStart, ConsolePage.Land, LandWay.FromHere, false, null, "", false, false);

        // A G-FOLD choice under air blocks the deorbit and points to TOUCHDOWN, the same rule the
        // G-FOLD mode itself keeps.
        if (g.HasAir && g.GfoldChosen)
            return new VerbFit(GfoldNeedsNoAir, null, null, false, LandSolver.Touchdown, "", false, false);

        return VerbFit.Yes;
    }

    private static VerbFit Boostback(in CommitGates g)
    {
        switch (g.Where)
        {
            // On the ground, boostback waits for separation unless no stage can fly home, which is
            // a standing refusal.
            case CraftSituation.Ground:
                return g.NoStageHome
                    ? new VerbFit(NoStageHome, null, null, true, null, "", false, false)
                    : new VerbFit(AfterSeparation, ConsolePage.Launch, null, false, null, "", false, false);
            case CraftSituation.Orbit:
            case CraftSituation.Escaping:
                return FromHere(g.Where);
            // The when clause covers both patterns: coasting up or falling without air refuses,
            // while falling through air and coasting up with air fall through to a fit.
            case CraftSituation.CoastingUp or CraftSituation.FallingNoAir when !g.HasAir:
                // The Land page opens on the way LandWays offers now, and on landing from here
                // when it offers none.
                return new VerbFit(BoostbackNoAir, ConsolePage.Land,
                    LandWays.FitsNow(g.Where, false, g.BelowBrakingStart) ?? LandWay.FromHere,
                    false, null, "", false, false);
            default:
                return VerbFit.Yes;
        }
    }

    /// <summary>The situation's line for a Land way, with no site or solver in play.</summary>
    public static string WayNow(LandWay way, CraftSituation @where, bool hasAir, bool belowBrakingStart, bool noStageHome = false)
    {
        // Each Land way stands in for one mode; Entry without air maps to Boostback, so its line
        // is the boostback refusal for that situation.
        GuidanceModeId mode = way switch
        {
            LandWay.FromOrbit => GuidanceModeId.DeorbitLand,
            LandWay.Boostback => GuidanceModeId.Boostback,
            LandWay.FromHere => GuidanceModeId.SixDofHere,
            LandWay.Glide => GuidanceModeId.EntryHere,
            LandWay.Entry => hasAir ? GuidanceModeId.OrbitalEntry : GuidanceModeId.Boostback,
            _ => GuidanceModeId.Hover,
        };
        // Besides the values passed in, every gate is empty or false, so no site note, hover
        // problem or solver choice can change the line.
        var gates = new CommitGates(false, false, "", "", false, false, false, @where, hasAir, belowBrakingStart, false,
            "", "", "", "", null, null, false, noStageHome, false);
        // ForSituation is called directly, skipping For, so site notes never reach this line; a
        // fitting way gives VerbFit.Yes's text.
        return ForSituation(mode, in gates).Text;
    }

    /// <summary>
    /// Maneuver planning is only refused on the ground; while flying, the only remaining blocks
    /// come from another mode holding the controls.
    /// </summary>
    public static VerbFit ForManeuver(CraftSituation @where, bool ascentFlies = false, bool otherModeFlies = false) =>
        @where == CraftSituation.Ground ? Grounded : WhileFlying(ascentFlies, otherModeFlies);

    /// <summary>
    /// Transfers are also refused while falling, sending the pilot to Land, which maneuvers are
    /// not.
    /// </summary>
    public static VerbFit ForTransfer(CraftSituation @where, bool ascentFlies = false, bool otherModeFlies = false) => @where switch
    {
        CraftSituation.Ground => Grounded,
        CraftSituation.FallingAir or CraftSituation.FallingNoAir =>
            new VerbFit(FallingLand, ConsolePage.Land, null, false, null, "", false, false),
        _ => WhileFlying(ascentFlies, otherModeFlies),
    };

    private static VerbFit WhileFlying(bool ascentFlies, bool otherModeFlies)
    {
        // The ascent check comes first, so when both flags are set the ascent line is shown.
        if (ascentFlies) return new VerbFit(AscentFlies, null, null, true, null, "", false, false);
        if (otherModeFlies) return new VerbFit(GuidanceFlies, null, null, true, null, "", false, false);
        return VerbFit.Yes;
    }
}

/// <summary>
/// Whether an action verb may light to its ready colour and take a click. Right after the verb listing changes under
/// the cursor, both are held back for a short delay.
/// </summary>
internal sealed class VerbGuard
{
    /// <summary>
    /// How long the ready light takes to answer a moved way after it lands. One frame is not enough: the new colour has
    /// to land after the hand does.
    /// </summary>
    public const double ArmDelaySeconds = 0.4;

    /// <summary>
    /// True while the cursor rests on a listing that appeared or moved under it; it clears only
    /// when the cursor leaves or on Reset.
    /// </summary>
    private bool _held;

    public void Update(string verbs, bool mouseOver, double now, bool moved = false)
    {
        // A new listing is new information, and the first moments after it is shown owe the click.
        if (verbs != _verbs)
        {
            // Stores the time of the change so TakesClicks can count the delay from it; the cursor
            // state alone decides the hold.
            _verbs = verbs;
            _changedAt = now;
            // Holding only when the cursor is over the buttons: a listing that changes away from
            // the cursor may light and click at once.
            _held = mouseOver;
            return;
        }

        // Leaving the buttons always clears the hold, so the next hover starts lit unless the
        // listing changes again.
        if (!mouseOver)
        {
            _held = false;
            return;
        }

        // A move made under the cursor recomputes every verb together, so the verbs hold back until the delay has
        // passed. Changing what to press cannot press it.
        if (moved && now - _changedAt < ArmDelaySeconds) _held = true;
    }

    /// <summary>Whether the last frame's buttons wear their ready colour. Read BEFORE <see cref="Update"/> for this frame's verb.</summary>
    public bool MayLight => !_held;

    /// <summary>Whether a click may press now: not while held, and not in the delay after the listing changed.</summary>
    public bool TakesClicks(double now) => !_held || now - _changedAt >= ArmDelaySeconds;

    /// <summary>Use when this frame cannot say what the verbs are, so the next real listing gets its delay too.</summary>
    public void Reset() { _verbs = ""; _changedAt = double.NegativeInfinity; _held = false; }

    /// <summary>
    /// Compared by value each frame; starting empty means the first non-empty listing counts as a
    /// change and gets its delay.
    /// </summary>
    private string _verbs = "";
    /// <summary>
    /// Starts at negative infinity so that, before any change, now minus it always exceeds the
    /// delay and clicks are taken; e.g. after a change at 10.0 with the cursor over, a click at
    /// 10.2 is refused and one at 10.5 taken, although MayLight stays false until the cursor
    /// leaves.
    /// </summary>
    private double _changedAt = double.NegativeInfinity;
}
