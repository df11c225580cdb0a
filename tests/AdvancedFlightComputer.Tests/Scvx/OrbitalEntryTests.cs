using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

namespace AdvancedFlightComputer.Tests.Scvx;

public class OrbitalEntryTests
{
    private const double Mu = 3.986004418e14, R = 6.371e6;

    private static EntryModel Model() => new()
    {
        BodyRadius = R, Mu = Mu,
        Density = h => 1.225 * Math.Exp(-h / 7200.0),
        SpeedOfSound = _ => 300.0,
        AtmosphereTop = 120000.0,
        DragCoefficient = _ => 1.3,
        LiftToDrag = _ => 0.3,
        Mass = 10000.0, ReferenceArea = 12.0,
    };

    private static (double E0, double[] X0) Start(EntryModel model, double altitudeM = 70000.0)
    {
        double r = 1.0 + altitudeM / R, v = 7000.0 / model.SpeedUnit;
        return (EntryDynamics.Energy(r, v), new[] { r, -1.0 * Math.PI / 180.0, 0.0 });
    }

    [Fact]
    public void Solve_FromAnEntryState_ReachesTheHandOverOnTheAim()
    {
        var model = Model();
        var cfg = new EntryConfig { Nodes = 12, ColdIterations = 40 };
        var (e0, x0) = Start(model);
        // Aim the range to go at the middle of what this state can reach.
        var (shortM, longM) = EntryPlanner.Corridor(model, cfg, e0, x0, 12);
        Assert.True(longM > shortM && shortM > 0);
        x0[2] = 0.5 * (shortM + longM) / R;

        var result = new EntryPlanner().Solve(model, cfg, e0, x0, null);

        Assert.Equal("", result.Why);
        var plan = result.Plan!;
        Assert.True(plan.Converged);
        Assert.True(Math.Abs(plan.TerminalRangeErrorM) <= cfg.GateRangeM);
        // The published reach band brackets the range to go at the start.
        Assert.True(plan.RangeShortM[0] <= x0[2] * R && x0[2] * R <= plan.RangeLongM[0]);
    }

    [Fact]
    public void Solve_PastTheHandOverEnergy_GivesNoPlan()
    {
        var model = Model();
        var cfg = new EntryConfig();
        var result = new EntryPlanner().Solve(model, cfg, EntryPlanner.FinalEnergy(model, cfg) + 1e-3, new[] { 1.01, 0.0, 0.0 }, null);
        Assert.Null(result.Plan);
        Assert.Equal("past the hand-over energy", result.Why);
    }

    [Fact]
    public void Corridor_AStateFlyingLower_ReachesLess()
    {
        // A lower start meets denser air sooner, so both ends of its reach band come in.
        var model = Model();
        var cfg = new EntryConfig();
        var (e0, x0) = Start(model, 80000.0);
        var high = EntryPlanner.Corridor(model, cfg, e0, x0, 12);
        double rLow = 1.0 + 60000.0 / R;
        double eLow = EntryDynamics.Energy(rLow, EntryDynamics.Speed(e0, x0[0]));
        var low = EntryPlanner.Corridor(model, cfg, eLow, new[] { rLow, x0[1], 0.0 }, 12);
        Assert.True(low.Item1 < high.Item1);
        Assert.True(low.Item2 < high.Item2);
    }
}
