/*
 * Supplies the fixtures that other 6-DoF test classes import: a 20 t craft, a default config and
 * an upright state builder. It also tests the solver end to end, from above a pad, with a coast
 * first, and from 3 km. Further tests cover the soft terminal and gimbal slew, free terminal roll
 * with and without the twist price, the descent-speed floor and the side-speed limit by height.
 * Each solve is checked against the converged X and U arrays laid out at a stride of 14 and NU per
 * node.
 */
using AdvancedFlightComputer.Guidance.Scvx.SixDof;

namespace AdvancedFlightComputer.Tests.SixDof;

public class Scvx6DofSolverTests
{
    // A 20 t lander: a 400 kN engine 5 m below its centre of mass on a 10 deg gimbal, no thrusters.
    internal static readonly Dynamics6Dof.Params Craft = new()
    {
        Ixx = 1.7e5, Iyy = 1.7e5, Izz = 2e4, LArm = 5, Gz = -9.81, Alpha = 1.0 / (300 * 9.80665),
    };

    /// <summary>
    /// XScale gives one scale per state in layout order: position, velocity, quaternion, angular
    /// rate and mass.
    /// </summary>
    internal static Scvx6DofConfig Config(int nodes = 8) => new()
    {
        Nodes = nodes, Tmax = 4e5, ThrottleFloor = 0.3, SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30,
        XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
    };

    /// <summary>
    /// Builds an upright state with the identity quaternion (1, 0, 0, 0) and no angular rate.
    /// </summary>
    internal static double[] State(double x, double y, double z, double vx, double vy, double vz, double m) =>
        [x, y, z, vx, vy, vz, 1, 0, 0, 0, 0, 0, 0, m];

    [Fact]
    public void Solve_FromAboveThePad_LandsUprightWithDefectsUnderTheGate()
    {
        var cfg = Config();
        var options = new Scvx6DofSolver.Options();
        // Default options are kept so that their GateDefect can bound the defects below.
        using var solver = new Scvx6DofSolver(cfg, Craft, options);
        var x0 = State(30, -20, 200, 2, 0, -20, 20000);
        var res = solver.Solve(x0, State(0, 0, 0, 0, 0, 0, 0), 12);

        Assert.Equal(ScvxStatus.Converged, res.Status);
        Assert.InRange(res.Gate, 0, 1);
        int n = cfg.Nodes, nu = cfg.NU, last = (n - 1) * 14;
        // Every interval flown through the model lands on the next node within the gate.
        for (int k = 0; k < n - 1; k++)
            for (int i = 0; i < 14; i++)
                Assert.True(Math.Abs(res.IntervalDefects[k * 14 + i]) <= options.GateDefect * cfg.VirtualControlScaleOf(i, k),
                    $"defect {res.IntervalDefects[k * 14 + i]} at interval {k}, component {i}");
        // The final position and velocity must both reach zero to three decimals.
        for (int i = 0; i < 6; i++) Assert.Equal(0, res.X[last + i], 3);
        // Upright at the pad, no rate left, and the whole path within the tilt limit.
        Assert.Equal(1, res.X[last + 6], 6);
        for (int k = 0; k < n; k++)
        {
            double q1 = res.X[k * 14 + 7], q2 = res.X[k * 14 + 8];
            // The tilt is checked through its half-angle sine, as in the catch tests; the 1e-6
            // allows for solver tolerance.
            Assert.True(Math.Sqrt(q1 * q1 + q2 * q2) <= cfg.SinHalfTilt + 1e-6);
            double thrust = res.U[k * nu + 2];
            Assert.InRange(thrust, cfg.Tmin * 0.999, cfg.Tmax * 1.001);
            // The gimbal cone bounds the lateral thrust by TanGimbal times the axial thrust at the
            // same node.
            Assert.True(Math.Sqrt(res.U[k * nu] * res.U[k * nu] + res.U[k * nu + 1] * res.U[k * nu + 1]) <= cfg.TanGimbal * thrust * 1.001);
            if (k > 0) Assert.True(res.X[k * 14 + 13] < res.X[(k - 1) * 14 + 13]);
            Assert.True(res.X[k * 14 + 2] >= cfg.GroundFloor - 1e-6);
        }
        Assert.InRange(res.Sigma, cfg.SigmaMin, cfg.SigmaMax);
        // The first node must keep the given start state.
        for (int i = 0; i < 14; i++) Assert.Equal(x0[i], res.X[i], 9);
    }

