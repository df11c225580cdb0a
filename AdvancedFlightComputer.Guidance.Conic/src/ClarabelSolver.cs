/*
 * One-shot solve of a ConicProblem through the native Clarabel library, for callers that build a
 * fresh problem every time. The equality map A and the cone map G are stacked into one constraint
 * matrix [A; G] with right-hand side [b; h], whose rows form a zero cone, then the positive
 * orthant, then the second-order cones in order. P is passed as given (upper triangle). The
 * native solver is freed before returning, and Clarabel's exit is mapped onto ConicStatus.
 */
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>Solves a <see cref="ConicProblem"/> with Clarabel.</summary>
public static class ClarabelSolver
{
    /// <param name="p">The problem; its row blocks must match PositiveOrthantDim and SocDims.</param>
    /// <param name="verbose">Lets the native solver print its iterations.</param>
    /// <param name="maxIter">Iteration cap.</param>
    /// <param name="eps">Absolute and relative gap and feasibility tolerance.</param>
    /// <param name="timeLimitS">Time limit in seconds; zero or less means none.</param>
    /// <exception cref="InvalidOperationException">The native solver rejected the problem.</exception>
    public static ConicResult Solve(ConicProblem p, bool verbose, int maxIter, double eps, double timeLimitS)
    {
        int n = p.Vars, mEq = p.EqualityRows, m = mEq + p.ConeRows;

        // [A; G] column by column: the equality rows first, then G's rows shifted below them.
        int[] aPtr = new int[n + 1], aRow = Array.Empty<int>();
        double[] aVal = Array.Empty<double>();
        p.A?.Compress(out aPtr, out aRow, out aVal);
        p.G.Compress(out var gPtr, out var gRow, out var gVal);
        var colPtr = new nuint[n + 1];
        var rowVal = new nuint[aRow.Length + gRow.Length];
        var nzVal = new double[rowVal.Length];
        int k = 0;
        for (int j = 0; j < n; j++)
        {
            for (int q = aPtr[j]; q < aPtr[j + 1]; q++) { rowVal[k] = (nuint)aRow[q]; nzVal[k++] = aVal[q]; }
            for (int q = gPtr[j]; q < gPtr[j + 1]; q++) { rowVal[k] = (nuint)(mEq + gRow[q]); nzVal[k++] = gVal[q]; }
            colPtr[j + 1] = (nuint)k;
        }
        var rhs = new double[m];
        if (mEq > 0) Array.Copy(p.B!, rhs, mEq);
        Array.Copy(p.H, 0, rhs, mEq, p.ConeRows);

        // P as given; none is the n x n matrix without entries.
        var pPtr = new nuint[n + 1];
        var pRow = Array.Empty<nuint>();
        var pVal = Array.Empty<double>();
        if (p.P != null)
        {
            p.P.Compress(out var pp, out var pr, out pVal);
            for (int j = 0; j <= n; j++) pPtr[j] = (nuint)pp[j];
            pRow = Array.ConvertAll(pr, r => (nuint)r);
        }

        var cones = new List<ClarabelNative.ClarabelSupportedCone>(p.SocDims.Length + 2);
        if (mEq > 0) cones.Add(ClarabelNative.ClarabelSupportedCone.Of(ClarabelNative.ConeTag.Zero, mEq));
        if (p.PositiveOrthantDim > 0)
            cones.Add(ClarabelNative.ClarabelSupportedCone.Of(ClarabelNative.ConeTag.Nonnegative, p.PositiveOrthantDim));
        foreach (int d in p.SocDims) cones.Add(ClarabelNative.ClarabelSupportedCone.Of(ClarabelNative.ConeTag.SecondOrder, d));
        var conesArr = cones.ToArray();

        var pins = new List<GCHandle>();
        IntPtr Pin(Array array) { var pin = GCHandle.Alloc(array, GCHandleType.Pinned); pins.Add(pin); return pin.AddrOfPinnedObject(); }
        IntPtr solver = IntPtr.Zero;
        try
        {
            var Amat = new ClarabelNative.ClarabelCscMatrix
            {
                M = (nuint)m, N = (nuint)n, ColPtr = Pin(colPtr), RowVal = Pin(rowVal), NzVal = Pin(nzVal),
            };
            var Pmat = new ClarabelNative.ClarabelCscMatrix
            {
                M = (nuint)n, N = (nuint)n, ColPtr = Pin(pPtr), RowVal = Pin(pRow), NzVal = Pin(pVal),
            };
            var settings = ClarabelNative.clarabel_DefaultSettings_f64_default();
            settings.Verbose = verbose;
            settings.MaxIter = (uint)Math.Max(maxIter, 0);
            settings.TimeLimit = timeLimitS > 0 ? timeLimitS : double.PositiveInfinity;
            settings.TolGapAbs = eps;
            settings.TolGapRel = eps;
            settings.TolFeas = eps;
            solver = ClarabelNative.clarabel_DefaultSolver_f64_new(
                ref Pmat, Pin(p.C), ref Amat, Pin(rhs), (nuint)conesArr.Length, Pin(conesArr), ref settings);
            if (solver == IntPtr.Zero) throw new InvalidOperationException("clarabel_DefaultSolver_f64_new failed");

            ClarabelNative.clarabel_DefaultSolver_f64_solve(solver);
            var sol = ClarabelNative.clarabel_DefaultSolver_f64_solution(solver);
            var x = new double[n];
            if (sol.X != IntPtr.Zero && (int)sol.XLength >= n) Marshal.Copy(sol.X, x, 0, n);
            return new ConicResult(Map(sol.Status), x, sol.ObjVal, (int)sol.Iterations);
        }
        finally
        {
            if (solver != IntPtr.Zero) ClarabelNative.clarabel_DefaultSolver_f64_free(solver);
            foreach (var pin in pins) pin.Free();
        }
    }

    private static ConicStatus Map(ClarabelExit s) => s switch
    {
        ClarabelExit.Solved => ConicStatus.Optimal,
        ClarabelExit.AlmostSolved => ConicStatus.OptimalInaccurate,
        ClarabelExit.PrimalInfeasible or ClarabelExit.AlmostPrimalInfeasible => ConicStatus.PrimalInfeasible,
        ClarabelExit.DualInfeasible or ClarabelExit.AlmostDualInfeasible => ConicStatus.DualInfeasible,
        ClarabelExit.MaxIterations => ConicStatus.IterationLimit,
        ClarabelExit.MaxTime => ConicStatus.TimeLimit,
        _ => ConicStatus.Failed,
    };
}
