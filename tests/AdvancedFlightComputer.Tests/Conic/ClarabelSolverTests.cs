/*
 * Checks the one-shot conic solver against small problems with known answers, against infeasible
 * and unbounded problems, an iteration cap and a quadratic cost entered below the diagonal, and
 * then times one solve of a banded, trajectory-shaped QP. Case builds each small problem together
 * with its expected optimum and cost. Trajectory builds the large problem together with a function
 * that measures how far a solution breaks its dynamics rows. Every matrix is filled one entry at a
 * time through Matrix or SparseCcs.Add.
 */
using System.Diagnostics;
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Tests.Conic;

/// <summary>One-shot solves as the bellyflop and entry planners run them.</summary>
public class ClarabelSolverTests
{
    /// <summary>
    /// Passes each triplet to Add in the order given. The qp case and Trajectory depend on repeated
    /// coordinates adding up: qp lists (0,0,1) twice to get the 2 of diag(2, 1).
    /// </summary>
    private static SparseCcs Matrix(int rows, int cols, params (int r, int c, double v)[] entries)
    {
        var m = new SparseCcs(rows, cols);
        foreach (var (r, c, v) in entries) m.Add(r, c, v);
        return m;
    }

    /// <summary>
    /// lp: min -x1 - x2 s.t. x1 + 2x2 &lt;= 4, 3x1 + x2 &lt;= 6, x &gt;= 0; optimum (1.6, 1.2), cost -2.8.
    /// qp: min x1² + ½x2² (P = diag(2, 1), its 2 added as 1 + 1) s.t. x1 + x2 = 1, x &gt;= 0;
    ///     optimum (1/3, 2/3), cost 1/3.
    /// socp: min t s.t. x = 3, y = 4, ||(x, y)|| &lt;= t; optimum t = 5.
    /// </summary>
    private static (ConicProblem Problem, double[] X, double Cost) Case(string name) => name switch
    {
        "lp" => (new ConicProblem
        {
            C = new[] { -1.0, -1.0 },
            G = Matrix(4, 2, (0, 0, 1), (0, 1, 2), (1, 0, 3), (1, 1, 1), (2, 0, -1), (3, 1, -1)),
            H = new[] { 4.0, 6.0, 0.0, 0.0 },
            PositiveOrthantDim = 4,
        }, new[] { 1.6, 1.2 }, -2.8),
        "qp" => (new ConicProblem
        {
            C = new[] { 0.0, 0.0 },
            P = Matrix(2, 2, (0, 0, 1), (1, 1, 1), (0, 0, 1)),
            A = Matrix(1, 2, (0, 0, 1), (0, 1, 1)),
            B = new[] { 1.0 },
            G = Matrix(2, 2, (0, 0, -1), (1, 1, -1)),
            H = new[] { 0.0, 0.0 },
            PositiveOrthantDim = 2,
        }, new[] { 1.0 / 3, 2.0 / 3 }, 1.0 / 3),
        "socp" => (new ConicProblem
        {
            C = new[] { 1.0, 0.0, 0.0 },
            A = Matrix(2, 3, (0, 1, 1), (1, 2, 1)),
            B = new[] { 3.0, 4.0 },
            G = Matrix(3, 3, (0, 0, -1), (1, 1, -1), (2, 2, -1)),
            H = new[] { 0.0, 0.0, 0.0 },
            SocDims = new[] { 3 },
        }, new[] { 5.0, 3.0, 4.0 }, 5.0),
        _ => throw new ArgumentException(name),
    };

    [Theory]
    [InlineData("lp")]
    [InlineData("qp")]
    [InlineData("socp")]
    public void Solve_ReachesTheKnownOptimum(string name)
    {
        // In socp the variables are ordered (t, x, y). G = -I with h = 0 puts (t, x, y) itself in
        // the cone of 3, which is why the expected X is {5, 3, 4}.
        var (problem, x, cost) = Case(name);

        // The third argument is the iteration cap, as Solve_StopsAtTheIterationCap shows with 2.
        var result = ClarabelSolver.Solve(problem, false, 200, 1e-8, 0.0);

        Assert.Equal(ConicStatus.Optimal, result.Status);
        Assert.True(result.IsOptimal);
        // The last argument is the number of decimal places compared, so values must match to
        // about 1e-6.
        for (int i = 0; i < x.Length; i++) Assert.Equal(x[i], result.X[i], 6);
        Assert.Equal(cost, result.PrimalCost, 6);
    }

    [Theory]
    // x >= 1 and x <= 0 at once.
    [InlineData(ConicStatus.PrimalInfeasible)]
    // min -x over x >= 0: the cost runs off to minus infinity.
    [InlineData(ConicStatus.DualInfeasible)]
    public void Solve_ReportsInfeasibility(ConicStatus expected)
    {
        // The first case has rows -x <= -1 and x <= 0. The second has the single row -x <= 0 with
        // cost -x, which lets x grow without bound.
        var problem = expected == ConicStatus.PrimalInfeasible
            ? new ConicProblem
            {
                C = new[] { 1.0 }, G = Matrix(2, 1, (0, 0, -1), (1, 0, 1)), H = new[] { -1.0, 0.0 }, PositiveOrthantDim = 2,
            }
            : new ConicProblem
            {
                C = new[] { -1.0 }, G = Matrix(1, 1, (0, 0, -1)), H = new[] { 0.0 }, PositiveOrthantDim = 1,
            };

        var result = ClarabelSolver.Solve(problem, false, 200, 1e-8, 0.0);

        Assert.Equal(expected, result.Status);
        Assert.False(result.IsOptimal);
    }