    [Fact]
    public void Solve_WithACoastFirst_KeepsTheEngineOffThenLands()
    {
        // Nine nodes, with the first 2 intervals coasting and their length searched between 0.5
        // and 10 s; RCS torque limits are set on both config and craft.
        var cfg = new Scvx6DofConfig
        {
            Nodes = 9, CoastIntervals = 2, CoastSigmaMin = 0.5, CoastSigmaMax = 10, Tmax = 4e5, ThrottleFloor = 0.3,
            SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30, RcsMaxPosNm = [2e4, 2e4, 5e3], RcsMaxNegNm = [2e4, 2e4, 5e3],
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
        };
        var craft = Craft with { Rcs = [2e4, 2e4, 5e3] };
        using var solver = new Scvx6DofSolver(cfg, craft);
        var res = solver.Solve(State(10, 0, 300, 0, 0, -25, 20000), State(0, 0, 0, 0, 0, 0, 0), 12, 3);

        Assert.Equal(ScvxStatus.Converged, res.Status);
        Assert.InRange(res.CoastSigma, cfg.CoastSigmaMin, cfg.CoastSigmaMax);
        int nu = cfg.NU;
        for (int k = 0; k < cfg.CoastIntervals; k++)
        {
            // The first four control entries at each coast node must be zero.
            for (int j = 0; j < 4; j++) Assert.Equal(0, res.U[k * nu + j], 6);
            // No thrust, no flow: the coast keeps its mass.
            Assert.Equal(20000, res.X[(k + 1) * 14 + 13], 1);
        }
        // The first burn node must already carry at least the minimum thrust.
        Assert.True(res.U[cfg.CoastIntervals * nu + 2] >= cfg.Tmin * 0.999);
        // The last node's time must be the coast length plus the burn length.
        Assert.Equal(res.CoastSigma + res.Sigma,
            Scvx6DofSolver.NodeTime(cfg.Nodes - 1, cfg.Nodes, cfg.CoastIntervals, res.Sigma, res.CoastSigma), 9);
        Assert.Equal(0, res.X[(cfg.Nodes - 1) * 14 + 2], 3);
    }

