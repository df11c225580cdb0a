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

public class EntryTrackerTests
{
    private static EntryModel Model() => new()
    {
        BodyRadius = 6.371e6, Mu = 3.986004418e14, Density = h => 1.225 * Math.Exp(-h / 7200.0), SpeedOfSound = _ => 300.0,
        AtmosphereTop = 120000.0, DragCoefficient = _ => 1.3, LiftToDrag = _ => 0.3, Mass = 10000.0, ReferenceArea = 12.0,
    };

    /// <summary>A plan that holds 20 m/s² of drag, level, at half its lift up (a 60° bank).</summary>
    private static EntryPlan Plan()
    {
        double[] two(double v) => new[] { v, v };
        return new EntryPlan
        {
            E = new[] { 0.5, 0.9 }, R = two(1.01), Gamma = two(0), S = two(0.1), U = two(0.15), DragMs2 = two(20), SpeedMs = two(5000),
            AltitudeM = two(60000), HdotMs = two(0), Mach = two(15), LiftToDrag = two(0.3), DragMaxMs2 = two(40), DragMinMs2 = two(5),
            FloorAltitudeM = two(40000), RangeShortM = two(0), RangeLongM = two(1e6), BodyRadius = 6.371e6,
        };
    }

    [Fact]
    public void Update_AboveTheAir_HoldsLiftUpUntilTheDragTakesHold()
    {
        var cfg = new EntryConfig { EngageInAtmosphere = false, StartDrag = 0.5 };
        var t = new EntryTracker(Model(), cfg);
        var o = t.Update(Plan(), 0.7, 0.1, 0, 5000, 130000, 0, 1.0);
        Assert.False(o.Engaged);
        Assert.True(o.LiftUp);
        // The measured drag is smoothed: one second of 1 m/s² does not reach 0.5 m/s² yet.
        Assert.False(t.Update(Plan(), 0.7, 1.0, 0, 5000, 130000, 0, 1.0).Engaged);
        // Once reached the drag latches the tracker even as it drops back.
        Assert.True(t.Update(Plan(), 0.7, 3.0, 0, 5000, 130000, 0, 1.0).Engaged);
        Assert.True(t.Update(Plan(), 0.7, 0.1, 0, 5000, 130000, 0, 1.0).Engaged);
    }

    [Theory]
    [InlineData(25.0, true)]   // more drag than planned: too low, so more lift up
    [InlineData(15.0, false)]  // less drag than planned: too high, so less lift up
    public void Update_TracksTheDragError(double drag, bool moreLift)
    {
        var t = new EntryTracker(Model(), new EntryConfig());
        var o = t.Update(Plan(), 0.7, drag, 0, 5000, 60000, 0, 1.0);
        Assert.True(o.Engaged);
        Assert.Equal(moreLift, o.UCmd > o.URef);
        Assert.True(Math.Abs(o.UCmd - o.URef) <= new EntryConfig().FeedbackShare * 0.3 + 1e-12);
    }

    [Theory]
    [InlineData(-0.2, true)]   // the site has drifted out of the band on the side the lift turns from
    [InlineData(-0.01, false)] // still inside the band
    [InlineData(0.2, false)]   // out of the band, but the lift already turns toward it
    public void Update_ReversesTheBankOnlyOutsideTheBandOnTheWrongSide(double headingError, bool reverses)
    {
        var t = new EntryTracker(Model(), new EntryConfig());
        var o = t.Update(Plan(), 0.7, 20, 0, 5000, 60000, headingError, 1.0);
        Assert.Equal(reverses ? 1 : 0, t.Reversals);
        Assert.Equal(reverses ? -1.0 : 1.0, o.Side);
        Assert.Equal(reverses, o.Reversing);
    }

    [Fact]
    public void Trim_PicksTheZeroNearestThePreferredAngle()
    {
        double[] mach = { 2, 10 }, alpha = { 30, 40, 50, 60, 70 };
        // Moment zeros at 35°, 55° and 65° in the first row, none in the second (least at 50°).
        var cm = new double[,] { { 1, -1, -1, 1, -1 }, { 3, 2, 1, 2, 3 } };
        var cd = new double[,] { { 1, 1.2, 1.4, 1.6, 1.8 }, { 1, 1, 1, 1, 1 } };
        var cl = new double[,] { { 0.3, 0.3, 0.3, 0.3, 0.3 }, { 0.5, 0.5, 0.5, 0.5, 0.5 } };
        var trim = EntryTrim.Solve(mach, alpha, cm, cd, cl, 63);
        Assert.Equal(65, trim.AlphaDeg[0], 9);
        Assert.Equal(50, trim.AlphaDeg[1], 9);
        Assert.Equal(0.3 / 1.7, trim.LiftToDragAt(2), 9);
        Assert.Equal(0.5 * (65 + 50), trim.AlphaDegAt(6), 9);
        Assert.Equal(35, EntryTrim.Solve(mach, alpha, cm, cd, cl, 40).AlphaDeg[0], 9);
    }
}
