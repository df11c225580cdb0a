using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Pictures;

/// <summary>Schematic orbit pictures: the transfer map and the plane
/// change diagram.</summary>
internal static class OrbitSketch
{
    private const int Samples = 96;
    private const float LineClearGap = 4f;

    private readonly record struct SketchFrame(
        float2 Centre,
        float Outer,
        double3 U,
        double3 V,
        double Body,
        double Top,
        double Air)
    {
        public double Share(double radius)
        {
            return SketchMath.SchematicRadius(radius, Body, Top, 0.42, Air);
        }
    }

    /// <summary>One conic to draw: its orbit, its ink, its stroke width and
    /// whether the stroke is dashed.</summary>
    internal readonly record struct Track(
        Orbit Orbit, ImColor8 Colour, float Thickness = 1.5f, bool Dashed = false);

    private static readonly PointBuffer _points = new();

    /// <summary>World points of every sampled track, reused for both the bounds pass and the screen
    /// pass.</summary>
    private static readonly List<P2> _world = new(Samples * 6);

    private readonly record struct OrbitShape(
        bool Closed,
        double3 ToPe,
        double3 Side,
        double PeShare,
        double ApShare);

    /// <summary>The shared label engine, begun anew for each picture.</summary>
    private static readonly Labels _labels = new();

    private static readonly string[] _legendNames = new string[6];

    private static readonly Picture.Swatch[] _shownLegend = new Picture.Swatch[6];

    /// <summary>A closed conic's periapsis axis, its in-plane side axis and
    /// its apside shares, read once per conic rather than once per sample;
    /// an open conic gets the default, not closed, shape.</summary>
    private static OrbitShape ShapeOf(Orbit orbit, in SketchFrame frame)
    {
        if (!(orbit.Eccentricity < 1d) || !double.IsFinite(orbit.Apoapsis))
        {
            return default;
        }

        var axial = Normalize(orbit.GetPositionCci(new TrueAnomaly(0d)));
        var minor = orbit.GetPositionCci(new TrueAnomaly(Math.PI / 2d));
        return new OrbitShape(
            true, axial, Normalize(minor - axial * double3.Dot(minor, axial)),
            frame.Share(orbit.Periapsis), frame.Share(orbit.Apoapsis));
    }

    private static float2 ScreenOf(double3 p, in OrbitShape shape, in SketchFrame frame)
    {
        var fit = Proj(p, frame.U, frame.V);
        var planar = Math.Sqrt((fit.X * fit.X) + (fit.Y * fit.Y));
        var radius = p.Length();
        if (!(planar > 0d) || !(radius > 0d))
        {
            return frame.Centre;
        }

        var outer = (float)(shape.Closed
                ? SketchMath.ConicShare(
                    shape.PeShare, shape.ApShare,
                    Math.Atan2(
                        double3.Dot(p, shape.Side), double3.Dot(p, shape.ToPe)))
                * (planar / radius)
                : frame.Share(planar)) * frame.Outer;
        return frame.Centre
        + new float2((float)(fit.X / planar) * outer, -(float)(fit.Y / planar) * outer);
    }

    /// <summary>Samples one orbit's drawable anomaly range straight into the
    /// reused screen buffer and returns how many points were kept.</summary>
    private static int TrackPoints(Orbit orbit, in SketchFrame frame, double limit, float2[] pts)
    {
        var shape = ShapeOf(orbit, in frame);
        (var from, var to) = SketchMath.DrawableAnomaly(orbit.Eccentricity);
        var count = 0;
        for (var i = 0; i <= Samples; ++i)
        {
            var p = orbit.GetPositionCci(new TrueAnomaly(from + ((to - from) * i / (double)Samples)));
            if (!IsFinite(p))
            {
                continue;
            }

            var fit = Proj(p, frame.U, frame.V);
            if (shape.Closed || !(Math.Sqrt((fit.X * fit.X) + (fit.Y * fit.Y)) > limit))
            {
                pts[count++] = ScreenOf(p, in shape, in frame);
            }
        }

        return count;
    }

