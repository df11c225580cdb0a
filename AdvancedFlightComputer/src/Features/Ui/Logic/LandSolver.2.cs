using System;
using System.Collections.Generic;
using System.Globalization;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The rows, words and glance of LAND's choice strip.
/// </summary>
internal static class LandSolvers
{
    /// <summary>The strip's row labels, in its order.</summary>
    public static readonly string[] Labels = { "ENTRY", "TOUCHDOWN", "G-FOLD" };

    /// <summary>The chart head the rows go under: how it lands, what it suits, and how it ends.</summary>
    public static readonly string[] TableHeads = { "MODE", "USE", "END" };

    /// <summary>
    /// The HELD reason on the ENTRY row during a deorbit.
    /// </summary>
    public const string HeldDeorbitEntry = "DEORBIT + LAND hands its braking burn to TOUCHDOWN or G-FOLD.";

    /// <summary>The HELD reason on the descent rows while a deorbit is locked.</summary>
    public const string HeldWhileDeorbit = "Held during a deorbit. Both change its braking gate.";
    public const string HeldWhileGfold = "Held during the G-FOLD descent. TOUCHDOWN does not take a live descent over from this page.";
    public const string HeldNote = "HELD";

    /// <summary>The line said while a G-FOLD descent holds TOUCHDOWN.</summary>
    public const string GfoldHoldsRow = "TOUCHDOWN HELD: G-FOLD ACTIVE.";

    /// <summary>The tail of a TOUCHDOWN hold's read when a live incoming entry can take the descent over.</summary>
    public const string EntryTakesOver = " ENTRY can take it over.";

    /// <summary>The line said when a deorbit hands over to TOUCHDOWN.</summary>
    public const string TouchdownFallback = "If TOUCHDOWN cannot solve at the handover, G-FOLD flies the descent.";

    public static string Label(LandSolver solver) => solver switch
    {
        LandSolver.Entry => "ENTRY",
        LandSolver.Touchdown => "TOUCHDOWN",
        _ => "G-FOLD",
    };

    /// <summary>How it lands, one phrase.</summary>
    public static string How(LandSolver solver) => solver switch
    {
        LandSolver.Entry => "GLIDE + BURN (ENTRY)",
        LandSolver.Touchdown => "POWERED (TOUCHDOWN)",
        _ => "POINT MASS (G-FOLD)",
    };

    /// <summary>What the solver suits, in a word.</summary>
    public static string Suits(LandSolver solver) => solver switch
    {
        LandSolver.Entry => "IN AIR",
        LandSolver.Touchdown => "HEAVY/AIR",
        _ => "NO AIR/RCS",
    };

    /// <summary>
    /// The END column: how the chain ends. G-FOLD hands over to a hover when it can hold altitude
    /// at minimum throttle; an ENTRY with no air ends in impact.
    /// </summary>
    public static string Ends(LandSolver solver, double hoverHandoffM, bool hoverFlies = true, bool hasAir = true) => solver switch
    {
        LandSolver.Entry when !hasAir => "IMPACT",
        LandSolver.Gfold when hoverFlies => double.IsFinite(hoverHandoffM)
            ? "HOVER FROM " + hoverHandoffM.ToString("F0", Fmt.Inv) + " m"
            : "HOVER",
        _ => "LANDED",
    };

    /// <summary>The table row: the mode, the note or what it suits, and its end.</summary>
    public static string[] TableRow(LandSolver solver, double hoverHandoffM, bool hoverFlies = true, bool hasAir = true, string note = "") =>
        new[]
        {
            How(solver),
            note.Length > 0 ? note : Suits(solver),
            Ends(solver, hoverHandoffM, hoverFlies, hasAir),
        };

    /// <summary>
    /// Whether a descent holds altitude at minimum throttle, with the TWR <see cref="DescentFacts.TwrAtCraftMin"/>
    /// computes.
    /// </summary>
    public static bool HoverFlies(in DescentFacts f) => f.Known && HoverFlies(f.TwrAtCraftMin);

    /// <param name="twrAtCraftMin">TWR at the craft's minimum throttle, at the pad.</param>
    public static bool HoverFlies(double twrAtCraftMin) => twrAtCraftMin <= 1.0;

    public static string SuitsSentence(LandSolver solver) => solver switch
    {
        LandSolver.Entry => "A glide through air with the engine off, then the landing burn.",
        LandSolver.Touchdown => "Heavy boosters and descents through air. It models the rotation of the craft.",
        _ => "Airless bodies and landers that point with RCS.",
    };

