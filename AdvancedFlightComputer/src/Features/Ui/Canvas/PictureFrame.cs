using System;
using Brutal.Numerics;
using Brutal.ImGuiApi;
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

// The rectangle a picture is drawn into, with the draw list it goes to and the scale its content is drawn at.
internal readonly struct PictureFrame
{
    public readonly float2 Min;
    public readonly float2 Max;
    public readonly ImDrawListPtr Dl;
    public readonly float Scale;

    public PictureFrame(float2 min, float2 max, ImDrawListPtr dl, float scale)
    {
        Min = min;
        Max = max;
        Dl = dl;
        Scale = scale;
    }

    public float Width => Max.X - Min.X;
    public float Height => Max.Y - Min.Y;
    public float2 Center => (Min + Max) * 0.5f;
    public Logic.PicBox Box => new(Min.X, Min.Y, Width, Height);
}

internal readonly struct PictureScope : IDisposable
{
    public readonly PictureFrame Frame;
    public PictureScope(float height) => Frame = Picture.Begin(height);

    public void Dispose() => Picture.End(in Frame);
}

// Clips what follows to a rectangle.
internal readonly struct PlotClip : IDisposable
{
    private readonly ImDrawListPtr _dl;

    public PlotClip(ImDrawListPtr dl, in Logic.PicBox plot)
    {
        _dl = dl;
        dl.PushClipRect(new float2(plot.X, plot.Y), new float2(plot.Right, plot.Bottom));
    }

    public void Dispose() => _dl.PopClipRect();
}
