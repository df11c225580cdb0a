/*
 * Predicts how much earlier a foot meets raised ground than the deepest foot would meet level
 * ground, and the speed left at that moment under constant braking.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

public static class TouchdownContact
{
  public readonly record struct FootPoint(double RadiusM, double DepthM);

  public sealed class GroundRise
  {
    private readonly double[] _highestWithin;

    public double StepM { get; }

    /// <summary>
    /// Keeps a running maximum that starts at zero and skips non-finite rings, so entry i is the
    /// highest ground in rings 0 through i.
    /// </summary>
    public GroundRise(double stepM, ReadOnlySpan<double> ringHighest)
    {
      if (!(stepM > 0.0))
        throw new ArgumentException("The ring step must be positive.");

      StepM = stepM;
      _highestWithin = new double[ringHighest.Length];
      double best = 0.0;
      for (int i = 0; i < ringHighest.Length; i++)
      {
        if (double.IsFinite(ringHighest[i]))
          best = Math.Max(best, ringHighest[i]);
        _highestWithin[i] = best;
      }
    }

    public double ReachM => _highestWithin.Length * StepM;

    /// <summary>
    /// Ring index is ceil(radius/step) − 1, capped at the last ring; step 0.5 with radius 1.2 reads
    /// rings 0 to 2.
    /// </summary>
    public double Within(double radiusM)
    {
      if (_highestWithin.Length == 0 || !(radiusM > 0.0))
        return 0.0;
      int i = Math.Min((int)Math.Ceiling(radiusM / StepM) - 1, _highestWithin.Length - 1);
      return _highestWithin[Math.Max(i, 0)];
    }
  }

  /// <summary>
  /// Example: a foot at depth 1.0 with a rise of 0.3 within its radius, against a deepest depth of
  /// 1.0, gives 0.3.
  /// </summary>
  public static double EarlyContactM(ReadOnlySpan<FootPoint> points, GroundRise ground)
  {
    double deepest = double.NegativeInfinity;
    double rightAway = double.NegativeInfinity;
    foreach (var p in points)
    {
      if (!(double.IsFinite(p.DepthM) && double.IsFinite(p.RadiusM)))
        continue;
      deepest = Math.Max(deepest, p.DepthM);
      rightAway = Math.Max(rightAway, p.DepthM + ground.Within(p.RadiusM));
    }
    if (!double.IsFinite(deepest))
      return 0.0;
    return Math.Max(rightAway - deepest, 0.0);
  }

  /// <summary>
  /// From v² = 2·a·d: 0.3 m at 2 m/s² gives about 1.10 m/s.
  /// </summary>
  public static double SpeedAtEarlyContact(double earlyM, double brakingMs2)
  {
    if (!(earlyM > 0.0 && brakingMs2 > 0.0))
      return 0.0;
    return Math.Sqrt(2.0 * brakingMs2 * earlyM);
  }
}
