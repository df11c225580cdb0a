/*
 * Draws the transfer page. When there is a craft, it settles the source vehicle in TransferSession
 * and lays out the input rows for destination, search range, source, correction and selection. On
 * the desk these rows come before the picture; in flight they sit inside a dimmed, locked plan
 * fold. Next come the porkchop picture, the legend, the selection readouts and the burn bars, and
 * last it builds the CommitSpec that names the footer action. Static lists, the arc sample buffer,
 * the fuel fact and the set-target flag are shared across frames, refilled as the page draws, and
 * emptied by Reset. DrawAfterWindow and RenderLines draw the selected transfer's flown plan in the
 * world, unless a running multi-pass overlay or a flyby preview takes that place first.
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
using static KSA.OrbitalTransfers;
using static AdvancedFlightComputer.Core.ConsoleUi;
using Fmt = AdvancedFlightComputer.Features.Ui.Logic.Fmt;
using ImGuiApi = Brutal.ImGuiApi;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>
/// The transfer page: a porkchop solve over departure time and flight time, the selected transfer, and the burn it
/// creates.
/// </summary>
internal static partial class TransferPage
{
    /// <summary>Tip on the PLANNER link.</summary>
    internal const string StockPlannerTip =
        "Opens the stock Transfer Planner, with no passes and no flyby. AFC returns when it closes.";

    /// <summary>The PLANNER tip for a craft's situation; a craft on the ground is told it needs an orbit.</summary>
    internal static string PlannerTipFor(CraftSituation where)
    {
        // Every situation other than Ground gets the plain tip. A grounded craft gets the orbit
        // note in front of it, and the link still opens the planner.
        return where != CraftSituation.Ground
            ? StockPlannerTip
            : "Needs an orbit. The planner still opens.\n\n" + StockPlannerTip;
    }

    /// <summary>Whether a destination change also sets the craft target.</summary>
    static bool _setTarget;

    /// <summary>
    /// Draws the page and returns the commit it offers.
    /// </summary>
    public static CommitSpec Draw(in PageContext ctx)
    {
        // With no craft to plan for, only a message and the stock planner link are drawn, and
        // CommitSpec.None leaves the footer without an action. The editor check is tested first,
        // so an editor frame always shows the in-flight message even when Subject is also null.
        if (ctx.Frame.Editor || ctx.Frame.Subject is null)
        {
            MutedWrapped(
                ctx.Frame.Editor
                    ? "AFC transfers need a craft in flight."
                    : "AFC transfers need a craft under control."
            );
            if (Link("PLANNER", "AfcTransferStockOnly", StockPlannerTip))
                PlannerRoute.OpenStockPlanner();
            ImGuiApi.ImGui.SameLine();
            OwnerChip(Owner.Stock, "STOCK");
            return CommitSpec.None;
        }

        // This runs before any row draws. BuildCommit later reads PageWarning to decide its warned
        // flag.
        ClearPageWarning();
        var ship = ctx.Subject!;
        // The source falls back to the subject only when the session has none or it was disposed.
        // Otherwise a vehicle picked in the source row stays the source across frames, even when
        // it is not the subject.
        if (TransferSession.Source is null || TransferSession.Source.IsDisposed)
            TransferSession.SetSource(ship);
        var source = TransferSession.Source!;

        // On the desk, inputs first and picture second.
        if (!ctx.Flying)
        {
            ctx.ToInputs();
            DrawDestinationRow(source);
            DrawSearchFold(in ctx, source);
            DrawSourceRow(source, ship);
            // Read again because DrawSourceRow can call TransferSession.SetSource, and the picture
            // below must use the new source in this same frame.
            source = TransferSession.Source!;
        }

        // The multi-pass inputs sit between the desk rows and the correction and selection rows in
        // both modes.
        if (HohmannMultiPassUI.Enabled)
            HohmannMultiPassUI.DrawInputs();

        if (!ctx.Flying)
        {
            DrawCorrectionRow();
            DrawSelection();
        }

        // Everything from here on belongs to the picture section, in flight and on the desk alike.
        ctx.ToPicture();
        DrawPicture(in ctx, source);
        DrawLegendLine(source);
        DrawSelectionResult();

        // CollectBars has to fill _bars before BurnBars.Draw reads them. The fuel fact it returns
        // is kept in _fuelFact, which BuildCommit reads as a caution later in this call.
        CollectBars();
        _fuelFact = BurnBars.Draw(source, _bars, null, true);

        // In flight, the running request notes the shortfall the bars measured.
        if (ctx.Flying && MultiPassRegistry.TryGet(source.Id, out var running))
            MultiPassUI.NoteRunningShort(running, BurnBars.LastShortMs);

        if (HohmannMultiPassUI.Enabled)
            HohmannMultiPassUI.DrawResults();

        SituationFacts facts;
        CraftActivity act;
        bool ascentFlies;
        if (ctx.Flying)
        {
            Gap();
            var (goal, passCount) = OrbitPage.RunningGoal(source);
            // In flight the inputs move into a fold that starts closed. Because of the
            // short-circuit &&, ctx.ToPlanForm is only called when the fold is open.
            if (
                Fold(
                    FlightView.PlanLabel(PageText.PassesPlan(goal, passCount)),
                    "FlightPlan",
                    false,
                    "Page setup. The line inside states what applies now."
                ) && ctx.ToPlanForm()
            )
            {
                ctx.PlanHead();
                MutedWrapped("LOCKED: PASSES QUEUED. EDITS APPLY AT NEXT PLAN.");
                // The same rows as on the desk are drawn under Dim(true), beneath the lock note,
                // so they stay visible while passes are queued.
                using (Dim(true))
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

        // own is true only when the session source is the subject itself. Its facts then come from
        // the frame; any other vehicle has its facts read fresh.
        var own = ReferenceEquals(source, ship);
        facts = own ? ctx.Frame.Situation : ConsoleFrame.ReadFacts(source);
        act = ctx.Frame.Activity;
        // For a source that is not the subject, both flags are false. otherFlies excludes the
        // ascent case, so the two flags are never true together.
        ascentFlies =
            own
            && act.AscentRunning;
        // Scoped to the running subject so a separate vehicle does not disable these shared buttons.
        var otherFlies =
            own
            && !ascentFlies
            && act.AnyGuidanceLive;
        return BuildCommit(source, facts.Where, ascentFlies, otherFlies);
    }

    /// <summary>
    /// The search fold: the flight-time range and whether the destination also becomes the craft target.
    /// </summary>
    static void DrawSearchFold(in PageContext ctx, KSA.Vehicle source)
    {
        // With no solve info the fold label reads SEARCH; otherwise it shows the current
        // flight-time range.
        var preview = TransferSession.Info is null
            ? "SEARCH"
            : PageText.SearchLabel(TransferSession.MinTofSec, TransferSession.MaxTofSec);
        PartsFold(
            "SEARCH",
            "TransferSearch",
            [
                new("TOF", TransferSession.Info is not null, DrawFlightTimeRows),
                new("CRAFT TARGET", true, () => DrawSetTargetRow(source)),
            ],
            0,
            ctx.FoldsOpen,
            "Sets the quantity SOLVE searches and whether the destination also becomes the stock target.",
            preview
        );
    }

    /// <summary>
    /// The how-it-flies fold with the flyby and per-pass rows; its change count sums both.
    /// </summary>
    static void DrawHowFold(in PageContext ctx)
    {
        Gap();
        // The fold's change count adds the flyby and per-pass counts, so either set of edits shows
        // in the one fold label.
        PageKit.HowItFlies(
            "transfer",
            [
                new("FLYBY", HohmannFlybyUI.FoldRowsShown, HohmannFlybyUI.DrawFoldRows),
                new(
                    "PER PASS",
                    HohmannMultiPassUI.SplitRowShown,
                    HohmannMultiPassUI.DrawSplitRow,
                    HohmannMultiPassUI.SplitSummary
                ),
            ],
            HohmannFlybyUI.ChangedInFold + HohmannMultiPassUI.ChangedInFold,
            ctx.FoldsOpen
        );
    }

    /// <summary>
    /// Lists the candidate craft in _sources. A pick goes through TransferSession.SetSource, which
    /// Draw reads back after this row.
    /// </summary>
    static void DrawSourceRow(KSA.Vehicle source, KSA.Vehicle subject) =>
        PageKit.CraftRow(
            source,
            subject,
            _sources,
            "AfcTransferPlanFor",
            "AfcTransferSource",
            TransferSession.SetSource
        );

    /// <summary>
    /// Refills _destinations from TransferBounds for this source every frame. With an empty list it
    /// shows NONE AVAILABLE and leaves the session destination untouched.
    /// </summary>
    static void DrawDestinationRow(KSA.Vehicle source)
    {
        TransferBounds.Destinations(source, _destinations);
        if (_destinations.Count == 0)
        {
            Readout("DESTINATION", "NONE AVAILABLE");
            return;
        }

        var selected = _destinations[0];
        var matched = false;
        // selected is built from the session destination even when that destination is not in the
        // list. Only a key match keeps it; otherwise it is replaced below.
        if (TransferSession.Destination is Astronomical astronomical)
        {
            selected = new(astronomical);
            // The loop does not break. It only records whether any listed key equals the session
            // destination's key.
            foreach (var destination in _destinations)
            {
                if (destination.GetKey() == selected.GetKey())
                    matched = true;
            }
        }

        if (!matched)
        {
            // With no match, the choice is the vehicle's astronomical target if it is listed,
            // otherwise the first entry. For example, if the target's id equals the third entry's
            // key, the third entry is chosen and sent to the session.
            selected = _destinations[0];
            if (source.Target is Astronomical target)
            {
                // There is no break here, so if several entries share the target's key, the last
                // one wins.
                foreach (var dest in _destinations)
                {
                    if (dest.GetKey() == target.Id)
                        selected = dest;
                }
            }

            // Only a body that is an IOrbiter reaches the session. Any other body is shown in the
            // combo but leaves the session destination as it was.
            if (selected.Body is IOrbiter orbiter)
                TransferSession.SetDestination(orbiter);
        }

        var prev = selected.GetKey();
        // A combo change counts only when the key differs from the one shown before it. A craft
        // target event is queued only while SET AS CRAFT TARGET is on.
        if (ComboRow("DESTINATION", "AfcTransferDestination", ref selected, _destinations))
        {
            if (selected.GetKey() != prev && selected.Body is IOrbiter dest)
            {
                TransferSession.SetDestination(dest);
                if (_setTarget)
                    InputEvents.ChangeTargetBuffer.Add(
                        new() { Vehicle = source, Target = dest }
                    );
            }
        }
    }

    /// <summary>
    /// The header offers one toggle, SHOW IN WORLD. It reads as on only when the world line patch
    /// applied and ShowMap is set.
    /// </summary>
    static void DrawHeader()
    {
        // Patched or not, so a failed patch says why instead of switching the toggle away in silence.
        var patched = Patch_CelestialSystem_OnPreRender.Applied;
        var picked = 0;
        if (
            Canvas.Picture.Header(
                    "PORKCHOP",
                    [],
                    ref picked,
                    "AfcTransferPic",
                    ["SHOW IN WORLD"],
                    [patched && TransferSession.ShowMap],
                    [
                        "Draws the selected transfer (passes or flyby) in the world and on the map.",
                    ],
                    [
                        patched
                            ? ""
                            : "SHOW IN WORLD unavailable. The world line patch did not apply. The log names the reason.",
                    ]
                ) == 0
            )
        {
            // A result of 0, the index of the only toggle, flips ShowMap.
            TransferSession.ShowMap = !TransferSession.ShowMap;
        }
    }

    static void DrawLegendLine(KSA.Vehicle source)
    {
        // An empty refusal from the session is replaced by the created-burn note while a transfer
        // burn exists, so the same text can refuse a new solve.
        var refusal = TransferSession.CalculateRefusal();
        if (refusal.Length == 0 && TransferSession.TransferBurn is not null)
            refusal = "The created transfer burn is still planned. Fly or delete it to solve again.";

        // While a solve runs and a Hohmann multi-pass request holds the footer, the legend offers
        // CANCEL. After a finished solve it offers RE-SOLVE. In any other state it offers no
        // button.
        var holdsFooter = TransferSession.Calculating && PassesHoldFooter(source, out _);
        var buttons = holdsFooter
            ? new[] { "CANCEL" }
            : !TransferSession.Calculating && TransferSession.Calculated
                ? new[] { "RE-SOLVE" }
                : Array.Empty<string>();

        var tips = new[]
        {
            holdsFooter ? "Cancels the solve." : refusal.Length > 0 ? refusal : "Solves every departure time and flight time in the window.",
        };

        // The single button is disabled only when it is not CANCEL and there is a refusal. CANCEL
        // always stays usable.
        bool[] disabled = [!holdsFooter && refusal.Length > 0];

        var picked = Canvas.Picture.LegendLine(
            "",
            buttons,
            tips,
            "AfcTransferLegend",
            disabled,
            "PLANNER",
            PlannerTipFor(AfcConsole.Frame.Situation.Where)
        );
        // The PLANNER link comes right after the buttons, so its index equals buttons.Length. With
        // RE-SOLVE shown, 0 is RE-SOLVE and 1 is PLANNER. With no buttons, 0 is PLANNER, and this
        // test catches it before the picked == 0 branch.
        if (picked == buttons.Length)
        {
            PlannerRoute.OpenStockPlanner();
        }
        else if (picked == 0)
        {
            if (holdsFooter)
                TransferSession.CancelCalculation();
            else
                TransferSession.StartCalculation();
        }
    }

    static bool PassesHoldFooter(KSA.Vehicle source, out MultiPassExecution? exec)
    {
        // True only when the registry holds an execution for this source and its intent is a
        // Hohmann transfer. exec is set by TryGet even when the intent test fails.
        return MultiPassRegistry.TryGet(source.Id, out exec) && exec.Intent is HohmannTransferIntent;
    }

    /// <summary>
    /// Stacks up to four lanes in the box: the ramp name, the colour band, the min and max numbers,
    /// and the on-board delta-v text.
    /// </summary>
    static void DrawRampLegend(
        in PictureFrame f,
        in PicBox box,
        PorkchopRaster raster,
        double onBoardMs,
        bool noneOwnRow
    )
    {
        var s = f.Scale;
        var row = Picture.TextLaneHeight();
        var ruleRow = new PicBox(box.X, box.Y, box.W, row);
        Picture.LaneText(in f, ruleRow, PageText.PorkchopRampName(TransferSession.SelectBestRel), Palette.Dim.Solid);

        // The NO TRANSFER key only where the board has a miss to name: on its own row, or beside the ramp name.
        if (raster.HasNoValue)
            DrawNoneKey(f, noneOwnRow ? new(box.X, box.Bottom - row, box.W, row) : ruleRow);

        var bandY = box.Y + row;
        var bandH = 6 * s;
        var left = box.X + 4 * s;
        var right = box.Right - 4 * s;
        // When the on-board budget falls below the ramp, a warning arrow at the left edge narrows
        // the band from the left. When it lies above, an arrow at the right edge narrows it from
        // the right. Below wins if both are true.
        var below = raster.BudgetBelow(onBoardMs);
        var above = raster.BudgetAbove(onBoardMs);
        var arrow = 4 * s;
        if (below)
        {
            DrawArrow(f, left, bandY + bandH * 0.5f, arrow, Palette.Warn.Solid);
            left += arrow + 3 * s;
        }
        else if (above)
        {
            DrawArrow(f, right, bandY + bandH * 0.5f, -arrow, Palette.Text.Solid);
            right -= arrow + 3 * s;
        }

        const int bandSteps = 16;
        // The band is split into 16 equal steps, coloured by LegendColor with the raster's paid
        // share. Each rectangle reaches 0.5 past its step so neighbouring steps leave no seam.
        var step = (right - left) / bandSteps;
        for (var i = 0; i < bandSteps; i++)
        {
            var (r, g, b) = PorkchopRaster.LegendColor(i, bandSteps, raster.PaidShare(onBoardMs));
            f.Dl.AddRectFilled(
                new(left + i * step, bandY),
                new(left + (i + 1) * step + 0.5f, bandY + bandH),
                new ImColor8(r, g, b, 255)
            );
        }

        // Without a finite minimum the band is still drawn, but the numbers, the on-board marker
        // and its text are skipped.
        if (!double.IsFinite(raster.MinValue))
            return;

        var numRow = new PicBox(box.X, bandY + bandH, box.W, row);
        Picture.LaneText(in f, numRow, Fmt.DvWhole(raster.MinValue), Palette.Dim.Solid);
        Picture.LaneText(in f, numRow, Fmt.DvWhole(raster.MaxValue), Palette.Dim.Solid, 1);

        var onBoard = PageText.PorkchopOnBoard(onBoardMs);
        if (onBoard.Length == 0)
            return;
        var share = raster.LegendShare(onBoardMs);
        if (double.IsFinite(share))
        {
            var cx = left + (right - left) * (float)share;
            // A wide shadow line goes under a thin line in the flown colour, so the marker stays
            // visible on any band colour.
            f.Dl.AddLine(new(cx, bandY - 2 * s), new(cx, bandY + bandH + 2 * s), Palette.Shadow, 3 * s);
            f.Dl.AddLine(new(cx, bandY - 2 * s), new(cx, bandY + bandH + 2 * s), Palette.Flown.Solid, 1 * s);
        }

        // PushSmall is paired with the PopFont at the end. It must be popped whether or not the
        // text fits.
        PushSmall();
        // Under the numbers, only where it fits.
        if (
            ImGuiApi.ImGui.CalcTextSize(onBoard, false, -1f).X
            <= box.W - 8 * s
        )
        {
            f.Dl.AddText(
                new(box.X + 4 * s, numRow.Y + row + (row - ImGuiApi.ImGui.GetFontSize()) * 0.5f),
                below ? Palette.Warn.Solid : Palette.Text.Solid,
                onBoard
            );
        }

        KSA.ConsoleStyle.PopFont();
    }

    static void DrawArrow(in PictureFrame f, float x, float y, float size, ImColor8 ink)
    {
        // Draws a chevron with its tip at (x, y) and arms at x + size. A positive size opens to
        // the right, pointing left; a negative one points right. h makes the arms as tall as they
        // are wide.
        var h = MathF.Abs(size);
        f.Dl.AddLine(new(x + size, y - h), new(x, y), ink, 1.5f * f.Scale);
        f.Dl.AddLine(new(x, y), new(x + size, y + h), ink, 1.5f * f.Scale);
    }

    /// <summary>
    /// Padding and swatch size of the NO TRANSFER key.
    /// </summary>
    const float NoneKeyPad = 4;
    /// <summary>
    /// Both values are unscaled and get multiplied by the frame scale wherever they are used.
    /// </summary>
    const float NoneSwatch = 8;

    /// <summary>
    /// Whether a column is wide enough for the ramp name beside the NO TRANSFER key.
    /// </summary>
    static bool NoneKeyFits(float s, float columnW) =>
        (3 * NoneKeyPad + NoneSwatch) * s
        + SmallWidth(PageText.PorkchopRampName(TransferSession.SelectBestRel))
        + 2 * NoneKeyPad * s
        + SmallWidth("NO TRANSFER")
        <= columnW;

    static void DrawNoneKey(in PictureFrame f, in PicBox row)
    {
        // Right-aligns the label with one pad of margin and puts the swatch one pad to the left of
        // the text. Both are centred on the row's vertical middle.
        PushSmall();
        var s = f.Scale;
        var textW = ImGuiApi.ImGui.CalcTextSize("NO TRANSFER", false, -1f).X;
        var right = row.Right - textW - NoneKeyPad * s;
        var (nr, ng, nb) = PorkchopRaster.LevelColor(255);
        var sw = NoneSwatch * s;
        var y = row.Y + row.H * 0.5f;
        f.Dl.AddRectFilled(
            new(right - sw - NoneKeyPad * s, y - sw * 0.5f),
            new(right - NoneKeyPad * s, y + sw * 0.5f),
            new ImColor8(nr, ng, nb, 255),
            1
        );
        f.Dl.AddText(new(right, y - ImGuiApi.ImGui.GetFontSize() * 0.5f), Palette.Dim.Solid, "NO TRANSFER");
        KSA.ConsoleStyle.PopFont();
    }

    /// <summary>
    /// The picture when there is no plot: a progress bar while a solve is running, otherwise the one message that says
    /// why this page has nothing to draw.
    /// </summary>
    static void DrawNoPorkchop(bool flying, CraftSituation where)
    {
        // While solving, a track and a fill are drawn. The fill spans (Width − 20·scale) ×
        // Progress. For example, Progress 0.4 on a 300 px frame at scale 1 fills 112 px and reads
        // SOLVING 40 %.
        if (TransferSession.Calculating)
        {
            using var scope = Canvas.Picture.Open(Canvas.Picture.EmptyHeight);
            var f = scope.Frame;
            var prog = TransferSession.Progress;
            var pctY = f.Center.Y + 10 * f.Scale;
            f.Dl.AddRectFilled(
                new(f.Min.X + 10 * f.Scale, pctY - 6 * f.Scale),
                new(f.Max.X - 10 * f.Scale, pctY + 6 * f.Scale),
                Palette.Grid.A(0.5f),
                3 * f.Scale
            );
            f.Dl.AddRectFilled(
                new(f.Min.X + 10 * f.Scale, pctY - 6 * f.Scale),
                new(
                    f.Min.X + 10 * f.Scale + (f.Width - 20 * f.Scale) * prog,
                    pctY + 6 * f.Scale
                ),
                Palette.Dim.A(0.85f),
                3 * f.Scale
            );
            f.Dl.AddText(
                new(f.Min.X + 10 * f.Scale, pctY - 28 * f.Scale),
                Palette.Text.Solid,
                string.Format(Inv, "SOLVING {0:F0} %", prog * 100f)
            );
            return;
        }

        // A grounded craft on the desk gets no picture at all. In flight the message is fixed;
        // otherwise it is the solve refusal if there is one.
        if (where == CraftSituation.Ground && !flying)
            return;
        var refusal = TransferSession.CalculateRefusal();
        Canvas.Picture.EmptyState(
            flying
                ? "No plot for these passes."
                : refusal.Length > 0
                    ? refusal
                    : "SOLVE fills this plot."
        );
    }

    /// <summary>
    /// Paints a 73 by 73 cell plot. Each run fills one row from Col0 through Col1 inclusive,
    /// coloured by its level and the paid level.
    /// </summary>
    static void DrawPorkchop(
        in PictureFrame f,
        in PicBox plot,
        PorkchopRaster raster,
        int paidLevel
    )
    {
        var s = f.Scale;
        var min = new float2(plot.X, plot.Y);
        var size = plot.W;
        var cell = size / 73f;
        foreach (var run in raster.Runs)
        {
            var (cr, cg, cb) = PorkchopRaster.CellColor(run.Level, paidLevel);
            f.Dl.AddRectFilled(
                new(min.X + run.Col0 * cell, min.Y + run.Row * cell),
                new(min.X + (run.Col1 + 1) * cell, min.Y + (run.Row + 1) * cell),
                new ImColor8(cr, cg, cb, 255)
            );
        }

        // Selection and best-cell coordinates use a finer grid of 292 units, four per display
        // cell. X is the vertical index and Y the horizontal one.
        var unit = size / 292f;
        var half = 7 * s;
        var sel = TransferSession.Selected;
        // far is the marker half size plus a 5·scale gap, in grid units. It is passed to MarkPlace
        // with the selection, with −1 for the best-dv marker and 1 for the best-arrival marker.
        var far = (half + 5 * s) / unit;
        // A best marker is drawn only when its cell differs from the selection, so it never sits
        // under the selection ring.
        if (
            TransferSession.BestDv.X != sel.X
            || TransferSession.BestDv.Y != sel.Y
        )
        {
            Marker(f, min, size, unit, PorkchopRaster.MarkPlace(
                    TransferSession.BestDv.X,
                    TransferSession.BestDv.Y,
                    sel.X,
                    sel.Y,
                    far,
                    -1
                ), Palette.Plan, 3.5f * s);
        }

        if (
            TransferSession.BestDvRel.X != sel.X
            || TransferSession.BestDvRel.Y != sel.Y
        )
        {
            Marker(f, min, size, unit, PorkchopRaster.MarkPlace(
                    TransferSession.BestDvRel.X,
                    TransferSession.BestDvRel.Y,
                    sel.X,
                    sel.Y,
                    far,
                    1
                ), Palette.Good, 3.5f * s);
        }

        // A negative selection row means nothing is selected, so no ring is drawn.
        if (sel.X >= 0)
        {
            var p = min + new float2((sel.Y + 0.5f) * unit, (sel.X + 0.5f) * unit);
            f.Dl.AddCircle(p, half, Palette.Shadow, 0, 3.5f * s);
            f.Dl.AddCircle(p, half, Palette.Flown.Solid, 0, 1.25f * s);
        }

        // An invisible button laid over the whole plot, after the painting, supplies the hover and
        // click tests below.
        ImGuiApi.ImGui.SetCursorScreenPos(min);
        _ = ImGuiApi.ImGui.InvisibleButton(
            "##AfcPorkchop"u8,
            new(size, size)
        );
        if (!ImGuiApi.ImGui.IsItemHovered())
            return;
        var local = ImGuiApi.ImGui.GetMousePos() - min;
        // Pointer positions map to cells and are clamped to 0..72. A pointer exactly on the far
        // edge gives index 73 and lands on cell 72.
        var di = Math.Clamp((int)(local.Y / cell), 0, 72);
        var fi = Math.Clamp((int)(local.X / cell), 0, 72);
        var (mr, mc) = raster.EntryOf(di, fi);
        // A negative row from EntryOf means the cell has no transfer, so it gets only a tooltip
        // and cannot be selected.
        if (mr < 0)
        {
            Tooltip(System.MemoryExtensions.AsSpan("No transfer here: impact or infeasible departure."));
            return;
        }

        // Clicks are ignored while an intercept refine runs, so the selection cannot move under
        // it.
        if (
            ImGuiApi.ImGui.IsItemClicked()
            && !TransferSession.Refining
        )
        {
            TransferSession.Select(new(mr, mc));
        }

        // The hover card appears only when the entry has transfer data. Its departure countdown is
        // floored at zero, so a past departure reads zero.
        var pick = TransferSession.Info?.PorkChopData?[mr, mc];
        if (
            pick?.TransferData is not null
            && BeginPlacedCard("TRANSFER POINT", System.MemoryExtensions.AsSpan("TRANSFER POINT"))
        )
        {
            ConsoleWidgets.Readout(
                "DEPART IN",
                FormatHelper.FormatDuration(
                    Math.Max(
                        0d,
                        (pick.TransferData.Start - Universe.GetElapsedTime()).Seconds()
                    )
                )
            );
            ConsoleWidgets.Readout("FLIGHT TIME", FormatHelper.FormatDuration(pick.TransferData.Transit.Seconds()));
            ConsoleWidgets.Readout("DEPARTURE DV", Fmt.Dv(pick.TransferData.TransferDvVlf.Length()));
            ConsoleWidgets.Readout("ARRIVAL SPEED", Fmt.Speed(pick.TransferData.RelativeVelocityCci.Length()));
            ConsoleWidgets.EndTooltipCard();
        }
    }

    /// <summary>
    /// A square mark at the best cell of one kind, clamped inside the plot, drawn over a shadow and an outline.
    /// </summary>
    static void Marker(in PictureFrame f, float2 min, float size, float unit, (double Row, double Col)? place, Rgb colour, float half)
    {
        // A null place draws nothing. The centre sits at col and row times unit, clamped so the
        // whole halo stays inside the plot. Three nested squares follow: shadow, flown-colour
        // outline, and fill.
        if (place is not { } at)
            return;
        var (row, col) = at;
        var mark = half + 1.25f * f.Scale;
        var halo = mark + 1.25f * f.Scale;
        var p = new float2(
            Math.Clamp(min.X + (float)col * unit, min.X + halo, min.X + size - halo),
            Math.Clamp(min.Y + (float)row * unit, min.Y + halo, min.Y + size - halo)
        );
        f.Dl.AddRectFilled(p - new float2(halo), p + new float2(halo), Palette.Shadow, 1);
        f.Dl.AddRectFilled(p - new float2(mark), p + new float2(mark), Palette.Flown.Solid, 1);
        f.Dl.AddRectFilled(p - new float2(half), p + new float2(half), colour.Solid, 1);
    }

    static void DrawTransferSketch(in PictureFrame f, KSA.Vehicle source)
    {
        var info = TransferSession.Info;
        // Drawing needs both the source and target orbits. Without them the frame shows only NO
        // DESTINATION.
        if (info?.Target is null || info.Source?.Orbit is null || info.Target.Orbit is null)
        {
            Canvas.Picture.Empty(in f, "NO DESTINATION");
            return;
        }

        // _tracks is reused every frame: cleared, then filled with the source and target orbits.
        _tracks.Clear();
        _tracks.Add(new(info.Source.Orbit, Palette.Flown.A(0.8f), 1.5f));
        _tracks.Add(new(info.Target.Orbit, Palette.Target.Solid, 1.5f));
        double3? depart = null;
        double3? arrive = null;
        var n = 0;
        var impulsive = false;
        var entry = TransferSession.SelectedEntry;
        if (entry?.TransferData is { } td)
        {
            depart = info.Source.Orbit.GetStateVectorsAt(td.Start).PositionCci;
            arrive = info.Target.Orbit.GetStateVectorsAt(td.Arrival).PositionCci;
            // The flown plan's line first; the impulsive estimate where the plan has no patch around the source body.
            n = SampleArc(info, source, entry);
            // A count of 0 means the flown plan had no usable patch around the source's parent.
            // Only then is the impulsive estimate tried, and impulsive marks that the drawn arc is
            // this estimate.
            if (n == 0)
            {
                n = SampleImpulsiveArc(info, entry);
                impulsive = n > 0;
            }
        }

        // n is 0 when no arc was sampled, which hands over an empty span.
        OrbitSketch.DrawTransfer(f, info.Source.Orbit, info.Target.Orbit, _tracks, depart, arrive, _arc.AsSpan(0, n), impulsive);
    }

    /// <summary>
    /// The impulsive estimate of the transfer arc: a coast from the solved departure state, sampled from departure to
    /// arrival. Kept while the same entry stays selected.
    /// </summary>
    static int SampleImpulsiveArc(TransferInfo info, PorkChopEntry entry)
    {
        // Sampling is skipped while the buffer still holds this entry's estimate. SampleArc clears
        // _estimateOf whenever it overwrites the buffer.
        if (ReferenceEquals(_estimateOf, entry))
            return _arc.Length;

        var td = entry.TransferData;
        var srcOrbit = info.Source.Orbit;
        var t0 = td.Start.Seconds();
        var t1 = td.Arrival.Seconds();
        // No arc is made without a parent body, with an arrival not after departure, or with a
        // zero transfer velocity.
        if (
            srcOrbit.Parent == null
            || !(t1 > t0)
            || td.SourceTransferVelocityCci.LengthSquared() <= 0.0
        )
        {
            return 0;
        }

        var esti = Orbit.CreateFromStateCci(
            srcOrbit.Parent,
            td.Start,
            td.SourcePositionCci,
            td.SourceTransferVelocityCci,
            srcOrbit.OrbitLineColor
        );

        // Takes 49 points, evenly spaced and including both ends. For a 4800 s transfer that is
        // one point every 100 s.
        for (var i = 0; i <= ArcSamples; i++)
            _arc[i] = esti.GetStateVectorsAt(new(t0 + (t1 - t0) * i / ArcSamples))
                .PositionCci;

        _estimateOf = entry;
        return ArcSamples + 1;
    }

    const int ArcSamples = 48;
    /// <summary>
    /// Shared by SampleArc and SampleImpulsiveArc, which both write ArcSamples + 1 points into it.
    /// </summary>
    static readonly double3[] _arc = new double3[ArcSamples + 1];
    static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The entry whose impulsive estimate the arc buffer holds, or null.
    /// </summary>
    static PorkChopEntry? _estimateOf;

    /// <summary>
    /// Samples the transfer arc from the plan AFC flies: the first patch around the source's parent that overlaps the
    /// transfer span, sampled across that overlap. Returns 0 when no such patch exists.
    /// </summary>
    static int SampleArc(TransferInfo info, KSA.Vehicle source, PorkChopEntry entry)
    {
        // Only the first patch whose parent matches the source's parent and that overlaps the
        // departure-to-arrival span is sampled, and only over that overlap.
        var parent = info.Source.Orbit.Parent;
        var t0 = entry.TransferData.Start.Seconds();
        var t1 = entry.TransferData.Arrival.Seconds();
        var plan = TransferFlownPlan.Kept(source, entry);
        foreach (var patch in plan.Patches)
        {
            if (patch.Orbit.Parent != parent)
                continue;
            var lo = Math.Max(t0, patch.StartTime.Seconds());
            var hi = Math.Min(t1, patch.EndTime.Seconds());
            if (!(hi > lo))
                continue;
            for (var p = 0; p <= ArcSamples; p++)
                _arc[p] = patch.Orbit.GetStateVectorsAt(new(lo + (hi - lo) * p / ArcSamples)).PositionCci;
            // The arc buffer no longer holds the impulsive estimate.
            _estimateOf = null;
            return ArcSamples + 1;
        }

        return 0;
    }

    static void DrawFlybyInset(in PictureFrame f, IParentBody target)
    {
        var s = f.Scale;
        var locus = f.Center;
        // The inset fills at most 36 % of the frame's shorter side. extent is the largest of the
        // mean radius, the requested radius and the predicted radius, plus 15 %. For example,
        // 6000, 7000 and 6500 km give 8050 km, and k is pixels per metre.
        var maxPx = Math.Min(f.Width, f.Height) * 0.36f;
        var meanRadius = target.MeanRadius;
        // Fitted to the largest of the body, the requested periapsis and the predicted one, so all compare at one scale.
        var hasRequest = HohmannFlybyUI.TryGetRequest(target, out var reachRadius, out var side);
        var predicted = HohmannFlybyUI.PredictedPeriapsisRadius;
        var extent = Math.Max(
            meanRadius,
            Math.Max(hasRequest ? reachRadius : meanRadius, double.IsFinite(predicted) ? predicted : meanRadius)
        )
            * 1.15;
        var k = (float)(maxPx / extent);
        f.Dl.AddCircleFilled(locus, (float)(meanRadius * k), new ImColor8(40, 46, 56, 255), 0);
        if (hasRequest)
        {
            f.Dl.AddCircle(
                locus,
                (float)(reachRadius * k),
                Palette.Plan.Solid,
                0,
                1 * s
            );
            Canvas.Picture.Text(
                f,
                new(f.Min.X + 2 * s, f.Min.Y + 2 * s),
                HohmannFlybyUI.SideLabel,
                Palette.Plan.Solid
            );
        }

        if (double.IsFinite(predicted))
        {
            float2 direction,
                marker,
                dir;
            // Screen directions for the periapsis marker: Outer to the right, North up (negative
            // y), South down, and any other side to the left.
            switch (side)
            {
                case FlybySide.Outer:
                    dir = new(1, 0);
                    break;
                case FlybySide.North:
                    dir = new(0, -1);
                    break;
                case FlybySide.South:
                    dir = new(0, 1);
                    break;
                default:
                    dir = new(-1, 0);
                    break;
            }

            direction = dir;
            marker = locus + direction * (float)(predicted * k);
            // A predicted periapsis radius below the mean radius draws in the bad colour. The PE
            // label then shows a negative altitude in km.
            Glyphs.Diamond(
                f.Dl,
                marker,
                5 * s,
                predicted < meanRadius
                    ? Palette.Bad.Solid
                    : Palette.Good.Solid
            );
            Canvas.Picture.Text(
                f,
                new(f.Min.X + 2 * s, f.Max.Y - 18 * s),
                "PE " + Fmt.Km((predicted - meanRadius) / 1000.0),
                predicted < meanRadius
                    ? Palette.Bad.Solid
                    : Palette.Good.Solid
            );
            return;
        }

        Canvas.Picture.Text(
            f,
            new(f.Min.X + 2 * s, f.Max.Y - 18 * s),
            "NO PREDICTION",
            Palette.Dim.Solid
        );
    }

    static void DrawSelection()
    {
        // Nothing shows before a solve. ChoiceRow returns −1 when nothing is clicked, and 0 or 1
        // for the option chosen.
        if (!TransferSession.Calculated)
            return;
        var select = ChoiceRow("SELECT", "AfcTransferSelect", SelectLabels, TransferSession.SelectBestRel ? 1 : 0, default, PageText.TransferSelectCards, "", "Sets the porkchop color scale and moves the selection to the best cell of that kind. A click on the active segment returns to that cell.", true, SelectMarks);
        if (select >= 0 && !TransferSession.Refining)
        {
            TransferSession.SelectBestRel = select == 1;
            // Choosing MIN ARRIVAL moves the selection to the best-arrival cell only when one
            // exists, meaning its X is 0 or more. Otherwise it falls back to the best-dv cell.
            TransferSession.Select(
                TransferSession.SelectBestRel && TransferSession.BestDvRel.X >= 0
                    ? TransferSession.BestDvRel
                    : TransferSession.BestDv
            );
        }

        // The move row and the refine note need a selected entry with transfer data.
        if (TransferSession.SelectedEntry?.TransferData is null)
        {
            Muted("NO SOLUTION");
            return;
        }

        DrawMoveRow();
        if (TransferSession.Refining)
        {
            ImGuiApi.ImGui.SameLine();
            Muted("REFINING INTERCEPT");
        }
    }

    /// <summary>
    /// The selected transfer's departure time, flight time and arrival speed, once solved.
    /// </summary>
    static void DrawSelectionResult()
    {
        // Shows readouts only after a solve with a selected transfer. The countdown is floored at
        // zero.
        if (!TransferSession.Calculated || TransferSession.SelectedEntry?.TransferData is not { } td)
            return;
        Readout("DEPART IN", FormatHelper.FormatDuration(Math.Max(0d, (td.Start - Universe.GetElapsedTime()).Seconds())));
        Readout("FLIGHT TIME", FormatHelper.FormatDuration(td.Transit.Seconds()));
        Readout("ARRIVAL SPEED", Fmt.Speed(td.RelativeVelocityCci.Length()));
    }

    /// <summary>
    /// The correction periapsis, shown while a correction is offered or solving, with the state of its solve.
    /// </summary>
    static void DrawCorrectionRow()
    {
        // The row shows only while a correction is offered or solving.
        if (!TransferSession.CorrectionOffered && !TransferSession.CorrectionCalculating)
            return;
        // The row edits kilometres and the session stores metres. Negative input clamps to zero:
        // entering −5 stores 0, and entering 150 stores 150000.
        var peKm = TransferSession.CorrectionPeAltitude / 1000f;
        if (InputDoubleRow("CORRECTION PE", "##AfcCorrectionPe"u8, ref peKm, 10f, 100f, "%.1f"u8, default, "km"))
            TransferSession.CorrectionPeAltitude = Math.Max(0f, peKm) * 1000f;
        if (TransferSession.CorrectionCalculating)
            Muted("SOLVING CORRECTION");
        else if (TransferSession.CorrectionFailed)
            WarningWrapped("LAST CORRECTION: NO SOLUTION");
    }

    static void CollectBars()
    {
        // Rebuilt every frame. BurnBars.Draw reads it right after this in Draw.
        _bars.Clear();
        // A multi-pass preview draws one bar per pass; otherwise the one departure burn.
        var passes = HohmannMultiPassUI.PreviewPasses;
        if (HohmannMultiPassUI.HasMultiPassPreview && passes.Length > 0)
        {
            // The pass on the node, taken from the running plan.
            var current = 1;
            // current is 1 without a running request, else PassIndex plus one. current > 1 is
            // passed on to the bar builder.
            if (TransferSession.Source is not null && MultiPassRegistry.TryGet(TransferSession.Source.Id, out var running))
                current = running.PassIndex + 1;
            PageKit.AddPassBars(_bars, passes, current, current > 1, false);
            return;
        }

        var data = TransferSession.SelectedEntry?.TransferData;
        // Without a selected transfer the bar list stays empty.
        if (data is null)
            return;
        // One DEPART bar, with NaN as its second amount. The last flag turns on once the transfer
        // burn is created.
        _bars.Add(new("DEPART", data.TransferDvVlf.Length(), double.NaN, TransferSession.TransferBurn is not null));
    }

    static void DrawFlightTimeRows()
    {
        var info = TransferSession.Info;
        if (info is null)
            return;
        var hohmann = FormatHelper.FormatDuration(info.HohmannTimeOfFlight.Seconds());
        var tofTip = PageText.FlightTimeTip(hohmann) + "\nTime entry, such as 14m 24s, 1h 28m or 267d 6h. Enter applies it.";
        // Both rows are disabled while a solve runs, so the range cannot change mid-solve.
        using (new ImGuiDisabledScope(TransferSession.Calculating))
        {
            var tMin = TransferSession.MinTofSec;
            var tMax = TransferSession.MaxTofSec;
            if (TimeRow("MIN FLIGHT TIME", "AfcTofMin", ref tMin, tofTip))
                TransferSession.MinTofSec = Math.Max(60.0, tMin);
            if (TimeRow("MAX FLIGHT TIME", "AfcTofMax", ref tMax, tofTip))
                TransferSession.MaxTofSec = Math.Max(TransferSession.MinTofSec + 60.0, tMax);
        }
    }

    static void DrawSetTargetRow(KSA.Vehicle source)
    {
        // Works on a copy so _setTarget changes only when the checkbox reports an edit.
        var setTarget = _setTarget;
        if (
            CheckboxRow(
                "SET AS CRAFT TARGET",
                "AfcTransferSetTarget",
                ref setTarget,
                "Sets the destination as the stock target, as SET TARGET does in the stock planner."
            )
        )
        {
            _setTarget = setTarget;
            // Each toggle queues a target change. On sends the session destination; off sends
            // null.
            InputEvents.ChangeTargetBuffer.Add(
                new()
                {
                    Vehicle = source,
                    Target = setTarget ? TransferSession.Destination : null,
                }
            );
        }
    }

    static CommitSpec BuildCommit(
        KSA.Vehicle source,
        CraftSituation where,
        bool ascentFlies,
        bool otherFlies
    )
    {
        // One pass unless multi-pass is enabled. With more than one pass the create verb names the
        // passes; otherwise the flyby request picks between the flyby and plain verbs.
        var passes = HohmannMultiPassUI.Enabled ? HohmannMultiPassUI.PassCount : 1;
        var flyByRequested = HohmannFlybyUI.FlybyRequested;
        var create = passes > 1 ? PlanVerbs.Create(passes, "CREATE BURN") : flyByRequested ? "CREATE FLYBY DEPARTURE" : "CREATE TRANSFER";

        // A running multi-pass request flies its next pass.
        if (PassesHoldFooter(source, out var exec))
            return PageKit.FlyPass(source, exec!);

        var node = TransferSession.TransferBurn;
        if (node is not null)
        {
            // created describes the burn's delta-v and a countdown floored at zero. It becomes the
            // status text for a craft that is not controlled.
            var created = PageText.TransferCreated(
                node.DeltaVVlf.Length(),
                FormatHelper.FormatDuration(Math.Max(0d, (node.Time - Universe.GetElapsedTime()).Seconds()))
            );
            // A created transfer that misses offers a correction first.
            if (TransferSession.CorrectionOffered && !TransferSession.CorrectionCalculating)
            {
                return new(
                    "CREATE CORRECTION",
                    "STOCK AUTO",
                    "",
                    "TRANSFER MISSES TARGET",
                    true,
                    "Solves a correction burn that sets the periapsis at the target to the altitude above.",
                    false,
                    TransferSession.StartCorrection,
                    Owner.AfcPlansStockFlies,
                    "Adds a correction burn."
                );
            }

            // Only the controlled craft flies its node; any other craft shows the created burn as status.
            if (!ReferenceEquals(source, KSA.Program.ControlledVehicle))
                return CommitSpec.StatusOnly(created, false, "STOCK AUTO");
            if (BurnModeInput.StockAutoOnNode(source))
                return PageKit.StockAutoFlies(source);
            var createAnswered = PageKit.FlyNextNode(source, created);
            // The fuel fact is attached as a caution only when FlyNextNode offers a verb. An empty
            // verb is passed on unchanged.
            return createAnswered.Verb.Length == 0 ? createAnswered : createAnswered with { Caution = _fuelFact };
        }

        if (TransferSession.Calculating)
        {
            return new(
                "CANCEL",
                "-",
                "",
                "",
                false,
                "Cancels the solve.",
                false,
                TransferSession.CancelCalculation,
                Owner.None,
                "",
                null,
                true
            );
        }

        // fit is worked out before the solved check because both the SOLVE and the create commits
        // use it.
        var fit = SituationVerbs.ForTransfer(where, ascentFlies, otherFlies);
        if (!TransferSession.Calculated)
            return BuildCalculate(source, fit);

        // The committer's refusal first, then a failed pass preview.
        var foot = passes > 1 ? PageText.PassesOutcome(passes) : "";
        // The committer's refusal wins. A failed pass preview blocks only when that refusal is
        // empty and there is more than one pass.
        var refusal = TransferCommitter.Refusal();
        if (refusal.Length == 0 && passes > 1 && HohmannMultiPassUI.WantedMultiPassButPreviewFailed())
            refusal = "PASS PREVIEW FAILED";
        var answer = CreateAnswer(passes);
        // The fit's text, then the fuel fact, then the pass split's shortfall.
        var caution = fit.Text;
        if (caution.Length == 0)
            caution = _fuelFact;
        if (caution.Length == 0)
            caution = HohmannMultiPassUI.FuelShortFact();
        // warned marks the page warning only when no caution text took the caution slot.
        var warned = caution.Length == 0 && PageWarning.Length > 0;
        return new(
            create,
            PlanVerbs.FlownByFor(passes),
            refusal,
            answer,
            false,
            PageText.CreateCard("the plot pick", passes > 1),
            false,
            TransferCommitter.Create,
            Owner.AfcPlansStockFlies,
            foot,
            PageKit.NextLink(in fit, null),
            warned,
            "",
            caution,
            !fit.Fits && fit.Calm,
            false,
            false,
            "",
            passes
        );
    }

    /// <summary>
    /// The SOLVE commit; a refusal with no destinations at all names the body the craft is around.
    /// </summary>
    static CommitSpec BuildCalculate(KSA.Vehicle source, in VerbFit fit)
    {
        // A refusal met with an empty destination list is replaced by a message naming the
        // source's parent body id, or an empty id when it has no parent.
        var refusal = TransferSession.CalculateRefusal();
        if (refusal.Length > 0 && _destinations.Count == 0)
            refusal = PageText.NoDestination(source.Parent?.Id ?? "");
        return new(
            "SOLVE",
            "-",
            refusal,
            "",
            false,
            "Needs a set destination. RE-SOLVE under the picture runs it again.",
            false,
            TransferSession.StartCalculation,
            Owner.None,
            "Solves every departure time and flight time.",
            PageKit.NextLink(in fit, null),
            false,
            "",
            fit.Text,
            fit.Calm
        );
    }

    /// <summary>
    /// The answer line: the burn's delta-v (the pass total when split), when it departs, and what is on board.
    /// </summary>
    static string CreateAnswer(int passes)
    {
        // Without a selected transfer the answer is empty.
        var td = TransferSession.SelectedEntry?.TransferData;
        if (td is null)
            return "";
        // A single pass shows the time to departure, floored at zero. Several passes show their
        // count, written with invariant culture.
        var time =
            passes <= 1
                ? "IN " + FormatHelper.FormatDuration(Math.Max(0d, (td.Start - Universe.GetElapsedTime()).Seconds()))
                : string.Create(Inv, $"IN {passes} PASSES");
        // With several passes and a finite total from the burn bars, that total replaces the
        // selected transfer's departure delta-v.
        return PageText.BurnAnswer(passes > 1 && double.IsFinite(BurnBars.LastTotalMs) ? BurnBars.LastTotalMs : td.TransferDvVlf.Length(), time, BurnBars.LastOnBoardMs);
    }

    /// <summary>
    /// Window-pass overlay: the markers of a running multi-pass request, then the selected transfer's plan.
    /// </summary>
    public static void DrawAfterWindow(IGameViewport viewport)
    {
        // Nothing draws without a live source. Multi-pass markers draw first, whether or not the
        // selected preview shows.
        var source = TransferSession.Source;
        if (source is null || source.IsDisposed)
            return;
        if (HohmannMultiPassUI.ShouldRenderOverlay(out var multiPassVehicle))
            HohmannMultiPassUI.RenderMarkers(viewport, multiPassVehicle);

        // Skipped when the preview is hidden, or when the flyby UI replaces the centre-aimed
        // preview.
        if (!SelectedPreviewVisible() || HohmannFlybyUI.ReplacesCenterAimedPreview())
            return;
        var entry = TransferSession.SelectedEntry;
        if (entry is null)
            return;
        // The anomaly range runs from zero to a full turn, covering the whole orbit, with the
        // session destination as the target.
        var context = new Astronomical.UiContext(
            viewport,
            source,
            Color.Green,
            TrueAnomaly.Zero,
            new TrueAnomaly(Math.Tau),
            TransferSession.Destination
        );
        // The same patches as the plot and the same predicate as the world line, so clicking a cell draws that cell.
        TransferFlownPlan
            .Plan(source, entry)
            .DrawUi(viewport, context, true, false, false, true);
    }

    /// <summary>
    /// World lines: a running multi-pass request, else the flyby preview, else the selected transfer.
    /// </summary>
    public static void RenderLines(IViewport viewport)
    {
        // Exactly one set of lines is drawn per call, in order of precedence. Each earlier branch
        // returns early.
        if (HohmannMultiPassUI.ShouldRenderOverlay(out var multiPassVehicle))
        {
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

    /// <summary>
    /// The selected transfer's flown plan as world lines, generating its points first where they are missing.
    /// </summary>
    static void RenderSelectedLines(IViewport viewport)
    {
        var source = TransferSession.Source;
        var entry = TransferSession.SelectedEntry;
        // Needs a source, a selection and a visible preview, the same test DrawAfterWindow
        // applies.
        if (source is null || entry is null || !SelectedPreviewVisible())
            return;

        // Same patches as DrawUi above (see TransferFlownPlan).
        var plan = TransferFlownPlan.Plan(source, entry);
        if (plan.Patches.Count == 0)
            return;
        // Only the first patch is checked for missing points. When it lacks them, every patch is
        // shown again and gets fresh spaced points before the lines are added.
        if (plan.Patches[0].Orbit.IsMissingPoints())
        {
            foreach (var patch in plan.Patches)
            {
                patch.HidePatch = false;
                var pts = UpdateTaskUtils.GenerateSpacedPoints(patch);
                patch.Orbit.UpdateCachedPoints(pts);
            }
        }

        plan.AddLineInstances(viewport, source, true, false, null, true, false);
    }

    /// <summary>
    /// Whether the selected transfer's line shows: opted in, solved, page visible, and no final pass queued.
    /// </summary>
    static bool SelectedPreviewVisible() =>
        TransferSession.ShowMap && TransferSession.Calculated && TransferSession.PageVisible && !HohmannMultiPassUI.FinalPassQueued;

    /// <summary>
    /// Clears the page's state and the kept flown plan.
    /// </summary>
    public static void Reset()
    {
        // Clears the cached estimate, the page flags, the fuel fact, the shared lists and the kept
        // flown plan. The next draw rebuilds everything from TransferSession.
        _estimateOf = null;
        TransferSession.PageVisible = false;
        _setTarget = false;
        _fuelFact = "";
        _destinations.Clear();
        _sources.Clear();
        _tracks.Clear();
        _bars.Clear();
        TransferFlownPlan.Reset();
    }

    /// <summary>The two ways to choose among best-kept cells, in order. The cards line up with these.</summary>
    static readonly string[] SelectLabels = ["MIN DV", "MIN ARRIVAL"];

    /// <summary>Marks for the two selection options.</summary>
    static readonly Rgb8[] SelectMarks = [ColorRules.Afc, ColorRules.Good];

    /// <summary>
    /// Shared lists filled by the page each frame and cleared by Reset. _destinations also decides
    /// BuildCalculate's no-destination message.
    /// </summary>
    static readonly List<TransferObject> _destinations = [];
    static readonly List<TransferObject> _sources = [];
    static readonly List<OrbitSketch.Track> _tracks = [];
    static readonly List<BurnBar> _bars = [];

    /// <summary>The fuel fact the burn bars last reported.</summary>
    static string _fuelFact = "";
}
