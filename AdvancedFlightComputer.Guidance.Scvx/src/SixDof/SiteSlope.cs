/*
 * Estimates touchdown geometry. SlopeRad fits a least-squares plane to ground heights. Footing
 * outlines the deepest feet as a convex hull and measures it about a shifted point as a Stance,
 * which StandLimitRad and TipLimitRad turn into slope limits. FlatSearch walks a disc of grid
 * points outward from the centre, a few per Step call, and TryBest picks from the points evaluated
 * so far.
 */
using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

public static class SiteSlope
{
  public readonly record struct GroundSample(double EastM, double NorthM, double HeightM);

  /// <summary>
  /// Fits height = pE·east + pN·north + c about the sample mean through the 2×2 normal equations.
  /// The slope is atan of the gradient length, and downhill is the unit vector against the
  /// gradient. Example: samples (0,0,0), (1,0,1) and (0,1,0) give pE = 1 and pN = 0, so the slope
  /// is π/4 and downhill is (−1, 0).
  /// </summary>
  public static double SlopeRad(ReadOnlySpan<GroundSample> samples, out double downhillEast, out double downhillNorth)
  {
    downhillEast = 0.0;
    downhillNorth = 0.0;

    int n = 0;
    double sx = 0.0, sy = 0.0, sz = 0.0;
    foreach (var s in samples)
    {
      if (!(double.IsFinite(s.EastM) && double.IsFinite(s.NorthM) && double.IsFinite(s.HeightM)))
        continue;
      sx += s.EastM;
      sy += s.NorthM;
      sz += s.HeightM;
      n++;
    }
    // Fewer than three finite samples cannot fix a plane, so NaN is returned and downhill stays
    // zero.
    if (n < 3)
      return double.NaN;
    sx /= n;
    sy /= n;
    sz /= n;

    double sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0;
    foreach (var s in samples)
    {
      if (!(double.IsFinite(s.EastM) && double.IsFinite(s.NorthM) && double.IsFinite(s.HeightM)))
        continue;
      double dx = s.EastM - sx, dy = s.NorthM - sy, dz = s.HeightM - sz;
      sxx += dx * dx;
      syy += dy * dy;
      sxy += dx * dy;
      sxz += dx * dz;
      syz += dy * dz;
    }

    double det = sxx * syy - sxy * sxy;
    // Rejects samples lying along one line; the negated comparison also rejects a NaN determinant.
    if (!(Math.Abs(det) > 1e-12 * Math.Max(sxx * syy, 1e-300)))
      return double.NaN;

    double pE = (sxz * syy - syz * sxy) / det;
    double pN = (syz * sxx - sxz * sxy) / det;
    double tg = Math.Sqrt(pE * pE + pN * pN);
    if (tg > 0.0)
    {
      downhillEast = -pE / tg;
      downhillNorth = -pN / tg;
    }
    return Math.Atan(tg);
  }

  public readonly record struct SupportPoint(double X, double Y, double DepthM);

  public readonly record struct Stance(double HeightM, double InnerM, double OuterM, int Corners)
  {
    public bool Known => HeightM > 0 && double.IsFinite(HeightM) && Corners >= 3;
  }

  public static Stance StanceOf(ReadOnlySpan<SupportPoint> points, double toleranceM) =>
    Footing.Of(points, toleranceM).At(0.0, 0.0, 0.0);

  public sealed class Footing
  {
    private readonly List<(double X, double Y)> _hull;
    private readonly double _deepest;

    private Footing(List<(double X, double Y)> hull, double deepest)
    {
      _hull = hull;
      _deepest = deepest;
    }

    /// <summary>
    /// Only points within toleranceM of the deepest finite depth shape the hull. With no finite
    /// point the hull is empty and the depth stays negative infinity, so every At call returns
    /// default.
    /// </summary>
    public static Footing Of(ReadOnlySpan<SupportPoint> points, double toleranceM)
    {
      double deepest = double.NegativeInfinity;
      foreach (var p in points)
      {
        if (double.IsFinite(p.DepthM) && double.IsFinite(p.X) && double.IsFinite(p.Y))
          deepest = Math.Max(deepest, p.DepthM);
      }

      var buried = new List<(double X, double Y)>();
      if (double.IsFinite(deepest))
      {
        foreach (var p in points)
        {
          if (!(double.IsFinite(p.DepthM) && double.IsFinite(p.X) && double.IsFinite(p.Y)))
            continue;
          if (p.DepthM < deepest - toleranceM)
            continue;
          buried.Add((p.X, p.Y));
        }
      }
      return new Footing(Hull(buried), deepest);
    }

