/*
 * Keeps one reusable float2 array, replacing it with a larger one whenever a request exceeds its
 * length.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

internal sealed class PointBuffer
{
    private float2[] _pts = new float2[512];
    public float2[] Get(int n) { if (_pts.Length < n) _pts = new float2[Math.Max(n, _pts.Length * 2)]; return _pts; }
}