    /// <summary>The orbit change as a schematic: the body with its air, every track laid in
    /// <paramref name="plane"/>'s plane on the sketch's radius scale (so a low orbit and a far
    /// one both stand clear of the body), the burn point marked and named, the apsides of
    /// <paramref name="after"/> (warn ink when its periapsis is in the air or the burn is short)
    /// over those of <paramref name="now"/> in the side columns, the key, and the head line with
    /// the big readout.</summary>
    public static void Draw(
        in PictureFrame f,
        Orbit now, Orbit plane,
        IReadOnlyList<Track> tracks,
        double3? burnPoint,
        string big,
        Orbit? after,
        string head,
        System.ReadOnlySpan<Picture.Swatch> legend,
        string burnLabel,
        bool warned)
    {
        if (now.Parent is not { } body || !TryPlane(plane, out var axial, out var minor))
        {
            Picture.Empty(in f, "NO ORBIT");
            return;
        }

        var scale = f.Scale;
        var bodyR = body.MeanRadius;
        var airR = body.GetAtmosphereRadius();

        // The key goes down a right lane when the frame is wide enough to spare it, else along
        // the bottom.
        var keys = Math.Min(legend.Length, _shownLegend.Length);
        for (var i = 0; i < keys; ++i)
        {
            _shownLegend[i] = legend[i];
            _legendNames[i] = legend[i].Name;
        }

        var keyW = keys > 0 ? Picture.LegendWidth(_legendNames.AsSpan(0, keys)) : 0f;
        var keyRight = keys > 0 && f.Width >= keyW * 3f;
        var lanes = Picture.Lanes(
            in f, Picture.HeadHeight(in f, big, head.Length > 0),
            0f, keyRight ? keyW : 0f, keys > 0 && !keyRight ? Picture.TextLaneHeight(1) : 0f, 48f);
        var plot = lanes.Plot;
        var lb = _labels;
        lb.Begin(f.Dl, in plot, scale);

        // The apside texts: the orbit after the burn first, the one flown now under it; an orbit
        // shown once needs no second line.
        var afterAp = "";
        var afterPe = "";
        if (after is not null)
        {
            ApsisTexts(after, bodyR, out afterAp, out afterPe);
        }

        ApsisTexts(now, bodyR, out var nowAp, out var nowPe);
        if (ReferenceEquals(after, now))
        {
            nowAp = "";
            nowPe = "";
        }

        var afterInAir = after is not null && SketchMath.PeInAir(after.Periapsis - bodyR, airR - bodyR);

        // The disc leaves the side columns their widest text, past their inset and a gap wider
        // than the burn and apsis marks on its rim; it keeps those marks inside the plot.
        var columnW = 0f;
        foreach (var text in (ReadOnlySpan<string>)[afterAp, afterPe, nowAp, nowPe, "IN AIR"])
        {
            if (text.Length > 0)
            {
                columnW = Math.Max(columnW, lb.Size(text).X);
            }
        }

        var rowH = lb.Size("AP").Y;
        var outer = Math.Max(
            8f * scale,
            Math.Min(plot.H * 0.5f - (7f * scale), (plot.W * 0.5f) - columnW - (LineClearGap * 3f * scale)));
        var top = Math.Max(airR, MaxClosedRadius(tracks));
        if (!(top > bodyR))
        {
            top = Math.Max(now.Periapsis, bodyR * 1.1);
        }

        var frame = new SketchFrame(
            new float2(plot.X + (plot.W * 0.5f), plot.Y + (plot.H * 0.5f)), outer,
            axial, minor, bodyR, top, airR);

        // The body, and its air as a ring when the ring stands clear of the surface.
        var dl = f.Dl;
        var bodyPx = (float)frame.Share(bodyR) * outer;
        var centre = frame.Centre;
        dl.AddCircleFilled(ref centre, bodyPx, new ImColor8(40, 46, 56, 255));
        var airPx = (float)frame.Share(airR) * outer;
        if (airR > bodyR && SketchMath.LineStandsClear(airPx, [bodyPx], LineClearGap * scale))
        {
            Glyphs.Ring(dl, centre, airPx, Palette.Air.A(0.45f), 1f * scale);
        }

        lb.Mark(centre, bodyPx);

        // Every track in its own ink and stroke; an open conic is cut where it leaves the sketch.
        foreach (var track in tracks)
        {
            var pts = _points.Get(Samples + 1);
            var count = TrackPoints(track.Orbit, in frame, top, pts);
            if (count < 2)
            {
                continue;
            }

            if (track.Dashed)
            {
                Glyphs.DashedPolyline(
                    dl, pts.AsSpan(0, count), track.Colour,
                    track.Thickness * scale, 5f * scale, 3f * scale);
            }
            else
            {
                dl.AddPolyline(pts.AsSpan(0, count), track.Colour, 0, track.Thickness * scale);
            }

            lb.Curve(pts.AsSpan(0, count));
        }

        // The apsis dots of the orbit the burn leads to, or of the one flown now.
        var dotted = after ?? now;
        if (dotted.Eccentricity < 1d && SketchMath.ApsisDotsShow(dotted.Eccentricity))
        {
            ApsisDots(in f, dotted, in frame, after is null ? Palette.Flown.Solid : Palette.Plan.Solid, lb);
        }

        // The burn point on the orbit it leaves from.
        var burnAt = default(float2?);
        var burnInk = warned ? Palette.Warn.Solid : Palette.Plan.Solid;
        if (burnPoint is { } burn && IsFinite(burn))
        {
            var at = ScreenOf(burn, ShapeOf(plane, in frame), in frame);
            Glyphs.Diamond(dl, at, 5f * scale, burnInk);
            lb.Mark(at, 6f * scale);
            burnAt = at;
        }

        // Periapsis lies along +U, to the right; apoapsis to the left. The columns keep their
        // places; the burn's name then takes whichever face of its point is left free.
        Column(in f, lb, plot.Right - (LineClearGap * scale), centre.Y, rowH, true,
            afterPe, nowPe, afterInAir, warned);
        Column(in f, lb, plot.X + (LineClearGap * scale), centre.Y, rowH, false,
            afterAp, nowAp, false, warned);
        if (burnAt is { } named && burnLabel.Length > 0)
        {
            lb.Point(burnLabel, named, 6f * scale, burnInk);
        }

        if (keys > 0)
        {
            if (keyRight)
            {
                Picture.Legend(in f, lanes.Right, _shownLegend.AsSpan(0, keys));
            }
            else
            {
                Picture.LegendRow(in f, lanes.Bottom, _shownLegend.AsSpan(0, keys));
            }
        }

        Picture.HeadText(in f, lanes.Head, head, Palette.Text.Solid, big);
        Picture.BigNumber(in f, big, Palette.Text.Solid);
    }

