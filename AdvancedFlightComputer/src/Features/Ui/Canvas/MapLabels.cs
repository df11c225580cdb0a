/*
 * Places screen rectangles into a uniform bucket grid, so an overlap query scans only the cells
 * that a rectangle covers. Reset sizes the grid to a screen region and empties it. Insert stores
 * each rectangle once and links an entry for it into every cell it covers. AnyOverlap walks the
 * lists of those cells. Reset must run before the first Insert or AnyOverlap, because the cell
 * heads start empty.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

// A screen-space rectangle with an overlap test and a point test.
internal readonly struct ScreenRect(float x, float y, float w, float h)
{
  public readonly float X = x;
  public readonly float Y = y;
  public readonly float W = w;
  public readonly float H = h;
  public float Right => X + W;
  public float Bottom => Y + H;

  public bool Intersects(in ScreenRect o)
  {
    // The comparisons are strict, so rectangles that only share an edge do not count as
    // overlapping.
    return X < o.Right && Right > o.X && Y < o.Bottom && Bottom > o.Y;
  }

  public bool Contains(float2 p)
  {
    return p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
  }
}

// Spatial grid over screen-space rects: overlap tests touch only the nearby buckets instead of every
// placed rect. Cell entries are index-linked and the arrays reused, so steady state allocates nothing.
internal sealed class ScreenGrid(float bucket)
{
  private readonly float _bucket = bucket;
  private float _originX;
  private float _originY;
  private int _cols;
  private int _rows;
  private int[] _head = [];
  private int[] _next = new int[256];
  private int _entryCount;
  private int[] _entryRect = new int[256];
  private ScreenRect[] _rects = new ScreenRect[128];
  private int _rectCount;

  public void Reset(float2 min, float2 max)
  {
    _originX = min.X;
    _originY = min.Y;
    // The extra cell beyond the ceiling leaves room for edges lying on max; for example, bucket 32
    // over a 100 by 50 region gives 5 columns and 3 rows.
    _cols = Math.Max(1, (int)MathF.Ceiling((max.X - min.X) / _bucket) + 1);
    _rows = Math.Max(1, (int)MathF.Ceiling((max.Y - min.Y) / _bucket) + 1);
    var n = _cols * _rows;
    if (_head.Length < n)
      _head = new int[n];
    Array.Fill(_head, -1, 0, n);
    _entryCount = 0;
    _rectCount = 0;
  }

  public void Insert(in ScreenRect rect)
  {
    if (_rectCount == _rects.Length)
      Array.Resize(ref _rects, _rects.Length * 2);
    var ri = _rectCount++;
    _rects[ri] = rect;
    CellRange(in rect, out var c0, out var c1, out var r0, out var r1);
    for (var r = r0; r <= r1; r++)
      for (var c = c0; c <= c1; c++)
      {
        if (_entryCount == _next.Length)
        {
          Array.Resize(ref _next, _next.Length * 2);
          Array.Resize(ref _entryRect, _entryRect.Length * 2);
        }
        var cell = r * _cols + c;
        var ei = _entryCount++;
        _entryRect[ei] = ri;
        // Entries form a list per cell, newest first, ending at the -1 written by Reset.
        _next[ei] = _head[cell];
        _head[cell] = ei;
      }
  }

  public bool AnyOverlap(in ScreenRect rect)
  {
    CellRange(in rect, out var c0, out var c1, out var r0, out var r1);
    for (var r = r0; r <= r1; r++)
      for (var c = c0; c <= c1; c++)
      {
        var ei = _head[r * _cols + c];
        while (ei >= 0)
        {
          // A rectangle spanning several cells can be tested more than once, but the first hit
          // returns, so the repeats do no harm.
          if (rect.Intersects(in _rects[_entryRect[ei]]))
            return true;
          ei = _next[ei];
        }
      }
    return false;
  }

  private void CellRange(in ScreenRect rect, out int c0, out int c1, out int r0, out int r1)
  {
    c0 = Cell(rect.X - _originX, _cols);
    c1 = Cell(rect.Right - _originX, _cols);
    r0 = Cell(rect.Y - _originY, _rows);
    r1 = Cell(rect.Bottom - _originY, _rows);
  }

  private int Cell(float v, int count)
  {
    // Coordinates outside the region clamp to the border cells, so rectangles off the grid still
    // land in, and query, the edge buckets.
    return Math.Clamp((int)MathF.Floor(v / _bucket), 0, count - 1);
  }
}
