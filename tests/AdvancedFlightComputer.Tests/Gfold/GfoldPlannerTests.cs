/*
 * Tests the minimum-fuel landing planner on one lander setup, in two parts. The fixed-time solve
 * must reach the target, keep thrust within its band, stay inside the glide-slope cone, and report
 * fuel that matches its own thrust profile. The time search must settle on a time of flight that
 * neither neighbour one second away beats, and report each improving result through its callback.
 * A pre-cancelled token or a zero final argument must give an incomplete search with no
 * trajectory.
 */
using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Gfold;

namespace AdvancedFlightComputer.Tests.Gfold;

public class GfoldPlannerTests
{
    // A small lander over a Mars-like body: 2 km up, 100 m/s down, a few hundred metres off.
    private static GfoldParams Lander(double thrustN = 16573) => new()
    {
        R0 = [2000, 450, -300], V0 = [-100, 20, 0], Rf = [0, 0, 0], Vf = [0, 0, 0],
        R1 = 0.3 * thrustN, R2 = 0.8 * thrustN, Alpha = 1.0 / (225 * 9.80665),
        WetMass = 1905, FuelMass = 400, GravityMag = 3.71, GlideSlopeDeg = 5, PointingDeg = 90, VMax = 200,
    };

    private static readonly GfoldOptions NoLimit = new() { SolveTimeLimitS = 0 };