    /// <summary>Every track around the focus plus the planned arc, projected
    /// into the source orbit's plane, with the departure and arrival
    /// markers.</summary>
    public static void DrawTransfer(
        in PictureFrame f,
        Orbit source, Orbit target,
        IReadOnlyList<Track> tracks,
        double3? departCci, double3? arriveCci,
        System.ReadOnlySpan<double3> arc, bool arcIsEstimate = false)
    {
        if (source.Parent is not { } body || !TryPlane(source, out var axial, out var minor))
        {
            Picture.Empty(in f, "NO ORBIT");
            return;
        }

        // Fit on the body plus every sampled point, clamped to a limit.
        var bodyR = body.MeanRadius;
        var fitMinX = +(-bodyR);
        var fitMaxX = +bodyR;
        var fitMinY = +(-bodyR);
        var fitMaxY = +bodyR;
        var limit = Math.Max(bodyR * 3d, MaxClosedRadius(tracks) * 1.4);
        // Every track's world samples, recorded once as a span: the fit
        // bounds pass and the screen pass read the same buffer.
        var spans = new List<(int First, int Count)>(tracks.Count);
        SampleTracks(tracks, axial, minor, double.PositiveInfinity, spans);

        foreach (var p in _world)
        {
            fitMinX = Math.Min(fitMinX, p.X);
            fitMaxX = Math.Max(fitMaxX, p.X);
            fitMinY = Math.Min(fitMinY, p.Y);
            fitMaxY = Math.Max(fitMaxY, p.Y);
        }

        fitMinX = Math.Max(fitMinX, -limit);
        fitMaxX = Math.Min(fitMaxX, limit);
        fitMinY = Math.Max(fitMinY, -limit);
        fitMaxY = Math.Min(fitMaxY, limit);
        var scale = f.Scale;
        // The legend row is reserved only when a departure or arrival
        // marker is drawn.
        var legendH = (departCci is not null || arriveCci is not null)
                ? Picture.TextLaneHeight(1) : 0f;
        var fit = SketchMath.Fit(
            fitMinX, fitMaxX, fitMinY, fitMaxY,
            f.Min.X, f.Min.Y, f.Width, f.Height - legendH,
            10d * scale);

        float2 Screen(P2 z)
        {
            var screen = SketchMath.ToScreen(z, fit);
            return new float2((float)screen.X, (float)screen.Y);
        }

        var lb = _labels; var box = f.Box; lb.Begin(f.Dl, in box, scale);
        var dl = f.Dl;
        {
            // The primary body, filled, never smaller than two points.
            var o = Screen(new P2(0d, 0d));
            dl.AddCircleFilled(
                ref o,
                Math.Max(2f * scale, (float)(bodyR * fit.Item1)),
                new ImColor8(40, 46, 56, 255));
            for (var t = 0; t < tracks.Count; ++t)
            {
                (int first, int count) = spans[t];
                if (count < 2)
                {
                    continue;
                }

                var pts = _points.Get(count);
                for (var s = 0; s < count; ++s)
                {
                    pts[s] = Screen(_world[first + s]);
                }

                // Every track is drawn in its own ink and stroke.
                dl.AddPolyline(pts.AsSpan(0, count), tracks[t].Colour, 0, tracks[t].Thickness * scale);
                lb.Curve(pts.AsSpan(0, count));
            }

            // The planned arc in the Plan ink, dashed when it is only an
            // estimate.
            if (arc.Length > 1)
            {
                var pts = _points.Get(arc.Length);
                var kept = 0;
                foreach (var a in arc)
                {
                    if (IsFinite(a))
                    {
                        pts[kept++] = Screen(Proj(a, axial, minor));
                    }
                }

                if (kept > 1)
                {
                    if (arcIsEstimate)
                    {
                        var pen = Palette.Plan.A(0.6f);
                        Glyphs.DashedPolyline(
                            f.Dl, pts.AsSpan(0, kept), pen,
                            1.5f * scale, 5f * scale, 3f * scale);
                    }
                    else
                    {
                        dl.AddPolyline(pts.AsSpan(0, kept), Palette.Plan.Solid, 0, 2f * scale);
                    }

                    lb.Curve(pts.AsSpan(0, kept));
                }
            }

            if (departCci is { } d && IsFinite(d))
            {
                var p = Screen(Proj(d, axial, minor));
                Glyphs.Diamond(f.Dl, p, 5f * scale, Palette.Plan.Solid);
                lb.Mark(p, 6f * scale);
            }

            if (arriveCci is { } e && IsFinite(e))
            {
                var p = Screen(Proj(e, axial, minor));
                Glyphs.Ring(f.Dl, p, 5f * scale, Palette.Target.Solid, 1.5f * scale);
                lb.Mark(p, 6f * scale);
            }

            // The legend names the two markers.
            if (departCci is not null || arriveCci is not null)
            {
                var legend = new PicBox(
                    f.Min.X, f.Max.Y - legendH, f.Width, legendH);
                Picture.LegendRow(
                    in f, in legend,
                    [new("DEPART", Palette.Plan, SwatchKind.Diamond, 1f),
                    new("ARRIVE", Palette.Target, SwatchKind.Ring, 1f)]);
            }
        }
    }

