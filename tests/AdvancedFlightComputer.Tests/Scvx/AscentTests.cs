/*
 * Tests the booster-return guidance and the ascent dynamics' linearisation against Earth's
 * gravity, radius and rotation rate. A probe oracle first flies the unpowered arc from a fixed
 * separation state to find where it lands; a site 100 km short of that point then gives the
 * boostback search a real correction to make. The same site drives the whole-track test, which
 * reads separation from the last node of stage 0 in an ascent solution. The last test checks the
 * analytic Jacobians column by column against central differences of the right-hand side.
 */
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.Ascent;

namespace AdvancedFlightComputer.Tests.Scvx;

public class AscentTests
{
    private const double Mu = 3.986004418e14, R = 6.371e6, Omega = 7.2921159e-5;

    private static AeroTable ConstantCd(double cd)
    {
        double[] mach = { 0, 1, 5, 10 }, alpha = { 0, 60, 120, 180 };
        // A flat 4 × 4 table with every entry set to cd, so drag does not vary with Mach or angle
        // of attack.
        return new AeroTable(mach, alpha, Enumerable.Repeat(cd, mach.Length * alpha.Length).ToArray());
    }

    private static AscentRecovery Recovery(double[] site) => new()
    {
        Stage = 0, InitialReserveKg = 20000, BoosterDryKg = 25000, ExhaustVelocity = 3000,
        SiteCci = site, ReferenceArea = 10, Drag = ConstantCd(1.0), Air = ExponentialAtmosphere.Earth,
    };

    // The booster's state at separation, 150 s into the plan.
    private static readonly double[] SepR = { R + 70000, 0, 0 }, SepV = { 900, 1800, 0 };
    private const double TSep = 150;

    /// <summary>The site 100 km short of where the unpowered arc comes down, on the surface.</summary>
    private static double[] SiteShortOfTheArc()
    {
        // The site passed here is only a placeholder, since this oracle is used just to walk the
        // unpowered arc to its fall point.
        var probe = new BoostbackOracle(Mu, R, Omega, Recovery(new double[] { R, 0, 0 }));
        Assert.True(probe.Path(SepR, SepV, TSep, null, new List<double>(), new List<double>(), out var fall));
        // Keeping the latitude, the longitude is moved back by the arc angle 100 km / R, about
        // 0.0157 rad or 0.9 degrees.
        double lon = Math.Atan2(fall[1], fall[0]) - 100000.0 / R, lat = Math.Asin(fall[2] / R);
        return new[] { R * Math.Cos(lat) * Math.Cos(lon), R * Math.Cos(lat) * Math.Sin(lon), R * Math.Sin(lat) };
    }

