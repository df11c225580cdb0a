/*
 * A compressed-column matrix for subproblems that are rebuilt every iteration with the same
 * sparsity. Entries are added as triplets and Assemble compresses them; while the sequence of
 * positions stays the one of the previous Assemble, the index arrays are kept as the same objects
 * and only Values is rewritten, so ClarabelWorkspace (which compares the index arrays by reference)
 * can update its solver in place instead of rebuilding it.
 */
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>A (rows x cols) CSC matrix with a pattern that persists across refills.</summary>
public sealed class CcsAssembler
{
    private readonly List<int> _rowOf = new();
    private readonly List<int> _colOf = new();
    private readonly List<double> _valueOf = new();
    /// <summary>Positions of the last assembled sequence and the entry each one went to.</summary>
    private int[] _patternRows = Array.Empty<int>();
    private int[] _patternCols = Array.Empty<int>();
    private int[] _slots = Array.Empty<int>();

    /// <summary>Starts as the empty matrix of this size.</summary>
    public CcsAssembler(int rows, int cols)
    {
        Rows = rows;
        Cols = cols;
        ColumnPointers = new int[cols + 1];
    }

    public int Rows { get; }
    public int Cols { get; }
    public int NonZeros => RowIndices.Length;
    public int[] ColumnPointers { get; private set; }
    public int[] RowIndices { get; private set; } = Array.Empty<int>();
    public double[] Values { get; private set; } = Array.Empty<double>();

    /// <summary>Queues v at (row, col) for the next Assemble; repeated positions are summed.</summary>
    public void Add(int row, int col, double v)
    {
        if ((uint)row >= (uint)Rows || (uint)col >= (uint)Cols)
            throw new ArgumentOutOfRangeException(nameof(row), $"({row},{col}) lies outside a {Rows} x {Cols} matrix");
        _rowOf.Add(row);
        _colOf.Add(col);
        _valueOf.Add(v);
    }

    /// <summary>
    /// Turns the queued entries into the matrix and empties the queue. The same positions in the
    /// same order as last time rewrite Values in place; any other sequence builds new index and
    /// value arrays.
    /// </summary>
    public void Assemble()
    {
        var rows = CollectionsMarshal.AsSpan(_rowOf);
        var cols = CollectionsMarshal.AsSpan(_colOf);
        if (rows.SequenceEqual(_patternRows) && cols.SequenceEqual(_patternCols))
        {
            Array.Clear(Values);
        }
        else
        {
            _slots = SparseCcs.Pattern(Rows, Cols, rows, cols, out var colPtr, out var rowIdx);
            ColumnPointers = colPtr;
            RowIndices = rowIdx;
            Values = new double[rowIdx.Length];
            _patternRows = rows.ToArray();
            _patternCols = cols.ToArray();
        }
        for (int t = 0; t < _slots.Length; t++) Values[_slots[t]] += _valueOf[t];
        _rowOf.Clear();
        _colOf.Clear();
        _valueOf.Clear();
    }
}
