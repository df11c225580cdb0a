using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// A search's grid as a level raster. Each 4x4 block of bins becomes one cell, valued at its least
/// finite positive value and quantised on a 32-level log ladder over the grid's own range. The
/// level rows are run-length encoded.
/// </summary>
internal sealed class PorkchopRaster
{
    public const int Size = 292;
    public const int Block = 4;
    public const int Cells = 73;

    /// <summary>The ladder's step count.</summary>
    public const int Levels = 32;

    /// <summary>Level of a cell with no value at all.</summary>
    public const byte NoLevel = 255;

    public const int NothingDims = 32;

    /// <summary>Brightness kept by colours beyond what the budget pays for.</summary>
    private const float UnpaidShare = 0.7f;

    // Ramp anchors from the cheap end to the expensive end.
    private static readonly (float R, float G, float B)[] RampStops =
    [
        (253, 231,  37), (94, 201, 98), (33, 145, 140), (59, 82, 139), ( 68,  1, 84),
    ];

    public PorkchopRaster()
    {
    }

    public IReadOnlyList<Run> Runs => _runs;

    /// <summary>The grid holds at least one cell with no usable value.</summary>
    public bool HasNoValue { get; private set; }

    /// <summary>
    /// The least and greatest cell values of the grid; NaN when no cell has a value.
    /// </summary>
    public double MinValue { get; private set; } = double.NaN;
    public double MaxValue { get; private set; } = double.NaN;

    // The bin at each cell's least value.
    private readonly List<Run> _runs = [];
    private readonly int[] _bestRow = new int[Cells * Cells];
    private readonly int[] _bestCol = new int[Cells * Cells];

    /// <summary>
    /// Rasterise a grid: each cell takes the least finite positive <paramref name="value"/> over
    /// its own usable bins, remembers which bin that was, and the level rows are run-length
    /// encoded. Cells with no such value take <see cref="NoLevel"/>.
    /// </summary>
    public static PorkchopRaster Build(Func<int, int, double> value, Func<int, int, bool> usable)
    {
        var raster = new PorkchopRaster();
        var level = new double[Cells * Cells];
        double min = double.MaxValue, max = double.MinValue;
        for (var i = 0; i < Cells; i++)
        for (var j = 0; j < Cells; j++)
        {
            var best = double.NaN;
            var bestRow = -1;
            var bestCol = -1;
            for (var row = i * Block; row < i * Block + Block; row++)
            for (var col = j * Block; col < j * Block + Block; col++)
            {
                if (!usable(row, col)) continue;
                var v = value(row, col);
                if (double.IsFinite(v) && v > 0 && (double.IsNaN(best) || v < best))
                {
                    best = v;
                    bestRow = row;
                    bestCol = col;
                }
            }

            var k = i * Cells + j;
            level[k] = best;
            raster._bestRow[k] = bestRow;
            raster._bestCol[k] = bestCol;
            if (!double.IsNaN(best))
            {
                min = System.Math.Min(min, best);
                max = System.Math.Max(max, best);
            }
            else
            {
                raster.HasNoValue = true;
            }
        }

        var colored = double.IsFinite(min) && min <= max;
        raster.MinValue = colored ? min : double.NaN;
        raster.MaxValue = colored ? max : double.NaN;
        for (var i = 0; i < Cells; i++)
        {
            // Run-length encode along each row: adjacent cells usually share a level.
            var start = 0;
            var cur = LevelOf(level[i * Cells], min, max);
            for (var j = 1; j <= Cells; j++)
            {
                var lev = j < Cells ? LevelOf(level[i * Cells + j], min, max) : (byte)0;
                if (j < Cells && lev == cur) continue;
                raster._runs.Add(new Run(i, start, j - 1, cur));
                start = j;
                cur = lev;
            }
        }
        return raster;
    }

    /// <summary>
    /// The level of a value over <see cref="Levels"/> intervals log-spaced between min and max,
    /// clamped to the ladder; <see cref="NoLevel"/> for NaN or an empty range.
    /// </summary>
    public static byte LevelOf(double v, double min, double max)
    {
        if (double.IsNaN(v) || !(min <= max)) return NoLevel;
        var frac = max > min ? (System.Math.Log(v) - System.Math.Log(min))
                             / (System.Math.Log(max) - System.Math.Log(min)) : 0;
        var f = System.Math.Clamp(frac, 0, 1) * Levels;
        return (byte)System.Math.Min(Levels - 1, (int)f);
    }

    /// <summary>The ramp colour for a level, sampled at the level's middle; a fixed grey for
    /// <see cref="NoLevel"/>.</summary>
    public static (byte R, byte G, byte B) LevelColor(byte level)
    {
        return level == NoLevel
            ? ((byte)71, (byte)75, (byte)82)
            : RampColor((level + 0.5) / Levels);
    }

