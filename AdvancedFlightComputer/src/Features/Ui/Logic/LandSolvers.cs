/*
 * Turns landing-method facts into the land chase's wording. Each LandSolver maps to a label, a
 * MODE/USE/END table row, a summary card and a sentence. Row rules decide which rows show and
 * which are held, dimmed or unable to fly, and MarksOf chooses the ink on their cells. NoteOf's
 * result drives MarksOf, and RowIsDim is shared by ChainCannotFly. Chosen and Apply convert
 * between the page's two settings flags and a solver, and Shown puts TOUCHDOWN in place of a
 * G-FOLD that cannot fly. Live ranks the running landings, and CueFor compares two Live results so
 * a status cue is raised only on a change.
 */
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The facts a landing line is judged from: the descent (<see cref="DescentFacts"/>) plus whether the craft is still flying.</summary>
internal readonly record struct LandRead(DescentFacts Descent, bool Flying);

/// <summary>One line of regime language on a landing row.</summary>
internal readonly record struct RowNote(string Text, bool Stops = false)
{
    public static readonly RowNote None = new("");
}

/// <summary>A line of regime language on the plan above the charts.</summary>
internal readonly record struct LandVerdict(string Text, Severity Severity = Severity.Info, bool Soft = false)
{
    public static readonly LandVerdict None = new("");

    private static readonly System.Globalization.CultureInfo Inv = Fmt.Inv;

    public static string TwrAtSite(in DescentFacts f, string place = "SITE") =>
        f.Known ? $"TWR {f.TwrMax.ToString("F2", Inv)} AT {place}" : "";

    /// <summary>The one read of a descent plan.</summary>
    public static LandVerdict ForDescent(LandSolver solver, in DescentFacts f, bool checkStop)
    {
        if (!f.Known)
        {
            return new LandVerdict("NO LIT ENGINE. NO TWR.");
        }

        if (checkStop && f.CannotStopNow)
        {
            return new LandVerdict(
                $"NO SOLUTION: TWR {f.TwrNeeded.ToString("F2", Inv)} NEEDED, {f.TwrMax.ToString("F2", Inv)} AVAILABLE.", Severity.Error);
        }

        if (solver == LandSolver.Touchdown && f.OverPowered)
        {
            return new LandVerdict(
                $"OVERPOWERED: FLOOR ABOVE {f.FeasibleFloor.ToString("F2", Inv)}. LOWER FLOOR.", Severity.Error);
        }

        if (f.TwrMax < 1.0)
        {
            return new LandVerdict($"TWR {f.TwrMax.ToString("F2", Inv)} AT SITE, BELOW WEIGHT.", Severity.Warning);
        }

        if (checkStop && f.MarginalNow)
        {
            return new LandVerdict(
                $"MARGINAL: STOP USES {f.StopM / f.AltToGoM * 100.0:F0} % OF HEIGHT.", Severity.Warning);
        }

        var deep = solver == LandSolver.Touchdown ? f.TwrAtFloor : f.TwrAtCraftMin;
        return new LandVerdict($"TWR {f.TwrMax.ToString("F2", Inv)} AT SITE, {deep.ToString("F2", Inv)} AT MIN THROTTLE.");
    }

    /// <summary>
    /// One read of a ground-track prediction: an impact, the lowest point, or the prospect's own line.
    /// </summary>
    /// <param name="hasAero">There is air data. With none there is no prediction at all.</param>
    /// <param name="hasImpact">The prospect reported an impact with the surface, about <paramref name="impactInS"/> away.</param>
    /// <param name="impactMs">The speed then.</param>
    /// <param name="beyondHorizon">No impact within the prediction's reach.</param>
    /// <param name="closestM">The lowest point of the prediction.</param>
    /// <param name="otherStatus">What the prospect said when it had no impact and the lowest point is not shown.</param>
    /// <param name="timeInHead">The time is shown elsewhere, so the line gives only the speed.</param>
    public static LandVerdict ForImpact(bool hasAero, bool hasImpact, double impactInS, double impactMs, bool beyondHorizon, double horizonS, double closestM, string otherStatus, bool timeInHead = false)
    {
        if (!hasAero)
        {
            return new LandVerdict("NO AIR DATA. NO PREDICTION.", Severity.Warning);
        }

        if (hasImpact)
        {
            // The magnitude is the speed, so it is read in speed and its own units, not m/s.
            return new LandVerdict(timeInHead
                ? "IMPACT AT " + Fmt.Speed(impactMs)
                : "IMPACT T-" + Fmt.Time(impactInS) + " AT " + Fmt.Speed(impactMs));
        }

        if (beyondHorizon)
        {
            return new LandVerdict("LOWEST POINT " + Fmt.Distance(closestM));
        }

        return new LandVerdict(otherStatus, Severity.Warning);
    }

    /// <summary>
    /// The descent reads as short notes, one per line.
    /// </summary>
    public static IEnumerable<LandVerdict> Notes(LandSolver solver, DescentFacts f, bool checkStop)
    {
        if (!f.Known)
        {
            yield break;
        }

        if (checkStop && f.CannotStopNow)
        {
            yield return new LandVerdict(
                $"NO SOLUTION: TWR {f.TwrNeeded.ToString("F2", Inv)} NEEDED, {f.TwrMax.ToString("F2", Inv)} AVAILABLE. BURN EARLIER OR ARRIVE SLOWER.", Severity.Error);
        }
        else if (checkStop && f.MarginalNow)
        {
            yield return new LandVerdict(
                $"MARGINAL: STOP USES {f.StopM / f.AltToGoM * 100.0:F0} % OF ALTITUDE LEFT. TWR {f.TwrNeeded.ToString("F2", Inv)} NEEDED, {f.TwrMax.ToString("F2", Inv)} AVAILABLE.", Severity.Warning);
        }

        if (solver == LandSolver.Touchdown)
        {
            if (f.OverPowered)
            {
                yield return new LandVerdict(
                    $"NO SOLUTION: OVERPOWERED, {f.NeedTiltDeg:F0} deg TILT NEEDED, LIMIT {f.TiltLimitDeg:F0} deg. SET FLOOR BELOW {f.FeasibleFloor.ToString("F2", Inv)} OR RAISE TILT LIMIT.", Severity.Error);
            }
            else if (f.TwrAtFloor > 1.0)
            {
                yield return new LandVerdict(
                    $"MIN THRUST ABOVE WEIGHT: {f.NeedTiltDeg:F0} deg TILT TO HOLD ALTITUDE. NO STRAIGHT DESCENT.", Severity.Info, Soft: true);
            }
            else
            {
                yield return new LandVerdict("CAN HOVER AT MIN THROTTLE. STRAIGHT DESCENT.");
            }
        }
    }
}