    /// <summary>The plane change: the current plane as a level line, the
    /// new plane tilted by the change angle through the node diamond, each
    /// labelled, with the big readout above and the burn direction and
    /// change below.</summary>
    public static void DrawPlane(in PictureFrame f, double changeDeg, bool descending,
        string nowLabel, string otherLabel, string big, string change, string head)
    {
        var scale = f.Scale;
        var lanes = Picture.Lanes(
            in f, Picture.HeadHeight(in f, big, head.Length > 0),
            0f, 0f, Picture.TextLaneHeight(1), 48f);
        var plot = lanes.Plot;
        var centre = new float2(plot.X + (plot.W * 0.5f), plot.Y + (plot.H * 0.5f));
        var tick = plot.W * 0.36f;
        var lb = _labels; lb.Begin(f.Dl, in plot, scale);
        var nodeA = centre - new float2(tick, 0f);
        var nodeB = centre + new float2(tick, 0f);
        f.Dl.AddLine(ref nodeA, ref nodeB, Palette.Flown.Solid, 2f * scale);
        lb.Curve([nodeA, nodeB]);
        var half = Math.Max(
            Math.Clamp(Math.Abs(changeDeg), 0d, 80d) * Math.PI / 180d, 3d * Math.PI / 180d);
        var dir = new float2((float)Math.Cos(half), -(float)Math.Sin(half) * (changeDeg < 0d ? -1f : 1f));
        // The tilted line stops clear of its label height and a margin.
        var textH = lb.Size(otherLabel).Y;
        var reach = (float)SketchMath.PlaneLineReach(
            tick, plot.H * 0.5f - textH - 6f * scale, half * 180d / Math.PI);
        var lineA = centre - (dir * reach);
        var lineB = centre + (dir * reach);
        f.Dl.AddLine(ref lineA, ref lineB, Palette.Plan.Solid, 2f * scale);
        lb.Curve([lineA, lineB]);
        // The node is a diamond.
        Glyphs.Diamond(f.Dl, centre, 6f * scale, Palette.Plan.Solid);
        lb.Mark(centre, 7f * scale);
        var planSize = lb.Size(otherLabel);
        var flownSize = lb.Size(nowLabel);
        var gap = 4f * scale;
        // The new plane's label tries spots around the ends of its line, the
        // current plane's around the ends of its own; the side follows the
        // tilt.
        var withold = dir.Y < 0f ? 1f : -1f;
        lb.Spots(otherLabel, [
            new float2(lineB.X - planSize.X, withold > 0f ? lineB.Y - planSize.Y - gap : lineB.Y + gap),
            new(lineB.X + gap, lineB.Y - (planSize.Y * 0.5f)),
            new(lineB.X - planSize.X, withold > 0f ? lineB.Y + gap : lineB.Y - planSize.Y - gap),
            new(lineA.X, withold > 0f ? lineA.Y + gap : lineA.Y - planSize.Y - gap),
        ], Palette.Plan.Solid);
        lb.Spots(nowLabel, [
            new(nodeA.X, withold > 0f ? nodeA.Y - flownSize.Y - gap : nodeA.Y + gap),
            new(nodeA.X, withold > 0f ? nodeA.Y + gap : nodeA.Y - flownSize.Y - gap),
            new(nodeB.X - flownSize.X, withold > 0f ? nodeB.Y + gap : nodeB.Y - flownSize.Y - gap),
        ], Palette.Flown.Solid);
        // The big readout in the lane above the plot, the burn direction and
        // the change in the lane below it.
        Picture.HeadText(in f, lanes.Head, head, Palette.Text.Solid, big);
        Picture.BigNumber(in f, big, Palette.Text.Solid);
        Picture.LaneText(in f, lanes.Bottom, PageText.BurnAtNode(descending), Palette.Plan.Solid, -1);
        Picture.LaneText(in f, lanes.Bottom, change, Palette.Dim.Solid, 1);
    }

