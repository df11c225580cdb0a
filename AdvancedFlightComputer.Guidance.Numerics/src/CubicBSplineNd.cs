/*
 * A tensor-product B-spline that interpolates values tabled on a rectangular grid of any number
 * of axes, with several outputs per grid point. Fit places the knots on each axis by averaging
 * the grid sites (de Boor's choice, so every knot span is non-empty and the collocation matrix is
 * regular), factors each axis's collocation matrix once and solves it along every grid line, one
 * axis after another. Evaluate finds the knot span on each axis, forms the few non-zero basis
 * values, and sums the control points they weight. Past an axis's ends the EdgeMode decides: hold
 * the end value, continue along the end slope, or extend the end polynomial. The Dual overload
 * also carries the derivative of every output along the inputs' D parts.
 */
namespace AdvancedFlightComputer.Guidance.Numerics;

/// <summary>
/// An N-dimensional interpolating B-spline (cubic unless an axis has too few points) with
/// several outputs per grid point. Values are laid out with the first axis outermost and the
/// outputs innermost.
/// </summary>
public sealed class CubicBSplineNd
{
    private readonly int _dims, _outputs;
    private readonly int[] _count, _degree, _stride;
    private readonly double[][] _knots;
    private readonly double[] _coef;
    private readonly EdgeMode _edge;
    private readonly int _maxBasis;

    private CubicBSplineNd(int[] count, int[] degree, double[][] knots, int outputs, double[] coef, EdgeMode edge)
    {
        _dims = count.Length;
        _count = count;
        _degree = degree;
        _knots = knots;
        _outputs = outputs;
        _coef = coef;
        _edge = edge;
        _stride = new int[_dims];
        int s = outputs;
        for (int d = _dims - 1; d >= 0; d--)
        {
            _stride[d] = s;
            s *= count[d];
        }
        _maxBasis = degree.Max() + 1;
    }

    /// <summary>
    /// Fits the spline through <paramref name="values"/> tabled on <paramref name="grids"/>
    /// (each strictly ascending). The number of outputs is the value count over the number of
    /// grid points. <paramref name="order"/> is the polynomial degree, lowered on an axis with
    /// fewer than order + 1 points; <paramref name="edge"/> sets the behaviour past the grid.
    /// </summary>
    public static CubicBSplineNd Fit(double[][] grids, double[] values, int order, EdgeMode edge)
    {
        ArgumentNullException.ThrowIfNull(grids);
        ArgumentNullException.ThrowIfNull(values);
        if (grids.Length == 0)
            throw new ArgumentException("At least one axis is needed.", nameof(grids));
        if (order < 1)
            throw new ArgumentOutOfRangeException(nameof(order), order, "The degree must be at least 1.");
        int dims = grids.Length;
        var count = new int[dims];
        var degree = new int[dims];
        var knots = new double[dims][];
        long points = 1;
        for (int d = 0; d < dims; d++)
        {
            double[] g = grids[d] ?? throw new ArgumentNullException(nameof(grids), $"Axis {d} is null.");
            if (g.Length == 0)
                throw new ArgumentException($"Axis {d} is empty.", nameof(grids));
            for (int i = 0; i < g.Length; i++)
                if (!double.IsFinite(g[i]) || (i > 0 && !(g[i] > g[i - 1])))
                    throw new ArgumentException($"Axis {d} point {i} is not finite and above the point before it.", nameof(grids));
            count[d] = g.Length;
            degree[d] = Math.Min(order, g.Length - 1);
            knots[d] = Knots(g, degree[d]);
            points *= g.Length;
        }
        if (values.Length == 0 || values.Length % points != 0)
            throw new ArgumentException($"Expected a positive multiple of {points} values, got {values.Length}.", nameof(values));
        int outputs = (int)(values.Length / points);

        var coef = (double[])values.Clone();
        var spline = new CubicBSplineNd(count, degree, knots, outputs, coef, edge);
        // The tensor-product system separates: solving the collocation system along every line
        // of one axis, then the next, gives the control points of the whole grid.
        for (int d = 0; d < dims; d++)
            spline.SolveAxis(d, grids[d]);
        return spline;
    }

    // Clamped knots: degree + 1 copies of each end, and the interior knots at the averages of
    // `degree` consecutive grid sites. For degree 1 these are the sites themselves; for a cubic
    // on an even grid they are the sites less the second and second-last (not-a-knot).
    private static double[] Knots(double[] g, int p)
    {
        int n = g.Length;
        var t = new double[n + p + 1];
        for (int i = 0; i <= p; i++)
        {
            t[i] = g[0];
            t[n + i] = g[n - 1];
        }
        for (int j = 1; j <= n - p - 1; j++)
        {
            double sum = 0;
            for (int i = j; i < j + p; i++) sum += g[i];
            t[p + j] = sum / p;
        }
        return t;
    }