/// <summary>The landing method table under the land chase: wording and table rows.</summary>
internal static class LandSolvers
{
    /// <summary>
    /// Held line for the first label, RETRO BURN; Held writes it into slot 0 whenever the way is
    /// FromHere.
    /// </summary>
    public const string HeldDeorbitEntry = "DEORBIT + LAND hands its braking burn to TOUCHDOWN or G-FOLD.";

    /// <summary>
    /// Held gives this text to both the TOUCHDOWN and the G-FOLD slots whenever the deorbit lock is
    /// set, and that lock outranks every other held reason for those slots.
    /// </summary>
    public const string HeldWhileDeorbit = "Held during a deorbit. Both change its braking gate.";

    /// <summary>
    /// TOUCHDOWN's held line in a G-FOLD descent without air. With air, Held uses this same text
    /// followed by the sentence in EntryTakesOver.
    /// </summary>
    public const string HeldWhileGfold
        = "Held during the G-FOLD descent. TOUCHDOWN does not take a live descent over from this page.";

    /// <summary>
    /// NoteOf returns this text for a held row, and MarksOf compares against it so a held row gets
    /// no USE-column mark.
    /// </summary>
    public const string HeldNote = "HELD";

    /// <summary>The held line while a G-FOLD descent flies.</summary>
    public const string GfoldHoldsRow = "TOUCHDOWN HELD: G-FOLD ACTIVE.";

    /// <summary>The sentence added to the G-FOLD held line where air lets RETRO BURN take over.</summary>
    public const string EntryTakesOver = " RETRO BURN can take it over.";

    /// <summary>The TOUCHDOWN row's held line while RETRO BURN flies first.</summary>
    public const string EntryFirst = "RETRO BURN flies the fall through air first and hands its burn to TOUCHDOWN.";

    /// <summary>The shortest fall, in seconds, for which the glide applies.</summary>
    public const double EntryMinFallS = 60.0;

