/*
 * Tests CubicBSplineNd and the aero tables built on it. Degree-3 fits must reproduce cubics
 * exactly, value and Dual slope, with two interleaved outputs on an uneven grid. Extrapolation
 * must follow each edge mode, short axes must drop in degree, and malformed grids must throw.
 * AeroTable lookup, BodyAeroTable Dual agreement and the lever added by AeroMomentMove.Moved are
 * also checked.
 */
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Tests.Numerics;

public class SplineAndAeroTableTests
{
    /// <summary>
    /// Both functions are at most cubic in each variable, so a degree-3 spline can match them
    /// everywhere, not just at the knots.
    /// </summary>
    private static double F(double x, double y) => 1 + 2 * x - x * x * y + 0.5 * y * y * y;
    private static double G(double x, double y) => x * x * x - 3 * y;

    [Fact]
    public void Spline_TwoOutputsOnAnUnevenGrid_ReproduceCubicsExactly()
    {
        // The grid is 6 × 5; values are written x-major with y inner, and F and G interleaved at
        // each node.
        double[] xs = { 0, 0.5, 1.5, 2, 3.5, 5 }, ys = { -1, 0, 0.25, 2, 3 };
        var values = new List<double>();
        foreach (double x in xs)
            foreach (double y in ys) { values.Add(F(x, y)); values.Add(G(x, y)); }
        var s = CubicBSplineNd.Fit(new[] { xs, ys }, values.ToArray(), 3, EdgeMode.Linear);

        Span<double> o = stackalloc double[2];
        Span<Dual> od = stackalloc Dual[2];
        // (5.0, 3.0) is the grid's top corner, so the edge itself is also tested.
        foreach (var (x, y) in new[] { (0.3, -0.7), (1.9, 1.1), (4.2, 2.9), (5.0, 3.0) })
        {
            s.Evaluate(new[] { x, y }, o);
            Assert.Equal(F(x, y), o[0], 9);
            Assert.Equal(G(x, y), o[1], 9);
            // Seeded along (1, 2): the derivative is ∂f/∂x + 2 ∂f/∂y.
            s.Evaluate(new[] { new Dual(x, 1), new Dual(y, 2) }, od);
            Assert.Equal(F(x, y), od[0].V, 9);
            // ∂F/∂x = 2 − 2xy and ∂F/∂y = −x² + 1.5y²; with seed (1, 2) the slope is ∂F/∂x +
            // 2∂F/∂y. For G it is 3x² − 6.
            Assert.Equal(2 - 2 * x * y + 2 * (-x * x + 1.5 * y * y), od[0].D, 8);
            Assert.Equal(3 * x * x - 6, od[1].D, 8);
        }
    }

    [Theory]
    [InlineData(EdgeMode.Clamp, 16.0, 0.0, 0.0, 0.0)]
    [InlineData(EdgeMode.Linear, 32.0, 8.0, 0.0, 0.0)]
    [InlineData(EdgeMode.Native, 36.0, 12.0, 4.0, -4.0)]
    public void Spline_PastTheGrid_FollowsTheEdgeMode(EdgeMode edge, double at6, double slope6, double atMinus2, double slopeMinus2)
    {
        // x² on [0, 4]: the cubic reproduces it, so each mode's continuation is known exactly.
        double[] xs = { 0, 1, 2, 3, 4 };
        // Clamp holds the end values, 16 above and 0 below, with no slope. Linear extends the end
        // tangents: 16 + 8·2 = 32 with slope 8, and 0 below. Native keeps x², giving 36 and 12 at
        // 6, and 4 and −4 at −2.
        var s = CubicBSplineNd.Fit(new[] { xs }, xs.Select(x => x * x).ToArray(), 3, edge);
        Span<Dual> o = stackalloc Dual[1];
        s.Evaluate(new[] { Dual.Seed(6) }, o);
        Assert.Equal(at6, o[0].V, 9);
        Assert.Equal(slope6, o[0].D, 9);
        s.Evaluate(new[] { Dual.Seed(-2) }, o);
        Assert.Equal(atMinus2, o[0].V, 9);
        Assert.Equal(slopeMinus2, o[0].D, 9);
    }

    [Fact]
    public void Spline_ShortAxes_DropToLowerDegree()
    {
        // Two points give a straight line, one point a constant along its axis.
        var s = CubicBSplineNd.Fit(new[] { new[] { 0.0, 2.0 }, new[] { 7.0 } }, new[] { 1.0, 5.0 }, 3, EdgeMode.Native);
        Span<double> o = stackalloc double[1];
        s.Evaluate(new[] { 0.5, 100.0 }, o);
        Assert.Equal(2.0, o[0], 12);
        // Values 0, 1, 9 at 0, 1, 3 fit x² exactly, so x = 2 gives 4.
        var q = CubicBSplineNd.Fit(new[] { new[] { 0.0, 1.0, 3.0 } }, new[] { 0.0, 1.0, 9.0 }, 3, EdgeMode.Native);
        q.Evaluate(new[] { 2.0 }, o);
        Assert.Equal(4.0, o[0], 12);     // three points: the quadratic x²
    }