    /// <summary>
    /// Height is the deepest depth plus dz, and outer is the farthest hull vertex from (dx, dy).
    /// Inner is the least signed distance to a hull edge, positive inside the counter-clockwise
    /// hull and clamped to zero outside it. With fewer than three corners, inner is zero.
    /// </summary>
    public Stance At(double dx, double dy, double dz)
    {
      double h = _deepest + dz;
      if (!(double.IsFinite(h) && h > 0.0))
        return default;

      double outer = 0.0;
      foreach (var (x, y) in _hull)
      {
        double e = x - dx, n = y - dy;
        outer = Math.Max(outer, Math.Sqrt(e * e + n * n));
      }

      if (_hull.Count < 3)
        return new Stance(h, 0.0, outer, _hull.Count);

      double inner = double.PositiveInfinity;
      for (int i = 0; i < _hull.Count; i++)
      {
        var (x1, y1) = _hull[i];
        var (x2, y2) = _hull[(i + 1) % _hull.Count];
        double ex = x2 - x1, ny = y2 - y1;
        double len = Math.Sqrt(ex * ex + ny * ny);
        if (len <= 0.0)
          continue;
        inner = Math.Min(inner, (ex * (dy - y1) - ny * (dx - x1)) / len);
      }

      return new Stance(h, double.IsFinite(inner) ? Math.Max(inner, 0.0) : 0.0, outer, _hull.Count);
    }
  }