    /// <summary>Column heads under the solver table.</summary>
    public static readonly string[] TableHeads = ["MODE", "USE", "END"];

    /// <summary>Single-chain landing method names.</summary>
    public static readonly string[] Labels = ["RETRO BURN", "TOUCHDOWN", "G-FOLD"];

    /// <summary>The short method name under the land chase.</summary>
    public static string Label(LandSolver solver)
        => solver switch
           {
               LandSolver.Entry => "RETRO BURN",
               LandSolver.Touchdown => "TOUCHDOWN",
               _ => "G-FOLD",
           };

    /// <summary>How the method gets down, the solver table's MODE cell.</summary>
    public static string How(LandSolver solver)
        => solver switch
           {
               LandSolver.Entry => "ENGINE-OFF GLIDE (RETRO BURN)",
               LandSolver.Touchdown => "POWERED (TOUCHDOWN)",
               _ => "POINT MASS (G-FOLD)",
           };

    /// <summary>What the method needs in air, the solver table's USE cell.</summary>
    public static string Suits(LandSolver solver)
        => solver switch
           {
               LandSolver.Entry => "IN AIR",
               LandSolver.Touchdown => "ANY BODY",
               _ => "NO AIR/RCS",
           };

    /// <summary>How the descent ends, the solver table's END cell: the hover hand-over height for a G-FOLD that can hover, IMPACT for a glide without air.</summary>
    public static string Ends(LandSolver solver, double hoverHandoffM, bool hoverFlies = true, bool hasAir = true)
        => solver is LandSolver.Entry
               ? hasAir
                     ? "LANDED"
                     : "IMPACT"
               : solver == LandSolver.Gfold && hoverFlies
                   ? double.IsFinite(hoverHandoffM)
                       ? string.Create(Fmt.Inv, $"HOVER FROM {hoverHandoffM:F0} m")
                       : "HOVER"
                   : "LANDED";

    /// <summary>One solver table row: the method's mode, its use or note, and its end.</summary>
    public static string[] TableRow(LandSolver solver,
                                    double hoverHandoffM,
                                    bool hoverFlies = true,
                                    bool hasAir = true,
                                    string note = "")
        => [How(solver), note.Length > 0 ? note : Suits(solver), Ends(solver, hoverHandoffM, hoverFlies, hasAir)];

    /// <summary>Whether the descent facts are known and the craft can hover.</summary>
    public static bool HoverFlies(in DescentFacts f) => f.Known && HoverFlies(f.TwrAtCraftMin);

    /// <summary>Whether the craft's thrust at its least throttle does not exceed its weight, so it can hover.</summary>
    public static bool HoverFlies(double twrAtCraftMin) => twrAtCraftMin <= 1.0;

    /// <summary>What the method suits, as a sentence.</summary>
    public static string SuitsSentence(LandSolver solver)
        => solver switch
           {
               LandSolver.Entry => "A glide through air with the engine off, then the landing burn.",
               LandSolver.Touchdown => "Powered descents on any body. It models the rotation of the craft.",
               _ => "Airless bodies and landers that point with RCS.",
           };

    /// <summary>The solver table's note for a row: why the row is held or cannot fly, or none.</summary>
    public static RowNote NoteOf(LandSolver solver, in LandNowFacts f)
    {
        // Holding is checked before any air or thrust reason, so a held row always reads HELD. On
        // the FromHere way, every row but RETRO BURN holds while the deorbit flies. On any other
        // way only TOUCHDOWN holds, and only while G-FOLD flies.
        if (f.Way == LandWay.FromHere ? f.DeorbitFlies && LockedByDeorbit(solver) : f.GfoldFlies && solver == LandSolver.Touchdown)
        {
            // Its text equals HeldNote, which MarksOf skips when it adds the USE-column caution
            // mark.
            return new RowNote(HeldNote, false);
        }

        // Cases are tried from top to bottom. A TOUCHDOWN craft with no steering reads NO GIMBAL
        // OR RCS even when it is also over-powered, and OverPowered outranks the floor thrust
        // check. The three TOUCHDOWN cases apply only once the descent facts are known.
        switch (solver)
        {
            // Without air there is no glide.
            case LandSolver.Entry when !f.HasAir:
                // The air notes and the steering note are built with true as their second
                // argument. The two thrust notes pass false.
                return new RowNote("NEEDS AIR", true);
            case LandSolver.Gfold when f.HasAir:
                // An empty Body name falls back to the bare HAS AIR. A body named X reads "X HAS
                // AIR".
                return new RowNote(f.Body.Length > 0 ? f.Body + " HAS AIR" : "HAS AIR", true);
            case LandSolver.Touchdown when f.Descent.Known && f.Descent.NoSteering:
                return new RowNote("NO GIMBAL OR RCS", true);
            case LandSolver.Touchdown when f.Descent.Known && f.Descent.OverPowered:
                return new RowNote("FLOOR TOO HIGH", false);
            // The test is strictly above 1.0, so a thrust-to-weight ratio of exactly 1.0 at the
            // floor gets no note.
            case LandSolver.Touchdown when f.Descent.Known && f.Descent.TwrAtFloor > 1.0:
                return new RowNote("TWR >1 AT FLOOR", false);
            default:
                // Every other solver and fact combination gets no note.
                return RowNote.None;
        }
    }

