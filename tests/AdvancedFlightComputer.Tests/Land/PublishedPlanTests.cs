using AdvancedFlightComputer.Api;
using AdvancedFlightComputer.Guidance.Gfold;
using AdvancedFlightComputer.Tests.Core;
using KSA;
using static AdvancedFlightComputer.Api.PlannedTrajectoryLayout;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>The public API beside the landing modes: the plans they publish and the contacts other mods report.</summary>
[Collection(GameHostCollection.Name)]
public class PublishedPlanTests
{
    // A small lander 600 m over the site in G-FOLD's (up, east, north) frame, coming down at 30 m/s.
    private static GfoldTrajectory Plan()
    {
        var p = new GfoldParams
        {
            R0 = [600, 120, -80], V0 = [-30, 5, 0], Rf = [0, 0, 0], Vf = [0, 0, 0],
            R1 = 0.3 * 16573, R2 = 0.8 * 16573, Alpha = 1.0 / (225 * 9.80665),
            WetMass = 1905, FuelMass = 400, GravityMag = 3.71, GlideSlopeDeg = 5, PointingDeg = 90, VMax = 200,
        };
        return GfoldPlanner.SolveMinFuel(p, 25, 12, p.Rf, false, new GfoldOptions { SolveTimeLimitS = 0 });
    }

    private static readonly Header Site = new(0, 0, FlagOpenLoop, 10, 10, GameHost.Radius, 0, 0, 0,
        (GameHost.Radius, 0, 0), (0, 1, 0), (0, 0, 1), (1, 0, 0), (0, 0, 0));

    private static void At(double seconds) => Universe.Start(Universe.CurrentSystem!, new UniverseTime(seconds));

    [Fact]
    public void PublishedGfoldPlan_ReadsBackWithHeader_UntilStaleOrWithdrawn()
    {
        using var host = new GameHost(loadMod: false);
        var plan = Plan();
        Assert.True(plan.IsUsable, plan.Status.ToString());
        At(10);

        Assert.True(PlannedTrajectoryPublisher.ConfirmGfold(host.Vehicle, plan, 10, 10, Site));
        var read = PlannedTrajectories.Get(host.Vehicle).Span;

        Assert.True(IsReadable(read));
        Assert.Equal(SourceGfold, read[HSource]);
        Assert.Equal(plan.Nodes, read[HCount]);
        Assert.Equal(FlagOpenLoop, (int)read[HFlags]);   // no attitude or planner acceleration columns given
        Assert.Equal(10 + plan.TimeOfFlight, read[HValidUntil], 6);
        int last = HeaderLength + Stride * (plan.Nodes - 1);
        Assert.Equal(plan.Position[0], read[HeaderLength + SPosition + 2]);   // up is the third ENU slot
        Assert.Equal(plan.Position[1], read[HeaderLength + SPosition]);       // east the first
        Assert.Equal(0, read[last + SPosition + 2], 2);                      // ends on the site
        Assert.True(double.IsNaN(read[HeaderLength + SNose]));
        double id = read[HPlanId];

        // Confirming the same plan only restamps it; a plan confirmed more than StaleAfterS ago reads empty.
        At(10.4);
        PlannedTrajectoryPublisher.ConfirmGfold(host.Vehicle, plan, 10, 10.4, Site);
        At(10.8);
        Assert.Equal(id, PlannedTrajectories.Get(host.Vehicle).Span[HPlanId]);
        At(11.0);
        Assert.True(PlannedTrajectories.Get(host.Vehicle).IsEmpty);

        PlannedTrajectoryPublisher.ConfirmGfold(host.Vehicle, plan, 10, 11.0, Site);
        Assert.False(PlannedTrajectories.Get(host.Vehicle).IsEmpty);
        PlannedTrajectoryPublisher.Withdraw(host.Vehicle);
        Assert.True(PlannedTrajectories.Get(host.Vehicle).IsEmpty);
    }

    [Fact]
    public void PackRefusesBrokenTimeGrid()
    {
        double[] r = new double[6], v = new double[6];
        Assert.Null(Pack(Site, [1, 1], r, v, null, null, null, [10, 9]));       // time must rise
        Assert.Null(Pack(Site, [1, 2], r, v, null, null, null, [10, 0]));       // mass must be positive
        Assert.Null(Pack(Site, [1], r, v, null, null, null, [10]));             // two samples at least
        Assert.NotNull(Pack(Site, [1, 2], r, v, null, null, null, [10, 9]));
    }

    [Fact]
    public void ReportedWaveOff_HoldsForItsSpan_UntilConsumed()
    {
        using var host = new GameHost(loadMod: false);
        At(100);
        ExternalContact.Report(host.Vehicle, ExternalContact.WaveOff, 2);
        ExternalContact.Report(host.Vehicle, 99, 2);   // unknown kind: dropped
        Assert.True(ExternalContact.IsWaveOff(host.Vehicle));
        Assert.False(ExternalContact.IsHeld(host.Vehicle));
        At(102.5);
        Assert.False(ExternalContact.IsWaveOff(host.Vehicle));

        ExternalContact.Report(host.Vehicle, ExternalContact.WaveOff, 60);   // capped at MaxValidForS
        At(102.5 + ExternalContact.MaxValidForS + 0.1);
        Assert.False(ExternalContact.IsWaveOff(host.Vehicle));

        ExternalContact.Report(host.Vehicle, ExternalContact.WaveOff, 2);
        ExternalContact.ConsumeWaveOff(host.Vehicle);
        Assert.False(ExternalContact.IsWaveOff(host.Vehicle));
    }
}
