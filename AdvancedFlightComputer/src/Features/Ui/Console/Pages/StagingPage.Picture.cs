using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

// The staging diagram: the run's total on top, then one box per stage still
// to fire, left to right in firing order, each as wide as its share of the
// delta v and filled in its stage hue, then the ignition and decoupler delays
// on two lanes under the boxes. The next stage to fire is outlined.

internal static partial class StagingPage
{
    private static void DrawPicture(Vehicle vehicle)
    {
        SequenceList? list = vehicle.Parts?.SequenceList;
        if (list != null) ReadBoxes(vehicle, list);
        else _boxes.Clear();

        if (!Picture.Shows("AfcStagingPic", _boxes.Count > 0))
        {
            Picture.EmptyState("NO STAGES LEFT TO FIRE");
            return;
        }

        float s = ImGuiHelper.InterfaceScale;
        float lane = Picture.TextLaneHeight();
        float boxHeight = (2f * lane) + (4f * s);
        using var picture = Picture.Open(Picture.FrameHeight(lane + boxHeight + (2f * lane) + (4f * s)));
        PictureFrame f = picture.Frame;

        float pad = 6f * s;
        float left = f.Min.X + pad;
        float right = f.Max.X - pad;
        float y = f.Min.Y + pad;

        double total = 0.0;
        foreach (Box box in _boxes) total += StagingRules.HoldsDv(box.Dv) ? box.Dv : 0.0;
        f.Dl.AddText(new float2(left, y), Palette.Text.Solid,
            ConsoleUi.FitEllipsis(StagingRules.Total(total, _boxes.Count), right - left));

        float top = y + lane;
        float bottom = top + boxHeight;
        float[] widths = Widths(right - left, total, 36f * s);

        Span<float> shares = stackalloc float[MostSplits];
        Span<int> hues = stackalloc int[MostSplits];
        float x = left;
        for (int i = 0; i < _boxes.Count; i++)
        {
            Box box = _boxes[i];
            float x1 = x + widths[i] - s;
            DrawBoxFill(in f, vehicle, in box, shares, hues, x, x1, top, bottom);
            if (box.Next)
                f.Dl.AddRect(new float2(x, top), new float2(x1, bottom), Palette.Text.Solid, 0f,
                    ImDrawFlags.None, 2f * s);

            // The word SEQ goes where the box has room for it.
            float room = x1 - x - (4f * s);
            string label = StagingRules.BoxLabel(box.Number, box.Next, true, box.Active);
            if (ImGui.CalcTextSize(label).X > room)
                label = StagingRules.BoxLabel(box.Number, box.Next, false, box.Active);
            f.Dl.AddText(new float2(x + (2f * s), top + (2f * s)), Palette.Text.Solid,
                ConsoleUi.FitEllipsis(label, room));
            f.Dl.AddText(new float2(x + (2f * s), top + (2f * s) + lane), Palette.Text.Solid,
                ConsoleUi.FitEllipsis(StagingRules.BoxDv(box.Dv), room));
            x += widths[i];
        }

        // A stage that already fired only burns: it waits on no delay.
        DrawDelayLane(in f, widths, left, bottom + (2f * s), StagingRules.IgnitionWord,
            b => StagingRules.DelayShows(b.Active, b.Ignition) ? b.Ignition : 0.0);
        DrawDelayLane(in f, widths, left, bottom + (2f * s) + lane, StagingRules.DecouplerWord,
            b => StagingRules.DelayShows(b.Active, b.Decoupler) ? b.Decoupler : 0.0);

        DrawBoxCard(widths, left, top, bottom);
    }

    // Each box takes the least width, and the room left over is shared by
    // delta v; with no delta v at all the boxes share it evenly.
    private static float[] Widths(float room, double total, float least)
    {
        var widths = new float[_boxes.Count];
        float spare = Math.Max(0f, room - (least * widths.Length));
        for (int i = 0; i < widths.Length; i++)
        {
            double dv = StagingRules.HoldsDv(_boxes[i].Dv) ? _boxes[i].Dv : 0.0;
            double share = total > 0.0 ? dv / total : 1.0 / widths.Length;
            widths[i] = least + (float)(spare * share);
        }

        return widths;
    }
}