    /// <summary>The land chase's held line while a G-FOLD descent flies away from the deorbit chain. Empty otherwise.</summary>
    public static string HeldLine(in LandNowFacts f)
        => f.Way != LandWay.FromHere && f.GfoldFlies ? GfoldHoldsRow : "";

    /// <summary>Whether the glide applies: air, no thrust, a craft in flight, and a fall long enough.</summary>
    public static bool EntryApplies(bool hasAir, CraftSituation where, bool thrust, double fallS)
        => hasAir
           && !thrust
           && (where is CraftSituation.Suborbital or CraftSituation.Flying)
           && fallS >= EntryMinFallS;

    /// <summary>Adds this row's table marks: a glide row without air, and the row's note.</summary>
    public static void MarksOf(LandSolver solver,
                               int row,
                               bool chosen,
                               in RowNote note,
                               bool hasAir,
                               List<TableMark> marks)
    {
        // Column 2 is the END cell, following the TableHeads order MODE, USE, END. A glide row
        // without air is the row whose END reads IMPACT. It is inked Off when chosen and Dim
        // otherwise.
        if (solver == LandSolver.Entry && !hasAir)
        {
            marks.Add(new TableMark(row, 2, chosen ? TableInk.Off : TableInk.Dim));
        }

        // A stopping note takes Ice ink when its row is chosen, while other notes with text take
        // Taken. Rows that are not chosen take Caution either way.
        if (note.Stops)
        {
            marks.Add(new TableMark(row, 1, chosen ? TableInk.Ice : TableInk.Caution));
        }
        else if (note.Text.Length > 0 && note.Text != HeldNote)
        {
            // Reached only for a note that does not stop and has text other than HELD, so held
            // rows and rows with no note add no mark here.
            marks.Add(new TableMark(row, 1, chosen ? TableInk.Taken : TableInk.Caution));
        }
    }

    /// <summary>The mark on a method's LABEL cell.</summary>
    public static TableMark MethodMark(int row, bool cannotFly, bool heldOther)
        => new(row, 0, cannotFly || heldOther ? TableInk.Void : TableInk.Warning);

    /// <summary>Whether a chain cannot fly: its solver row is dim, on the ground a boostback with no stage to return, elsewhere a situation that forbids the way unless it already flies.</summary>
    public static bool ChainCannotFly(LandWay way,
                                      LandSolver solver,
                                      bool hasAir,
                                      CraftSituation where,
                                      bool noStageHome,
                                      bool belowBrakingStart = false,
                                      bool flies = false)
        => LandWays.HasSolver(way) && RowIsDim(solver, hasAir, false)
           || (where == CraftSituation.Ground
                   ? way == LandWay.Boostback && noStageHome
                   : !flies && SituationVerbs.WayNow(way, where, hasAir, belowBrakingStart).Length > 0);

    /// <summary>A method's what-it-does line: exactly HOW the AFC carries it out.</summary>
    public static string Description(LandSolver solver)
        => solver switch
           {
               LandSolver.Entry => "Flies the glide with the engine off and lights it at the planned ignition.",
               LandSolver.Touchdown => "Plans and flies a powered descent to the ground.",
               _ => "Point-mass powered descent, no rotation of the craft. Fallback when TOUCHDOWN cannot plan.",
           };

