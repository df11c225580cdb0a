using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// A picture's screen rectangle, window pixels under the top-left origin, Y down.
/// </summary>
internal readonly record struct PicBox(float X, float Y, float W, float H)
{
    public float Right  => X + W;
    public float Bottom => Y + H;

    /// <summary>
    /// The overlap test — strict inequality, so two boxes sharing an exact edge are free.
    /// </summary>
    public bool Overlaps(in PicBox o) => X < o.Right && Right > o.X && Y < o.Bottom && Bottom > o.Y;

    /// <summary>
    /// Whether this box lies inside another, edges included.
    /// </summary>
    public bool Inside(in PicBox o) => X >= o.X && Y >= o.Y && Right <= o.Right && Bottom <= o.Bottom;

    /// <summary>
    /// Whether the segment from (<paramref name="x0"/>,<paramref name="y0"/>) to
    /// (<paramref name="x1"/>,<paramref name="y1"/>) reaches this box. Liang-Barsky, closed box.
    /// </summary>
    public bool Crossed(float x0, float y0, float x1, float y1)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var t0 = 0f;
        var t1 = 1f;
        return Edge(-dx, x0 - X, ref t0, ref t1)
            && Edge( dx, Right - x0, ref t0, ref t1)
            && Edge(-dy, y0 - Y, ref t0, ref t1)
            && Edge( dy, Bottom - y0, ref t0, ref t1);
    }

    private static bool Edge(float p, float q, ref float t0, ref float t1)
    {
        if (p == 0f) return q >= 0f;
        var t = q / p;
        if (p < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
        else { if (t < t0) return false; if (t < t1) t1 = t; }
        return true;
    }
}

/// <summary>
/// A picture's plot frame cut into the lanes its chrome sits on.
/// </summary>
internal readonly record struct PictureLanes(PicBox Head, PicBox Left, PicBox Plot, PicBox Right, PicBox Bottom);

/// <summary>
/// Cuts a picture's frame into its lanes.
/// </summary>
internal static class PictureLayout
{
    /// <summary>
    /// Cut a picture's frame into the lanes its chrome sits on. A side lane is kept only while the
    /// plot keeps <paramref name="minPlot"/>: the right lane gives way first, then the left; the
    /// bottom lane first, then the head.
    /// </summary>
    public static PictureLanes Split(PicBox frame, float head, float left, float right, float bottom, float minPlot)
    {
        if (frame.W - left - right < minPlot) right = 0;
        if (frame.W - left - right < minPlot) left = 0;
        if (frame.H - head - bottom < minPlot) bottom = 0;
        if (frame.H - head - bottom < minPlot) head = 0;

        var plotY = frame.Y + head;
        var plotH = System.Math.Max(0f, frame.H - head - bottom);
        return new PictureLanes(
            new PicBox(frame.X,                  frame.Y,    frame.W, head),
            new PicBox(frame.X,                  plotY,      left,    plotH),
            new PicBox(frame.X + left,           plotY,      System.Math.Max(0f, frame.W - left - right), plotH),
            new PicBox(frame.Right - right,      plotY,      right,   plotH),
            new PicBox(frame.X,                  frame.Bottom - bottom, frame.W, bottom));
    }
}

/// <summary>
/// The labels a picture hangs on its marks and guides, placed inside an area so that none of them
/// overlaps a reserved box or crosses a reserved segment.
/// </summary>
internal sealed class LabelPlacer
{
    private PicBox _area;
    private readonly List<PicBox> _taken = [];
    private readonly List<(float, float, float, float)> _curves = [];

    public void Reset(in PicBox area)
    {
        _area = area;
        _taken.Clear();
        _curves.Clear();
    }

    /// <summary>Reserve geometry that was drawn without choice. Empty boxes are ignored.</summary>
    public void Reserve(in PicBox box)
    {
        if (box.W > 0 && box.H > 0) _taken.Add(box);
    }

    /// <summary>Reserve a segment so nothing hangs across it.</summary>
    public void ReserveSegment(float x0, float y0, float x1, float y1) => _curves.Add((x0, y0, x1, y1));

    /// <summary>Whether this box lies inside the area without touching anything already reserved.</summary>
    public bool IsFree(in PicBox box)
    {
        if (!box.Inside(_area)) return false;
        foreach (var t in _taken) if (box.Overlaps(in t)) return false;
        foreach (var (x0, y0, x1, y1) in _curves) if (box.Crossed(x0, y0, x1, y1)) return false;
        return true;
    }

    /// <summary>Claim a box for labels placed later. False, and nothing is claimed, if it does not
    /// fit.</summary>
    public bool Take(in PicBox box)
    {
        if (!IsFree(in box)) return false;
        _taken.Add(box);
        return true;
    }

    /// <summary>Place at the first candidate that fits, claim it, and say which one.</summary>
    public bool TakeFirst(ReadOnlySpan<PicBox> spots, out PicBox placed)
    {
        foreach (var spot in spots)
            if (Take(in spot)) { placed = spot; return true; }
        placed = default;
        return false;
    }

    /// <summary>Place a label for a point at screen (px,py), trying the faces around the point in
    /// order: right, left, above, below, then two further spots to the right.</summary>
    public bool TakePoint(float px, float py, float offset, float w, float h, out PicBox placed)
    {
        var d = offset * 0.4f;
        Span<PicBox> faces =
        [
            new(px + offset,     py + d,          w, h),
            new(px + offset,     py - d - h,      w, h),
            new(px - offset - w, py + d,          w, h),
            new(px - offset - w, py - d - h,      w, h),
            new(px - w * 0.5f,   py - offset - h, w, h),
            new(px - w * 0.5f,   py + offset,     w, h),
            new(px + offset,     py + offset + h, w, h),
            new(px + offset,     py - offset - h * 2, w, h),
        ];
        return TakeFirst(faces, out placed);
    }

    /// <summary>Place a label on a horizontal guide: at the left or right end of the area, above the
    /// guide first, or below it first when <paramref name="underFirst"/> is set.</summary>
    public bool TakeOnGuide(float y, float w, float h, float gap, out PicBox placed, bool underFirst = false)
    {
        var left = _area.X + gap;
        var right = _area.Right - w - gap;
        var fA = new PicBox(left,  y - h - 1, w, h);
        var fB = new PicBox(right, y - h - 1, w, h);
        var uA = new PicBox(left,  y + 1,     w, h);
        var uB = new PicBox(right, y + 1,     w, h);
        Span<PicBox> spots = underFirst ? [uA, uB, fA, fB] : [fA, fB, uA, uB];
        return TakeFirst(spots, out placed);
    }

    /// <summary>The current count of claimed boxes, so claims made after it can be handed back with
    /// <see cref="Rollback"/>.</summary>
    public int Mark => _taken.Count;

    public void Rollback(int mark)
    {
        if (mark < _taken.Count) _taken.RemoveRange(mark, _taken.Count - mark);
    }
}
