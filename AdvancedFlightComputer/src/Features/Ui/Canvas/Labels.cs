using System;
using Brutal.Numerics;
using Brutal.ImGuiApi;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

// Placed text for a frame. Every label is sized by measuring the text it will show, and every one gets a slot on
// its own or is left off. Nothing is clipped, nothing is squeezed, and nothing hides behind a line or another label.
internal sealed class Labels
{
    // A curve is reserved from its own points. This caps how many segments one goes through; past it the curve is
    // walked at a coarser step.
    private const int MostSegments = 240;

    private readonly LabelPlacer _placer = new();

    private ImDrawListPtr _dl;
    private float _pad;
    private float _inset;

    public void Begin(ImDrawListPtr dl, in Logic.PicBox plot, float scale)
    {
        _dl = dl;
        _pad = 2f * scale;
        _inset = 3f * scale;
        _placer.Reset(in plot);
    }

    // Everything a curve passes over is off limits. Long arcs are walked at a step that keeps MostSegments chords,
    // because one picture can carry a lot of them. What the walk cannot land on the last point is reserved on its own.
    public void Curve(ReadOnlySpan<float2> points)
    {
        if (points.Length < 2) return;
        int step = Math.Max(1, points.Length / MostSegments);
        int i = 0;
        for (int j = step; j < points.Length; j += step)
        {
            _placer.ReserveSegment(points[i].X, points[i].Y, points[j].X, points[j].Y);
            i = j;
        }
        if (i != points.Length - 1)
            _placer.ReserveSegment(points[i].X, points[i].Y, points[^1].X, points[^1].Y);
    }

    // A label that marks a point of interest. The point and a clear square around it both go off limits, so the
    // text that names it sits beside it rather than on it.
    public void Mark(float2 c, float r) => _placer.Reserve(new Logic.PicBox(c.X - r, c.Y - r, r * 2f, r * 2f));

    public void Reserve(in Logic.PicBox box) => _placer.Reserve(in box);

    // How much room drawing one line takes, and so how many lines will fit along a plot. Measured on the font these
    // labels are drawn in.
    public float2 Size(string text)
    {
        ConsoleUi.PushSmall();
        float2 s = ImGui.CalcTextSize(text);
        ConsoleStyle.PopFont();
        return s + new float2(_pad * 2f, _pad);
    }

    // A label beside a particular point. offset puts it that far from the point, so the point stays visible while
    // its name sits just clear of it. Returns false when nothing will hold it rather than drawing blind.
    public bool Point(string text, float2 point, float offset, ImColor8 color)
    {
        ConsoleUi.PushSmall();
        try
        {
            float2 s = ImGui.CalcTextSize(text);
            bool placed = _placer.TakePoint(point.X, point.Y, offset + _pad, s.X + _pad * 2f, s.Y + _pad, out Logic.PicBox box);
            return Finish(text, placed, in box, color);
        }
        finally
        {
            ConsoleStyle.PopFont();
        }
    }

    // A label standing on the guide line at y rather than beside a point.
    public bool Guide(string text, float y, ImColor8 color, bool under = false)
    {
        ConsoleUi.PushSmall();
        try
        {
            float2 s = ImGui.CalcTextSize(text);
            bool placed = _placer.TakeOnGuide(y, s.X + _pad * 2f, s.Y + _pad, _inset, out Logic.PicBox box, under);
            return Finish(text, placed, in box, color);
        }
        finally
        {
            ConsoleStyle.PopFont();
        }
    }

    // A label by its own box, tried at each of the given corners in turn; it takes the first one that is free.
    public bool Spots(string text, ReadOnlySpan<float2> corners, ImColor8 color)
    {
        ConsoleUi.PushSmall();
        try
        {
            float2 s = ImGui.CalcTextSize(text);
            foreach (float2 c in corners)
            {
                var box = new Logic.PicBox(c.X, c.Y, s.X + _pad * 2f, s.Y + _pad);
                if (_placer.Take(in box)) return Finish(text, true, in box, color);
            }
            return Finish(text, false, default, color);
        }
        finally
        {
            ConsoleStyle.PopFont();
        }
    }

    private bool Finish(string text, bool placed, in Logic.PicBox box, ImColor8 color)
    {
        if (placed) Draw(text, in box, color);
        return placed;
    }

    private void Draw(string text, in Logic.PicBox box, ImColor8 color)
    {
        float2 t = new(box.X + _pad, box.Y + _pad * 0.5f);
        _dl.AddRectFilled(new float2(box.X, box.Y), new float2(box.Right, box.Bottom), Palette.Plate, _pad);
        _dl.AddText(t + new float2(_pad * 0.5f, _pad * 0.5f), Palette.Shadow, text);
        _dl.AddText(t, color, text);
    }
}