    /// <summary>The line for the method summary card's END section for the chosen solver.</summary>
    public static string Card(LandSolver solver,
                              double hoverHandoffM,
                              bool handToTouchdown,
                              double touchdownLastS,
                              bool hoverFlies = true,
                              bool hasAir = true,
                              bool hoverKnown = true)
    {
        // Fmt.Inv is the format provider for every number printed in the END line.
        var inv = Fmt.Inv;

        // Arms are tried in order, so the G-FOLD case with unknown hover must stay ahead of the
        // plain cannot-hover case. Example: RETRO BURN with air, handToTouchdown set and
        // touchdownLastS 8.4 gives "LANDED, OR TOUCHDOWN FOR LAST 8 s", because F0 prints whole
        // seconds. A time that is not finite drops the clause. TOUCHDOWN always reads LANDED.
        var end = solver switch
                  {
                      LandSolver.Entry when !hasAir => "IMPACT (NO AIR, NO PLAN)",
                      LandSolver.Entry => handToTouchdown && double.IsFinite(touchdownLastS)
                                              ? string.Create(inv,
                                                              $"LANDED, OR TOUCHDOWN FOR LAST {touchdownLastS:F0} s")
                                              : "LANDED",
                      LandSolver.Gfold when !hoverFlies && !hoverKnown
                          => "LANDED (NO LIT ENGINE TO JUDGE HOVER)",
                      LandSolver.Gfold when !hoverFlies => "LANDED (THRUST AT MIN THROTTLE ABOVE WEIGHT)",
                      LandSolver.Gfold => double.IsFinite(hoverHandoffM)
                                              ? string.Create(inv, $"HOVER FROM {hoverHandoffM:F0} m")
                                              : "HOVER",
                      _ => "LANDED",
                  };

        // Every solver other than RETRO BURN and TOUCHDOWN, that is G-FOLD, reads "not allowed",
        // which matches Suits' NO AIR.
        var air = solver switch
                  {
                      LandSolver.Entry => "required",
                      LandSolver.Touchdown => "either",
                      _ => "not allowed",
                  };

        // The card is the Description line, a blank line, then the Use, Air and End lines. Only
        // strings are interpolated here, since the numbers were already formatted above.
        return $"{Description(solver)}\n\nUse: {SuitsSentence(solver)}\nAir: {air}\nEnd: {end}";
    }

    /// <summary>Held lines for the method chain, one per label. Empty where nothing holds.</summary>
    public static string[] Held(LandWay way,
                                bool deorbitLocked,
                                bool descentLive,
                                bool hasAir,
                                bool entryFirst = false)
    {
        // One slot per entry in Labels: 0 is RETRO BURN, 1 is TOUCHDOWN and 2 is G-FOLD.
        var held = new string[Labels.Length];
        // A new string array holds nulls, so every slot is first set to empty text, as the summary
        // promises for slots where nothing holds.
        for (var i = 0; i < held.Length; i++)
        {
            held[i] = "";
        }

        if (way == LandWay.FromHere)
        {
            // On the deorbit way only the RETRO BURN slot changes, and it says the braking burn is
            // handed on.
            held[0] = HeldDeorbitEntry;
        }

        // The deorbit lock wins over both a live descent and RETRO BURN flying first, and it
        // writes slots 1 and 2. The two later branches only ever touch slot 1 and never apply on
        // the deorbit way.
        if (deorbitLocked)
        {
            held[1] = held[2] = HeldWhileDeorbit;
        }
        else if (way != LandWay.FromHere && descentLive)
        {
            // With air, the line spells out HeldWhileGfold followed by EntryTakesOver in full, so
            // a change to either constant is not picked up here.
            held[1] = hasAir
                          ? "Held during the G-FOLD descent. TOUCHDOWN does not take a live descent over from this "
                            + "page. RETRO BURN can take it over."
                          : HeldWhileGfold;
        }
        else if (way != LandWay.FromHere && entryFirst)
        {
            // Slot 1 says that RETRO BURN flies first and passes its burn to TOUCHDOWN.
            held[1] = EntryFirst;
        }

        return held;
    }