    [Fact]
    public void Solve_ALongCoastFromThreeKilometres_ConvergesWithinTheIterationBudget()
    {
        // As a touchdown behind a bellyflop plans: 3 km up, falling 60 m/s, drifting 20 m/s, a 10 s coast to a 15 s burn.
        var cfg = new Scvx6DofConfig
        {
            Nodes = 12, CoastIntervals = 2, CoastSigmaMin = 0.5, CoastSigmaMax = 30, Tmax = 4e5, ThrottleFloor = 0.3,
            SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30, RcsMaxPosNm = [2e4, 2e4, 5e3], RcsMaxNegNm = [2e4, 2e4, 5e3],
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
        };
        using var solver = new Scvx6DofSolver(cfg, Craft with { Rcs = [2e4, 2e4, 5e3] });
        // Three kilometres up, falling at 60 m/s with 20 m/s of drift, must still converge.
        var res = solver.Solve(State(-300, 0, 3000, 20, 0, -60, 20000), State(0, 0, 0, 0, 0, 0, 0), 15, 10);

        Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} after {res.Iterations} iterations, gate {res.Gate}");
    }

    [Fact]
    public void Solve_SoftTerminalAndGimbalSlew_PricesTheMissAndHoldsTheSlew()
    {
        var cfg = new Scvx6DofConfig
        {
            Nodes = 8, Tmax = 4e5, ThrottleFloor = 0.3, SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30,
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
            TerminalMissWeight = 100, GimbalSlewPerS = 0.002,
        };
        // TerminalMissWeight set above zero makes this config report SoftTerminal.
        Assert.True(cfg.SoftTerminal);
        using var solver = new Scvx6DofSolver(cfg, Craft);
        var res = solver.Solve(State(30, -20, 200, 2, 0, -20, 20000), State(0, 0, 0, 0, 0, 0, 0), 12);

        Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why}");
        int n = cfg.Nodes, nu = cfg.NU, last = (n - 1) * 14;
        double miss = Math.Sqrt(res.X[last] * res.X[last] + res.X[last + 1] * res.X[last + 1] + res.X[last + 2] * res.X[last + 2]);
        // With the miss priced rather than held, the final position may fall short of the pad by
        // up to 0.5 m.
        Assert.InRange(miss, 0, 0.5);
        // The velocity family has no weight: it stays held.
        for (int i = 3; i < 6; i++) Assert.Equal(0, res.X[last + i], 3);
        // With no coast, each of the n - 1 intervals lasts sigma / (n - 1).
        double dt = res.Sigma / (n - 1);
        for (int k = 0; k < n - 1; k++)
            for (int j = 0; j < 2; j++)
                Assert.True(Math.Abs(res.U[(k + 1) * nu + j] - res.U[k * nu + j]) <= cfg.GimbalSlewPerS * cfg.Tmax * dt * 1.001 + 1,
                    $"lateral thrust {j} changes too fast after node {k}");
    }

    [Theory]
    [InlineData(0.0)]
    [InlineData(5.0)]
    public void Solve_FreeRoll_TurnsToTheCatcherOnlyWhenTheTwistIsPriced(double twistWeight)
    {
        var cfg = new Scvx6DofConfig
        {
            Nodes = 8, Tmax = 4e5, ThrottleFloor = 0.3, SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30,
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
            TerminalRollFree = true, CatchTwistWeight = twistWeight, RhoVc = 1e4,
        };
        using var solver = new Scvx6DofSolver(cfg, Craft, new Scvx6DofSolver.Options { MaxIterations = 60 });
        // The catcher faces 40 deg about z; the craft starts at 0.
        double h = 20 * Math.PI / 180;
        double[] xf = [0, 0, 0, 0, 0, 0, Math.Cos(h), 0, 0, Math.Sin(h), 0, 0, 0, 0];
        var res = solver.Solve(State(10, 5, 150, 0, 0, -15, 20000), xf, 12);

        int last = (cfg.Nodes - 1) * 14;
        double twist = Scvx6DofConfig.CatchTwistDeg(xf.AsSpan(6, 4), res.X.AsSpan(last + 6, 4));
        Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why} it {res.Iterations} twist {twist}");
        // With the twist priced, the final attitude must face the catcher within 2 deg; unpriced,
        // it stays within 5 deg of the 40 deg start offset.
        if (twistWeight > 0) Assert.True(twist < 2, $"twist {twist}");
        else Assert.InRange(twist, 35, 45);
        // Upright either way: the roll is free, the tilt is not.
        Assert.Equal(0, res.X[last + 7], 4);
        Assert.Equal(0, res.X[last + 8], 4);
    }

    [Fact]
    public void Solve_DescentFloor_KeepsTheCraftSinking()
    {
        var cfg = new Scvx6DofConfig
        {
            Nodes = 8, Tmax = 4e5, ThrottleFloor = 0.3, SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30,
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
            DescentFloorMs = 3, DescentFloorPerM = 0.5,
        };
        using var solver = new Scvx6DofSolver(cfg, Craft);
        var res = solver.Solve(State(10, 0, 100, 0, 0, -12, 20000), State(0, 0, 0, 0, 0, 0, 0), 10);

        Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why}");
        for (int k = 1; k < cfg.Nodes; k++)
            Assert.True(res.X[k * 14 + 5] <= -cfg.DescentFloorAt(res.X[k * 14 + 2], 0) + 0.01,
                $"node {k} sinks at {-res.X[k * 14 + 5]:F2} m/s, under the floor");
    }

    [Theory]
    // SIDE SPEED PER M: the plan's side speed within its limit per metre of height over the end, plus the 0.3 m/s floor; without it, past it.
    [InlineData(0.0, false)]
    [InlineData(0.05, true)]
    public void Solve_SideSpeedPerM_HoldsTheSideSpeedUnderItsLimitByHeight(double perM, bool within)
    {
        var cfg = new Scvx6DofConfig
        {
            Nodes = 8, Tmax = 4e5, ThrottleFloor = 0.3, SigmaMin = 4, SigmaMax = 30, TiltMaxDeg = 30,
            XScale = [100, 100, 100, 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, 20000],
            SideSpeedPerM = perM,
        };
        using var solver = new Scvx6DofSolver(cfg, Craft);
        var res = solver.Solve(State(30, 0, 100, 0, 0, -10, 20000), State(0, 0, 0, 0, 0, 0, 0), 10);

        Assert.True(res.Status == ScvxStatus.Converged, $"{res.Status} {res.Why}");
        double worst = double.NegativeInfinity;
        for (int k = 1; k < cfg.Nodes; k++)
            worst = Math.Max(worst, Math.Sqrt(res.X[k * 14 + 3] * res.X[k * 14 + 3] + res.X[k * 14 + 4] * res.X[k * 14 + 4])
                - (0.3 + 0.05 * res.X[k * 14 + 2]));
        // The limit is priced, not held hard: within half a metre a second of it.
        Assert.Equal(within, worst <= 0.5);
    }
}