  internal static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) =>
    (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

  /// <summary>
  /// Monotone chain: sorts the list in place and builds the lower chain, then the upper chain. It
  /// pops every turn that is not strictly left, so collinear points drop out. Each pass's last
  /// point is removed because the next pass starts there.
  /// </summary>
  private static List<(double X, double Y)> Hull(List<(double X, double Y)> points)
  {
    points.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
    var h = new List<(double X, double Y)>(points.Count + 1);
    for (int pass = 0; pass < 2; pass++)
    {
      int lower = h.Count;
      for (int i = 0; i < points.Count; i++)
      {
        var p = points[pass == 0 ? i : points.Count - 1 - i];
        while (h.Count >= lower + 2 && Cross(h[h.Count - 2], h[h.Count - 1], p) <= 1e-12)
          h.RemoveAt(h.Count - 1);
        h.Add(p);
      }
      if (h.Count > 0)
        h.RemoveAt(h.Count - 1);
    }
    return h;
  }

  /// <summary>
  /// Angle at which (dx, dy) passes over the farthest vertex; outer 2 m over height 2 m gives π/4.
  /// </summary>
  public static double StandLimitRad(in Stance stance)
  {
    if (!stance.Known)
      return 0.0;
    return Math.Atan(stance.OuterM / stance.HeightM);
  }

  /// <summary>
  /// Bisects from 0 to atan(inner/height) for the largest slope at which Tips stays false. It
  /// returns the upper end if that end holds, zero if level ground already tips, and otherwise lo
  /// after 50 halvings, so the result is always on the non-tipping side.
  /// </summary>
  public static double TipLimitRad(in Stance stance, double gyrationSqM2, double contactMs, double gravity)
  {
    if (!(stance.Known && stance.InnerM > 0.0 && gravity > 0.0 && gyrationSqM2 >= 0.0))
      return 0.0;
    double r = stance.InnerM, h = stance.HeightM;

    double hi = Math.Atan(r / h), lo = 0.0;
    if (!Tips(hi, r, h, gyrationSqM2, contactMs, gravity))
      return hi;
    if (Tips(lo, r, h, gyrationSqM2, contactMs, gravity))
      return 0.0;
    for (int iter = 0; iter < 50; iter++)
    {
      double mid = 0.5 * (lo + hi);
      if (Tips(mid, r, h, gyrationSqM2, contactMs, gravity)) hi = mid; else lo = mid;
    }
    return lo;
  }

  /// <summary>
  /// k adds the squared gyration to r² + h². Tipping needs a positive lift, and lift² times
  /// (½v²r²/k + g·rise) must exceed g·pivot. Pivot is sqrt(r² + h²) − (r·sin + h·cos), which falls
  /// to zero at slope atan(r/h).
  /// </summary>
  private static bool Tips(double slope, double r, double h, double k2, double v, double g)
  {
    double k = k2 + r * r + h * h;
    double lift = (k2 + h * h - r * r) / k;
    double rise = h * (1 - Math.Cos(slope)) + r * Math.Sin(slope);
    double toppled = 0.5 * v * v * r * r / k + g * rise;
    double pivot = Math.Sqrt(r * r + h * h) - (r * Math.Sin(slope) + h * Math.Cos(slope));
    return lift > 0.0 && lift * lift * toppled > g * pivot;
  }

  public sealed class FlatSearch
  {
    private readonly (double X, double Y)[] _points;
    private readonly double[] _slopes;
    private int _next;

    /// <summary>
    /// Keeps grid points inside the disc, sorted by distance and then by angle. Radius 10 with step
    /// 5 gives 13 points: the centre, four at 5 m, four diagonals near 7.07 m and four at 10 m.
    /// </summary>
    public FlatSearch(double radiusM, double stepM)
    {
      if (!(radiusM > 0.0 && stepM > 0.0))
        throw new ArgumentException("The radius and the step must be positive.");

      RadiusM = radiusM;
      StepM = stepM;

      int span = (int)Math.Floor(radiusM / stepM);
      var points = new List<(double X, double Y)>();
      for (int ie = -span; ie <= span; ie++)
      {
        for (int ine = -span; ine <= span; ine++)
        {
          double x = ie * stepM, y = ine * stepM;
          if (x * x + y * y <= radiusM * radiusM + 1e-9)
            points.Add((x, y));
        }
      }
      points.Sort((a, b) =>
      {
        int c = (a.X * a.X + a.Y * a.Y).CompareTo(b.X * b.X + b.Y * b.Y);
        return c != 0 ? c : Math.Atan2(a.Y, a.X).CompareTo(Math.Atan2(b.Y, b.X));
      });

      _points = points.ToArray();
      _slopes = new double[_points.Length];
    }

    public double RadiusM { get; }
    public double StepM { get; }
    public int Count => _points.Length;
    public int Evaluated => _next;
    public bool Done => _next >= _points.Length;

    /// <summary>
    /// Evaluates up to count further points in order, so one search can be spread over several
    /// calls; it does nothing once Done.
    /// </summary>
    public void Step(Func<double, double, double> slopeAt, int count)
    {
      int done = 0;
      while (done < count && _next < _points.Length)
      {
        _slopes[_next] = slopeAt(_points[_next].X, _points[_next].Y);
        done++;
        _next++;
      }
    }

    /// <summary>
    /// Takes the lowest finite slope evaluated so far, then returns the first point in search order
    /// within toleranceRad of it, which favours nearer spots. Returns false if nothing finite has
    /// been evaluated.
    /// </summary>
    public bool TryBest(double toleranceRad, out double eastM, out double northM, out double slopeRad)
    {
      eastM = northM = 0.0;
      slopeRad = double.NaN;

      double best = double.PositiveInfinity;
      for (int k = 0; k < _next; k++)
      {
        if (double.IsFinite(_slopes[k]))
          best = Math.Min(best, _slopes[k]);
      }
      if (!double.IsFinite(best))
        return false;

      for (int k = 0; k < _next; k++)
      {
        if (!double.IsFinite(_slopes[k]))
          continue;
        if (_slopes[k] <= best + toleranceRad)
        {
          eastM = _points[k].X;
          northM = _points[k].Y;
          slopeRad = _slopes[k];
          return true;
        }
      }
      return false;
    }
  }
}
