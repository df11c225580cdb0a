/*
 * Checks that each catch-corridor row (funnel wall, keep-out box, upright tilt band and approach
 * speed envelope) holds on the converged 6-DoF solution. For the funnel and keep-out rows, a plain
 * solve comes first and must break the limit. The same config plus a CatchLayout that turns on
 * just that row must then converge inside it. It borrows Craft, Config and State from
 * Scvx6DofSolverTests through the static using. It reads nodes from the flat X array at a stride
 * of 14: position at 0..2, velocity at 3..5, the scalar-first quaternion at 6..9 and mass at 13.
 */
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
using static AdvancedFlightComputer.Tests.SixDof.Scvx6DofSolverTests;

namespace AdvancedFlightComputer.Tests.SixDof;

public class CatchCorridorRowsTests
{
    // A funnel 2 m wide at the catch, opening 0.06 m per metre up to 200 m.
    private static readonly CatchCorridorSpec Spec = new()
    {
        FunnelR0 = 2, FunnelS0 = 0.06, FunnelNeckM = 20, FunnelTopM = 200, FunnelRTopM = 14,
    };

    /// <summary>
    /// Hull sizes go into CatchCorridorBuilder.Build with the spec; the tests only read back what
    /// Build derives, such as EtaOffsetM.
    /// </summary>
    private static readonly CatchHull Hull = new(LDownM: 10, LUpM: 20, RadiusM: 2, FittingAboveComM: 5);