    [Fact]
    public void SolveMinFuel_LandsOnTarget_ThrustInBand_MassFalls()
    {
        var p = Lander();
        var tr = GfoldPlanner.SolveMinFuel(p, 50, 30, p.Rf, false, NoLimit);

        Assert.True(tr.IsUsable, tr.Status.ToString());
        // Positions, velocities and thrust accelerations are flat arrays of three values per node,
        // so last is the start of the final node's triple; with 30 nodes it is 87.
        int n = tr.Nodes, last = 3 * (n - 1);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(p.R0[i], tr.Position[i], 3);
            Assert.Equal(p.Rf[i], tr.Position[last + i], 2);
            Assert.Equal(p.Vf[i], tr.Velocity[last + i], 2);
        }
        Assert.Equal(p.WetMass, tr.Mass[0], 3);
        for (int k = 0; k < n; k++)
        {
            double ax = tr.ThrustAccel[3 * k], ay = tr.ThrustAccel[3 * k + 1], az = tr.ThrustAccel[3 * k + 2];
            double thrust = tr.Mass[k] * Math.Sqrt(ax * ax + ay * ay + az * az);
            // The band is slightly widened: 1% below R1 and 0.1% above R2, which for the default
            // 16573 N engine gives roughly 4922 N to 13272 N.
            Assert.InRange(thrust, p.R1 * 0.99, p.R2 * 1.001);
            // The first component of each triple is treated as height here, so this thrust must
            // not push toward the ground.
            Assert.True(ax >= -1e-6, $"thrust points down at node {k}");
            if (k > 0) Assert.True(tr.Mass[k] < tr.Mass[k - 1], $"mass grows at node {k}");
            // Inside the glide-slope cone about the target.
            double side = Math.Sqrt(tr.Position[3 * k + 1] * tr.Position[3 * k + 1] + tr.Position[3 * k + 2] * tr.Position[3 * k + 2]);
            // At 5 degrees, tan is about 0.0875, so a node 2000 m high may sit up to about 22860 m
            // sideways.
            Assert.True(side <= tr.Position[3 * k] / Math.Tan(5 * Math.PI / 180) + 1e-3, $"outside the cone at node {k}");
        }
        // The mass burnt is what the thrust asks for: alpha times the thrust integral.
        double burnt = 0, dt = tr.TimeOfFlight / (n - 1);
        // Trapezoid rule over the n-1 equal steps, using the thrust magnitudes from the helper
        // below.
        for (int k = 0; k < n - 1; k++)
            burnt += 0.5 * dt * p.Alpha * (Thrust(tr, k) + Thrust(tr, k + 1));
        Assert.Equal(burnt, tr.FuelUsed, burnt * 0.02);
        Assert.True(tr.FuelUsed < p.FuelMass);
    }

    private static double Thrust(GfoldTrajectory tr, int k)
    {
        double ax = tr.ThrustAccel[3 * k], ay = tr.ThrustAccel[3 * k + 1], az = tr.ThrustAccel[3 * k + 2];
        return tr.Mass[k] * Math.Sqrt(ax * ax + ay * ay + az * az);
    }

    [Theory]
    [InlineData(5000.0, 50.0)]   // full thrust below the weight: it cannot stop
    [InlineData(16573.0, 20.0)]  // too short a time to shed 100 m/s and 2 km
    public void SolveMinFuel_NoPath_ReportedInfeasible(double thrustN, double timeOfFlight)
    {
        // With 5000 N, R2 is 4000 N, while the weight is 1905 kg times 3.71, about 7068 N, so even
        // full thrust cannot stop the fall.
        var p = Lander(thrustN);
        var tr = GfoldPlanner.SolveMinFuel(p, timeOfFlight, 20, p.Rf, false, NoLimit);

        Assert.False(tr.IsUsable);
        Assert.Equal(ConicStatus.PrimalInfeasible, tr.Status);
        Assert.Equal(double.PositiveInfinity, tr.FuelUsed);
    }

    [Fact]
    public void SearchMinFuel_FindsTheLeastFuelTime_AndPreviewsEachBetterOne()
    {
        var p = Lander();
        var previews = new List<GfoldPlanner.SearchResult>();
        // Uses 15 nodes, starts at 60 s with a 10 s half window and 0.5 s steps, limited to 5 to
        // 120 s; previews records each result passed to the callback.
        var res = GfoldPlanner.SearchMinFuel(p, 15, halfWindowS: 10, step: 0.5, minTime: 5, maxTime: 120,
            NoLimit, initialTime: 60, 30.0, CancellationToken.None, previews.Add);

        Assert.True(res.Complete);
        Assert.NotNull(res.Trajectory);
        Assert.Equal(res.TimeOfFlight, res.Trajectory!.TimeOfFlight);
        // The start window 50-70 s holds no minimum: the search slides down past it.
        Assert.InRange(res.TimeOfFlight, 5, 50);
        foreach (double dt in new[] { -1.0, 1.0 })
        {
            // A neighbour one second away may fail to solve, but if it solves it must not use less
            // fuel than the reported minimum.
            var near = GfoldPlanner.SolveMinFuel(p, res.TimeOfFlight + dt, 15, p.Rf, false, NoLimit);
            Assert.True(!near.IsUsable || near.FuelUsed >= res.FuelUsed - 1e-3);
        }
        Assert.NotEmpty(previews);
        Assert.All(previews, c => Assert.False(c.Complete));
        // Each preview must use strictly less fuel than the one before, and the last preview must
        // match the final result.
        for (int i = 1; i < previews.Count; i++) Assert.True(previews[i].FuelUsed < previews[i - 1].FuelUsed);
        Assert.Equal(res.FuelUsed, previews[^1].FuelUsed);
    }

    [Fact]
    public void SearchMinFuel_CancelledOrOutOfBudget_IsIncomplete()
    {
        var p = Lander();
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        var cancelled = GfoldPlanner.SearchMinFuel(p, 15, 10, 0.5, 5, 120, NoLimit, 60, 30.0, cts.Token, null);
        // One search has a cancelled token; the other has zero as the argument that was 30.0
        // above.
        var spent = GfoldPlanner.SearchMinFuel(p, 15, 10, 0.5, 5, 120, NoLimit, 60, 0.0, CancellationToken.None, null);

        foreach (var r in new[] { cancelled, spent })
        {
            Assert.False(r.Complete);
            Assert.Null(r.Trajectory);
            Assert.Equal(double.PositiveInfinity, r.FuelUsed);
        }
    }
}
