/*
 * Tracks the screen rectangles placed during one frame in a uniform grid of square cells, so an
 * overlap query only visits rects that share a cell with it. Reset must run first each frame to
 * fix the origin and the cell counts. Insert then adds rects, and AnyOverlap tests a candidate
 * against every rect added since the last Reset. Both map a rect to cells through CellRange, which
 * clamps to the grid, so off-screen rects land in border cells.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

/// <summary>An axis-aligned screen rectangle; rectangles that only share an edge do not overlap (Intersects is strict).</summary>
internal readonly struct ScreenRect
{
    public readonly float X, Y, W, H;
    public ScreenRect(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
    public float Right => X + W;
    public float Bottom => Y + H;
    public bool Intersects(in ScreenRect o) => X < o.Right && Right > o.X && Y < o.Bottom && Bottom > o.Y;
    public bool Contains(float2 p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
}

/// <summary>
/// Spatial-hash grid over screen rectangles: a rect is registered in every ~<see cref="_bucket"/>px cell it overlaps, so an overlap query tests only
/// rects that share a cell with it instead of the whole element list. All storage is reused across <see cref="Reset"/>s, so per-frame placement allocates
/// nothing once the buffers have grown to the screen's working set.
/// </summary>
internal sealed class ScreenGrid
{
    private readonly float _bucket;
    private float _originX, _originY;
    private int _cols, _rows;

    // cell → entry list (most recent first); entry → rect index + next entry of the same cell.
    private int[] _head = [];
    /// <summary>
    /// _next and _entryRect are parallel arrays indexed by entry and are always resized together;
    /// _head holds each cell's newest entry, with -1 marking an empty list.
    /// </summary>
    private int[] _next = new int[256];
    private int[] _entryRect = new int[256];
    private int _entryCount;
    private ScreenRect[] _rects = new ScreenRect[128];
    private int _rectCount;

    public ScreenGrid(float bucket) => _bucket = bucket;

    /// <summary>Clears the grid and sizes it to cover the screen, growing the backing arrays as needed.</summary>
    public void Reset(float2 min, float2 max)
    {
        _originX = min.X;
        _originY = min.Y;
        // The extra column and row beyond the ceiling leave room for a rect edge lying exactly on
        // max; for example, 1920×1080 with a 64 px bucket gives 31 columns and 18 rows.
        _cols = Math.Max(1, (int)MathF.Ceiling((max.X - min.X) / _bucket) + 1);
        _rows = Math.Max(1, (int)MathF.Ceiling((max.Y - min.Y) / _bucket) + 1);
        int cells = _cols * _rows;

        if (_head.Length < cells)
            _head = new int[cells];
        Array.Fill(_head, -1, 0, cells);   // only the cells we use — the rest may be stale

        _entryCount = 0;
        _rectCount = 0;
    }

    /// <summary>Registers a rect. Rects already registered this frame are tested by <see cref="AnyOverlap"/>.</summary>
    public void Insert(in ScreenRect rect)
    {
        if (_rectCount == _rects.Length)
            Array.Resize(ref _rects, _rects.Length * 2);
        int ri = _rectCount++;
        _rects[ri] = rect;

        // A rect is entered once for each cell it covers, so a 100 px square on 64 px cells can
        // add up to four entries.
        CellRange(rect, out int c0, out int c1, out int r0, out int r1);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                if (_entryCount == _next.Length)
                {
                    Array.Resize(ref _next, _next.Length * 2);
                    Array.Resize(ref _entryRect, _entryRect.Length * 2);
                }
                int cell = r * _cols + c;
                int e = _entryCount++;
                _entryRect[e] = ri;
                // The new entry is linked in front of the cell's previous head, which gives the
                // newest-first order.
                _next[e] = _head[cell];
                _head[cell] = e;
            }
    }

    /// <summary>Whether <paramref name="rect"/> overlaps any rect registered this frame (edges included).</summary>
    public bool AnyOverlap(in ScreenRect rect)
    {
        CellRange(rect, out int c0, out int c1, out int r0, out int r1);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                for (int e = _head[r * _cols + c]; e >= 0; e = _next[e])
                    if (rect.Intersects(_rects[_entryRect[e]]))
                        return true;
        return false;
    }

    private void CellRange(in ScreenRect rect, out int c0, out int c1, out int r0, out int r1)
    {
        c0 = Cell(rect.X - _originX, _cols);
        c1 = Cell(rect.Right - _originX, _cols);
        r0 = Cell(rect.Y - _originY, _rows);
        r1 = Cell(rect.Bottom - _originY, _rows);
    }

    /// <summary>
    /// Flooring sends negative offsets below zero, where the clamp catches them; for example, v =
    /// 100 with bucket 64 gives cell 1, and v = -5 gives -1, which is clamped to 0.
    /// </summary>
    private int Cell(float v, int count) => Math.Clamp((int)MathF.Floor(v / _bucket), 0, count - 1);
}