    private static double Distance(double[] a, double[] b) =>
        Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));

    [Fact]
    public void Boostback_ForABoosterArc_FindsTheImpulseThatLandsOnTheSite()
    {
        var site = SiteShortOfTheArc();
        var oracle = new BoostbackOracle(Mu, R, Omega, Recovery(site));
        var dv = new double[3];

        // On failure, the oracle's LastFailure becomes the assertion message.
        Assert.True(oracle.Boostback(SepR, SepV, TSep, dv, out double dvMag, out double miss), oracle.LastFailure);
        Assert.True(miss <= BoostbackOracle.MissToleranceM);
        Assert.True(dvMag > 50 && dvMag < 1500);
        // The mass the impulse costs, read straight from its magnitude, must match the mass
        // Evaluate reports for the found vector, to 6 places.
        Assert.Equal(oracle.RequiredKg(dvMag), oracle.Evaluate(SepR, SepV, TSep, dv, false).RequiredKg, 6);
    }

    [Fact]
    public void Compute_FromAnAscentSolution_DrawsTheBoostedTrackOntoTheSite()
    {
        var site = SiteShortOfTheArc();
        var recovery = Recovery(site);
        // Two stages; the recovered stage's last node is the separation state.
        var s = new AscentSolution
        {
            Nodes = 3, Time = new[] { 0.0, 75, TSep },
            Position = new[] { R, 0, 0, R + 20000, 0, 0, SepR[0], SepR[1], SepR[2] },
            Velocity = new[] { 0.0, 465, 0, 500, 900, 0, SepV[0], SepV[1], SepV[2] },
            Throttle = new double[9], DynamicPressure = new double[3], QAlpha = new double[3],
            NodeStage = new[] { 0, 0, 0 }, BurnTime = new[] { 150.0, 300.0 },
        };

        // Position and velocity are flattened as xyz per node, and the last node of stage 0 is the
        // separation state.
        var track = BoosterReturn.Compute(Mu, R, Omega, recovery, BoosterReturnMode.Site, s);

        Assert.True(track.Ok, track.Note);
        Assert.Equal(3 * track.Points, track.Ground.Length);
        Assert.Equal(TSep, track.Time[0]);
        Assert.True(track.BoostbackDv > 0);
        // The walked arc comes down where the boostback search aimed it.
        Assert.True(Distance(track.Impact, site) < 50.0);
        // The final ground point, the last three entries, is the impact itself.
        Assert.Equal(track.Impact, track.Ground[^3..]);
    }

    [Fact]
    public void Compute_WithoutTheStageInThePlan_Fails()
    {
        // Every node is in stage 1, so stage 0, the recovered one, has no separation node.
        var s = new AscentSolution { Nodes = 2, Time = new[] { 0.0, 10 }, Position = new double[6], Velocity = new double[6], NodeStage = new[] { 1, 1 }, BurnTime = new[] { 5.0, 10 } };
        var track = BoosterReturn.Compute(Mu, R, Omega, Recovery(new double[] { R, 0, 0 }), BoosterReturnMode.Expendable, s);
        Assert.False(track.Ok);
        Assert.Equal("no separation in the plan", track.Note);
        Assert.True(double.IsNaN(track.BoostbackDv));
    }

    [Fact]
    public void Linearize_MatchesCentralDifferencesOfTheRightHandSide()
    {
        var p = new AscentProblem
        {
            Mu = Mu, BodyRadius = R, Omega = Omega, R0 = new[] { R, 0.0, 0 }, V0 = new[] { 0.0, 465, 0 }, M0 = 2e5,
            Stages = new[] { new AscentStage { PropellantMass = 1e5, JettisonMass = 1e4, LiquidThrust = 3e6, LiquidMassFlow = 900, ReferenceArea = 10 } },
            Atmosphere = new KsaAscentAtmosphere(ExponentialAtmosphere.Earth, ConstantCd(0.4)),
            GroundRadius = R, TargetRadius = R + 2e5, TargetSpeed = 7800, PlaneNormal = new[] { 0.0, 0, 1 },
        };
        var dyn = new AscentDynamics(p, new[] { 0 }, new[] { 10.0 });
        // The state is position, velocity and mass (7 values), and the control has 3 components.
        double[] x = { R + 12000, 300, -200, 250, 900, 40, 1.5e5 }, u = { 0.7, 0.6, 0.1 };
        double[] f = new double[7], a = new double[49], b = new double[21], w = new double[3], jwx = new double[21], jwu = new double[9], jq = new double[7];
        dyn.Linearize(x, u, 0, f, a, b, w, jwx, jwu, out double q, jq, 0, default);
        Assert.True(q > 0);

        double[] F(double[] xx, double[] uu)
        {
            double[] ff = new double[7];
            // Fresh buffers for the other outputs, so that only f is compared.
            dyn.Linearize(xx, uu, 0, ff, new double[49], new double[21], new double[3], new double[21], new double[9], out _, new double[7], 0, default);
            return ff;
        }
        // The steps are 1 m for position, 0.01 m/s for velocity and 1 kg for mass.
        double[] hx = { 1, 1, 1, 0.01, 0.01, 0.01, 1 };
        for (int j = 0; j < 7; j++)
        {
            var xp = (double[])x.Clone(); xp[j] += hx[j];
            var xm = (double[])x.Clone(); xm[j] -= hx[j];
            double[] fp = F(xp, u), fm = F(xm, u);
            for (int i = 0; i < 7; i++)
                Assert.Equal((fp[i] - fm[i]) / (2 * hx[j]), a[j * 7 + i], 1e-6 * (1 + Math.Abs(a[j * 7 + i])));
        }
        for (int j = 0; j < 3; j++)
        {
            var up = (double[])u.Clone(); up[j] += 1e-5;
            var um = (double[])u.Clone(); um[j] -= 1e-5;
            double[] fp = F(x, up), fm = F(x, um);
            for (int i = 0; i < 7; i++)
                Assert.Equal((fp[i] - fm[i]) / 2e-5, b[j * 7 + i], 1e-4 * (1 + Math.Abs(b[j * 7 + i])));
        }
    }
}