    [Fact]
    public void Spline_RejectsBadGrids()
    {
        // Three knots but two values.
        Assert.Throws<ArgumentException>(() => CubicBSplineNd.Fit(new[] { new[] { 0.0, 1, 2 } }, new[] { 1.0, 2 }, 3, EdgeMode.Linear));
        // The knots are not increasing.
        Assert.Throws<ArgumentException>(() => CubicBSplineNd.Fit(new[] { new[] { 0.0, 2, 1 } }, new[] { 1.0, 2, 3 }, 3, EdgeMode.Linear));
        // The axis is empty.
        Assert.Throws<ArgumentException>(() => CubicBSplineNd.Fit(new[] { Array.Empty<double>() }, new[] { 1.0 }, 3, EdgeMode.Linear));
    }

    [Fact]
    public void AeroTable_LooksUpOverMachAndAlpha_AndHoldsPastTheMachGrid()
    {
        double[] mach = { 0.3, 0.8, 1.2, 2.0, 4.0 }, alphaDeg = { 0, 45, 90, 135, 180 };
        double Cd(double m, double aDeg) => 0.3 + 0.2 * m - 0.03 * m * m + 0.5 * Math.Sin(aDeg * Math.PI / 180);
        // Values are Mach-major with alpha inner, which matches the table's layout.
        var values = mach.SelectMany(m => alphaDeg.Select(a => Cd(m, a))).ToArray();
        var table = new AeroTable(mach, alphaDeg, values);

        // The alpha knots are given in degrees, but lookups take radians: 180° gives π.
        Assert.Equal(Math.PI, table.AlphaMaxRad, 12);
        Assert.Equal(0.3, table.MachMin);
        Assert.Equal(4.0, table.MachMax);
        // At a knot the fit returns the sample exactly.
        Assert.Equal(Cd(1.2, 90), table.Cd(1.2, Math.PI / 2), 12);
        // Between knots the spline follows the smooth coefficient closely.
        Assert.Equal(Cd(1.6, 60), table.Cd(1.6, 60 * Math.PI / 180), 5e-3);
        // The Dual form agrees in value, and its slope matches a central difference.
        var d = table.Cd(Dual.Seed(1.6), new Dual(1.0, 0));
        Assert.Equal(table.Cd(1.6, 1.0), d.V, 12);
        Assert.Equal((table.Cd(1.6001, 1.0) - table.Cd(1.5999, 1.0)) / 0.0002, d.D, 6);
        // Past the grid's Mach ends the coefficient holds, with no slope.
        Assert.Equal(table.Cd(4.0, 1.0), table.Cd(9.0, 1.0), 12);
        Assert.Equal(0, table.Cd(Dual.Seed(9.0), new Dual(1.0, 0)).D);
    }

    [Fact]
    public void BodyAeroTable_DualCoefficients_MatchThePlainLookupAndItsSlopes()
    {
        double[] mach = { 0.5, 1.0, 2.0, 3.0 }, a = { -20, -10, 0, 10, 20 }, b = { -10, 0, 10 };
        var c = new List<double>();
        foreach (double m in mach)
            foreach (double al in a)
                foreach (double be in b)
                {
                    // Each node holds three coefficients: x depends on Mach only, y on beta, and z
                    // on alpha. Seeding alpha therefore gives x a zero slope.
                    c.Add(-0.5 - 0.1 * m); c.Add(0.02 * be + 0.001 * m * be); c.Add(0.04 * al - 0.0005 * al * al);
                }
        var t = new BodyAeroTable(mach, a, b, c.ToArray(), noseFirst: true);

        double m0 = 1.7, a0 = 0.12, b0 = -0.05, h = 1e-5;
        t.Coefficients(m0, a0, b0, out double px, out double py, out double pz);
        // Seeded along the angle of attack only.
        t.Coefficients(new Dual(m0, 0), Dual.Seed(a0), new Dual(b0, 0), out Dual dx, out Dual dy, out Dual dz);
        Assert.Equal(px, dx.V, 14);
        Assert.Equal(py, dy.V, 14);
        Assert.Equal(pz, dz.V, 14);
        t.Coefficients(m0, a0 + h, b0, out _, out _, out double zp);
        t.Coefficients(m0, a0 - h, b0, out _, out _, out double zm);
        Assert.Equal((zp - zm) / (2 * h), dz.D, 6);
        Assert.Equal(0, dx.D, 9);
    }

    [Fact]
    public void AeroMomentMove_MovedTable_AddsTheLeverOfTheForce()
    {
        double[] mach = { 0.5, 2.0 }, a = { -10, 0, 10 }, b = { 0 };
        // Three coefficients per node over 2 × 3 × 1 nodes make 18 values.
        double[] force = { -1, 0, 0.5, -1.2, 0, 0, -1, 0, -0.5, -2, 0.1, 0.4, -2.2, 0, 0, -2, -0.1, -0.4 };
        var moment = new double[force.Length];
        var f = new BodyAeroTable(mach, a, b, force, noseFirst: true);
        // The moment table is all zero, so the moved moments are only the force's lever. The
        // expected values match r × F with r = (2, 0, 0), divided by 4: (0, −2fz, 2fy)/4.
        var mv = AeroMomentMove.Moved(f, new BodyAeroTable(mach, a, b, moment, noseFirst: true), 2, 0, 0, 4);
        // Moved can return null, hence the check and the ! that follows.
        Assert.NotNull(mv);
        f.Coefficients(1.1, 0.07, 0, out double fx, out double fy, out double fz);
        mv!.Coefficients(1.1, 0.07, 0, out double mx, out double my, out double mz);
        Assert.Equal(0, mx, 12);
        Assert.Equal(-2 * fz / 4, my, 12);
        Assert.Equal(2 * fy / 4, mz, 12);
    }
}
