/*
 * Draws a transfer planner page: rows for destination, search range, source craft and correction,
 * then a porkchop plot, a legend line with the solve control, readouts for the picked transfer,
 * and burn bars. It ends by returning a CommitSpec for the footer. The page keeps its state in
 * static fields. _fuelFact is written by BurnBars.Draw inside Draw and read by BuildCommit later
 * in the same call, so CollectBars must run before BurnBars.Draw and both must run before
 * BuildCommit. DrawAfterWindow and RenderLines draw world markers and lines, and both choose the
 * owner in the same order: multi pass overlay, then flyby preview, then the selected transfer.
 * Reset drops every cache when the craft or world is replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Flyby;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Pictures;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using static KSA.InputEvents;
using static KSA.OrbitalTransfers;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>
/// Porkchop planning for the stock two body transfer model. Solves are off the game thread while
/// the UI polls; selected lines draw in the world and on the map.
/// </summary>
internal static partial class TransferPage
{
    /// <summary>
    /// When true, picking a new destination also queues a change of the craft's target.
    /// DrawSetTargetRow toggles it and Reset clears it.
    /// </summary>
    static bool _setTarget;

    /// <summary>
    /// Shared by the no-craft branch of Draw and by PlannerTipFor, so both links to the planner
    /// explain it the same way.
    /// </summary>
    internal const string StockPlannerTip =
        "Opens the stock Transfer Planner, with no passes and no flyby. AFC returns when it closes.";

    /// <summary>
    /// Tooltip for the page's link to that planner. Values: craft situation.
    /// </summary>
    internal static string PlannerTipFor(CraftSituation where) =>
        where is CraftSituation.Ground
            ? "Needs an orbit. The planner still opens.\n\n" + StockPlannerTip
            : StockPlannerTip;

    /// <summary>
    /// This frame's fuel caution from BurnBars.Draw. BuildCommit falls back to it when the
    /// situation fit has no text of its own.
    /// </summary>
    static string _fuelFact = "";

    /// <summary>
    /// Formats the solve percentage and the pass count with invariant digits, whatever the player's
    /// locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Index 0 picks minimum delta-v and index 1 picks minimum arrival. DrawSelection maps
    /// SelectBestRel to this index and maps a click back with labeled == 1.
    /// </summary>
    static readonly string[] SelectLabels = ["MIN DV", "MIN ARRIVAL"];

    // Marks are fixed colours of data with meaning: one for a suggestion, green for untouched.
    static readonly Rgb8[] SelectMarks = [ColorRules.Afc, ColorRules.Good];

    /// <summary>
    /// Refilled by DrawDestinationRow. BuildCalculate reads its Count to choose the refusal text,
    /// so it holds whatever the last drawn destination row left there.
    /// </summary>
    static readonly List<TransferObject> _destinations = [];

    /// <summary>
    /// Scratch list handed to PageKit.CraftRow for the source picker.
    /// </summary>
    static readonly List<TransferObject> _sources = [];

    /// <summary>
    /// Reused every frame so the sketch allocates no new list. It holds the source orbit first,
    /// then the target orbit.
    /// </summary>
    static readonly List<OrbitSketch.Track> _tracks = [];

    /// <summary>
    /// Filled by CollectBars and read by BurnBars.Draw in the same frame.
    /// </summary>
    static readonly List<BurnBar> _bars = [];

    // Sample ring for the sketch's transfer arc.
    static readonly double3[] _arc = new double3[ArcSamples + 1];

    // Owner of the ring's samples: an impulsive estimate, or a kept patch with its bounds.
    static PorkChopEntry _estimateOf;

    /// <summary>
    /// The kept patch whose samples fill the ring. It is null while the ring holds an estimate, and
    /// SampleImpulsiveArc sets it to null when the estimate takes over.
    /// </summary>
    static PatchedConic _arcPatch;

    /// <summary>
    /// Start of the sampled window in seconds: the later of the transfer start and the patch start.
    /// </summary>
    static double _arcT0;

    /// <summary>
    /// End of the sampled window in seconds: the earlier of the arrival and the patch end.
    /// </summary>
    static double _arcT1;

    /// <summary>
    /// The ring holds ArcSamples + 1 points so that both ends are sampled. With 48, indices 0 to 48
    /// give 49 positions, and index 24 falls at the middle time.
    /// </summary>
    const int ArcSamples = 48;

    /// <summary>
    /// Runs once per frame. The order of calls inside matters: rows that can replace the source
    /// come first, and the commit is built last, from state that the earlier draws have just
    /// updated.
    /// </summary>
    public static CommitSpec Draw(in PageContext ctx)
    {
        // Without a craft in flight, or without one under control, the page offers only the stock
        // planner link, and CommitSpec.None leaves the footer without a verb.
        if (ctx.Frame.Editor || ctx.Frame.Subject is null)
        {
            ConsoleUi.MutedWrapped(ctx.Frame.Editor
                ? "AFC transfers need a craft in flight."
                : "AFC transfers need a craft under control.");
            if (ConsoleUi.Link("PLANNER", "AfcTransferStockOnly", StockPlannerTip))
                PlannerRoute.OpenStockPlanner();
            ImGui.SameLine();
            ConsoleUi.OwnerChip(Owner.Stock, "STOCK");
            return CommitSpec.None;
        }

        // Cleared before any row draws. BuildCommit tests PageWarning.Length, so only warnings
        // raised during this frame reach the footer.
        ConsoleUi.ClearPageWarning();
        var ship = ctx.Subject;
        // A missing or disposed source falls back to the ship under control, so the calls below
        // always get a live source.
        if (TransferSession.Source is null || TransferSession.Source.IsDisposed)
            TransferSession.SetSource(ship);
        var source = TransferSession.Source;

        // One option reads the same from ground and in flight.
        if (!ctx.Flying)
        {
            // Before flight the input rows sit above the plot. In flight they move into the dimmed
            // FlightPlan fold below.
            ctx.ToInputs();
            DrawDestinationRow(source);
            DrawSearchFold(in ctx, source);
            DrawSourceRow(source, ship);
            source = TransferSession.Source; // The source pick can replace the object
        }

        // The per pass inputs draw both before and during flight, outside the lock.
        if (HohmannMultiPassUI.Enabled) HohmannMultiPassUI.DrawInputs();

        if (!ctx.Flying)
        {
            DrawCorrectionRow();
            DrawSelection();
        }

        // The picture returns per stage fuel when the gage is live. Passing it to BurnBars keeps
        // the bars and the picture on the same figures.
        ctx.ToPicture();
        // Per stage fuel when the gage is live, else aggregate.
        var stageFuel = DrawPicture(in ctx, source);

        DrawLegendLine(source);
        DrawSelectionResult(source);
        DrawMissionSupply(source, ctx.Flying);
        // Must come before BurnBars.Draw, because _bars is its input.
        CollectBars();
        // Captured here so that BuildCommit can use this frame's fuel caution.
        _fuelFact = BurnBars.Draw(source, _bars, burnFits: true, precomputedStages: stageFuel);

        if (ctx.Flying && MultiPassRegistry.TryGet(source.Id, out var exec))
            MultiPassUI.NoteRunningShort(exec, BurnBars.LastShortMs); // Refuel advice

        if (HohmannMultiPassUI.Enabled) HohmannMultiPassUI.DrawResults();

        // A craft in flight counts as committed. The same rows then draw inside the fold, dimmed,
        // under a LOCKED note.
        var committed = ctx.Flying;
        if (committed)
        {
            ConsoleUi.Gap();
            var (planLine, passCount) = OrbitPage.RunningGoal(source);
            // ToPlanForm runs only when the fold is open, because && stops at a closed fold.
            if (ConsoleUi.Fold(FlightView.PlanLabel(PageText.PassesPlan(planLine, passCount)), "FlightPlan", false,
                    "Page setup. The line inside states what applies now.") && ctx.ToPlanForm())
            {
                ctx.PlanHead();
                ConsoleUi.MutedWrapped("LOCKED: PASSES QUEUED. EDITS APPLY AT NEXT PLAN.");
                // The rows still draw while dimmed, so the fold shows the values that the queued
                // passes were planned with.
                using (ConsoleUi.Dim(true))
                {
                    DrawDestinationRow(source);
                    DrawSearchFold(in ctx, source);
                    DrawSourceRow(source, ship);
                    DrawCorrectionRow();
                    DrawSelection();
                    DrawHowFold(in ctx);
                }
            }
        }
        else
        {
            ctx.ToInputs();
            DrawHowFold(in ctx);
        }

        // When the source is the ship itself, its facts come from the frame. Any other source has
        // its own facts read from it.
        var own = ReferenceEquals(source, ship);
        var facts = own ? ctx.Frame.Situation : ConsoleFrame.ReadFacts(source);
        var activity = ctx.Frame.Activity;
        // An ascent counts only for the ship itself. otherFlies needs the ship, no ascent and some
        // live guidance, so it is never true together with ascentFlies.
        var ascentFlies = own && activity.AscentRunning;
        return BuildCommit(source, facts.Where, ascentFlies, own && !ascentFlies && activity.AnyGuidanceLive);
    }

    /// <summary>
    /// The collapsed label shows the flight time range once Info exists, and reads SEARCH until
    /// then.
    /// </summary>
    static void DrawSearchFold(in PageContext ctx, Vehicle source)
    {
        var preview = TransferSession.Info is not null
            ? PageText.SearchLabel(TransferSession.MinTofSec, TransferSession.MaxTofSec)
            : "SEARCH";
        // The TOF part is listed as shown only when Info exists, because DrawFlightTimeRows draws
        // nothing without it. The target part always shows.
        ConsoleUi.PartsFold("SEARCH", "TransferSearch",
            [
                new FoldPart("TOF", TransferSession.Info is not null, DrawFlightTimeRows),
                new FoldPart("CRAFT TARGET", true, () => DrawSetTargetRow(source))
            ],
            0, ctx.FoldsOpen,
            "Sets the quantity SOLVE searches and whether the destination also becomes the stock target.",
            preview);
    }

    /// <summary>Links into advanced modes.</summary>
    static void DrawHowFold(in PageContext ctx)
    {
        // The fold gets the sum of the changed counts from the flyby and per pass modules.
        ConsoleUi.Gap();
        PageKit.HowItFlies("transfer",
            [
                new FoldPart("FLYBY", HohmannFlybyUI.FoldRowsShown, HohmannFlybyUI.DrawFoldRows),
                new FoldPart("PER PASS", HohmannMultiPassUI.SplitRowShown, HohmannMultiPassUI.DrawSplitRow,
                    HohmannMultiPassUI.SplitSummary)
            ],
            HohmannFlybyUI.ChangedInFold + HohmannMultiPassUI.ChangedInFold,
            ctx.FoldsOpen);
    }

    /// <summary>
    /// Passing TransferSession.SetSource lets a pick replace the session source, which is why Draw
    /// reads Source again after this row.
    /// </summary>
    static void DrawSourceRow(Vehicle source, Vehicle subject)
        => PageKit.CraftRow(source, subject, _sources, "AfcTransferPlanFor",
            "AfcTransferSource", TransferSession.SetSource);

    /// <summary>The session's destination when it is on the list, else the default pick.</summary>
    static void DrawDestinationRow(Vehicle source)
    {
        const string key = "DESTINATION";

        // Refilled every frame, so the list follows the current source's options.
        TransferBounds.Destinations(source, _destinations);
        if (_destinations.Count == 0)
        {
            ConsoleUi.Readout(key, "NONE AVAILABLE");
            return;
        }

        var selected = _destinations[0];
        var matched = false;
        // Only an Astronomical destination can be matched. It is wrapped in a TransferObject so
        // that its key can be compared with the list entries.
        if (TransferSession.Destination is Astronomical current)
        {
            selected = new TransferObject(current);
            // Entries are compared by key, not by reference, because the list holds freshly built
            // objects.
            foreach (var candidate in _destinations)
                if (candidate.GetKey() == selected.GetKey())
                    matched = true;
        }

        // With no session destination, a destination that is not Astronomical, or one missing from
        // the list, the default pick is written back to the session. The combo and the session
        // then agree.
        if (!matched)
        {
            selected = DefaultDestination(source, _destinations);
            if (selected.Body is IOrbiter defaultBody)
                TransferSession.SetDestination(defaultBody);
        }

        // The key from before the combo keeps a repeat pick of the same entry from counting as a
        // change.
        var before = selected.GetKey();
        if (ConsoleUi.ComboRow(key, "AfcTransferDestination", ref selected, _destinations) &&
            selected.GetKey() != before && selected.Body is IOrbiter picked)
        {
            TransferSession.SetDestination(picked);
            // A destination change becomes a target change only while SET AS CRAFT TARGET is
            // checked.
            if (_setTarget)
                ChangeTargetBuffer.Add(new ChangeTargetData { Vehicle = source, Target = picked });
        }
    }

    /// <summary>
    /// The stock planner's pick: where this craft is already planned to go, else the destination it targets,
    /// else the first on the list.
    /// </summary>
    internal static TransferObject DefaultDestination(Vehicle source, IReadOnlyList<TransferObject> destinations)
    {
        // A match on lastUsed returns at once. A match on the target only records the candidate,
        // and the loop goes on, so a later lastUsed match still wins. For list [A, B, C] with
        // target B and last use C, chosen becomes B, then C is returned. An empty list throws at
        // destinations[0], so the row above checks Count first.
        var lastUsed = MissionTransfer.FindDestinationId(source);
        var targeted = (source.Target as Astronomical)?.Id;
        var chosen = destinations[0];
        foreach (var candidate in destinations)
        {
            var key = candidate.GetKey();
            if (lastUsed is not null && key == lastUsed) return candidate;
            if (targeted is not null && key == targeted) chosen = candidate;
        }

        return chosen;
    }

    /// <summary>Mission supply for the selected arrival; a preview and not a commit.</summary>
    static void DrawMissionSupply(Vehicle source, bool flying)
    {
        // Nothing draws until the session has an Astronomical destination and a selected entry
        // with transfer data.
        if (TransferSession.Destination is not Astronomical destination ||
            TransferSession.SelectedEntry?.TransferData is not { } data) return;
        // A stack scratch buffer of 512 chars for MissionTransfer.Draw's item text, which avoids a
        // heap allocation each frame.
        Span<char> items = stackalloc char[512];
        // Held during a live flight.
        using var hold = new ImGuiDisabledScope(flying);
        // A wrap position of 0 wraps at the edge of the content region. The finally block pops it
        // even if the draw throws, which keeps the ImGui stack balanced.
        ImGui.PushTextWrapPos(0f);
        try
        {
            MissionTransfer.Draw(source, destination, data.Arrival, items);
        }
        finally
        {
            ImGui.PopTextWrapPos();
        }
    }

    /// <summary>
    /// A line over the plot: the title, and the picture switch at the right.
    /// </summary>
    static void DrawHeader()
    {
        // The chip shows as on only when the world line patch applied and ShowMap is set. Without
        // the patch the chip carries the reason instead of a tooltip.
        var worldPatched = Patch_CelestialSystem_OnPreRender.Applied;
        var mapChip = 0;
        // The return is tested against index 0, the only chip, which toggles ShowMap.
        if (Picture.Header("PORKCHOP", [], ref mapChip, "AfcTransferPic", ["SHOW IN WORLD"],
                [worldPatched && TransferSession.ShowMap], ["Draws the selected transfer (passes or flyby) in the world and on the map."],
                [worldPatched ? "" : "SHOW IN WORLD unavailable. The world line patch did not apply. The log names the reason."]) == 0)
            TransferSession.ShowMap = !TransferSession.ShowMap;
    }

    /// <summary>
    /// The scale legend, with the solve control beside it: the plot sits under the panel header, so
    /// this line is the lower edge of the pane and the control cannot live in the header itself.
    /// </summary>
    static void DrawLegendLine(Vehicle source)
    {
        // A planned transfer burn blocks a new solve even when the session itself has no refusal.
        var blocked = TransferSession.CalculateRefusal();
        if (blocked.Length == 0 && TransferSession.TransferBurn != null)
            blocked = "The created transfer burn is still planned. Fly or delete it to solve again.";

        // Passes hold the footer verb.
        var holdsFooter = TransferSession.Calculating && PassesHoldFooter(source, out _);
        // While passes hold the footer, BuildCommit returns their fly verb, so the solve's cancel
        // moves to this chip. A plain solve in progress gets its CANCEL from the footer, and no
        // chip shows here. RE-SOLVE appears only after a finished solve.
        string[] chips = holdsFooter ? ["CANCEL"] :
            !TransferSession.Calculating && TransferSession.Calculated ? ["RE-SOLVE"] : [];
        var tips = new[]
        {
            holdsFooter ? "Cancels the solve." : blocked.Length > 0 ? blocked : "Solves every departure time and flight time in the window."
        };
        // Cancel is never disabled. The solve chip is disabled whenever a block reason exists, and
        // that reason becomes its tooltip.
        var disabled = new[] { !holdsFooter && blocked.Length > 0 };

        var where = AfcConsole.Frame.Situation.Where;
        var toPlanner = Picture.LegendLine("", chips, tips, "AfcTransferLegend",
            disabled, "PLANNER", PlannerTipFor(where));
        // LegendLine places the PLANNER link after the chips, at index chips.Length. With no chips
        // that index is 0, and the first test takes the click, so the solve branch cannot fire.
        if (toPlanner == chips.Length)
            PlannerRoute.OpenStockPlanner();
        else if (toPlanner == 0)
        {
            if (holdsFooter) TransferSession.CancelCalculation(); else TransferSession.StartCalculation();
        }
    }

    static bool PassesHoldFooter(Vehicle source, out MultiPassExecution exec)
        => MultiPassRegistry.TryGet(source.Id, out exec) && exec.Intent is HohmannTransferIntent;

    /// <summary>
    /// Draws the ramp name row, the optional NO TRANSFER key, a colour bar with budget arrows, min
    /// and max labels, and an on-board mark and line. noneOwnRow moves the key to the bottom row of
    /// the box.
    /// </summary>
    static void DrawRampLegend(in PictureFrame f, in PicBox box, PorkchopRaster raster, double onBoardMs, bool noneOwnRow)
    {
        var s = f.Scale;
        var line = Picture.TextLaneHeight();
        var ramp = new PicBox(box.X, box.Y, box.W, line);
        Picture.LaneText(in f, in ramp, PageText.PorkchopRampName(TransferSession.SelectBestRel), Palette.Dim.Solid);
        if (raster.HasNoValue)
        {
            var row = noneOwnRow ? new PicBox(box.X, box.Bottom - line, box.W, line) : ramp;
            DrawNoneKey(in f, in row);
        }

        var barHeight = 6f * s;
        var y = box.Y + line;
        var x0 = box.X + 4 * s;
        var x1 = box.Right - 4 * s;
        // At most one arrow draws, and below budget wins. The arrow takes arrowSize + 3 * s from that
        // end of the bar, so at scale 1 the bar starts 7 px in.
        var belowBudget = raster.BudgetBelow(onBoardMs);
        var aboveBudget = raster.BudgetAbove(onBoardMs);
        var arrowSize = 4 * s;
        if (belowBudget)
        {
            // A positive size puts the tip at x0, pointing out past the low end.
            DrawArrow(in f, x0, y + barHeight * 0.5f, arrowSize, Palette.Warn.Solid);
            x0 += arrowSize + 3 * s;
        }
        else if (aboveBudget)
        {
            // A negative size puts the tip at x1, pointing out past the high end.
            DrawArrow(in f, x1, y + barHeight * 0.5f, -arrowSize, Palette.Text.Solid);
            x1 -= arrowSize + 3 * s;
        }

        // 16 steps at any width stand for the 256 table colours.
        const int steps = 16;
        // Each step is widened by 0.5 px so that rectangles placed at float positions leave no
        // hairline gaps between them.
        var stepW = (x1 - x0) / steps;
        for (var i = 0; i < steps; i++)
        {
            // The colour of each step depends on the share of the range that the on-board delta-v
            // pays for.
            var (r, g, b) = PorkchopRaster.LegendColor(i, steps, raster.PaidShare(onBoardMs));
            f.Dl.AddRectFilled(new(x0 + i * stepW, y), new(x0 + (i + 1) * stepW + 0.5f, y + barHeight), new ImColor8(r, g, b));
        }

        // Without a finite minimum the bar has no scale, so the labels, the mark and the on-board
        // line are all skipped.
        if (!double.IsFinite(raster.MinValue)) return;

        var labelRow = new PicBox(box.X, y + barHeight, box.W, line);
        Picture.LaneText(in f, in labelRow, Fmt.DvWhole(raster.MinValue), Palette.Dim.Solid);
        Picture.LaneText(in f, in labelRow, Fmt.DvWhole(raster.MaxValue), Palette.Dim.Solid, +1);

        var onBoard = PageText.PorkchopOnBoard(onBoardMs);
        if (onBoard.Length == 0) return;

        // The on-board mark is a 3 px shadow under a 1 px line, which keeps it visible over any
        // ramp colour.
        var share = raster.LegendShare(onBoardMs);
        if (double.IsFinite(share))
        {
            var mark = x0 + (x1 - x0) * (float)share;
            f.Dl.AddLine(new(mark, y - 2 * s), new(mark, y + barHeight + 2 * s), Palette.Shadow, 3 * s);
            f.Dl.AddLine(new(mark, y - 2 * s), new(mark, y + barHeight + 2 * s), Palette.Flown.Solid, 1 * s);
        }

        // One line, below the numbers the bar is scaled by. Skipped when the panel is too narrow for it.
        ConsoleUi.PushSmall();
        // The push and pop pair brackets the measurement and the draw, so the small font applies
        // to both.
        if (ImGui.CalcTextSize(onBoard, false, -1f).X <= box.W - 8 * s)
            f.Dl.AddText(new(box.X + 4 * s, labelRow.Y + line + (line - ImGui.GetFontSize()) * 0.5f),
                belowBudget ? Palette.Warn.Solid : Palette.Text.Solid, onBoard);
        ConsoleStyle.PopFont();
    }

    /// <summary>
    /// Two strokes meet at (x, y). A positive size opens them to the right, so the tip points left.
    /// With size 4 the strokes run from (x+4, y-4) to (x, y) to (x+4, y+4).
    /// </summary>
    static void DrawArrow(in PictureFrame f, float x, float y, float size, ImColor8 ink)
    {
        var half = Math.Abs(size);
        f.Dl.AddLine(new(x + size, y - half), new(x, y), ink, 1.5f * f.Scale);
        f.Dl.AddLine(new(x, y), new(x + size, y + half), ink, 1.5f * f.Scale);
    }

    /// <summary>Text, the 8 px swatch, gaps.</summary>
    static bool NoneKeyFits(float s, float columnW)
        => 20 * s + ConsoleUi.SmallWidth(PageText.PorkchopRampName(TransferSession.SelectBestRel))
            + 8 * s + ConsoleUi.SmallWidth("NO TRANSFER") <= columnW;

    /// <summary>One row, right aligned so it never crosses the ramp name or either budget end.</summary>
    static void DrawNoneKey(in PictureFrame f, in PicBox row)
    {
        // The label is right aligned with a 4 * s margin. The 8 * s swatch sits another 4 * s to
        // its left, and both are centred on the row height.
        ConsoleUi.PushSmall();
        var s = f.Scale;
        var labelW = ImGui.CalcTextSize("NO TRANSFER", false, -1f).X;
        var right = row.Right - labelW - 4 * s;
        // The swatch takes LevelColor(255), the last of the 256 table colours.
        var (r, g, b) = PorkchopRaster.LevelColor(255);
        var sw = 8 * s;
        var cy = row.Y + row.H * 0.5f;
        f.Dl.AddRectFilled(new(right - sw - 4 * s, cy - sw * 0.5f), new(right - 4 * s, cy + sw * 0.5f), new ImColor8(r, g, b), 1f);
        f.Dl.AddText(new(right, cy - ImGui.GetFontSize() * 0.5f), Palette.Dim.Solid, "NO TRANSFER");
        ConsoleStyle.PopFont();
    }

    /// <summary>
    /// Fills the plot area when there is no raster yet: a text state when idle, and a progress bar
    /// while solving.
    /// </summary>
    static void DrawNoPorkchop(bool flying, CraftSituation where)
    {
        if (!TransferSession.Calculating)
        {
            // On the ground and not yet flying, the picture area stays empty rather than showing a
            // message.
            if (where == CraftSituation.Ground && !flying) return; // Nothing to draw
            var reason = TransferSession.CalculateRefusal();
            Picture.EmptyState(flying ? "No plot for these passes." : reason.Length > 0 ? reason : "SOLVE fills this plot.");
            return;
        }

        using var picture = Picture.Open(Picture.EmptyHeight);
        var f = picture.Frame;
        var s = f.Scale;
        var progress = TransferSession.Progress;
        var barY = f.Center.Y + 10 * s;
        f.Dl.AddRectFilled(new(f.Min.X + 10 * s, barY - 6 * s), new(f.Max.X - 10 * s, barY + 6 * s),
            Palette.Grid.A(0.5f), 3 * s);
        // The fill width is progress times the inner width. At progress 0.25 in a 300 px frame at
        // scale 1, the fill is 280 × 0.25 = 70 px, and the text reads SOLVING 25 %.
        f.Dl.AddRectFilled(new(f.Min.X + 10 * s, barY - 6 * s), new(f.Min.X + 10 * s + (f.Width - 20 * s) * progress, barY + 6 * s),
            Palette.Dim.A(0.85f), 3 * s);
        f.Dl.AddText(new(f.Min.X + 10 * s, barY - 28 * s), Palette.Text.Solid, string.Format(Inv, "SOLVING {0:F0} %", progress * 100f));
    }

    /// <summary>
    /// The porkchop: coloured runs per row, the best cells and the selection marked, and a card for the
    /// cell under the mouse.
    /// </summary>
    static void DrawPorkchop(in PictureFrame f, in PicBox plot, PorkchopRaster raster, int paidLevel)
    {
        // The plot is square, 73 by 73 cells. Rows are departure indices and columns are flight
        // time indices, matching di and fi below.
        var s = f.Scale;
        var min = new float2(plot.X, plot.Y);
        var span = plot.W;
        var cell = span / 73f;

        // A run covers Col0 through Col1 inclusive, hence the Col1 + 1 on the right edge.
        foreach (var run in raster.Runs)
        {
            var (r, g, b) = PorkchopRaster.CellColor(run.Level, paidLevel);
            f.Dl.AddRectFilled(new(min.X + run.Col0 * cell, min.Y + run.Row * cell),
                new(min.X + (run.Col1 + 1) * cell, min.Y + (run.Row + 1) * cell), new ImColor8(r, g, b));
        }

        // Markers and the selection use a finer lattice of 292 steps, four per cell (292 = 4 ×
        // 73). With a 292 px span a cell is 4 px and a unit is 1 px, so selection (10, 20) centres
        // at (20.5, 10.5).
        var unit = span / 292f;
        var halfEstimate = 7 * s;
        var halfChip = 3.5f * s;
        var sel = TransferSession.Selected;
        // The distance, in lattice units, that keeps a best marker clear of the selection circle's
        // radius plus 5 * s.
        var fromSel = (halfEstimate + 5 * s) / unit;
        // A best marker is drawn only when that cell is validated and differs from the selection,
        // since the circle already marks the selected cell. The last argument, -1 here and +1
        // below, sets each marker's side.
        if (TransferSession.IsValidated(TransferSession.BestDv) &&
            (TransferSession.BestDv.X != sel.X || TransferSession.BestDv.Y != sel.Y))
            Marker(in f, min, span, unit,
                PorkchopRaster.MarkPlace(TransferSession.BestDv.X, TransferSession.BestDv.Y, sel.X, sel.Y, fromSel, -1),
                Palette.Plan, halfChip);
        if (TransferSession.IsValidated(TransferSession.BestDvRel) &&
            (TransferSession.BestDvRel.X != sel.X || TransferSession.BestDvRel.Y != sel.Y))
            Marker(in f, min, span, unit,
                PorkchopRaster.MarkPlace(TransferSession.BestDvRel.X, TransferSession.BestDvRel.Y, sel.X, sel.Y, fromSel, +1),
                Palette.Good, halfChip);
        // A negative X means nothing is selected.
        if (sel.X >= 0)
        {
            var c = min + new float2((sel.Y + 0.5f) * unit, (sel.X + 0.5f) * unit);
            f.Dl.AddCircle(c, halfEstimate, Palette.Shadow, thickness: 3.5f * s);
            f.Dl.AddCircle(c, halfEstimate, Palette.Flown.Solid, thickness: 1.25f * s);
        }

        // One hit target over the present plot only.
        ImGui.SetCursorScreenPos(min);
        // The button is sized to the plot, so hovering and clicking cover exactly the cells.
        ImGui.InvisibleButton("##AfcPorkchop", new float2(span, span));
        if (!ImGui.IsItemHovered())
            return;

        // The plot is the whole hit target: corner overrun draws clipped instead of unclickable.
        var mouse = ImGui.GetMousePos() - min;
        // The index is clamped to 0–72, so a pointer on the last pixel row or column still maps to
        // a cell.
        var di = Math.Clamp((int)(mouse.Y / cell), 0, 72);
        var fi = Math.Clamp((int)(mouse.X / cell), 0, 72);
        var (runI, col) = raster.EntryOf(di, fi);
        if (runI < 0)
        {
            // Impact and unbuildable cells stay unclickable.
            ConsoleUi.Tooltip("No transfer here: impact or infeasible departure.");
            return;
        }

        // A click is ignored while refinement runs, so the selection cannot change under it.
        if (ImGui.IsItemClicked() && !TransferSession.Refining)
            TransferSession.Select(new int2(runI, col));

        if (TransferSession.ScoreAt(runI, col) is { } score &&
            ConsoleUi.BeginPlacedCard("TRANSFER POINT", "TRANSFER POINT"))
        {
            // Departures already past show zero rather than a negative duration.
            ConsoleWidgets.Readout("DEPART IN", ConsoleUi.EscapeFormat(FormatHelper.FormatDuration(Math.Max(0, (score.Start - Universe.GetElapsedTime()).Seconds()))));
            ConsoleWidgets.Readout("FLIGHT TIME", ConsoleUi.EscapeFormat(FormatHelper.FormatDuration(score.Transit.Seconds())));
            ConsoleWidgets.Readout("DEPARTURE DV", ConsoleUi.EscapeFormat(Fmt.Dv(score.DepartureDv)));
            ConsoleWidgets.Readout("ARRIVAL SPEED", ConsoleUi.EscapeFormat(Fmt.Speed(score.ArrivalSpeed)));
            ConsoleWidgets.EndTooltipCard();
        }
    }

    /// <summary>
    /// A null place draws nothing. Otherwise three nested squares draw: a shadow, a flown colour
    /// ring and the marker colour. At scale 1 with half 3.5, gap is 4.75 and inset is 6. The clamp
    /// keeps the whole shadow inside the plot.
    /// </summary>
    static void Marker(in PictureFrame f, float2 min, float size, float unit, (double Depart, double Flight)? place, Rgb colour, float half)
    {
        if (place is not (var departIndex, var flightIndex)) return;
        // The clamp stays at the panel edge.
        var gap = half + 1.25f * f.Scale;
        var inset = gap + 1.25f * f.Scale;
        var c = new float2(
            Math.Clamp(min.X + (float)flightIndex * unit, min.X + inset, min.X + size - inset),
            Math.Clamp(min.Y + (float)departIndex * unit, min.Y + inset, min.Y + size - inset));
        f.Dl.AddRectFilled(c - new float2(inset), c + new float2(inset), Palette.Shadow, 1f);
        f.Dl.AddRectFilled(c - new float2(gap), c + new float2(gap), Palette.Flown.Solid, 1f);
        f.Dl.AddRectFilled(c - new float2(half), c + new float2(half), colour.Solid, 1f);
    }

    static void DrawTransferSketch(in PictureFrame f, Vehicle source)
    {
        var info = TransferSession.Info;
        // A sketch needs both orbits. Without them the frame shows NO DESTINATION.
        if (info?.Target is null || info.Source?.Orbit is null || info.Target.Orbit is null)
        {
            Picture.Empty(in f, "NO DESTINATION");
            return;
        }

        // The track list is rebuilt each frame: the source orbit in dimmed flown colour, the
        // target orbit in target colour.
        _tracks.Clear();
        _tracks.Add(new(info.Source.Orbit, Palette.Flown.A(0.8f)));
        _tracks.Add(new(info.Target.Orbit, Palette.Target.Solid));

        double3? atDepart = null;
        double3? atArrival = null;
        var count = 0;
        var estimate = false;
        var entry = TransferSession.SelectedEntry;
        if (entry?.TransferData is not null)
        {
            // The end dots are the source's position at departure and the target's position at
            // arrival, taken from their own orbits.
            atDepart = info.Source.Orbit.GetStateVectorsAt(entry.TransferData.Start).PositionCci;
            atArrival = info.Target.Orbit.GetStateVectorsAt(entry.TransferData.Arrival).PositionCci;
            // The kept patch comes first. The estimate is tried only when no patch covers the
            // transfer, and it is flagged only when it produced points.
            count = SampleArc(info, source, entry);
            if (count == 0)
            {
                // No kept patch covers the transfer: the impulsive estimate stands in.
                count = SampleImpulsiveArc(info, entry);
                estimate = count > 0;
            }
        }

        // Only the filled part of the ring is passed, so a count of zero draws the orbits and dots
        // without an arc.
        OrbitSketch.DrawTransfer(in f, info.Source.Orbit, info.Target.Orbit, _tracks, atDepart, atArrival,
            _arc.AsSpan(0, count), estimate);
    }

    /// <summary>
    /// Only the selected score is solved here, and its answer has no patch membership. Its own elements
    /// stand in until routing copies the solve's vectors into a matching planned patch. Fills the caller's ring.
    /// Returns how many points to draw.
    /// </summary>
    static int SampleImpulsiveArc(TransferInfo info, PorkChopEntry entry)
    {
        // The same entry object means the ring already holds its estimate, so it is reused without
        // sampling again.
        if (ReferenceEquals(_estimateOf, entry)) return ArcSamples + 1;

        var data = entry.TransferData;
        var orbit = info.Source.Orbit;
        var from = data.Start.Seconds();
        var reaches = data.Arrival.Seconds();
        // Needs a parent, an arrival later than the start, and a nonzero departure velocity. The
        // negated comparison also rejects NaN times.
        if (orbit.Parent is null || !(reaches > from) || data.SourceTransferVelocityCci.LengthSquared() <= 0) return 0;

        // The conic is built from the departure position and the transfer velocity at the start
        // time, around the source orbit's parent.
        var impulsive = Orbit.CreateFromStateCci(orbit.Parent, data.Start, data.SourcePositionCci,
            data.SourceTransferVelocityCci, orbit.OrbitLineColor);
        // Sample times step evenly from departure to arrival. i = 0 is the start, and i =
        // ArcSamples is the arrival.
        for (var i = 0; i <= ArcSamples; i++)
            _arc[i] = impulsive.GetStateVectorsAt(new UniverseTime(from + (reaches - from) * i / (double)ArcSamples)).PositionCci;
        _estimateOf = entry;
        _arcPatch = null; // The ring's owner changed
        return ArcSamples + 1;
    }

    /// <summary>
    /// Sampled out of the same kept patch the map draws, so the click and the line cannot disagree about
    /// which conic is the transfer. Fills the caller's ring. Returns how many points to draw, zero when no
    /// kept patch around the source's parent covers the transfer.
    /// </summary>
    static int SampleArc(TransferInfo info, Vehicle source, PorkChopEntry entry)
    {
        // Only patches around the source orbit's parent count, and the first patch that overlaps
        // the transfer window wins.
        var fromParent = info.Source.Orbit.Parent;
        var from = entry.TransferData.Start.Seconds();
        var reaches = entry.TransferData.Arrival.Seconds();
        foreach (var patch in TransferFlownPlan.Kept(source, entry).Patches)
        {
            if (!ReferenceEquals(patch.Orbit.Parent, fromParent)) continue;
            // The overlap of the patch with the transfer window. For a transfer from 1000 s to
            // 5000 s and a patch from 3000 s to 9000 s, a is 3000 and b is 5000, and 49 samples
            // fall about 41.7 s apart.
            var a = Math.Max(from, patch.StartTime.Seconds());
            var b = Math.Min(reaches, patch.EndTime.Seconds());
            // An empty or inverted overlap, including NaN bounds, skips the patch.
            if (!(b > a)) continue;
            // The ring only refills when the patch or its bounds change.
            if (ReferenceEquals(_arcPatch, patch) && _arcT0 == a && _arcT1 == b) return ArcSamples + 1;
            // SampleImpulsiveArc sets _arcPatch to null, so a ring last filled by the estimate
            // never passes the cache check above.
            for (var i = 0; i <= ArcSamples; i++)
                _arc[i] = patch.Orbit.GetStateVectorsAt(new UniverseTime(a + (b - a) * i / (double)ArcSamples)).PositionCci;
            _estimateOf = null; // Patch members sample the model itself: not an estimate
            _arcPatch = patch;
            _arcT0 = a;
            _arcT1 = b;
            return ArcSamples + 1;
        }

        return 0; // Not on the kept plan
    }

    static void DrawFlybyInset(in PictureFrame f, IParentBody target)
    {
        var s = f.Scale;
        var center = f.Center;
        // The view maps the largest of the body radius, the requested radius and the predicted
        // periapsis, plus 15 % margin, onto 36 % of the frame's smaller side.
        var half = Math.Min(f.Width, f.Height) * 0.36f;
        var body = target.MeanRadius;
        var hasRequest = HohmannFlybyUI.TryGetRequest(target, out var radius, out var side);
        var peri = HohmannFlybyUI.PredictedPeriapsisRadius;
        var shown = Math.Max(body, Math.Max(hasRequest ? radius : body, double.IsFinite(peri) ? peri : body)) * 1.15;
        // The value is half over shown, which is pixels per metre. A 600 km body and a 700 km
        // periapsis with no request give 805 km across about 72 px in a 200 px frame.
        var pixelsPerMeter = (float)(half / shown);
        f.Dl.AddCircleFilled(center, (float)(body * pixelsPerMeter), new ImColor8(40, 46, 56));
        if (hasRequest)
        {
            f.Dl.AddCircle(center, (float)(radius * pixelsPerMeter), Palette.Plan.Solid, thickness: 1f * s);
            Picture.Text(in f, new float2(f.Min.X + 2 * s, f.Min.Y + 2 * s), HohmannFlybyUI.SideLabel, Palette.Plan.Solid);
        }

        if (double.IsFinite(peri))
        {
            // Without a request, side holds its default, and the mark goes to the left. Screen y
            // grows downward, so North points up.
            var direction = side switch
            {
                FlybySide.Outer => new float2(1, 0),
                FlybySide.North => new float2(0, -1),
                FlybySide.South => new float2(0, 1),
                _ => new float2(-1, 0)
            };
            var marker = center + direction * (float)(peri * pixelsPerMeter);
            // A ground graze stays visible.
            Glyphs.Diamond(f.Dl, marker, 5 * s, peri < body ? Palette.Bad.Solid : Palette.Good.Solid);
            // The label shows the altitude above the mean radius in km. It is negative, and drawn
            // in the bad colour, when the periapsis lies inside the body.
            Picture.Text(in f, new float2(f.Min.X + 2 * s, f.Max.Y - 18 * s), "PE " + Fmt.Km((peri - body) / 1000d), peri < body ? Palette.Bad.Solid : Palette.Good.Solid);
        }
        else
        {
            Picture.Text(in f, new float2(f.Min.X + 2 * s, f.Max.Y - 18 * s), "NO PREDICTION", Palette.Dim.Solid);
        }
    }

    static void DrawSelection()
    {
        // The row appears only after a finished solve, since there is no best cell before that.
        if (!TransferSession.Calculated) return;
        const string key = "SELECT";

        var labeled = ConsoleUi.ChoiceRow(key, "AfcTransferSelect", SelectLabels, TransferSession.SelectBestRel ? 1 : 0,
            [], PageText.TransferSelectCards, "",
            "Sets the porkchop color scale and moves the selection to the best cell of that kind. A click on the active segment returns to that cell.",
            true, SelectMarks);
        // A click on the active segment still calls SelectBest, which moves the selection back to
        // that best cell. Clicks are ignored while refinement runs.
        if (labeled >= 0 && !TransferSession.Refining)
            TransferSession.SelectBest(labeled == 1);

        if (TransferSession.SelectedEntry?.TransferData is not null)
        {
            DrawMoveRow();
            if (TransferSession.Refining)
            {
                ImGui.SameLine();
                ConsoleUi.Muted("REFINING INTERCEPT");
            }
        }
        else
        {
            ConsoleUi.Muted("NO SOLUTION");
        }
    }

    static void DrawSelectionResult(Vehicle source)
    {
        if (TransferSession.PresetUnavailable)
            ConsoleUi.WarningWrapped("NO VERIFIED TRANSFER FOR THIS PRESET.");
        if (!TransferSession.Calculated || TransferSession.SelectedEntry?.TransferData is not { } data) return;

        // A negative delay counts as zero on screen, but the raw delay goes to the power check.
        var delay = (data.Start - Universe.GetElapsedTime()).Seconds();
        ConsoleUi.Readout("DEPART IN", FormatHelper.FormatDuration(Math.Max(0, delay)));
        ConsoleUi.Readout("FLIGHT TIME", FormatHelper.FormatDuration(data.Transit.Seconds()));
        ConsoleUi.Readout("ARRIVAL SPEED", Fmt.Speed(data.RelativeVelocityCci.Length()));
        var power = ProbePower.RemainingSeconds(source);
        // The departure burn is checked first. The end of the coast is checked only when the
        // departure passes, so at most one warning shows.
        var warning = PageText.ProbePowerWarning(power, delay, "DEPARTURE BURN");
        if (warning.Length == 0)
            warning = PageText.ProbePowerWarning(power, delay + data.Transit.Seconds(), "END OF COAST");
        if (warning.Length > 0)
            ConsoleUi.WarningWrapped(warning);
    }

    /// <summary>
    /// The refinement's outcome hangs on the PORKCHOP panel, not on MISSION ANALYSIS where the
    /// corrections list lives, and reads from the session's fields no matter how it ended: both are
    /// final after the task completes and get cleared only when a new one starts.
    /// </summary>
    static void DrawCorrectionRow()
    {
        // Shown while a correction is offered or solving.
        if (!TransferSession.CorrectionOffered && !TransferSession.CorrectionCalculating) return;
        // The field edits kilometres with steps of 10 and 100. Negative entries are stored as zero
        // metres.
        var km = TransferSession.CorrectionPeAltitude / 1000d;
        if (ConsoleUi.InputDoubleRow("CORRECTION PE", "##AfcCorrectionPe", ref km, 10, 100, "%.1f", default, "km"))
            TransferSession.CorrectionPeAltitude = Math.Max(0d, km) * 1000d;
        if (TransferSession.CorrectionCalculating)
        {
            ConsoleUi.Muted("SOLVING CORRECTION");
            return;
        }

        if (TransferSession.CorrectionFailed)
            ConsoleUi.WarningWrapped("LAST CORRECTION: NO SOLUTION");
    }

    static void CollectBars()
    {
        // The bars are rebuilt every frame, so the previous frame's bars never carry over.
        _bars.Clear();

        // An offered multi pass arc is the burn button's truth: one preview for every pass. A solo
        // answer beside it would have its own number on the same action, which is the duplicate this
        // replaces. No offer, no arc: the honest plural.
        var arc = HohmannMultiPassUI.PreviewPasses;
        if (HohmannMultiPassUI.HasMultiPassPreview && arc.Length > 0)
        {
            var pass = 1;
            // With a running execution the bars start at its pass, counted from 1, and the flag
            // marks a pass beyond the first. Otherwise they start at pass 1.
            if (TransferSession.Source is not null && MultiPassRegistry.TryGet(TransferSession.Source.Id, out var exec))
                (pass, arc) = (exec.PassIndex + 1, MultiPassUI.RunningPasses(TransferSession.Source, exec));
            PageKit.AddPassBars(_bars, arc, pass, pass > 1, HohmannMultiPassUI.FuelShortFact().Length > 0);
            return;
        }

        // The solo bar shows the selected transfer's delta-v. Its second value is NaN, and it is
        // marked once a transfer burn has been created.
        if (TransferSession.SelectedEntry?.TransferData is { } data)
            _bars.Add(new BurnBar("DEPART", data.TransferDvVlf.Length(), double.NaN, TransferSession.TransferBurn != null));
    }

    static void DrawFlightTimeRows()
    {
        var reference = TransferSession.Info;
        // Without Info there is no Hohmann flight time for the tip, so no rows draw.
        if (reference is null) return;

        var tip = PageText.FlightTimeTip(FormatHelper.FormatDuration(reference.HohmannTimeOfFlight.Seconds()));
        tip += "\nTime entry, such as 14m 24s, 1h 28m or 267d 6h. Enter applies it.";
        using var hold = new ImGuiDisabledScope(TransferSession.Calculating); // Solve-themed range, held mid-solve

        // The limits are at least 60 s for the minimum and the minimum plus 60 s for the maximum.
        // The maximum is clamped against the minimum just stored, so min 3600 with max typed as
        // 3000 stores 3660.
        var min = TransferSession.MinTofSec;
        var max = TransferSession.MaxTofSec;
        if (ConsoleUi.TimeRow("MIN FLIGHT TIME", "AfcTofMin", ref min, tip))
        {
            TransferSession.MinTofSec = Math.Max(60, min);
            TransferSession.MaxTofSec = Math.Max(TransferSession.MinTofSec + 60, TransferSession.MaxTofSec);
        }
        if (ConsoleUi.TimeRow("MAX FLIGHT TIME", "AfcTofMax", ref max, tip))
            TransferSession.MaxTofSec = Math.Max(TransferSession.MinTofSec + 60, max);
    }

    static void DrawSetTargetRow(Vehicle source)
    {
        const string key = "SET AS CRAFT TARGET";
        var current = _setTarget;
        if (ConsoleUi.CheckboxRow(key, "AfcTransferSetTarget", ref current,
                "Sets the destination as the stock target, as SET TARGET does in the stock planner."))
        {
            _setTarget = current;
            // Unchecking queues a null target, which clears the craft target. Checking queues the
            // current session destination.
            ChangeTargetBuffer.Add(new ChangeTargetData { Vehicle = source, Target = current ? TransferSession.Destination : null });
        }
    }

    static CommitSpec BuildCommit(Vehicle source, CraftSituation where, bool ascentFlies, bool otherFlies)
    {
        // The pass count is 1 unless the per pass mode is on. Passes outrank a flyby in the label.
        var passes = HohmannMultiPassUI.Enabled ? HohmannMultiPassUI.PassCount : 1;
        var flyby = HohmannFlybyUI.FlybyRequested;
        var label = passes > 1 ? PlanVerbs.Create(passes, "CREATE BURN") : flyby ? "CREATE FLYBY DEPARTURE" : "CREATE TRANSFER";

        // A committed pass owns the footer, even chained ones: its node or burn is the next thing
        // that resolves, and "Create transfer" would mean a second button for the same curve.
        if (PassesHoldFooter(source, out var passExec)) return PageKit.FlyPass(source, passExec);

        // Once a solve burn is planned the panel answers in the footer for any authority: the node
        // verb on an AFC flown craft, the stock-auto line on a stock craft.
        var burn = TransferSession.TransferBurn;
        // While a burn from a solve is planned, every branch below returns, so solving and
        // creating stay out of the footer until the burn is flown or deleted.
        if (burn is not null)
        {
            // One nonblank line: the commit bar only draws its answer box for a nonblank label.
            var answered = PageText.TransferCreated(burn.DeltaVVlf.Length(), FormatHelper.FormatDuration(Math.Max(0, (burn.Time - Universe.GetElapsedTime()).Seconds())));
            // A solved correction replaces the transfer's hold with its own preview and one create verb.
            if (TransferSession.CorrectionOffered && !TransferSession.CorrectionCalculating)
                return new CommitSpec("CREATE CORRECTION", "STOCK AUTO", "", "TRANSFER MISSES TARGET", true,
                    "Solves a correction burn that sets the periapsis at the target to the altitude above.", false,
                    TransferSession.StartCorrection, Owner.AfcPlansStockFlies, "Adds a correction burn.");
            // No status toggle under this verb: the answer's own action hovers stock or AFC itself.
            if (!ReferenceEquals(source, Program.ControlledVehicle))
                return CommitSpec.StatusOnly(answered, false, "STOCK AUTO");
            // Stock burn mode auto on the fresh node is the whole story: no wait-and-fly, no toggle.
            if (BurnModeInput.StockAutoOnNode(source))
                return PageKit.StockAutoFlies(source);
            // A fly verb carries this frame's fuel fact as its caution. A status-only result is
            // returned unchanged.
            var fly = PageKit.FlyNextNode(source, answered);
            return fly.Verb.Length > 0 ? fly with { Caution = _fuelFact } : fly;
        }

        // A running solve offers its own cancel instead of the "fly just to refresh" verb.
        if (TransferSession.Calculating)
            return new CommitSpec("CANCEL", "-", "", "", false, "Cancels the solve.", false,
                TransferSession.CancelCalculation, Owner.None, "", null, true);

        // A flyby course past its departure answers in the footer.
        if (FlybyCourse.Follows(source) && FlybyCourse.Stage != FlybyCourseStage.Departure)
        {
            // A course past its departure answers from its own stage: a status while it checks, a
            // status for a craft that is not controlled, otherwise a fly or stock auto verb.
            if (FlybyCourse.Stage == FlybyCourseStage.Check)
                return CommitSpec.StatusOnly("FLYBY: BURN DONE, CHECKING THE COURSE", true, "-");
            if (!ReferenceEquals(source, Program.ControlledVehicle))
                return CommitSpec.StatusOnly(FlybyCourse.LastResult, false, "STOCK AUTO");
            if (!BurnModeInput.StockAutoOnNode(source))
                return PageKit.FlyNextNode(source, FlybyCourse.LastResult);
            return PageKit.StockAutoFlies(source);
        }

        // The situation fit feeds both the solve commit and the create commit, giving the next
        // link, the caution text and the calm flag.
        var fit = SituationVerbs.ForTransfer(where, ascentFlies, otherFlies);
        if (!TransferSession.Calculated)
            return BuildCalculate(source, in fit);

        var passesOutcome = passes > 1 ? PageText.PassesOutcome(passes) : "";
        var refusal = TransferCommitter.Refusal();
        // A failed pass preview refuses creation only when no other refusal came first.
        if (refusal.Length == 0 && passes > 1 && HohmannMultiPassUI.WantedMultiPassButPreviewFailed())
            refusal = "PASS PREVIEW FAILED";

        var answer = CreateAnswer(passes);

        // The caution takes the first nonblank of the fit text, the fuel fact and the multi pass
        // fuel shortfall. warned is set only when all three are blank but a page warning exists.
        var caution = fit.Text;
        if (caution.Length == 0) caution = _fuelFact;
        if (caution.Length == 0) caution = HohmannMultiPassUI.FuelShortFact();
        var warned = caution.Length == 0 && ConsoleUi.PageWarning.Length > 0;

        return new CommitSpec(label, PlanVerbs.FlownByFor(passes), refusal, answer, false,
            PageText.CreateCard("the plot pick", passes > 1), false, TransferCommitter.Create, Owner.AfcPlansStockFlies,
            passesOutcome, PageKit.NextLink(in fit),
            warned, "", caution, !fit.Fits && fit.Calm, false, false, "", passes);
    }

    static CommitSpec BuildCalculate(Vehicle source, in VerbFit fit)
    {
        var refusal = TransferSession.CalculateRefusal();
        // An empty destination list replaces the generic refusal with one that names the source's
        // parent id, or an empty name when there is no parent.
        if (refusal.Length > 0 && _destinations.Count == 0)
            refusal = PageText.NoDestination(source.Parent?.Id ?? "");

        return new CommitSpec("SOLVE", "-", refusal, "", false,
            "Needs a set destination. RE-SOLVE under the picture runs it again.", false,
            TransferSession.StartCalculation, Owner.None, "Solves every departure time and flight time.", PageKit.NextLink(in fit),
            false, "", fit.Text, fit.Calm);
    }

    /// <summary>What the button saves, written as the panel writes it: the headline goes first, the save reads after.</summary>
    static string CreateAnswer(int passes)
    {
        // With no selected data the answer is blank. With passes the shape reads, for example, IN
        // 3 PASSES. A single burn reads as the time until departure, never negative.
        if (TransferSession.SelectedEntry?.TransferData is not { } data) return "";
        var shape = passes > 1
            ? string.Create(Inv, $"IN {passes} PASSES")
            : "IN " + FormatHelper.FormatDuration(Math.Max(0, (data.Start - Universe.GetElapsedTime()).Seconds()));
        // The pass total from the bars is used only when it is finite. Otherwise the selected
        // transfer's delta-v stands in.
        var total = passes > 1 && double.IsFinite(BurnBars.LastTotalMs) ? BurnBars.LastTotalMs : data.TransferDvVlf.Length();
        return PageText.BurnAnswer(total, shape, BurnBars.LastOnBoardMs);
    }

    /// <summary>
    /// World markers after the window: the multi pass overlay, the created encounter, the flyby preview,
    /// or the selected transfer's plan.
    /// </summary>
    public static void DrawAfterWindow(IGameViewport viewport)
    {
        var source = TransferSession.Source;
        // A missing or disposed source draws nothing.
        if (source is null || source.IsDisposed) return;

        // The owner branch is the same as RenderLines'.
        var multiPassOwns = HohmannMultiPassUI.ShouldRenderOverlay(out var multiPassVehicle);
        if (multiPassOwns)
            HohmannMultiPassUI.RenderMarkers(viewport, multiPassVehicle);

        // Only the estimate is solo-only. The committed burn owns its plan and marker.
        if (!multiPassOwns && TransferSession.SingleBurnCreated)
        {
            DrawCreatedEncounter(viewport, source);
            return;
        }

        // The UI context spans the full true anomaly range, 0 to τ, in green, and carries the
        // session destination.
        var context = new Astronomical.UiContext(viewport, source, Color.Green, TrueAnomaly.Zero, new TrueAnomaly(Math.Tau), TransferSession.Destination);
        // A flyby preview owned by another craft still returns, so the selected plan never draws
        // on top of it.
        if (!multiPassOwns && HohmannFlybyUI.ShouldRenderPreview(out var previewVehicle))
        {
            if (ReferenceEquals(previewVehicle, source))
                HohmannFlybyUI.DrawPreviewUi(viewport, context);
            return;
        }

        // The selected plan draws only while its preview is visible, and not when the flyby
        // replaces the center aimed preview.
        if (!SelectedPreviewVisible() || HohmannFlybyUI.ReplacesCenterAimedPreview()) return;
        if (TransferSession.SelectedEntry is not { } entry) return;
        TransferFlownPlan.Plan(source, entry).DrawUi(viewport, context, true, false, false, true);
    }

    /// <summary>
    /// Multi pass lines first, else the flyby preview, else the selected transfer.
    /// </summary>
    public static void RenderLines(IViewport viewport)
    {
        if (HohmannMultiPassUI.ShouldRenderOverlay(out var multiPassVehicle))
        {
            // Each branch returns, so at most one owner draws lines in a frame.
            HohmannMultiPassUI.RenderOrbits(viewport, multiPassVehicle);
            return;
        }

        if (HohmannFlybyUI.ShouldRenderPreview(out var flybyVehicle))
        {
            HohmannFlybyUI.RenderPreview(viewport, flybyVehicle);
            return;
        }

        RenderSelectedLines(viewport);
    }

    static void RenderSelectedLines(IViewport viewport)
    {
        var source = TransferSession.Source;
        var entry = TransferSession.SelectedEntry;
        if (source is null || entry is null || !SelectedPreviewVisible()) return;

        // The plan's first patch decides for all of them: when its orbit has no points, every
        // patch is unhidden and gets new spaced points before the lines are added.
        var plan = TransferFlownPlan.Plan(source, entry);
        if (plan.Patches.Count == 0) return;
        if (plan.Patches[0].Orbit.IsMissingPoints())
        {
            foreach (var patch in plan.Patches)
            {
                patch.HidePatch = false;
                var points = UpdateTaskUtils.GenerateSpacedPoints(patch);
                patch.Orbit.UpdateCachedPoints(points);
            }
        }

        plan.AddLineInstances(viewport, source, true, false, null, true);
    }

    /// <summary>
    /// The preview needs the map switch, a finished solve and a visible page. It is off once the
    /// final pass is queued or a single burn has been created, because those own their lines.
    /// </summary>
    static bool SelectedPreviewVisible() => TransferSession.ShowMap && TransferSession.Calculated &&
                                            TransferSession.PageVisible && !HohmannMultiPassUI.FinalPassQueued &&
                                            !TransferSession.SingleBurnCreated;

    public static void Reset()
    {
        // A replaced craft or world drops the ring reference: the fresh craft must not inherit a
        // ring that belonged to a patch or burn that no longer exists.
        _estimateOf = null;
        _arcPatch = null;
        // With PageVisible false the world preview stays off until it is set again.
        TransferSession.PageVisible = false;
        _setTarget = false;
        _fuelFact = "";
        _destinations.Clear();
        _sources.Clear();
        _tracks.Clear();
        _bars.Clear();
        // The flown plan's own cache is reset together with the page's caches.
        TransferFlownPlan.Reset();
    }
}