    [Fact]
    public void Solve_StopsAtTheIterationCap()
    {
        var (problem, _, _) = Case("socp");

        // Two iterations are too few for socp to converge, and the count reported must match the
        // cap exactly.
        var result = ClarabelSolver.Solve(problem, false, 2, 1e-8, 0.0);

        Assert.Equal(ConicStatus.IterationLimit, result.Status);
        Assert.Equal(2, result.Iterations);
    }

    [Fact]
    public void Solve_RejectsAQuadraticCostBelowTheDiagonal()
    {
        var (problem, _, _) = Case("qp");
        // The entry (1, 0) has its row above its column, so it sits below the diagonal; the solver
        // is expected to refuse this rather than read the matrix as symmetric.
        var lower = new ConicProblem
        {
            C = problem.C, P = Matrix(2, 2, (0, 0, 2), (1, 0, 0.5), (1, 1, 1)), A = problem.A, B = problem.B,
            G = problem.G, H = problem.H, PositiveOrthantDim = problem.PositiveOrthantDim,
        };

        Assert.Throws<InvalidOperationException>(() => ClarabelSolver.Solve(lower, false, 200, 1e-8, 0.0));
    }

    /// <summary>
    /// A trajectory-shaped QP of the entry planner's size: 60 nodes of 3 states and 1 control,
    /// linear dynamics with L1-priced defects, box, rate and corridor limits; about 650 variables,
    /// 180 equality and 1,150 inequality rows, banded.
    /// </summary>
    [Fact]
    public void Solve_TrajectorySizedProblem_WellUnderASecond()
    {
        // For n = 60 there are 656 variables, 181 equality rows (3 initial + 177 dynamics + 1
        // terminal) and 1,134 inequality rows (354 + 660 + 118 + 2), which fall inside the ranges
        // below.
        var (problem, check) = Trajectory(60);
        Assert.InRange(problem.Vars, 600, 700);
        Assert.InRange(problem.EqualityRows + problem.ConeRows, 1300, 1500);

        // This untimed first solve keeps first-call costs out of the measured solve.
        ClarabelSolver.Solve(problem, false, 200, 1e-8, 0.0);
        var watch = Stopwatch.StartNew();
        var result = ClarabelSolver.Solve(problem, false, 200, 1e-8, 0.0);
        watch.Stop();

        Assert.Equal(ConicStatus.Optimal, result.Status);
        // The residual is taken over the equality rows themselves, so a small value means A x = b
        // holds. It does not mean the defects are zero.
        Assert.True(check(result.X) < 1e-6, $"dynamics residual {check(result.X)}");
        Assert.True(watch.ElapsedMilliseconds < 1000, $"solve took {watch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// The variable layout is: states at k*3 + j, n controls from iU, nd*3 defect slacks w from iW,
    /// the same count of bounds t from iT, n corridor slacks from iC, and two terminal slacks at
    /// iPlus and iPlus + 1.
    /// </summary>
    internal static (ConicProblem Problem, Func<double[], double> DynamicsResidual) Trajectory(int n)
    {
        const int NX = 3;
        int nd = n - 1;
        int X(int k, int j) => k * NX + j;
        int iU = n * NX, iW = iU + n, iT = iW + nd * NX, iC = iT + nd * NX, iPlus = iC + n;
        int nVar = iPlus + 2;
        // The fixed seed keeps the coupling g, and therefore the problem, the same on every run.
        var rng = new Random(7);
        double dt = 0.5;

        var cost = new double[nVar];
        var P = new SparseCcs(nVar, nVar);
        for (int k = 0; k < n; k++)
        {
            for (int j = 0; j < NX; j++) P.Add(X(k, j), X(k, j), 1e-3);
            P.Add(iU + k, iU + k, 1.0);
            cost[iU + k] = -0.2;
            cost[iC + k] = 50.0;
        }
        // second differences of u, summed into the band
        for (int k = 1; k + 1 < n; k++)
        {
            // Under ½xᵀPx with only the upper triangle stored, diagonal 2, 8, 2 and off-diagonal
            // -4, -4, 2 give exactly (u[k-1] - 2u[k] + u[k+1])², since (a - 2b + c)² = a² + 4b² +
            // c² - 4ab - 4bc + 2ac.
            int a = iU + k - 1, b = iU + k, c = iU + k + 1;
            P.Add(a, a, 2.0); P.Add(b, b, 8.0); P.Add(c, c, 2.0);
            P.Add(a, b, -4.0); P.Add(b, c, -4.0); P.Add(a, c, 2.0);
        }
        // Each t bounds |w| through rows built below, so a price of 100 on t is an L1 price on the
        // defects.
        for (int i = iT; i < iT + nd * NX; i++) cost[i] = 100.0;
        cost[iPlus] = cost[iPlus + 1] = 10.0;

        int eqRows = NX + nd * NX + 1;
        var A = new SparseCcs(eqRows, nVar);
        var beq = new double[eqRows];
        var dyn = new List<(int row, (int col, double v)[] terms, double rhs)>();
        int row = 0;
        double[] x0 = { 1.0, -0.5, 0.2 };
        // These rows pin node 0 to x0.
        for (int j = 0; j < NX; j++) { A.Add(row, X(0, j), 1.0); beq[row++] = x0[j]; }
        for (int k = 0; k < nd; k++)
        {
            // x' = [x1, x2, -0.3 x0 + u] with a varying coupling, Euler-discretised
            double g = 1.0 + 0.2 * rng.NextDouble();
            var Ak = new double[NX, NX] { { 1, dt, 0 }, { 0, 1, dt }, { -0.3 * dt * g, 0, 1 } };
            // The control enters only the third state, split as 0.5*dt on u[k] and 0.5*dt on
            // u[k+1].
            double[] Bm = { 0, 0, 0.5 * dt }, Bp = { 0, 0, 0.5 * dt };
            for (int j = 0; j < NX; j++)
            {
                var terms = new List<(int, double)> { (X(k + 1, j), 1.0) };
                for (int i = 0; i < NX; i++) if (Ak[j, i] != 0) terms.Add((X(k, i), -Ak[j, i]));
                if (Bm[j] != 0) { terms.Add((iU + k, -Bm[j])); terms.Add((iU + k + 1, -Bp[j])); }
                // The row reads x[k+1] - Ak x[k] - B u - w = rhs, so w absorbs whatever the
                // dynamics cannot meet.
                terms.Add((iW + k * NX + j, -1.0));
                double rhs = 0.01 * Math.Sin(k + j);
                foreach (var (col, v) in terms) A.Add(row, col, v);
                beq[row] = rhs;
                dyn.Add((row, terms.ToArray(), rhs));
                row++;
            }
        }
        // This row gives x[n-1,0] - p + m = 0.3 with p, m >= 0 priced 10 each, which makes the
        // terminal target soft.
        A.Add(row, X(n - 1, 0), 1.0); A.Add(row, iPlus, -1.0); A.Add(row, iPlus + 1, 1.0); beq[row] = 0.3;

        var gRows = new List<(int col, double v)[]>();
        var h = new List<double>();
        // Every row collected here is a nonnegative-orthant row, which is why PositiveOrthantDim
        // equals gRows.Count.
        void Add(double rhs, params (int, double)[] terms) { gRows.Add(terms); h.Add(rhs); }
        for (int k = 0; k < nd; k++)
            for (int j = 0; j < NX; j++)
            {
                int w = iW + k * NX + j, t = iT + k * NX + j;
                // These two rows give w - t <= 0 and -w - t <= 0, that is |w| <= t.
                Add(0, (w, 1), (t, -1));
                Add(0, (w, -1), (t, -1));
            }
        for (int k = 0; k < n; k++)
        {
            Add(1.0, (iU + k, 1));
            Add(1.0, (iU + k, -1));
            for (int j = 0; j < NX; j++) { Add(5.0, (X(k, j), 1)); Add(5.0, (X(k, j), -1)); }
            // The corridor narrows along the path: up runs from 1.2 to 0.61 at k = 59, and lo from
            // -1.0 to -0.705.
            double up = 1.2 - 0.01 * k, lo = -1.0 + 0.005 * k;
            // Together with the next two rows this gives lo - c <= x0 <= up + c with c >= 0, so
            // leaving the corridor costs 50 per unit.
            Add(up, (X(k, 0), 1), (iC + k, -1));
            Add(-lo, (X(k, 0), -1), (iC + k, -1));
            Add(0, (iC + k, -1));
        }
        for (int k = 0; k + 1 < n; k++)
        {
            // These rows limit each control step: |u[k+1] - u[k]| <= 0.3.
            Add(0.3, (iU + k + 1, 1), (iU + k, -1));
            Add(0.3, (iU + k + 1, -1), (iU + k, 1));
        }
        Add(0, (iPlus, -1));
        Add(0, (iPlus + 1, -1));
        // G is built only now because its row count is known once every row has been collected.
        var G = new SparseCcs(gRows.Count, nVar);
        for (int r = 0; r < gRows.Count; r++)
            foreach (var (col, v) in gRows[r]) G.Add(r, col, v);

        var problem = new ConicProblem
        {
            C = cost, P = P, A = A, B = beq, G = G, H = h.ToArray(), PositiveOrthantDim = gRows.Count,
        };
        double Residual(double[] z)
        {
            double worst = 0;
            foreach (var (_, terms, rhs) in dyn)
            {
                double s = -rhs;
                foreach (var (col, v) in terms) s += v * z[col];
                worst = Math.Max(worst, Math.Abs(s));
            }
            return worst;
        }
        return (problem, Residual);
    }
}
