using AdvancedFlightComputer.Features.RcsTranslation;

namespace AdvancedFlightComputer.Tests.Rcs;

/// <summary>The allocators' linear program: min c·x, A·x = b, x ≥ 0, A stored by column.</summary>
public class RcsLpSolverTests
{
    [Fact]
    public void OptimumOfABoundedProgramWithANegativeRightSide()
    {
        // min -x0 - 2·x1 with x0 + x1 + s = 4 and -x1 + t = -1 (x1 ≥ 1): x1 takes all, x = (0, 4).
        double[] a = [1, 0, 1, -1, 1, 0, 0, 1];
        double[]? x = RcsLpSolver.Solve(2, 4, a, [-1, -2, 0, 0], [4, -1]);
        Assert.NotNull(x);
        Assert.Equal(0, x[0], 1e-9);
        Assert.Equal(4, x[1], 1e-9);
    }

    [Theory]
    [InlineData(1.0, -1.0, 1.0)] // x0 + x1 = -1 with x ≥ 0: infeasible
    [InlineData(-1.0, 0.0, -1.0)] // x0 - x1 = 0 and min -x0: unbounded
    public void InfeasibleOrUnboundedGivesNull(double a1, double rhs, double cost)
    {
        double[] a = [1, a1];
        Assert.Null(RcsLpSolver.Solve(1, 2, a, [cost, 0], [rhs]));
    }

    [Fact]
    public void SpanFormKeepsARedundantRowAndSolves()
    {
        // Two copies of x0 + x1 = 2 (a redundant row) with min x0: x = (0, 2).
        Span<double> a = [1, 1, 1, 1];
        double[]? x = RcsLpSolver.SolveSpan(2, 2, a, [1, 0], [2, 2]);
        Assert.NotNull(x);
        Assert.Equal(0, x[0], 1e-9);
        Assert.Equal(2, x[1], 1e-9);
    }
}
