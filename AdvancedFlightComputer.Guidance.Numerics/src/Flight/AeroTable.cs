/*
 * Holds one aerodynamic coefficient (drag or lift) over Mach and angle of attack. The constructor
 * checks and copies the grid, converts the angle grid to radians and fits one cubic B-spline to
 * it, held at the grid's edges. Cd evaluates the spline in plain or Dual form, so a lookup
 * carries its derivative with respect to Mach and angle of attack.
 */
using System;
using System.Linq;

namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// A coefficient table over Mach and angle of attack, fitted once with a cubic B-spline that
/// holds its edge values past the grid. The angle of attack is measured from tail first: 0 is
/// the airflow along the body from the tail, π from the nose.
/// </summary>
public sealed class AeroTable
{
    /// <summary>The spline over (Mach, α in radians) with one output per point.</summary>
    private readonly CubicBSplineNd _c;

    private readonly double[] _machGrid;

    /// <summary>The largest <c>|alpha|</c> at the ends of the grid, radians.</summary>
    public double AlphaMaxRad { get; }

    /// <summary>The ends of the Mach grid; past them the coefficient holds its edge value.</summary>
    public double MachMin => _machGrid[0];

    /// <inheritdoc cref="MachMin"/>
    public double MachMax => _machGrid[^1];

    /// <param name="machGrid">Mach numbers, ascending.</param>
    /// <param name="alphaGridDeg">Angles of attack in degrees, ascending.</param>
    /// <param name="values">The coefficient with the Mach index outermost and the angle of attack innermost.</param>
    public AeroTable(double[] machGrid, double[] alphaGridDeg, double[] values)
    {
        if (machGrid == null || alphaGridDeg == null || values == null)
            throw new ArgumentNullException(nameof(values));
        // One value per grid point. For example, 5 Mach × 7 α gives 35 values.
        int n = machGrid.Length * alphaGridDeg.Length;
        if (values.Length != n)
            throw new ArgumentException($"Expected {n} values, got {values.Length}.", nameof(values));
        for (int i = 0; i < values.Length; i++)
            if (!double.IsFinite(values[i]))
                throw new ArgumentException($"Coefficient {i} is not finite ({values[i]}).", nameof(values));
        _machGrid = (double[])machGrid.Clone();
        // The spline's angle axis is in radians, so every lookup passes radians.
        var a = alphaGridDeg.Select(v => v * Math.PI / 180).ToArray();
        AlphaMaxRad = Math.Max(Math.Abs(a[0]), Math.Abs(a[^1]));
        _c = CubicBSplineNd.Fit(new[] { _machGrid, a }, (double[])values.Clone(), 3, EdgeMode.Clamp);
    }

    /// <summary>The coefficient at a Mach number and an angle of attack in radians.</summary>
    public double Cd(double mach, double alphaRad)
    {
        Span<double> x = stackalloc double[2] { mach, alphaRad };
        Span<double> o = stackalloc double[1];
        _c.Evaluate(x, o);
        return o[0];
    }

    /// <inheritdoc cref="Cd(double, double)"/>
    public Dual Cd(Dual mach, Dual alphaRad)
    {
        Span<Dual> x = stackalloc Dual[2] { mach, alphaRad };
        Span<Dual> o = stackalloc Dual[1];
        _c.Evaluate(x, o);
        return o[0];
    }
}
