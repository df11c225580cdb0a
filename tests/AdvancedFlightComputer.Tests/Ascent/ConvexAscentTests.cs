/*
 * Tests for the convex ascent solver, run on one two-stage stack launched from rest on a
 * non-rotating body. Each test builds a problem with Problem, solves it, and reads back the
 * flattened per-node arrays or the reason string. The checks cover the end-orbit energy, the
 * throttle bounds, the dynamic-pressure and q-alpha caps, and the two failure messages.
 */
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.Ascent;

namespace AdvancedFlightComputer.Tests.Ascent;

public sealed class ConvexAscentTests
{
    private const double Mu = 9.81e12, Radius = 1e6;

    /// <summary>
    /// The upper stage's mass flow is thrust / 3000, so its exhaust speed stays 3000 m/s as thrust
    /// varies. TargetSpeed is circular speed: at 200 km, sqrt(9.81e12 / 1.2e6) ≈ 2859 m/s.
    /// </summary>
    private static AscentProblem Problem(double targetKm, double upperPropellant, AscentAtmosphere? air = null, double qMax = 35_000, double qAlphaMax = 1e7,
        double upperThrust = 60_000, int iterations = 30) => new()
    {
        Mu = Mu, BodyRadius = Radius, Omega = 0, GroundRadius = Radius,
        R0 = [Radius, 0, 0], V0 = [0, 0, 0], M0 = 11_500,
        Stages =
        [
            new AscentStage { PropellantMass = 8_000, JettisonMass = 1_000, LiquidThrust = 250_000, LiquidMassFlow = 100, ReferenceArea = 2 },
            new AscentStage { PropellantMass = upperPropellant, LiquidThrust = upperThrust, LiquidMassFlow = upperThrust / 3_000, ReferenceArea = 2 },
        ],
        Atmosphere = air ?? VacuumAscentAtmosphere.Instance, QMax = qMax, QAlphaMax = qAlphaMax,
        TargetRadius = Radius + targetKm * 1000, TargetSpeed = Math.Sqrt(Mu / (Radius + targetKm * 1000)),
        PlaneNormal = [0, 0, 1],
        Settings = new AscentSettings { NodesPerStage = 8, ThrottleMin = 0.5, MaxIterations = iterations },
    };

    [Fact]
    public void TwoStageSolveReachesTheTargetEnergyWithinItsThrottleLimits()
    {
        var p = Problem(200, 2_000);
        var s = AscentSolver.Solve(p, out string why);

        Assert.NotNull(s);
        Assert.True(s.Usable, why);
        // Eight nodes per stage across two stages gives 16.
        Assert.Equal(16, s.Nodes);
        Assert.Equal([0, 1], s.NodeStage.Distinct());
        // Vectors are stored x, y, z per node, so the last node begins at (16 − 1) × 3 = 45.
        int e = (s.Nodes - 1) * 3;
        double r = Math.Sqrt(s.Position[e] * s.Position[e] + s.Position[e + 1] * s.Position[e + 1] + s.Position[e + 2] * s.Position[e + 2]);
        double v2 = s.Velocity[e] * s.Velocity[e] + s.Velocity[e + 1] * s.Velocity[e + 1] + s.Velocity[e + 2] * s.Velocity[e + 2];
        double energy = 0.5 * v2 - Mu / r;
        // A circular orbit's specific energy is −μ/(2r), so the ratio must land within 1% of it.
        Assert.InRange(energy / (-0.5 * Mu / p.TargetRadius), 0.99, 1.01);
        for (int i = 0; i < s.Nodes; i++)
        {
            double u = Math.Sqrt(s.Throttle[i * 3] * s.Throttle[i * 3] + s.Throttle[i * 3 + 1] * s.Throttle[i * 3 + 1] + s.Throttle[i * 3 + 2] * s.Throttle[i * 3 + 2]);
            // The throttle is a vector; its length must stay between ThrottleMin and full, with
            // 1e-3 slack.
            Assert.InRange(u, 0.5 - 1e-3, 1 + 1e-3);
        }
    }

    [Fact]
    public void TheSolvedClimbThroughTheAirHoldsItsDynamicPressureUnderMaxQAndItsQAlphaUnderMaxQAlpha()
    {
        // Through the air, the stack's 2 m² nose first: climbed freely it meets about 48 kPa.
        var air = new KsaAscentAtmosphere(new ExponentialAtmosphere(1.2, 101_325, 6_000), null, constantCd: 1.0);
        // Even this run keeps the default 35 kPa cap, so its peak only needs to clear 30 kPa.
        var free = AscentSolver.Solve(Problem(200, 2_000, air), out _)!;
        Assert.True(free.DynamicPressure.Max() > 30_000, free.DynamicPressure.Max().ToString());

        var held = AscentSolver.Solve(Problem(200, 2_000, air, qMax: 20_000), out string why)!;
        Assert.True(held.Usable, why);
        // The cap may be exceeded by at most 2%.
        Assert.InRange(held.DynamicPressure.Max(), 0, 20_000 * 1.02);

        // MAX Q-ALPHA: the throttle stays near the airstream where the air is thick.
        Assert.True(free.QAlpha.Max() > 600, free.QAlpha.Max().ToString());
        // A 300 cap is below the free run's peak of over 600, so the solver has to keep the
        // throttle closer to the airstream.
        var aligned = AscentSolver.Solve(Problem(200, 2_000, air, qAlphaMax: 300), out why)!;
        Assert.True(aligned.Usable, why);
        Assert.InRange(aligned.QAlpha.Max(), 0, 300 * 1.02);
    }

    [Fact]
    public void StackShortOfTheTargetIsNotUsable()
    {
        var s = AscentSolver.Solve(Problem(200, 300), out string why);

        Assert.NotNull(s);
        Assert.False(s.Usable);
        Assert.StartsWith("the stack cannot reach the target", why);

        // Passes stopped while still moving short of a target the stack reaches did not converge.
        var weak = Problem(200, 2_000, upperThrust: 20_000);
        Assert.True(AscentSolver.Solve(weak, out why)!.Usable, why);
        // The same reachable problem, cut to two passes, gives the non-convergence reason rather
        // than the shortfall one.
        Assert.False(AscentSolver.Solve(Problem(200, 2_000, upperThrust: 20_000, iterations: 2), out why)!.Usable);
        Assert.Equal("the ascent did not converge", why);
    }
}
