/*
 * The TRANSFER page's picture and the rows and marks that go with it: the porkchop with its ramp
 * legend beside it, the transfer sketch under the legend (and, for a requested flyby, the periapsis
 * inset under the sketch), the row that moves the pick across the porkchop, and the created burn's
 * encounter in the world.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Flyby;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Pictures;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

internal static partial class TransferPage
{
    /// <summary>
    /// The porkchop of the active scale and its legend, the sketch and the flyby inset; the empty
    /// state (or the solve's progress) without a finished solve. Returns the craft's stages the
    /// legend's on-board mark was read from, so the burn bars bill the same figures; null when no
    /// porkchop drew or the craft has no stages, and the bars read their own.
    /// </summary>
    static StageFuel[]? DrawPicture(in PageContext ctx, Vehicle source)
    {
        var raster = TransferSession.SelectBestRel ? TransferSession.RasterRel : TransferSession.RasterDv;
        if (!Picture.Shows("AfcTransferPic", TransferSession.Calculated && raster is not null))
        {
            DrawNoPorkchop(ctx.Flying, ctx.Frame.Situation.Where);
            return null;
        }

        DrawHeader();
        var stages = BurnBars.StagesOf(source);
        // The budget reads on the delta-v scale only: the tanks do not pay for arrival speed.
        var onBoardMs = stages.Length > 0 && !TransferSession.SelectBestRel ? BurnBudget.OnBoard(stages) : double.NaN;

        using var picture = Picture.Open(ctx.PictureHeight);
        var f = picture.Frame;
        var s = f.Scale;
        var gap = 6 * s;
        // The porkchop is a square at the left, as tall as the frame unless that leaves the column
        // beside it too narrow.
        var side = Math.Min(f.Height, f.Width * 0.6f);
        var plot = new PicBox(f.Min.X, f.Min.Y, side, side);
        DrawPorkchop(in f, in plot, raster, raster.PaidLevel(onBoardMs));

        // The column: the ramp legend on top (name, bar, numbers, on-board line, and the NO TRANSFER
        // key on a row of its own when it does not fit beside the name).
        var column = new PicBox(plot.Right + gap, f.Min.Y, Math.Max(0f, f.Max.X - plot.Right - gap), f.Height);
        var line = Picture.TextLaneHeight();
        var noneOwnRow = raster.HasNoValue && !NoneKeyFits(s, column.W);
        var legend = new PicBox(column.X, column.Y, column.W, 3 * line + 6 * s + (noneOwnRow ? line : 0f));
        DrawRampLegend(in f, in legend, raster, onBoardMs, noneOwnRow);

        // Under the legend the sketch, sharing its room with the flyby inset when a flyby is asked.
        var rest = new PicBox(column.X, legend.Bottom + gap, column.W, Math.Max(0f, column.Bottom - legend.Bottom - gap));
        var flybyTarget = HohmannFlybyUI.FlybyRequested ? TransferSession.Destination as IParentBody : null;
        var sketchBox = flybyTarget is null ? rest : rest with { H = rest.H * 0.5f };
        using (new PlotClip(f.Dl, in sketchBox))
        {
            var sketch = new PictureFrame(new float2(sketchBox.X, sketchBox.Y), new float2(sketchBox.Right, sketchBox.Bottom), f.Dl, s);
            DrawTransferSketch(in sketch, source);
        }

        if (flybyTarget is not null)
        {
            var insetBox = new PicBox(rest.X, sketchBox.Bottom, rest.W, rest.Bottom - sketchBox.Bottom);
            using (new PlotClip(f.Dl, in insetBox))
            {
                var inset = new PictureFrame(new float2(insetBox.X, insetBox.Y), new float2(insetBox.Right, insetBox.Bottom), f.Dl, s);
                DrawFlybyInset(in inset, flybyTarget);
            }
        }

        return stages.Length > 0 ? stages : null;
    }

    /// <summary>
    /// Four buttons that move the pick one porkchop cell: earlier or later departure, shorter or
    /// longer flight. Held while the pick is refined.
    /// </summary>
    static void DrawMoveRow()
    {
        var ready = TransferSession.Calculated && TransferSession.Selected.X >= 0;
        ReadOnlySpan<bool> held = [!ready, !ready, !ready, !ready];
        var moved = ConsoleUi.ChoiceRow(ready ? PageText.MovePick : PageText.MoveDisabled, "AfcTransferMove",
            PageText.MoveLabels, -1, held, PageText.MoveTips);
        // One cell of the plot is PorkchopRaster.Block steps of the selection's lattice.
        if (moved >= 0 && !TransferSession.Refining)
            TransferSession.Step(moved switch { 0 => -PorkchopRaster.Block, 1 => PorkchopRaster.Block, _ => 0 },
                moved switch { 2 => -PorkchopRaster.Block, 3 => PorkchopRaster.Block, _ => 0 });
    }

    /// <summary>
    /// The created single burn's markers in the world, its encounter measured to the destination.
    /// Stock draws the burn and its line; the page adds the encounter the burn was made for.
    /// </summary>
    static void DrawCreatedEncounter(IGameViewport viewport, Vehicle source)
    {
        if (!TransferSession.ShowMap || !TransferSession.PageVisible) return;
        if (TransferSession.TransferBurn?.FlightPlan is not { Patches.Count: > 0 } plan) return;
        var context = new Astronomical.UiContext(viewport, source, Color.Green, TrueAnomaly.Zero, new TrueAnomaly(Math.Tau),
            TransferSession.Destination);
        plan.DrawUi(viewport, context, true, false, false, true);
    }
}