    /// <summary>The apside readouts above the surface: a periapsis below the
    /// radius says so, and an open orbit reads ESCAPE for its
    /// apoapsis.</summary>
    private static void ApsisTexts(Orbit orbit, double radius, out string ap, out string pe)
    {
        pe = orbit.Periapsis < radius
            ? "PE BELOW GROUND" : "PE " + Fmt.Km((orbit.Periapsis - radius) / 1000d);
        ap = orbit.Eccentricity < 1d && double.IsFinite(orbit.Apoapsis)
            ? "AP " + Fmt.Km((orbit.Apoapsis - radius) / 1000d) : "ESCAPE";
    }

    /// <summary>Dots at periapsis and apoapsis, registered with the labels as
    /// marks.</summary>
    private static void ApsisDots(in PictureFrame f, Orbit orbit, in SketchFrame frame,
        ImColor8 color, Labels labels)
    {
        var scale = f.Scale;
        var shape = ShapeOf(orbit, in frame);
        var pe = ScreenOf(orbit.GetPositionCci(new TrueAnomaly(0d)), in shape, in frame);
        var ap = ScreenOf(orbit.GetPositionCci(new TrueAnomaly(Math.PI)), in shape, in frame);
        Glyphs.Dot(f.Dl, pe, 3f * scale, color);
        Glyphs.Dot(f.Dl, ap, 3f * scale, color);
        labels.Mark(pe, 4f * scale);
        labels.Mark(ap, 4f * scale);
    }