    /// <summary>The ramp colour of a legend block, darkened where the block lies at or beyond the
    /// paid share.</summary>
    public static (byte R, byte G, byte B) LegendColor(int index, int blocks, double paidShare = 1.0)
    {
        var t = (index + 0.5) / System.Math.Max(1, blocks);
        var c = RampColor(t);
        return t < paidShare ? c : ((byte)(c.R * UnpaidShare), (byte)(c.G * UnpaidShare), (byte)(c.B * UnpaidShare));
    }

    public static (byte R, byte G, byte B) RampColor(double t)
    {
        var x = System.Math.Clamp(t, 0, 1) * (RampStops.Length - 1);
        var i = System.Math.Min((int)x, RampStops.Length - 2);
        var f = (float)(x - i);
        var (a, b) = (RampStops[i], RampStops[i + 1]);
        return ((byte)(a.R + (b.R - a.R) * f + 0.5f),
                (byte)(a.G + (b.G - a.G) * f + 0.5f),
                (byte)(a.B + (b.B - a.B) * f + 0.5f));
    }

    /// <summary>The budget's share of the legend: 0 below the grid's range, 1 where it has no
    /// share on the legend.</summary>
    public double PaidShare(double onBoardMs)
    {
        if (BudgetBelow(onBoardMs)) return 0;
        var share = LegendShare(onBoardMs);
        return double.IsFinite(share) ? share : 1;
    }

    /// <summary>The first level the budget does not pay for: <see cref="Levels"/> when every level
    /// is paid, 0 below the grid's range.</summary>
    public int PaidLevel(double onBoardMs)
    {
        if (!double.IsFinite(onBoardMs) || !double.IsFinite(MinValue) || onBoardMs >= MaxValue)
            return Levels;
        return onBoardMs < MinValue ? 0 : LevelOf(onBoardMs, MinValue, MaxValue);
    }

    public bool BudgetBelow(double onBoardMs)
        => double.IsFinite(onBoardMs) && double.IsFinite(MinValue) && onBoardMs < MinValue;

    public bool BudgetAbove(double onBoardMs)
        => double.IsFinite(onBoardMs) && double.IsFinite(MaxValue) && onBoardMs > MaxValue;

    /// <summary>A cell's colour, darkened at and beyond the first unpaid level.</summary>
    public static (byte R, byte G, byte B) CellColor(byte level, int paidLevel)
    {
        var c = LevelColor(level);
        return level != NoLevel && level >= paidLevel
            ? ((byte)(c.R * UnpaidShare), (byte)(c.G * UnpaidShare), (byte)(c.B * UnpaidShare))
            : c;
    }

    /// <summary>
    /// The log fraction of the grid's range at or below a value; NaN outside the range or where
    /// the grid has none.
    /// </summary>
    public double LegendShare(double value)
    {
        if (!double.IsFinite(value) || !double.IsFinite(MinValue) ||
            !(MaxValue > MinValue) || value < MinValue || value > MaxValue) return double.NaN;
        return (System.Math.Log(value) - System.Math.Log(MinValue))
             / (System.Math.Log(MaxValue) - System.Math.Log(MinValue));
    }

    public (int Row, int Col) EntryOf(int cellRow, int cellCol)
    {
        if (cellRow < 0 || cellRow >= Cells || cellCol < 0 || cellCol >= Cells)
            return (-1, -1);
        var ci = cellRow * Cells + cellCol;
        return (_bestRow[ci], _bestCol[ci]);
    }

    /// <summary>
    /// Whether a marker shows on its own cell: not when it has no solution, always when nothing is
    /// selected, otherwise only outside the ring around the selected entry.
    /// </summary>
    public static bool MarkShows(int markRow, int markCol, int selectedRow, int selectedCol,
        double ringEntries)
    {
        if (markRow < 0) return false;                   // infeasible
        if (selectedRow < 0) return true;
        double dr = markRow - selectedRow;
        double dc = markCol - selectedCol;
        return dr * dr + dc * dc > ringEntries * ringEntries;
    }

    /// <summary>
    /// Where a marker is drawn: its own entry's cell centre when it shows, else beside the selected
    /// entry, one ring away on <paramref name="side"/>. Null when the point has no solution.
    /// </summary>
    public static (double Dd, double Da)? MarkPlace(int markRow, int markCol,
        int selectedRow, int selectedCol, double ringEntries, int side)
    {
        if (markRow < 0) return null;
        return MarkShows(markRow, markCol, selectedRow, selectedCol, ringEntries)
            ? (markRow + 0.5, markCol + 0.5)
            : (selectedRow + 0.5, selectedCol + 0.5 + side * ringEntries);
    }

    /// <summary>A run of equal levels in one raster row, columns inclusive.</summary>
    public readonly record struct Run(int Row, int Col0, int Col1, byte Level);
}
