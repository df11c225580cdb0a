/*
 * Collects a sparse matrix as (row, column, value) triplets and compresses it to compressed column
 * storage on demand. Entries added more than once at the same position are summed, so a caller
 * may add several terms into one entry. The pattern routine is shared with CcsAssembler.
 */
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>
/// A sparse (rows x cols) matrix built entry by entry. A quadratic cost is given as its upper
/// triangle only (row &lt;= column).
/// </summary>
public sealed class SparseCcs
{
    private readonly List<int> _rowOf = new();
    private readonly List<int> _colOf = new();
    private readonly List<double> _valueOf = new();

    public SparseCcs(int rows, int cols)
    {
        Rows = rows;
        Cols = cols;
    }

    public int Rows { get; }
    public int Cols { get; }

    /// <summary>Adds v at (row, col); repeated positions are summed.</summary>
    public void Add(int row, int col, double v)
    {
        if ((uint)row >= (uint)Rows || (uint)col >= (uint)Cols)
            throw new ArgumentOutOfRangeException(nameof(row), $"({row},{col}) lies outside a {Rows} x {Cols} matrix");
        _rowOf.Add(row);
        _colOf.Add(col);
        _valueOf.Add(v);
    }

    /// <summary>The matrix in compressed column storage, rows ascending within each column.</summary>
    internal void Compress(out int[] colPtr, out int[] rowIdx, out double[] values)
    {
        var slots = Pattern(Rows, Cols, CollectionsMarshal.AsSpan(_rowOf), CollectionsMarshal.AsSpan(_colOf),
            out colPtr, out rowIdx);
        values = new double[rowIdx.Length];
        for (int t = 0; t < slots.Length; t++) values[slots[t]] += _valueOf[t];
    }

    /// <summary>
    /// Sorts triplet positions into a CSC pattern (rows ascending within each column, repeats
    /// merged) and returns, for each triplet, the index of its entry.
    /// </summary>
    internal static int[] Pattern(int rows, int cols, ReadOnlySpan<int> rowOf, ReadOnlySpan<int> colOf,
        out int[] colPtr, out int[] rowIdx)
    {
        int nt = rowOf.Length;
        // Two stable bucket passes, by row and then by column, order the triplets by (column, row).
        var count = new int[Math.Max(rows, cols) + 1];
        var byRow = new int[nt];
        for (int t = 0; t < nt; t++) count[rowOf[t] + 1]++;
        for (int i = 0; i < rows; i++) count[i + 1] += count[i];
        for (int t = 0; t < nt; t++) byRow[count[rowOf[t]]++] = t;
        Array.Clear(count);
        var order = new int[nt];
        for (int t = 0; t < nt; t++) count[colOf[t] + 1]++;
        for (int j = 0; j < cols; j++) count[j + 1] += count[j];
        foreach (int t in byRow) order[count[colOf[t]]++] = t;

        colPtr = new int[cols + 1];
        var slots = new int[nt];
        var rowList = new List<int>(nt);
        int lastRow = -1, lastCol = -1;
        foreach (int t in order)
        {
            if (rowOf[t] != lastRow || colOf[t] != lastCol)
            {
                rowList.Add(rowOf[t]);
                colPtr[colOf[t] + 1]++;
                lastRow = rowOf[t];
                lastCol = colOf[t];
            }
            slots[t] = rowList.Count - 1;
        }
        for (int j = 0; j < cols; j++) colPtr[j + 1] += colPtr[j];
        rowIdx = rowList.ToArray();
        return slots;
    }
}