    /// <summary>
    /// Why a row cannot be taken, or what to watch on it, in a word.
    /// <para>A held row reads HELD: a live deorbit holds every row but ENTRY, and a live G-FOLD
    /// descent holds TOUCHDOWN.</para>
    /// </summary>
    public static RowNote NoteOf(LandSolver solver, in LandNowFacts f)
    {
        if (f.Way == LandWay.Deorbit ? f.DeorbitFlies && LockedByDeorbit(solver) : f.GfoldFlies && solver == LandSolver.Touchdown)
        {
            return new RowNote(HeldNote);
        }

        switch (solver)
        {
            case LandSolver.Entry when !f.HasAir:
                return new RowNote("NEEDS AIR", Stops: true);
            case LandSolver.Gfold when f.HasAir: return new RowNote(f.Body.Length > 0 ? $"{f.Body} HAS AIR" : "HAS AIR", Stops: true);
            case LandSolver.Touchdown when f.Descent.Known && f.Descent.NoGimbal:
                return new RowNote("NO GIMBAL", Stops: true);
            case LandSolver.Touchdown when f.Descent.Known && f.Descent.OverPowered:
                return new RowNote("FLOOR TOO HIGH", Stops: true);
            case LandSolver.Touchdown when f.Descent.Known && f.Descent.TwrAtFloor > 1.0:
                return new RowNote("TWR >1 AT FLOOR");
            default:
                return RowNote.None;
        }
    }

    /// <summary>
    /// The line that says TOUCHDOWN is held while a G-FOLD descent flies, outside a deorbit.
    /// </summary>
    public static string HeldLine(in LandNowFacts f)
    {
        if (f.Way == LandWay.Deorbit || !f.GfoldFlies)
        {
            return "";
        }

        return GfoldHoldsRow;
    }

    /// <summary>
    /// The fallback line on a deorbit that has TOUCHDOWN chosen.
    /// </summary>
    public static string FallbackLine(in LandNowFacts f)
    {
        if (f.Way != LandWay.Deorbit || f.Chosen != LandSolver.Touchdown)
        {
            return "";
        }

        return TouchdownFallback;
    }

    /// <summary>The ticks one row earns: the END cell where an ENTRY has no air, the USE cell where the row has a note.</summary>
    public static void MarksOf(LandSolver solver, int row, bool chosen, in RowNote note, bool hasAir, List<TableMark> marks)
    {
        // An ENTRY row with no air under it: its END cell is marked.
        if (solver == LandSolver.Entry && !hasAir)
        {
            marks.Add(new TableMark(row, 2, chosen ? TableInk.Near : TableInk.Muted));
        }

        if (note.Stops)
        {
            marks.Add(new TableMark(row, 1, chosen ? TableInk.Bad : TableInk.Warning));
        }
        else if (note.Text.Length > 0 && note.Text != HeldNote)
        {
            // A held row is not ticked.
            marks.Add(new TableMark(row, 1, chosen ? TableInk.Lit : TableInk.Warning));
        }
    }

    /// <summary>
    /// The mark on a row's MODE cell: an alert where the chain cannot fly or another descent holds it.
    /// </summary>
    public static TableMark MethodMark(int row, bool cannotFly, bool heldOther) =>
        new(row, 0, cannotFly || heldOther ? TableInk.Alert : TableInk.Method);

    /// <summary>
    /// Whether the chosen method's chain cannot be flown from where the craft is now.
    /// </summary>
    public static bool ChainCannotFly(
        LandWay way,
        LandSolver solver,
        bool hasAir,
        CraftSituation where,
        bool noStageHome,
        bool belowBrakingStart = false,
        bool flies = false)
    {
        // A row dimmed for the body's air cannot fly on a way that has a solver.
        if (LandWays.HasSolver(way) && RowIsDim(solver, hasAir, held: false))
        {
            return true;
        }

        // On the ground only a boostback with no stage home cannot fly.
        if (where == CraftSituation.Ground)
        {
            return way == LandWay.Boostback && noStageHome;
        }

        // In flight, a chain that is not flying cannot while the situation still gives a word for the way.
        return !flies
            && SituationVerbs.WayNow(way, where, hasAir, belowBrakingStart, north: false).Length > 0;
    }

    public static string Description(LandSolver solver) => solver switch
    {
        LandSolver.Entry => "Flies the glide with the engine off and lights it at the planned ignition.",
        LandSolver.Touchdown => "Plans and flies a powered descent to the ground.",
        _ => "Point-mass powered descent, no rotation of the craft. Fallback when TOUCHDOWN cannot plan.",
    };

    /// <param name="hoverHandoffM">The handoff height the chain hands over at, NaN for no handoff.</param>
    public static string Card(LandSolver solver, double hoverHandoffM, bool handToTouchdown, double touchdownLastS, bool hoverFlies = true, bool hasAir = true, bool hoverKnown = true)
    {
        IFormatProvider inv = Fmt.Inv;
        // The end gets one sentence's worth of explanation, and the air line says what the solver needs.
        var end = solver switch
        {
            LandSolver.Entry when !hasAir => "IMPACT (NO AIR, NO PLAN)",
            LandSolver.Gfold when !hoverFlies && !hoverKnown => "LANDED (NO LIT ENGINE TO JUDGE HOVER)",
            LandSolver.Gfold when !hoverFlies => "LANDED (THRUST AT MIN THROTTLE ABOVE WEIGHT)",
            LandSolver.Entry when handToTouchdown && double.IsFinite(touchdownLastS)
                => "LANDED, OR TOUCHDOWN FOR LAST " + touchdownLastS.ToString("F0", inv) + " s",
            LandSolver.Gfold => double.IsFinite(hoverHandoffM)
                ? "HOVER FROM " + hoverHandoffM.ToString("F0", inv) + " m"
                : "HOVER",
            _ => "LANDED",
        };
        var air = solver switch
        {
            LandSolver.Entry => "required",
            LandSolver.Touchdown => "either",
            _ => "not allowed",
        };
        return Description(solver) + $"\n\nUse: {SuitsSentence(solver)}\nAir: {air}\nEnd: {end}";
    }

