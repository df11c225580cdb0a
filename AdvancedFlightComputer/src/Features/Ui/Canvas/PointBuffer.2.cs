/*
 * Hands out one shared point array that only grows, either doubling or jumping straight to the
 * requested size.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

// All view projections written into one reusable array: no per-frame allocations once grown.
internal sealed class PointBuffer
{
  private float2[] _pts = new float2[512];

  public float2[] Get(int n)
  {
    if (_pts.Length < n)
      _pts = new float2[Math.Max(n, _pts.Length * 2)];
    return _pts;
  }
}
