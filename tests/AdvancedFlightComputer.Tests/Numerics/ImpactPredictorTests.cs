/*
 * Tests ImpactPredictor and DragCoastSystem. A vacuum arc is compared with a Kepler conic,
 * including the ground point turned back by Earth rotation. The velocity Jacobian and
 * time-of-flight slopes are checked against central differences. Each non-landing ending must
 * report its own status. The drag derivative is checked with both the scalar table and a body-axis
 * table. The Predict helper converts the double start state into Duals with zero derivative and
 * passes a fresh scratch of ScratchLength.
 */
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Tests.Numerics;

public class ImpactPredictorTests
{
    private const double Mu = 3.986004418e14, R = 6.371e6;

    /// <summary>
    /// Four Mach knots times three angle knots make 12 equal values, so Cd is constant. The method
    /// is internal so the boostback tests can reuse it.
    /// </summary>
    internal static AeroTable FlatDrag(double cd) =>
        new(new[] { 0.1, 1.0, 3.0, 8.0 }, new[] { 0.0, 90.0, 180.0 }, Enumerable.Repeat(cd, 12).ToArray());

    private static ImpactPrediction Predict(in DragCoastSystem sys, double[] x0, in ImpactOptions opt)
    {
        Span<Dual> x = stackalloc Dual[6];
        for (int i = 0; i < 6; i++) x[i] = x0[i];
        return ImpactPredictor.Predict(sys, x, opt, new Dual[ImpactPredictor.ScratchLength], Span<double>.Empty);
    }

    // Vacuum arc from (r0, 0, 0) with radial speed vr and tangential speed vt along +y: the conic
    // gives where and when it comes back to radius R.
    private static (double x, double y, double tof) Kepler(double r0, double vr, double vt)
    {
        // h is the specific angular momentum and p = h²/μ the semi-latus rectum. e·cos ν0 = p/r0 −
        // 1 and e·sin ν0 = vr·h/μ give the eccentricity and the starting true anomaly.
        double h = r0 * vt, p = h * h / Mu;
        double ec = p / r0 - 1, es = vr * h / Mu;
        double e = Math.Sqrt(ec * ec + es * es);
        double nu0 = Math.Atan2(es, ec);
        // acos returns a value in [0, π]; taking 2π minus it picks the descending crossing of
        // radius R, after apoapsis.
        double nu1 = 2 * Math.PI - Math.Acos((p / R - 1) / e);
        double a = p / (1 - e * e), n = Math.Sqrt(Mu / (a * a * a));
        double M(double nu)
        {
            // The half-angle relation converts true anomaly to eccentric anomaly, and Kepler's
            // equation then gives mean anomaly.
            double E = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
            double m = E - e * Math.Sin(E);
            // atan returns E in (−π, π), so negative mean anomalies are wrapped into [0, 2π)
            // before the two are subtracted.
            return m < 0 ? m + 2 * Math.PI : m;
        }
        double dth = nu1 - nu0;
        // The impact is returned in the start frame, where the arc stays in the xy plane, together
        // with the mean-anomaly change divided by mean motion.
        return (R * Math.Cos(dth), R * Math.Sin(dth), (M(nu1) - M(nu0)) / n);
    }

    [Fact]
    public void Predict_VacuumArc_MatchesTheConic()
    {
        // 100 km up, 1200 m/s outward and 2500 m/s horizontal: a suborbital arc that falls back.
        double r0 = R + 100e3, vr = 1200, vt = 2500, omega = 7.2921159e-5;
        var sys = new DragCoastSystem { Mu = Mu, OmegaZ = omega, MeanRadius = R };
        var opt = ImpactOptions.Default(R);
        var pred = Predict(sys, new[] { r0, 0, 0, vr, vt, 0 }, opt);
        var (x, y, tof) = Kepler(r0, vr, vt);

        Assert.Equal(ImpactStatus.Impact, pred.Status);
        // Time of flight must agree to 0.01 s and position to 0.5 m.
        Assert.Equal(tof, pred.TimeOfFlight.V, 0.01);
        Assert.Equal(x, pred.Rx.V, 0.5);
        Assert.Equal(y, pred.Ry.V, 0.5);
        Assert.Equal(0, pred.Rz.V, 1e-6);
        // The ground point is the inertial one turned back by the planet's rotation over the flight.
        double th = -omega * pred.TimeOfFlight.V;
        Assert.Equal(x * Math.Cos(th) - y * Math.Sin(th), pred.Fx.V, 0.5);
        Assert.Equal(x * Math.Sin(th) + y * Math.Cos(th), pred.Fy.V, 0.5);
    }

