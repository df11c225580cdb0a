/*
 * Checks the coast-then-burn node clock and the cold seed's shape: it must start and end on the
 * given states, keep unit quaternions, keep thrust within bounds and burn mass at every step.
 */
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
using static AdvancedFlightComputer.Tests.SixDof.Scvx6DofSolverTests;

namespace AdvancedFlightComputer.Tests.SixDof;

public class ColdSeedAndNodeTimeTests
{
    /// <summary>
    /// Coast nodes share the coast time and burn nodes share sigma; with 11 nodes and 2 coast
    /// intervals over 4 s, node 1 is at 2 s, and node 6 is 4 of 8 burn intervals of 2 s past 4 s,
    /// which gives 12 s.
    /// </summary>
    [Theory]
    // No coast: the burn nodes spread evenly over sigma.
    [InlineData(0, 11, 0, 20.0, 0.0, 0.0)]
    [InlineData(5, 11, 0, 20.0, 0.0, 10.0)]
    [InlineData(10, 11, 0, 20.0, 0.0, 20.0)]
    // A coast of 2 intervals over 4 s, then 8 burn intervals over 16 s.
    [InlineData(1, 11, 2, 16.0, 4.0, 2.0)]
    [InlineData(2, 11, 2, 16.0, 4.0, 4.0)]
    [InlineData(6, 11, 2, 16.0, 4.0, 12.0)]
    [InlineData(10, 11, 2, 16.0, 4.0, 20.0)]
    public void NodeTime_CoastThenBurn(int k, int nodes, int coastIntervals, double sigma, double coast, double expected) =>
        Assert.Equal(expected, Scvx6DofSolver.NodeTime(k, nodes, coastIntervals, sigma, coast), 12);

    [Fact]
    public void Build_RunsFromStartToEnd_WithThrustInTheBandAlongTheNeededForce()
    {
        var cfg = Config();
        var x0 = State(30, -20, 200, 2, 0, -20, 20000);
        var xf = State(0, 0, 0, 0, 0, 0, 0);
        ColdSeed6Dof.Build(x0, xf, 12, cfg.Nodes, cfg, Craft, out var x, out var u);

        // Controls are NU wide per node and states 14 wide, so the last node's state starts at (n
        // - 1) * 14.
        int n = cfg.Nodes, nu = cfg.NU, last = (n - 1) * 14;
        Assert.Equal(n * 14, x.Length);
        Assert.Equal(n * nu, u.Length);
        for (int i = 0; i < 14; i++) Assert.Equal(x0[i], x[i]);
        for (int i = 0; i < 6; i++) Assert.Equal(xf[i], x[last + i], 9);
        // Upright at the end: the last share of the burn turns into the end attitude.
        Assert.Equal(1, x[last + 6], 9);
        for (int k = 0; k < n; k++)
        {
            Assert.InRange(u[k * nu + 2], cfg.Tmin, cfg.Tmax);
            double qn = 0;
            for (int i = 6; i < 10; i++) qn += x[k * 14 + i] * x[k * 14 + i];
            Assert.Equal(1, qn, 9);
            // Mass must fall strictly from each node to the next, since every seeded node carries
            // at least Tmin of thrust.
            if (k > 0) Assert.True(x[k * 14 + 13] < x[(k - 1) * 14 + 13]);
        }
    }
}