    /// <summary>One column of readouts centred on y: the after value (warn
    /// ink when in air or short), an IN AIR row when in air, then the
    /// current value dimmed.</summary>
    private static void Column(
        in PictureFrame f, Labels labels,
        float x, float y, float rowH, bool alignRight,
        string after, string now, bool afterInAir = false, bool afterShort = false)
    {
        var rows = (after.Length > 0 ? 1 : 0) + (now.Length > 0 ? 1 : 0)
                   + (afterInAir ? 1 : 0);
        var cy = y - (rows * rowH * 0.5f);
        if (after.Length > 0)
        {
            Row(
                labels, x, cy, alignRight, after,
                (afterInAir || afterShort) ? Palette.Warn.Solid : Palette.Plan.Solid);
            cy += rowH;
        }

        if (afterInAir)
        {
            Row(labels, x, cy, alignRight, "IN AIR", Palette.Warn.Solid);
            cy += rowH;
        }

        if (now.Length > 0)
        {
            Row(labels, x, cy, alignRight, now, Palette.Dim.Solid);
        }
    }

    /// <summary>One column row on the shared label engine at its measured left or right edge.</summary>
    private static void Row(
        Labels labels,
        float x, float y, bool alignRight, string text, ImColor8 color)
    {
        var size = labels.Size(text);
        labels.Spots(text, [new float2(alignRight ? x - size.X : x, y)], color);
    }

    /// <summary>Extent for the fit: a closed conic counts its apoapsis, a
    /// hyperbola counts twice its periapsis (a finite proxy for its
    /// asymptote cone).</summary>
    private static double MaxClosedRadius(
        IReadOnlyList<Track> tracks)
    {
        var max = 0d;
        foreach ((Orbit o, _, _, _) in tracks)
        {
            if (o.Eccentricity < 1d && double.IsFinite(o.Apoapsis))
            {
                max = Math.Max(max, o.Apoapsis);
            }
            else if (double.IsFinite(o.Periapsis))
            {
                max = Math.Max(max, o.Periapsis * 2d);
            }
        }

        return max;
    }

    // ----------------------------------------------------------------------
    // Projection and the plane.
    // ----------------------------------------------------------------------

    /// <summary>A unit focus->periapsis axis and the orthogonal in-plane axis toward a quarter turn of true anomaly.</summary>
    private static bool TryPlane(
        Orbit orbit, out double3 u, out double3 v)
    {
        u = Normalize(orbit.GetPositionCci(new TrueAnomaly(0d)));
        var w = orbit.GetPositionCci(new TrueAnomaly(Math.PI / 2d));
        v = Normalize(w - (u * double3.Dot(w, u)));
        return u.Length() > 0.5 && v.Length() > 0.5;
    }

    /// <summary>Samples every track into the world buffer, recording each one's span, within the
    /// given extent.</summary>
    private static void SampleTracks(
        IReadOnlyList<Track> tracks, double3 u, double3 v,
        double limit, List<(int First, int Count)> spans)
    {
        _world.Clear();
        foreach (var orbit in tracks)
        {
            var first = _world.Count;
            (var from, var to) = SketchMath.DrawableAnomaly(orbit.Orbit.Eccentricity);
            for (var i = 0; i <= Samples; ++i)
            {
                var f = from + ((to - from) * i / (double)Samples);
                var p = orbit.Orbit.GetPositionCci(new TrueAnomaly(f));
                if (!IsFinite(p))
                {
                    continue;
                }

                var fit = Proj(p, u, v);
                if (!(Math.Sqrt((fit.X * fit.X) + (fit.Y * fit.Y)) > limit))
                {
                    _world.Add(fit);
                }
            }

            spans.Add((first, _world.Count - first));
        }
    }

    private static double3 Normalize(double3 a)
    {
        var length = a.Length();
        return length <= 0d || !double.IsFinite(length)
            ? new double3() : a / length;
    }

    private static bool IsFinite(double3 p)
    {
        return double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    }

    /// <summary>The focus-plane projection of one displacement, given the perifocal axes.</summary>
    private static P2 Proj(double3 p, double3 u, double3 v)
    {
        return SketchMath.Project
            (p.X, p.Y, p.Z, u.X, u.Y, u.Z, v.X, v.Y, v.Z);
    }
}