    [Fact]
    public void VelocityJacobian_WithDrag_MatchesFiniteDifferences()
    {
        var sys = new DragCoastSystem
        {
            Mu = Mu, OmegaZ = 7.2921159e-5, MeanRadius = R,
            AreaOverMass = 10.0 / 20000.0, Table = FlatDrag(1.2), Atmosphere = ExponentialAtmosphere.Earth,
        };
        var opt = ImpactOptions.Default(R);
        opt.StepVacuum = opt.StepAir = 1.0;     // one step length, so a perturbation cannot switch steps
        double[] x0 = { R + 60e3, 0, 0, 300, 1500, 100 };
        // dG is 3×3 row-major with dG[3i + j] = ∂ground_i/∂v_j; only dR's first row, the Rx
        // slopes, is checked.
        double[] dG = new double[9], dR = new double[9], dT = new double[3];
        var pred = ImpactPredictor.VelocityJacobian(sys, x0, opt, new Dual[ImpactPredictor.ScratchLength], dG, dR, dT);
        Assert.True(pred.Hit);

        // Velocity is perturbed by ±0.05 m/s per component.
        const double h = 0.05;
        for (int j = 0; j < 3; j++)
        {
            var xp = (double[])x0.Clone(); xp[3 + j] += h;
            var xm = (double[])x0.Clone(); xm[3 + j] -= h;
            var p = Predict(sys, xp, opt);
            var m = Predict(sys, xm, opt);
            double[] fd =
            {
                (p.Fx.V - m.Fx.V) / (2 * h), (p.Fy.V - m.Fy.V) / (2 * h), (p.Fz.V - m.Fz.V) / (2 * h),
            };
            for (int i = 0; i < 3; i++)
                Assert.True(Math.Abs(dG[3 * i + j] - fd[i]) < 1e-3 * (1 + Math.Abs(fd[i])), $"dG[{i},{j}] {dG[3 * i + j]} vs {fd[i]}");
            Assert.Equal((p.TimeOfFlight.V - m.TimeOfFlight.V) / (2 * h), dT[j], 1e-3);
            Assert.Equal((p.Rx.V - m.Rx.V) / (2 * h), dR[j], 1e-2);
        }
    }

    public enum Ending { Escapes, StepCap, BelowSurface, BadOptions, NonFiniteState }

    [Theory]
    [InlineData(Ending.Escapes, ImpactStatus.NoImpactWithinHorizon)]
    [InlineData(Ending.StepCap, ImpactStatus.StepLimit)]
    [InlineData(Ending.BelowSurface, ImpactStatus.StartedBelowSurface)]
    [InlineData(Ending.BadOptions, ImpactStatus.Invalid)]
    [InlineData(Ending.NonFiniteState, ImpactStatus.Invalid)]
    public void Predict_ArcThatDoesNotLand_ReportsWhy(Ending ending, ImpactStatus expected)
    {
        // With no table or atmosphere set, the arc is pure gravity.
        var sys = new DragCoastSystem { Mu = Mu, MeanRadius = R };
        var opt = ImpactOptions.Default(R);
        opt.MaxTime = 600;
        // The base arc starts 200 km up with 500 m/s outward and 2000 m/s horizontal.
        double[] x0 = { R + 200e3, 0, 0, 500, 2000, 0 };
        switch (ending)
        {
            // Escape speed at about 6.57e6 m is near 11 km/s, so 12 km/s outward never returns.
            case Ending.Escapes: x0[3] = 12000; break;
            case Ending.StepCap: opt.MaxSteps = 3; break;
            case Ending.BelowSurface: x0[0] = R - 1; break;
            case Ending.BadOptions: opt.StepVacuum = 0; break;
            case Ending.NonFiniteState: x0[4] = double.NaN; break;
        }
        var pred = Predict(sys, x0, opt);
        Assert.Equal(expected, pred.Status);
        Assert.False(pred.Hit);
        // An escaping arc only climbs, so its lowest altitude is the 200 km start, less 1 m of
        // slack.
        if (ending == Ending.Escapes) Assert.True(pred.MinAltitude >= 200e3 - 1);
    }