    private void SolveAxis(int d, double[] sites)
    {
        int n = _count[d], p = _degree[d];
        if (n == 1) return;
        // Collocation matrix A[i, j] = B_j(site i), factored once with partial pivoting.
        var a = new double[n * n];
        Span<double> b = stackalloc double[p + 1];
        Span<double> db = stackalloc double[p + 1];
        for (int i = 0; i < n; i++)
        {
            int span = Span(d, sites[i]);
            BasisFunctions(_knots[d], span, p, sites[i], b, db);
            for (int r = 0; r <= p; r++) a[i * n + span - p + r] = b[r];
        }
        var perm = new int[n];
        for (int i = 0; i < n; i++) perm[i] = i;
        for (int col = 0; col < n; col++)
        {
            int piv = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(a[r * n + col]) > Math.Abs(a[piv * n + col])) piv = r;
            if (!(Math.Abs(a[piv * n + col]) > 1e-300))
                throw new InvalidOperationException($"The collocation matrix of axis {d} is singular.");
            if (piv != col)
            {
                for (int k = 0; k < n; k++) (a[col * n + k], a[piv * n + k]) = (a[piv * n + k], a[col * n + k]);
                (perm[col], perm[piv]) = (perm[piv], perm[col]);
            }
            for (int r = col + 1; r < n; r++)
            {
                double f = a[r * n + col] /= a[col * n + col];
                for (int k = col + 1; k < n; k++) a[r * n + k] -= f * a[col * n + k];
            }
        }