    /// <summary>
    /// The HELD reason of each row, index for <see cref="Labels"/>; empty where the row is free.
    /// </summary>
    public static string[] Held(LandWay way, bool deorbitLocked, bool descentLive, bool hasAir)
    {
        var held = new string[Labels.Length];
        for (var i = 0; i < held.Length; i++)
        {
            held[i] = "";
        }

        // A deorbit holds the ENTRY row: it hands its braking burn to the descent rows.
        if (way == LandWay.Deorbit)
        {
            held[(int)LandSolver.Entry] = HeldDeorbitEntry;
        }

        // While the deorbit is locked, both descent rows are held.
        if (deorbitLocked)
        {
            held[(int)LandSolver.Touchdown] = HeldWhileDeorbit;
            held[(int)LandSolver.Gfold] = HeldWhileDeorbit;
        }
        else if (way != LandWay.Deorbit && descentLive)
        {
            // A live G-FOLD descent holds TOUCHDOWN; with air, ENTRY can take it over.
            held[(int)LandSolver.Touchdown] = hasAir ? HeldWhileGfold + EntryTakesOver : HeldWhileGfold;
        }

        return held;
    }

    /// <summary>The strip's rows, first to last. A deorbit has no ENTRY row.</summary>
    public static LandSolver[] RowsOf(LandWay way)
    {
        if (way != LandWay.Deorbit)
        {
            return new[] { LandSolver.Entry, LandSolver.Touchdown, LandSolver.Gfold };
        }

        return new[] { LandSolver.Touchdown, LandSolver.Gfold };
    }

    /// <summary>
    /// Whether a row is drawn dim: held, an ENTRY with no air, or a G-FOLD with air.
    /// </summary>
    public static bool RowIsDim(LandSolver solver, bool hasAir, bool held) =>
        held || (solver == LandSolver.Entry && !hasAir) || (solver == LandSolver.Gfold && hasAir);

    /// <summary>
    /// The mode the strip's choice fields read as: G-FOLD when neither is set.
    /// </summary>
    public static LandSolver Chosen(bool useEntry, bool useTouchdown) =>
        useEntry ? LandSolver.Entry : useTouchdown ? LandSolver.Touchdown : LandSolver.Gfold;

    /// <summary>
    /// What picking a solver row changes about the two fields.
    /// </summary>
    public static (bool Entry, bool Touchdown) Apply(LandSolver picked, bool useTouchdown) => picked switch
    {
        LandSolver.Entry => (true, useTouchdown),
        LandSolver.Touchdown => (false, true),
        // G-FOLD is the row left over once ENTRY and TOUCHDOWN are unchecked.
        _ => (false, false),
    };

    /// <summary>
    /// The rows a live deorbit holds: all but ENTRY.
    /// </summary>
    public static bool LockedByDeorbit(LandSolver solver) => solver != LandSolver.Entry;

    /// <summary>
    /// Which landing chain is live; the first that is wins.
    /// </summary>
    public static LiveLanding Live(bool touchdownActive, bool entryLive, bool hoverLive, bool landingMachineLive, bool boostbackLive)
    {
        if (touchdownActive)
        {
            return LiveLanding.Touchdown;
        }

        if (entryLive)
        {
            return LiveLanding.Entry;
        }

        if (hoverLive)
        {
            return LiveLanding.Hover;
        }

        if (landingMachineLive)
        {
            return LiveLanding.Gfold;
        }

        if (boostbackLive)
        {
            return LiveLanding.Boostback;
        }

        return LiveLanding.None;
    }

    public static LandSolver? SolverFor(LiveLanding live) => live switch
    {
        LiveLanding.Entry => LandSolver.Entry,
        LiveLanding.Touchdown => LandSolver.Touchdown,
        LiveLanding.Gfold => LandSolver.Gfold,
        _ => null,
    };

    /// <summary>
    /// The cue line when the live chain changes; none when it does not.
    /// </summary>
    public static StatusLine? CueFor(LiveLanding previous, LiveLanding live)
    {
        if (live == previous)
        {
            return null;
        }

        var page = ConsolePages.CueTarget(ConsolePage.Land, ConsolePages.EnumKey(LandWay.FromHere));
        return live switch
        {
            LiveLanding.Entry => new StatusLine(Severity.Cue, "AFC: ENTRY", page),
            LiveLanding.Touchdown => new StatusLine(Severity.Cue, previous == LiveLanding.Entry ? "HANDOVER: TOUCHDOWN" : "AFC: TOUCHDOWN", page),
            _ => null,
        };
    }
}