    [Fact]
    public void DragCoast_Derivative_IsGravityLessDragAlongTheAirspeed()
    {
        var atm = ExponentialAtmosphere.Earth;
        var sys = new DragCoastSystem
        {
            Mu = Mu, MeanRadius = R, AreaOverMass = 0.01, Table = FlatDrag(0.8), Atmosphere = atm,
        };
        // The state is 5 km up on the x axis moving 250 m/s along y, so drag acts only on dx[4]:
        // −½ρv²·0.8·0.01.
        double h = 5000, v = 250;
        Span<Dual> x = stackalloc Dual[6] { R + h, 0, 0, 0, v, 0 };
        Span<Dual> dx = stackalloc Dual[6];
        sys.Derivative(0, x, dx);
        double r = R + h;
        Assert.Equal(v, dx[1].V, 1e-12);
        Assert.Equal(-Mu / (r * r), dx[3].V, 1e-9);
        Assert.Equal(-0.5 * atm.Density(h) * v * v * 0.8 * 0.01, dx[4].V, 1e-9);

        // In vacuum the same system is gravity only.
        x[0] = R + 300e3;
        sys.Derivative(0, x, dx);
        Assert.Equal(0, dx[4].V, 1e-15);
    }
    [Fact]
    public void DragCoast_BodyAero_SuppliesTheWholeAeroForce()
    {
        // A tail-first body table whose only coefficient is 1.5 along the lead axis; the body
        // axis is the reversed airspeed, so the force is pure drag of coefficient 1.5.
        double[] mach = { 0.1, 2.0 }, a = { -20, 0, 20 }, b = { -20, 0, 20 };
        // There are three coefficients per node over 2 × 3 × 3 = 18 nodes; only the first
        // component is set to 1.5.
        var c = new double[3 * 18];
        for (int i = 0; i < 18; i++) c[3 * i] = 1.5;
        var atm = ExponentialAtmosphere.Earth;
        var sys = new DragCoastSystem
        {
            Mu = Mu, MeanRadius = R, AreaOverMass = 0.01, Table = FlatDrag(0.8), Atmosphere = atm,
            BodyAero = new BodyAeroTable(mach, a, b, c, noseFirst: false), RollRefZ = 1,
        };
        double h = 5000, v = 250;
        Span<Dual> x = stackalloc Dual[6] { R + h, 0, 0, 0, v, 0 };
        Span<Dual> dx = stackalloc Dual[6];
        sys.Derivative(0, x, dx);
        Assert.Equal(-0.5 * atm.Density(h) * v * v * 1.5 * 0.01, dx[4].V, 9);
        // With pure drag along −y there is no z force.
        Assert.Equal(0, dx[5].V, 9);

        // A roll reference along the body axis leaves no frame, so the scalar table applies.
        sys.RollRefZ = 0; sys.RollRefY = 1;
        // After the roll reference changes, the drag must again use the scalar table's 0.8.
        sys.Derivative(0, x, dx);
        Assert.Equal(-0.5 * atm.Density(h) * v * v * 0.8 * 0.01, dx[4].V, 9);
    }
}