        // Every line along axis d: the other axes' indices and the output index held fixed.
        int stride = _stride[d];
        int block = stride * n;
        var line = new double[n];
        for (int outer = 0; outer < _coef.Length; outer += block)
        {
            for (int inner = 0; inner < stride; inner++)
            {
                int start = outer + inner;
                // Forward substitution on the permuted right-hand side, then back substitution.
                for (int i = 0; i < n; i++)
                {
                    double s = _coef[start + perm[i] * stride];
                    for (int k = 0; k < i; k++) s -= a[i * n + k] * line[k];
                    line[i] = s;
                }
                for (int i = n - 1; i >= 0; i--)
                {
                    double s = line[i];
                    for (int k = i + 1; k < n; k++) s -= a[i * n + k] * line[k];
                    line[i] = s / a[i * n + i];
                }
                for (int i = 0; i < n; i++) _coef[start + i * stride] = line[i];
            }
        }
    }

    // The knot span [t[s], t[s+1]) holding x, kept within the first and last non-empty spans, so
    // a point past either end uses the end polynomial.
    private int Span(int d, double x)
    {
        double[] t = _knots[d];
        int p = _degree[d], n = _count[d];
        if (n == 1) return 0;
        int lo = p, hi = n - 1;
        if (x >= t[hi]) return hi;
        if (x <= t[lo]) return lo;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (t[mid] <= x) lo = mid; else hi = mid;
        }
        return lo;
    }

    // The p + 1 basis functions of degree p that are non-zero on the span (functions span - p ..
    // span) at x, and their first derivatives, by the Cox-de Boor recursion. The knot differences
    // do not depend on x, so the same formulas extend the span's polynomial past the grid.
    private static void BasisFunctions(double[] t, int span, int p, double x, Span<double> n, Span<double> dn)
    {
        n[0] = 1.0;
        dn[0] = 0.0;
        if (p == 0) return;
        Span<double> left = stackalloc double[p + 1];
        Span<double> right = stackalloc double[p + 1];
        Span<double> low = stackalloc double[p];
        for (int j = 1; j <= p; j++)
        {
            // Before the last raise, keep the degree p - 1 values for the derivative.
            if (j == p) n.Slice(0, p).CopyTo(low);
            left[j] = x - t[span + 1 - j];
            right[j] = t[span + j] - x;
            double saved = 0.0;
            for (int r = 0; r < j; r++)
            {
                double temp = n[r] / (right[r + 1] + left[j - r]);
                n[r] = saved + right[r + 1] * temp;
                saved = left[j - r] * temp;
            }
            n[j] = saved;
        }
        // B'_{i,p} = p (B_{i,p-1} / (t[i+p] - t[i]) - B_{i+1,p-1} / (t[i+p+1] - t[i+1])), where
        // low[r - 1] is B_{i,p-1} for i = span - p + r.
        for (int r = 0; r <= p; r++)
        {
            int i = span - p + r;
            double v = 0.0;
            if (r >= 1)
            {
                double w = t[i + p] - t[i];
                if (w > 0) v += low[r - 1] / w;
            }
            if (r <= p - 1)
            {
                double w = t[i + p + 1] - t[i + 1];
                if (w > 0) v -= low[r] / w;
            }
            dn[r] = p * v;
        }
    }

    // The basis values along axis d at x, with the edge mode applied past the grid: b holds the
    // weights and db their derivatives with respect to x.
    private int AxisBasis(int d, double x, Span<double> b, Span<double> db)
    {
        int p = _degree[d];
        double lo = _knots[d][0], hi = _knots[d][^1];
        if (_edge == EdgeMode.Native || (x >= lo && x <= hi) || double.IsNaN(x))
        {
            int span = Span(d, x);
            BasisFunctions(_knots[d], span, p, x, b, db);
            return span - p;
        }
        double e = x < lo ? lo : hi;
        int s = Span(d, e);
        BasisFunctions(_knots[d], s, p, e, b, db);
        if (_edge == EdgeMode.Clamp)
        {
            // Held at the end value: no slope past the grid.
            for (int r = 0; r <= p; r++) db[r] = 0.0;
        }
        else
        {
            // Linear: the end value continued along the end slope.
            for (int r = 0; r <= p; r++) b[r] += db[r] * (x - e);
        }
        return s - p;
    }

    /// <summary>The outputs at a point: <paramref name="x"/> has one coordinate per axis, <paramref name="y"/> one slot per output.</summary>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> y)
    {
        if (x.Length < _dims)
            throw new ArgumentException($"Expected {_dims} coordinates, got {x.Length}.", nameof(x));
        if (y.Length < _outputs)
            throw new ArgumentException($"Expected room for {_outputs} outputs, got {y.Length}.", nameof(y));
        Span<double> b = stackalloc double[_dims * _maxBasis];
        Span<double> db = stackalloc double[_dims * _maxBasis];
        Span<int> first = stackalloc int[_dims];
        Span<int> idx = stackalloc int[_dims];
        for (int d = 0; d < _dims; d++)
            first[d] = AxisBasis(d, x[d], b.Slice(d * _maxBasis, _maxBasis), db.Slice(d * _maxBasis, _maxBasis));
        y.Slice(0, _outputs).Clear();
        while (true)
        {
            double w = 1.0;
            int offset = 0;
            for (int d = 0; d < _dims; d++)
            {
                w *= b[d * _maxBasis + idx[d]];
                offset += (first[d] + idx[d]) * _stride[d];
            }
            for (int o = 0; o < _outputs; o++) y[o] += w * _coef[offset + o];
            if (!Next(idx)) break;
        }
    }

    /// <summary>
    /// The outputs at a Dual point: values as <see cref="Evaluate(ReadOnlySpan{double}, Span{double})"/>,
    /// derivatives by the chain rule through each coordinate's D part.
    /// </summary>
    public void Evaluate(ReadOnlySpan<Dual> x, Span<Dual> y)
    {
        if (x.Length < _dims)
            throw new ArgumentException($"Expected {_dims} coordinates, got {x.Length}.", nameof(x));
        if (y.Length < _outputs)
            throw new ArgumentException($"Expected room for {_outputs} outputs, got {y.Length}.", nameof(y));
        Span<double> b = stackalloc double[_dims * _maxBasis];
        Span<double> db = stackalloc double[_dims * _maxBasis];
        Span<int> first = stackalloc int[_dims];
        Span<int> idx = stackalloc int[_dims];
        for (int d = 0; d < _dims; d++)
            first[d] = AxisBasis(d, x[d].V, b.Slice(d * _maxBasis, _maxBasis), db.Slice(d * _maxBasis, _maxBasis));
        y.Slice(0, _outputs).Clear();
        while (true)
        {
            double w = 1.0, dw = 0.0;
            int offset = 0;
            for (int d = 0; d < _dims; d++)
            {
                // Product rule over the axes: d(Π b)/ds = Σ_d db_d x_d' Π_{e≠d} b_e.
                double bd = b[d * _maxBasis + idx[d]];
                dw = dw * bd + w * db[d * _maxBasis + idx[d]] * x[d].D;
                w *= bd;
                offset += (first[d] + idx[d]) * _stride[d];
            }
            for (int o = 0; o < _outputs; o++)
            {
                double c = _coef[offset + o];
                y[o] = new Dual(y[o].V + w * c, y[o].D + dw * c);
            }
            if (!Next(idx)) break;
        }
    }

    // Advances the multi-index over the (degree + 1)^dims control points that weight a point,
    // last axis fastest; false once every combination has been visited.
    private bool Next(Span<int> idx)
    {
        for (int d = _dims - 1; d >= 0; d--)
        {
            if (++idx[d] <= _degree[d]) return true;
            idx[d] = 0;
        }
        return false;
    }
}