    /// <summary>The method rows for a landing way.</summary>
    public static LandSolver[] RowsOf(LandWay way, bool gfoldFlies = false, bool entryFirst = false)
    {
        // A capacity of 3 covers the most rows this method can return.
        var rows = new List<LandSolver>(3);
        // RETRO BURN leads only off the deorbit way and only when it flies first, so rows always
        // keep the order RETRO BURN, TOUCHDOWN, G-FOLD.
        if (way != LandWay.FromHere && entryFirst)
        {
            rows.Add(LandSolver.Entry);
        }

        // TOUCHDOWN is the one row that is always present. Example: FromHere with gfoldFlies gives
        // [Touchdown, Gfold]. Another way with entryFirst and no G-FOLD gives [Entry, Touchdown].
        rows.Add(LandSolver.Touchdown);
        if (gfoldFlies)
        {
            rows.Add(LandSolver.Gfold);
        }

        return rows.ToArray();
    }

    /// <summary>Whether a method row dims: held, a glide without air, or G-FOLD with air.</summary>
    public static bool RowIsDim(LandSolver solver, bool hasAir, bool held)
        => held || (solver == LandSolver.Entry && !hasAir) || (solver == LandSolver.Gfold && hasAir);

    /// <summary>The solver the land page's settings choose.</summary>
    public static LandSolver Chosen(bool useEntry, bool useTouchdown)
        => useEntry ? LandSolver.Entry : useTouchdown ? LandSolver.Touchdown : LandSolver.Gfold;

    /// <summary>The solver row shown as chosen: G-FOLD only where it flies, TOUCHDOWN in its place otherwise.</summary>
    public static LandSolver Shown(LandSolver chosen, bool gfoldFlies)
        => chosen == LandSolver.Gfold && !gfoldFlies ? LandSolver.Touchdown : chosen;

    /// <summary>A method row click onto the land page's settings: RETRO BURN keeps <paramref name="useTouchdown"/>, TOUCHDOWN clears RETRO BURN and sets TOUCHDOWN, G-FOLD (the row left once both are clear) clears both.</summary>
    public static (bool UseEntry, bool UseTouchdown) Apply(LandSolver picked, bool useTouchdown)
        => picked == LandSolver.Entry ? (true, useTouchdown) : (false, picked == LandSolver.Touchdown);

    /// <summary>Whether a row is held while a deorbit flies: every row but RETRO BURN.</summary>
    public static bool LockedByDeorbit(LandSolver solver) => solver != LandSolver.Entry;

    /// <summary>Which landing flies now, in order: TOUCHDOWN, RETRO BURN, hover, the landing machine, boostback.</summary>
    public static LiveLanding Live(bool touchdownActive,
                                   bool entryLive,
                                   bool hoverLive,
                                   bool landingMachineLive,
                                   bool boostbackLive)
        => touchdownActive
               ? LiveLanding.Touchdown
               : entryLive
                   ? LiveLanding.Entry
                   : hoverLive
                       ? LiveLanding.Hover
                       : landingMachineLive
                           ? LiveLanding.Gfold
                           : boostbackLive
                               ? LiveLanding.Boostback
                               : LiveLanding.None;

    /// <summary>The landing method a live landing is, or null for the others.</summary>
    public static LandSolver? SolverFor(LiveLanding live)
        => live switch
           {
               LiveLanding.Entry => LandSolver.Entry,
               LiveLanding.Touchdown => LandSolver.Touchdown,
               LiveLanding.Gfold => LandSolver.Gfold,
               _ => null,
           };

    /// <summary>The status cue for a live landing that changed from <paramref name="previous"/>, or null.</summary>
    public static StatusLine? CueFor(LiveLanding previous, LiveLanding live)
    {
        // With no change there is no cue, so a landing that keeps running raises its cue only
        // once.
        if (live == previous)
        {
            return null;
        }

        // Both cues open the land page at the FromHere key, whichever way is running. The target
        // is built even when no cue follows.
        var page = ConsolePages.CueTarget(ConsolePage.Land,
                                          ConsolePages.EnumKey(LandWay.FromHere));
        // Only a change into RETRO BURN or TOUCHDOWN makes a cue. A change to hover, G-FOLD,
        // boostback or none gives null. TOUCHDOWN straight after RETRO BURN reads HANDOVER instead
        // of AFC.
        return live switch
               {
                   LiveLanding.Entry => new StatusLine(Severity.Cue, "AFC: RETRO BURN", page, ""),
                   LiveLanding.Touchdown
                       => new StatusLine(Severity.Cue,
                                         previous == LiveLanding.Entry ? "HANDOVER: TOUCHDOWN" : "AFC: TOUCHDOWN",
                                         page,
                                         ""),
                   _ => null,
               };
    }
}
