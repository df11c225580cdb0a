/*
 * The small linear program behind the RCS allocators: minimise c·x subject to A·x = b and x >= 0,
 * solved with a dense two-phase simplex (Bland's rule, so degenerate thruster tables cannot make
 * it cycle). A is stored by column: entry (row r, column j) sits at j·rows + r. Bounds such as a
 * duty cap are written by the caller as equality rows with slack columns. The answer is null when
 * the program is infeasible, unbounded, malformed or does not settle within the pivot cap.
 */
namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsLpSolver
{
    private const double Eps = 1e-9;

    internal static double[]? Solve(int rows, int cols, double[] a, double[] c, double[] b) =>
        SolveSpan(rows, cols, a, c, b);

    internal static double[]? SolveSpan(int rows, int cols, Span<double> a, Span<double> c, Span<double> b)
    {
        if (rows < 0 || cols <= 0 || a.Length < rows * cols || c.Length < cols || b.Length < rows) return null;
        // Tableau: rows × (cols + rows artificials + 1 right side); a row is flipped so its right
        // side is not negative, and its artificial starts in the basis.
        int width = cols + rows + 1;
        double[] t = new double[(rows + 1) * width];
        int[] basis = new int[rows];
        for (int r = 0; r < rows; r++)
        {
            double sign = b[r] < 0 ? -1.0 : 1.0;
            for (int j = 0; j < cols; j++)
            {
                double v = a[j * rows + r];
                if (!double.IsFinite(v)) return null;
                t[r * width + j] = sign * v;
            }
            if (!double.IsFinite(b[r])) return null;
            t[r * width + cols + r] = 1.0;
            t[r * width + width - 1] = sign * b[r];
            basis[r] = cols + r;
        }

        // Phase 1: minimise the sum of the artificials.
        int obj = rows * width;
        for (int r = 0; r < rows; r++)
            for (int j = 0; j < width; j++)
                if (j < cols || j == width - 1) t[obj + j] -= t[r * width + j];
        if (!Pivot(t, basis, rows, width, cols + rows)) return null;
        if (-t[obj + width - 1] > 1e-7 * Math.Max(1.0, MaxAbs(b, rows))) return null;

        // Artificials still basic at zero are pivoted out where a real column can take their row.
        for (int r = 0; r < rows; r++)
        {
            if (basis[r] < cols) continue;
            for (int j = 0; j < cols; j++)
            {
                if (Math.Abs(t[r * width + j]) <= Eps) continue;
                PivotOn(t, basis, rows, width, r, j);
                break;
            }
        }

        // Phase 2: the real costs, reduced against the basis; artificials may not re-enter.
        Array.Clear(t, obj, width);
        for (int j = 0; j < cols; j++)
        {
            if (!double.IsFinite(c[j])) return null;
            t[obj + j] = c[j];
        }
        for (int r = 0; r < rows; r++)
        {
            int k = basis[r];
            if (k >= cols) continue;
            double ck = t[obj + k];
            if (ck == 0) continue;
            for (int j = 0; j < width; j++) t[obj + j] -= ck * t[r * width + j];
        }
        if (!Pivot(t, basis, rows, width, cols)) return null;

        double[] x = new double[cols];
        for (int r = 0; r < rows; r++)
            if (basis[r] < cols) x[basis[r]] = Math.Max(0.0, t[r * width + width - 1]);
        return x;
    }

    // Pivots until no column below `enter` has a negative reduced cost; false when unbounded or
    // when the pivot cap is reached.
    private static bool Pivot(double[] t, int[] basis, int rows, int width, int enter)
    {
        int obj = rows * width;
        int cap = 50 * (rows + width) + 1000;
        for (int it = 0; it < cap; it++)
        {
            int col = -1;
            for (int j = 0; j < enter; j++)
                if (t[obj + j] < -Eps) { col = j; break; }
            if (col < 0) return true;
            int row = -1;
            double best = double.PositiveInfinity;
            for (int r = 0; r < rows; r++)
            {
                double v = t[r * width + col];
                if (v <= Eps) continue;
                double ratio = t[r * width + width - 1] / v;
                if (ratio < best - Eps || (ratio <= best + Eps && row >= 0 && basis[r] < basis[row]))
                {
                    best = ratio;
                    row = r;
                }
            }
            if (row < 0) return false;
            PivotOn(t, basis, rows, width, row, col);
        }
        return false;
    }

    private static void PivotOn(double[] t, int[] basis, int rows, int width, int row, int col)
    {
        double p = t[row * width + col];
        for (int j = 0; j < width; j++) t[row * width + j] /= p;
        for (int r = 0; r <= rows; r++)
        {
            if (r == row) continue;
            double f = t[r * width + col];
            if (f == 0) continue;
            for (int j = 0; j < width; j++) t[r * width + j] -= f * t[row * width + j];
        }
        basis[row] = col;
    }

    private static double MaxAbs(Span<double> b, int rows)
    {
        double m = 0;
        for (int r = 0; r < rows; r++) m = Math.Max(m, Math.Abs(b[r]));
        return m;
    }
}
