using System;
using ImRgba = Brutal.ImGuiApi.ImColor8;
using ImRgb = Brutal.ImGuiApi.ImColor8;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Ui.Canvas
{
    internal readonly struct Rgb
    {
        public readonly byte R, G, B;

        public Rgb(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static implicit operator Rgb(Rgb8 c) => new(c.R, c.G, c.B);

        public ImColor8 Solid => new(R, G, B, 255);
        public ImColor8 A(float alpha) => new(R, G, B, (byte)Math.Clamp((int)(alpha * 255f + 0.5f), 0, 255));
        public uint U32 => 0xFF000000u | (uint)R | ((uint)G << 8) | ((uint)B << 16);
        public uint U32At(float alpha) => ((uint)Math.Clamp((int)(alpha * 255f + 0.5f), 0, 255) << 24) | R | ((uint)G << 8) | ((uint)B << 16);

        public float4 F4 => new(R / 255f, G / 255f, B / 255f, 1f);
    }

    internal static class Palette
    {
        // <summary>
        // Shared assessment and stage colours. They live in the Logic layer,
        // so this is only the drawable view of the one table.
        // </summary>
        public static readonly Rgb Warn = ColorRules.Warn;
        public static readonly Rgb Bad = ColorRules.Bad;

        public static readonly Rgb Afc = ColorRules.Afc;
        public static readonly Rgb Flown = ColorRules.Flown;
        public static readonly Rgb Target = ColorRules.Target;
        public static readonly Rgb Stock = ColorRules.Stock;
        public static readonly Rgb StockDim = ColorRules.StockDim;
        public static readonly Rgb WarnOnBand = ColorRules.WarnOnBand;
        public static readonly Rgb BadOnBand = ColorRules.BadOnBand;
        public static readonly Rgb DimOnBand = ColorRules.DimOnBand;
        public static readonly Rgb Good = ColorRules.Good;
        public static readonly Rgb WarnDim = ColorRules.WarnDim;
        public static readonly Rgb BadDim = ColorRules.BadDim;
        public static readonly Rgb Air = ColorRules.Air;
        public static readonly Rgb QAlpha = ColorRules.QAlpha;
        public static readonly Rgb Changed = ColorRules.Changed;

        public static readonly Rgb Grid = new(70, 80, 95);
        public static readonly Rgb Text = new(205, 214, 224);
        public static readonly Rgb Dim = new(125, 138, 153);

        public static readonly ImRgba Plate = new(8, 10, 14, 190);
        public static readonly ImRgba Shadow = new(0, 0, 0, 210);

        /// <summary>The plan colour, the same as AFC&rsquo;s own.</summary>
        public static Rgb Plan => Afc;

        /// <summary>
        /// The stage colour of a given row, drawn from the shared table in the
        /// Logic layer.
        /// </summary>
        public static ImRgb Stage(int index) => ((Rgb)ColorRules.Stage(index)).Solid;

        /// <summary>The colour of a predicted-state tone.</summary>
        public static Rgb Tone(PlanTone tone) => tone switch
        {
            PlanTone.Good => Good,
            PlanTone.Warn => Warn,
            _ => Text,
        };
    }

    /// <summary>
    /// AFC&rsquo;s own marks, drawn into a draw list.
    /// </summary>
    internal static class Glyphs
    {
        /// <summary>A filled rhombus.</summary>
        public static void Diamond(ImDrawListPtr dl, float2 c, float r, ImRgb col)
        {
            dl.AddTriangleFilled(c + new float2(0, -r), c + new float2(r, 0), c + new float2(0, r), col);
            dl.AddTriangleFilled(c + new float2(0, -r), c + new float2(0, r), c + new float2(-r, 0), col);
        }

        public static void Ring(ImDrawListPtr dl, float2 c, float r, ImRgb col, float thick)
            => dl.AddCircle(c, r, col, 0, thick);

        public static void Dot(ImDrawListPtr dl, float2 c, float r, ImRgb col)
            => dl.AddCircleFilled(c, r, col, 0);

        public static void Cross(ImDrawListPtr dl, float2 c, float r, ImRgb col, float thick)
        {
            dl.AddLine(c + new float2(-r, -r), c + new float2(r, r), col, thick);
            dl.AddLine(c + new float2(-r, r), c + new float2(r, -r), col, thick);
        }

        /// <summary>A vertical bar with a triangular mark at each end.</summary>
        public static void Beam(ImDrawListPtr dl, float x, float top, float bottom,
            float mark, float thick, ImRgb col)
        {
            dl.AddLine(new float2(x, top), new float2(x, bottom), col, thick);
            dl.AddTriangleFilled(new float2(x - mark, top), new float2(x + mark, top),
                new float2(x, top + mark), col);
            dl.AddTriangleFilled(new float2(x - mark, bottom), new float2(x, bottom - mark),
                new float2(x + mark, bottom), col);
        }

        /// <summary>
        /// A pad: a filled triangle standing on <paramref name="c"/>, with a post
        /// rising from it.
        /// </summary>
        public static void Pad(ImDrawListPtr dl, float2 c, float r, ImRgb col)
        {
            dl.AddTriangleFilled(c + new float2(-r, 0), c + new float2(r, 0), c + new float2(0, -r * 0.7f), col);
            dl.AddLine(c + new float2(r * 0.35f, 0), c + new float2(r * 0.35f, -r * 1.8f), col, MathF.Max(1f, r * 0.2f));
        }

        /// <summary>A ring with a cross through it, in colour <paramref name="col"/>.</summary>
        public static void Site(ImDrawListPtr dl, float2 c, float r, ImRgb col, float thick)
        {
            dl.AddCircle(c, r, col, 0, thick);
            dl.AddLine(c + new float2(-r * 1.5f, 0), c + new float2(r * 1.5f, 0), col, thick);
            dl.AddLine(c + new float2(0, -r * 1.5f), c + new float2(0, r * 1.5f), col, thick);
        }

        static readonly float2 NoClipMin = new(-1e30f, -1e30f);
        static readonly float2 NoClipMax = new(1e30f, 1e30f);

        public static void DashedLine(ImDrawListPtr dl,
            float2 a, float2 b, ImRgb col, float thick, float dash, float gap)
            => DashedLine(dl, a, b, col, thick, dash, gap, NoClipMin, NoClipMax);

        /// <summary>
        /// A dashed segment, the dashes clipped analytically to the given rect.
        /// Segments shorter than half a pixel are skipped; a segment wholly
        /// outside the rect draws nothing.
        /// </summary>
        public static void DashedLine(ImDrawListPtr dl,
            float2 a, float2 b, ImRgb col, float thick, float dash, float gap,
            float2 clipMin, float2 clipMax)
        {
            var d = b - a;
            var len = Math.Sqrt((double)d.X * d.X + (double)d.Y * d.Y);
            if (len < .5)
                return;
            DashSegment(dl, a, d, len, 0, col, thick, dash, dash + gap, clipMin, clipMax);
        }

        /// <summary>
        /// The dashes of one segment, starting at the given phase, drawn over
        /// the part of the segment inside the clip rect.
        /// </summary>
        static void DashSegment(ImDrawListPtr dl, float2 a, float2 d, double len,
            double phase, ImRgb col, float thick, double dash, double period,
            float2 clipMin, float2 clipMax)
        {
            if (!ClipSegment(a, d, clipMin, clipMax, out var t0, out var t1))
                return;
            var lo = t0 * len;
            var hi = t1 * len;
            var ux = d.X / len;
            var uy = d.Y / len;
            for (var s = Math.Floor((lo + phase) / period) * period - phase; s < hi; s += period)
            {
                var p = Math.Max(s, lo);
                var q = Math.Min(s + dash, hi);
                if (q > p)
                    dl.AddLine(new float2((float)(a.X + ux * p), (float)(a.Y + uy * p)),
                        new float2((float)(a.X + ux * q), (float)(a.Y + uy * q)),
                        col, thick);
            }
        }

        /// <summary>
        /// Parameter range of the part of a segment inside the rect, Liang-Barsky.
        /// </summary>
        static bool ClipSegment(float2 a, float2 d, float2 min, float2 max,
            out double t0, out double t1)
        {
            t0 = 0;
            t1 = 1;
            return ClipEdge(-d.X, a.X - min.X, ref t0, ref t1)
                && ClipEdge(d.X, max.X - a.X, ref t0, ref t1)
                && ClipEdge(-d.Y, a.Y - min.Y, ref t0, ref t1)
                && ClipEdge(d.Y, max.Y - a.Y, ref t0, ref t1);
        }

        static bool ClipEdge(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0)
                return q >= 0;
            var r = q / p;
            if (p < 0)
            {
                if (r > t1)
                    return false;
                if (r > t0)
                    t0 = r;
            }
            else
            {
                if (r < t0)
                    return false;
                if (r < t1)
                    t1 = r;
            }
            return true;
        }

        public static void DashedPolyline(ImDrawListPtr dl,
            System.ReadOnlySpan<float2> pts, ImRgb col, float thick, float dash, float gap)
            => DashedPolyline(dl, pts, col, thick, dash, gap, NoClipMin, NoClipMax);

        /// <summary>
        /// A dashed polyline, the dashes clipped to the given rect. The dash
        /// phase runs continuously along the line, so it reads as one stroke.
        /// </summary>
        public static void DashedPolyline(ImDrawListPtr dl,
            System.ReadOnlySpan<float2> pts, ImRgb col, float thick, float dash, float gap,
            float2 clipMin, float2 clipMax)
        {
            var period = dash + gap;
            var phase = 0.0;
            for (int i = 1; i < pts.Length; i++)
            {
                var a = pts[i - 1];
                var d = pts[i] - a;
                var len = Math.Sqrt((double)d.X * d.X + (double)d.Y * d.Y);
                if (len < .001)
                    continue;
                DashSegment(dl, a, d, len, phase, col, thick, dash, period, clipMin, clipMax);
                phase = (phase + len) % period;
            }
        }
    }
}
