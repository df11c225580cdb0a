using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

namespace AdvancedFlightComputer.Tests.Scvx;

public class BellyflopTests
{
    private const double Mu = 3.986004418e14, R = 6.371e6;

    /// <summary>A flat plate: a normal force on the belly against the flow through it, and a little skin drag.</summary>
    private static BellyflopModel Model() => new()
    {
        Mu = Mu, BodyRadius = R,
        Density = h => 1.225 * Math.Exp(-h / 8000.0),
        SpeedOfSound = 320.0,
        Mass = 50000.0, ReferenceArea = 100.0,
        Coefficients = (double m, double a, double b, out double cn, out double cs, out double cb) =>
        {
            double ta = Math.Tan(a), tb = Math.Tan(b), n = Math.Sqrt(ta * ta + tb * tb + 1);
            cn = -0.1 * ta / n; cs = -0.1 * tb / n; cb = -1.2 / n - 0.1 / n;
        },
        BearingX = 1.0, BearingY = 0.0,
    };

    private static BellyflopConfig Config() => new() { Nodes = 8, SubSteps = 2, ColdIterations = 30, TargetAltitude = 1000.0 };

    [Fact]
    public void Solve_FromAFallingState_PlansOntoTheSite()
    {
        var model = Model();
        var cfg = Config();
        // The site lies 300 m beyond where the fall lands with the belly square to the flow.
        double speed = Math.Sqrt(40 * 40 + 100 * 100), gamma = Math.Atan2(-100, 40);
        double reach = BellyflopPlanner.FallRange(model, cfg, 5000, speed, gamma, 0.0);
        double[] x0 = { -(reach + 300.0), 0, 5000, 40, 0, -100 };

        var result = new BellyflopPlanner().Solve(model, cfg, x0, 100.0, 0, 0, 0, null);

        Assert.Equal("", result.Why);
        Assert.NotNull(result.Plan);
        Assert.True(result.Plan.Converged);
        Assert.True(result.Plan.MissM <= cfg.GateMissM);
        // Flying the plan from the same state ends on the site as well.
        Assert.True(BellyflopPlanner.ShotMiss(model, cfg, x0, 100.0, 0, 0, 0, result.Plan) <= cfg.GateMissM);
    }

    [Fact]
    public void Solve_FromAHandOverFarUpstream_PlansOntoTheSite()
    {
        // 37 km up at 1700 m/s, 3 deg down, the site 100 km ahead (the belly square to the flow
        // falls 59 km short): each pass's subproblem must solve at its full trust region.
        var model = Model();
        var cfg = new BellyflopConfig();
        double speed = 1700, gamma = -3 * Math.PI / 180;
        double[] x0 = { -100_000, 0, 37_000, speed * Math.Cos(gamma), 0, speed * Math.Sin(gamma) };

        var result = new BellyflopPlanner().Solve(model, cfg, x0, 0, 0, 0, 0, null);

        Assert.Equal("", result.Why);
        Assert.True(result.Plan!.MissM <= cfg.GateMissM);
    }

    [Fact]
    public void Solve_AtOrUnderTheTargetAltitude_Refuses()
    {
        var result = new BellyflopPlanner().Solve(Model(), Config(), new double[] { 0, 0, 900, 10, 0, -50 }, 0, 0, 0, 0, null);
        Assert.Null(result.Plan);
        Assert.Equal("at or under the target altitude", result.Why);
    }

    [Fact]
    public void Axes_OfAnAirstreamAlmostAlongTheBearing_LiftUpWhetherItSinksOrClimbsAFraction()
    {
        // Far from the site its frame's up leans back, so level flight there climbs a little in it.
        var model = Model();
        Assert.True(model.Axes(new double[] { -100000, 0, 30000, 2000, 0, -1 }, 0, 0, 0, out V3 sinking, out _, out _, out _));
        Assert.True(model.Axes(new double[] { -100000, 0, 30000, 2000, 0, 1 }, 0, 0, 0, out V3 climbing, out _, out _, out _));
        Assert.True(sinking.Z > 0.99 && climbing.Z > 0.99);
    }

    [Fact]
    public void AnglesOf_ReadsBackTheAttitudeTheModelFlies()
    {
        // At a commanded alpha and beta the airstream reads (tan α, tan β, 1) on the body's axes,
        // so the angles of the velocity on the model's lift-side axes give them back.
        var model = Model();
        double[] x = { 0, 0, 3000, 30, 10, -90 };
        Assert.True(model.Axes(x, 0, 0, 0, out V3 lift, out V3 side, out V3 drag, out double speed));
        Assert.Equal(Math.Sqrt(30 * 30 + 10 * 10 + 90 * 90), speed, 9);
        Assert.Equal(0, V3.Dot(lift, drag), 12);
        Assert.Equal(0, V3.Dot(side, lift), 12);
        var (a, b) = BellyflopModel.AnglesOf(new V3(x[3], x[4], x[5]), lift, side, drag * -1.0);
        Assert.Equal(0, a, 9);
        Assert.Equal(0, b, 9);
    }
}