    [Fact]
    public void FunnelRow_KeepsThePathInsideTheWall()
    {
        // The same built values are handed to the solver and used below to judge its path, so
        // solver and check agree on one wall and one height offset.
        var values = CatchCorridorBuilder.Build(Spec, Hull, zf: 0, craftTiltDeg: 30, tighten: 0, massFloorKg: 0);
        var wall = values.Funnel!;
        // Inside the wall at the start but drifting out at 2 m/s.
        var x0 = State(4, 0, 150, 2, 0, -20, 20000);
        var xf = State(0, 0, 0, 0, 0, 0, 0);

        // Positive means some node sits outside the wall: the horizontal radius minus the wall
        // radius at height z plus eta, maximised over nodes 1..n-1; node 0 is the fixed start and
        // is left out.
        static double WorstOutside(double[] x, FunnelWall wall, double eta, int n)
        {
            double worst = double.NegativeInfinity;
            for (int k = 1; k < n; k++)
                worst = Math.Max(worst, Math.Sqrt(x[k * 14] * x[k * 14] + x[k * 14 + 1] * x[k * 14 + 1]) - wall.F(x[k * 14 + 2] + eta));
            return worst;
        }

        var free = Config();
        using (var solver = new Scvx6DofSolver(free, Craft))
        {
            var res = solver.Solve(x0, xf, 12);
            Assert.Equal(ScvxStatus.Converged, res.Status);
            // The free path must leave the wall by more than 0.5 m, so that the caught run below
            // shows the row doing the work rather than passing by chance.
            Assert.True(WorstOutside(res.X, wall, values.EtaOffsetM, free.Nodes) > 0.5, $"the free path should leave the funnel {WorstOutside(res.X, wall, values.EtaOffsetM, free.Nodes)}");
        }

        // Every field is copied from the free config, so the only difference between the two
        // solves is the funnel row.
        var caught = new Scvx6DofConfig
        {
            Nodes = free.Nodes, Tmax = free.Tmax, ThrottleFloor = free.ThrottleFloor, SigmaMin = free.SigmaMin,
            SigmaMax = free.SigmaMax, TiltMaxDeg = free.TiltMaxDeg, XScale = free.XScale,
            CatchLayout = new CatchCorridorLayout(Funnel: true, Upright: false, Envelope: false, KeepOutBoxes: 0),
        };
        Assert.True(caught.HasCatch);
        using (var solver = new Scvx6DofSolver(caught, Craft, catchValues: values))
        {
            var res = solver.Solve(x0, xf, 12);
            Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why} it {res.Iterations} gate {res.Gate}");
            Assert.InRange(res.Gate, 0, 1);
            // The wall is a hard row, so the converged path may stand outside it by at most 0.01 m
            // of solver tolerance.
            Assert.True(WorstOutside(res.X, wall, values.EtaOffsetM, caught.Nodes) <= 0.01, $"a node outside the funnel {WorstOutside(res.X, wall, values.EtaOffsetM, caught.Nodes)}");
        }
    }

    [Fact]
    public void KeepOutRow_HoldsEveryNodeOutsideTheBox()
    {
        // A tower beside the pad that the free descent cuts through about 45 m up.
        var tower = new KeepOutBox("TOWER", [15, -8, 20], [1, 0, 0], [0, 1, 0], [0, 0, 1], [3, 3, 3, 3, 30, 30], 3, 3, 30, 0);
        var values = new CatchCorridorValues { Boxes = [tower], KeepOutDeltaM = 0.5 };
        var x0 = State(30, -20, 200, 2, 0, -20, 20000);
        var xf = State(0, 0, 0, 0, 0, 0, 0);

        // Returns the least clearance over all nodes, node 0 included; a negative clearance means
        // a node lies inside the box.
        static double Closest(double[] x, KeepOutBox box, int n)
        {
            double least = double.PositiveInfinity;
            for (int k = 0; k < n; k++) least = Math.Min(least, box.Clearance(x[k * 14], x[k * 14 + 1], x[k * 14 + 2]));
            return least;
        }

        var free = Config();
        using (var solver = new Scvx6DofSolver(free, Craft))
        {
            var res = solver.Solve(x0, xf, 12);
            Assert.Equal(ScvxStatus.Converged, res.Status);
            Assert.True(Closest(res.X, tower, free.Nodes) < 0, "the free path should cut through the tower");
        }

        var guarded = new Scvx6DofConfig
        {
            Nodes = free.Nodes, Tmax = free.Tmax, ThrottleFloor = free.ThrottleFloor, SigmaMin = free.SigmaMin,
            SigmaMax = free.SigmaMax, TiltMaxDeg = free.TiltMaxDeg, XScale = free.XScale,
            CatchLayout = new CatchCorridorLayout(Funnel: false, Upright: false, Envelope: false, KeepOutBoxes: 1),
        };
        using (var solver = new Scvx6DofSolver(guarded, Craft, catchValues: values))
        {
            var res = solver.Solve(x0, xf, 12);
            Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why} it {res.Iterations} gate {res.Gate}");
            // Each node must keep the 0.5 m KeepOutDeltaM margin, less 0.01 m of tolerance, not
            // merely stay outside the box.
            Assert.True(Closest(res.X, tower, guarded.Nodes) >= values.KeepOutDeltaM - 0.01,
                $"a node {Closest(res.X, tower, guarded.Nodes)} m from the tower");
        }
    }

    [Fact]
    public void UprightAndEnvelopeRows_HoldTiltAndSpeedAtEveryNode()
    {
        // A 4 deg upright band below 30 m and braking at 3 m/s² to 1 m/s, tightened half way.
        var spec = Spec with
        {
            UprightTiltDeg = 4, UprightAboveM = 30, UprightRampM = 30, ApproachDecelMs2 = 3, ApproachEndSpeedMs = 1,
        };
        // Tighten is 0.5 here rather than 0, so the row values come from a spec tightened half
        // way.
        var values = CatchCorridorBuilder.Build(spec, Hull, zf: 0, craftTiltDeg: 30, tighten: 0.5, massFloorKg: 0);
        // The config has 10 nodes and SigmaMax 40, against 8 nodes and 30 in the shared Config,
        // and all three shaped rows are on at once.
        var cfg = new Scvx6DofConfig
        {
            Nodes = 10, Tmax = 4e5, ThrottleFloor = 0.3, SigmaMin = 4, SigmaMax = 40, TiltMaxDeg = 30,
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
            CatchLayout = new CatchCorridorLayout(Funnel: true, Upright: true, Envelope: true, KeepOutBoxes: 0),
        };
        using var solver = new Scvx6DofSolver(cfg, Craft, catchValues: values);
        var res = solver.Solve(State(4, 0, 150, 2, 0, -20, 20000), State(0, 0, 0, 0, 0, 0, 0), 12);

        Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why}");
        var up = values.Upright!;
        var env = values.Envelope!;
        bool braked = false;
        for (int k = 1; k < cfg.Nodes; k++)
        {
            int o = k * 14;
            double eta = res.X[o + 2] + values.EtaOffsetM;
            double speed = Math.Sqrt(res.X[o + 3] * res.X[o + 3] + res.X[o + 4] * res.X[o + 4] + res.X[o + 5] * res.X[o + 5]);
            // This is the speed from which braking at DecelMs2 reaches EndSpeedMs at eta 0; with 1
            // m/s and 3 m/s² at eta 50 it would be sqrt(1 + 300) ≈ 17.35 m/s.
            double limit = Math.Sqrt(env.EndSpeedMs * env.EndSpeedMs + 2 * env.DecelMs2 * eta);
            Assert.True(speed <= limit + 0.01, $"node {k}: {speed:F2} m/s over the envelope's {limit:F2}");
            // Braked records whether some node came within 0.05 m/s of the limit, so the test
            // fails if the envelope never binds.
            braked |= speed > limit - 0.05;
            // For a unit quaternion, 1 - 2(q1² + q2²) is the cosine of the angle between the body
            // z axis and vertical, so this length is the sine of half the tilt.
            double tilt = Math.Sqrt(res.X[o + 7] * res.X[o + 7] + res.X[o + 8] * res.X[o + 8]);
            // The allowed half-tilt sine widens by ExcessPerM for every metre above EndAboveM and
            // is flat below it.
            double allowed = up.SinHalfTilt + up.ExcessPerM * Math.Max(0, eta - up.EndAboveM);
            Assert.True(tilt <= allowed + 1e-4, $"node {k}: tilt {tilt:F4} over the window's {allowed:F4}");
        }
        Assert.True(braked, "the envelope should bind somewhere on the way down");
    }
}
