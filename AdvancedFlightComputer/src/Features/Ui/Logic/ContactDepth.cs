/*
 * Measures how far a set of boxes reaches along a direction and how narrow their footprint is
 * around the deepest ones. The boxes come as parallel spans of horizontal centre, horizontal
 * half-extents and depth. Results that are empty or not finite become NaN.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System;

/// <summary>
/// How deeply a set of boxes reaches through a plane, and how narrow their stance is.
/// </summary>
public static class ContactDepth
{
    /// <summary>
    /// The deepest point the boxes reach along one world direction: each box's depth along it, less
    /// its centre's offset along it, plus its half-extents seen along it. NaN when there are no boxes
    /// or no direction.
    /// </summary>
    public static double DepthM(ReadOnlySpan<double> x, ReadOnlySpan<double> y,
        ReadOnlySpan<double> halfX, ReadOnlySpan<double> halfY, ReadOnlySpan<double> depth,
        double ux, double uy, double uz)
    {
        // Mismatched spans are not an error: only the first n entries are used, n being the
        // shortest length.
        int n = Math.Min(Math.Min(x.Length, y.Length), Math.Min(Math.Min(halfX.Length, halfY.Length), depth.Length));
        // Dividing by the length lets callers pass any non-zero vector; a zero vector returns NaN.
        double m = Math.Sqrt(ux * ux + uy * uy + uz * uz); if (n == 0 || m <= 0) return double.NaN;
        ux /= m; uy /= m; uz /= m;
        double deepest = double.NegativeInfinity;
        for (int i = 0; i < n; ++i)
        {
            // Half-extents projected onto the direction and combined as a root-sum-square; halfX 3
            // and halfY 4 along (0.6, 0.8, 0) give sqrt(1.8² + 3.2²) ≈ 3.67.
            double reach = Math.Sqrt(halfX[i] * ux * (halfX[i] * ux) + halfY[i] * uy * (halfY[i] * uy));
            // Depth counts along z while the centre offset is subtracted, so boxes on the negative
            // side of the direction reach farther.
            double d = depth[i] * uz - x[i] * ux - y[i] * uy + reach;
            if (double.IsFinite(d) && d > deepest) deepest = d;
        }
        return double.IsFinite(deepest) ? deepest : double.NaN;
    }

    /// <summary>
    /// How narrow the stance is: over every horizontal direction in one-degree steps, the least of
    /// the farthest reach of the boxes within <paramref name="bandM"/> of the deepest, centre offset
    /// plus half-extents seen along that direction. NaN when that is not positive.
    /// </summary>
    public static double NarrowestStanceM(ReadOnlySpan<double> x, ReadOnlySpan<double> y,
        ReadOnlySpan<double> halfX, ReadOnlySpan<double> halfY, ReadOnlySpan<double> depth,
        double bandM = 0.5)
    {
        int n = Math.Min(Math.Min(x.Length, y.Length), Math.Min(Math.Min(halfX.Length, halfY.Length), depth.Length));
        if (n == 0) return double.NaN;
        double deepest = double.NegativeInfinity;
        for (int i = 0; i < n; ++i) deepest = Math.Max(deepest, depth[i]);
        double narrowest = double.PositiveInfinity;
        for (int deg = 0; deg < 360; ++deg)
        {
            double c = Math.Cos(deg * Math.PI / 180), s = Math.Sin(deg * Math.PI / 180);
            double far = double.NegativeInfinity;
            for (int i = 0; i < n; ++i)
                if (depth[i] >= deepest - bandM)
                    far = Math.Max(far, x[i] * c + y[i] * s
                        + Math.Sqrt(halfX[i] * c * (halfX[i] * c) + halfY[i] * s * (halfY[i] * s)));
            // Keeps the smallest of the farthest reaches; one box at the origin with half-extents
            // 2 and 1 gives 1, at 90 degrees.
            narrowest = Math.Min(narrowest, far);
        }
        // A zero or negative result, which happens when all banded boxes sit to one side of the
        // origin, also gives NaN.
        return double.IsFinite(narrowest) && narrowest > 0 ? narrowest : double.NaN;
    }

    /// <summary>
    /// How much deeper the boxes reach along the given direction than straight along the vertical,
    /// zero when either is undefined.
    /// </summary>
    public static double ExtraDepthM(ReadOnlySpan<double> x, ReadOnlySpan<double> y,
        ReadOnlySpan<double> halfX, ReadOnlySpan<double> halfY, ReadOnlySpan<double> depth, double ux, double uy, double uz)
    {
        double deep = DepthM(x, y, halfX, halfY, depth, ux, uy, uz);
        // The direction (0, 0, 1) gives the reach straight along z, where the horizontal terms
        // vanish and each box's depth alone counts.
        double level = DepthM(x, y, halfX, halfY, depth, 0, 0, 1);
        return !double.IsFinite(deep) || !double.IsFinite(level) ? 0 : deep - level;
    }
}
