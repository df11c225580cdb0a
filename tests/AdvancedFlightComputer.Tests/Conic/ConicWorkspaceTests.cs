using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Tests.Conic;

/// <summary>
/// The persistent backends as an SCVX solver drives them: one subproblem structure, its values
/// refilled between solves. The tests that switch the process-wide backend live in this class so
/// that they never run alongside each other.
/// </summary>
public class ConicWorkspaceTests
{
    /// <summary>x1 of the optimum: the point of x1 + x2 = 1 on the circle of radius 0.9 nearest (2, 0).</summary>
    private static readonly double Far = (1 + Math.Sqrt(0.62)) / 2, Near = 1 - Far;

    /// <summary>
    /// min ½k|x|² - k tᵀx s.t. a(x1 + x2) = a, x &gt;= 0, |x| &lt;= 0.9: a zero row, two
    /// nonnegative rows and a second-order cone of 3, the same pattern for every k and a.
    /// </summary>
    private sealed class Subproblem
    {
        public readonly CcsAssembler A = new(6, 2);
        public readonly CcsAssembler P = new(2, 2);
        public double[] B = Array.Empty<double>(), C = Array.Empty<double>();
        public static readonly int[] Socs = { 3 };

        public Subproblem Fill(double k, double a, double t1, double t2)
        {
            P.Add(0, 0, k); P.Add(1, 1, k);
            P.Assemble();
            A.Add(0, 0, a); A.Add(0, 1, a);
            A.Add(1, 0, -1); A.Add(2, 1, -1);
            A.Add(4, 0, -1); A.Add(5, 1, -1);
            A.Assemble();
            B = new[] { a, 0, 0, 0.9, 0, 0 };
            C = new[] { -k * t1, -k * t2 };
            return this;
        }

        public ScsStatus SolveWith(IScvxConicWorkspace w) => w.Solve(A, B, C, P, 1, 2, Socs, true);
    }

    private static void AssertX(double x1, double x2, double[] x)
    {
        Assert.Equal(x1, x[0], 5);
        Assert.Equal(x2, x[1], 5);
    }

    [Fact]
    public void ClarabelWorkspace_RebuildsFirstThenUpdatesValuesInPlace()
    {
        using var w = new ClarabelWorkspace();
        var sub = new Subproblem().Fill(1, 1, 2, 0);

        Assert.Equal(ScsStatus.Solved, sub.SolveWith(w));
        Assert.True(w.LastRebuilt);
        AssertX(Far, Near, w.X);

        // New values for P, A, b and c in the same arrays: the solver is updated, not rebuilt.
        var rows = sub.A.RowIndices;
        sub.Fill(2, 2, 0, 2);
        Assert.Same(rows, sub.A.RowIndices);
        Assert.Equal(ScsStatus.Solved, sub.SolveWith(w));
        Assert.False(w.LastRebuilt);
        AssertX(Near, Far, w.X);
        Assert.Equal(2 * (0.5 * (Near * Near + Far * Far) - 2 * Far), w.PrimalObjective, 5);
    }

    [Fact]
    public void ScsWorkspace_FollowsNewMatrixValuesAndNewCosts()
    {
        var w = new ScsWorkspace();
        var sub = new Subproblem().Fill(1, 1, 2, 0);
        Assert.Equal(ScsStatus.Solved, sub.SolveWith(w));
        AssertX(Far, Near, w.X);
        Assert.True(w.HasWarmStart);

        // New values of A and P: SCS cannot take them in place and must start a new workspace.
        sub.Fill(2, 2, 0, 2);
        Assert.Equal(ScsStatus.Solved, sub.SolveWith(w));
        AssertX(Near, Far, w.X);

        // Only c changes: passed through scs_update.
        sub.Fill(2, 2, 2, 0);
        Assert.Equal(ScsStatus.Solved, sub.SolveWith(w));
        AssertX(Far, Near, w.X);
        w.Reset();
    }

    [Theory]
    [InlineData(ScvxConicBackend.Clarabel)]
    [InlineData(ScvxConicBackend.Scs)]
    public void ScvxConicWorkspaces_SolveWithTheSelectedBackend(ScvxConicBackend backend)
    {
        var before = ScvxConic.Backend;
        ScvxConic.Backend = backend;
        try
        {
            using var workspaces = new ScvxConicWorkspaces();
            var w = workspaces.ForSolve();
            Assert.IsType(backend == ScvxConicBackend.Clarabel ? typeof(ClarabelWorkspace) : typeof(ScsWorkspace), w);

            var sub = new Subproblem().Fill(1, 1, 0, 2);
            Assert.Equal(ScsStatus.Solved, sub.SolveWith(w));
            AssertX(Near, Far, w.X);
            Assert.Same(w, workspaces.Last);
        }
        finally
        {
            ScvxConic.Backend = before;
        }
    }

    [Fact]
    public void Workspaces_ReportAnInfeasibleSubproblemAsUnusable()
    {
        // x1 + x2 = 2 misses the disk |x| <= 0.9, where x1 + x2 reaches at most 0.9√2.
        var sub = new Subproblem().Fill(1, 1, 2, 0);
        sub.B[0] = 2;
        using var clarabel = new ClarabelWorkspace();
        var scs = new ScsWorkspace();

        var viaClarabel = sub.SolveWith(clarabel);
        var viaScs = sub.SolveWith(scs);

        Assert.Equal(ScsStatus.Infeasible, viaClarabel);
        Assert.Equal(ScsStatus.Infeasible, viaScs);
        Assert.False(viaClarabel.IsUsable());
        Assert.False(clarabel.HasWarmStart);
        Assert.False(scs.HasWarmStart);
        scs.Reset();
    }
}
