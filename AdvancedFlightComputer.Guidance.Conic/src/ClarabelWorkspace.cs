/*
 * Runs conic programs through a native Clarabel solver that it keeps alive between calls. Solve
 * checks the dimensions, then either rebuilds the native solver or, when SameStructure finds the
 * sparsity arrays, cone layout and settings unchanged, pushes only new values through Update.
 * After solving it may rebuild once and solve again, then copies the primal point out and maps
 * Clarabel's exit into ScsStatus. Rebuild records the structure that SameStructure later compares
 * against, and Free releases the native handle. Timing totals and the per-solve time samples are
 * static, shared by every workspace in the process and guarded by one lock.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>Persistent C# Clarabel solver that preserves matrices and uses updates when only numeric values change.</summary>
public sealed class ClarabelWorkspace : IScvxConicWorkspace, IDisposable
{
    /// <summary>
    /// Process-wide fallback, read only when a workspace has no DefaultIterativeRefinement of its
    /// own.
    /// </summary>
    public static bool IterativeRefinementDefault = false;
    /// <summary>
    /// Process-wide switch; when false, every workspace frees its native solver after each solve.
    /// </summary>
    public static bool Persistent = true;
    /// <summary>
    /// Serializes every read and write of the static totals, the sample list and its ring index.
    /// </summary>
    private static readonly object StatsGate = new();
    public static readonly List<double> SolveMsSamples = new();
    /// <summary>Clarabel's production iteration default; larger requests are clamped to it.</summary>
    public const int IpmIterationCeiling = 200;
    /// <summary>
    /// Cap on the *effective* tolerance handed to Clarabel, used for the absolute gap, the relative gap and
    /// feasibility alike. Looser requests are tightened to this value.
    /// </summary>
    public const double MaxPrimaryTolerance = 5e-6;

    /// <summary>
    /// Takes the looser of the two requests, then caps it: epsAbs 1e-7 and epsRel 1e-8 give 1e-7,
    /// while epsAbs 1e-4 gives 5e-6.
    /// </summary>
    public static double EffectiveTolerance(double epsAbs, double epsRel) =>
        Math.Min(Math.Max(epsAbs, epsRel), MaxPrimaryTolerance);

    /// <summary>
    /// Clarabel's <c>equilibrate_max_iter</c> for every workspace in the process; it takes precedence over
    /// <see cref="DefaultEquilibrateMaxIter"/>. Zero disables equilibration, null leaves Clarabel's default.
    /// A changed value rebuilds the solver at the next solve.
    /// </summary>
    public static uint? EquilibrateMaxIter;

    /// <summary>
    /// Null falls back to the static IterativeRefinementDefault.
    /// </summary>
    public bool? DefaultIterativeRefinement { get; init; }

    /// <summary>
    /// ORed onto the latched value, so it can switch refinement on but never off.
    /// </summary>
    public bool ForceIterativeRefinement { get; set; }

    /// <summary>
    /// Only an explicit false opts this workspace out; null follows the static Persistent.
    /// </summary>
    public bool? AllowPersistent { get; init; }

    /// <summary>Per-workspace <c>equilibrate_max_iter</c>, used when the static <see cref="EquilibrateMaxIter"/> is unset.</summary>
    public uint? DefaultEquilibrateMaxIter { get; set; }
    /// <summary>
    /// The static value wins whenever it is set, even to zero.
    /// </summary>
    private uint? EffectiveEquilibrateMaxIter => EquilibrateMaxIter ?? DefaultEquilibrateMaxIter;
    /// <summary>
    /// Latch: the refinement default is read once, at the first solve, so later changes to the
    /// static default do not reach this workspace, and a numerical fallback in Solve can switch the
    /// latched value on for good.
    /// </summary>
    private bool _iterativeRefinementInitialized;
    private bool _iterativeRefinement;
    private bool EffectivePersistent => AllowPersistent != false && Persistent;

    private bool EffectiveIterativeRefinement()
    {
        if (!_iterativeRefinementInitialized)
        {
            _iterativeRefinement = DefaultIterativeRefinement ?? IterativeRefinementDefault;
            _iterativeRefinementInitialized = true;
        }
        return _iterativeRefinement || ForceIterativeRefinement;
    }

    /// <summary>Clarabel returns a solution for status <c>MaxIterations</c>: the last iterate, not a
    /// certified one. <see cref="HitIterationLimit"/> flags it, and such a point is not kept as a warm start.</summary>
    public double PrimalObjective { get; private set; }
    /// <summary>
    /// Comes straight from the native solution.
    /// </summary>
    public int Iterations { get; private set; }
    public bool HitIterationLimit { get; private set; }
    public ClarabelExit NativeStatus { get; private set; }
    public string StatusText { get; private set; } = "";

    /// <summary>
    /// Length n after any solve; left all zeros when Clarabel returns no vector or a shorter one.
    /// </summary>
    public double[] X { get; private set; } = Array.Empty<double>();
    /// <summary>True when the last solve rebuilt the solver rather than updating it in place.</summary>
    public bool LastRebuilt { get; private set; }
    public double LastSetupMs { get; private set; }
    public double LastSolveMs { get; private set; }

    /// <summary>
    /// Native solver handle, IntPtr.Zero when none is built.
    /// </summary>
    private IntPtr _solver;

    // Everything the structure depends on; mismatched values trigger a rebuild.
    private int[] _socDims = Array.Empty<int>();
    /// <summary>
    /// Together with the fields below, what the current native solver was built with; Rebuild sets
    /// them and SameStructure compares against them.
    /// </summary>
    private bool _builtIterativeRefinement;
    private int[]? _aColPtr;
    private int[]? _aRowIdx;
    private int[]? _pColPtr;
    private int[]? _pRowIdx;
    private int _m, _n, _zeroDim, _posDim;
    private int _maxIter;
    private double _eps;
    private uint? _equilibrateMaxIter;

    /// <summary>
    /// Set only after a usable result that did not stop at an iteration or time limit.
    /// </summary>
    public bool HasWarmStart => _hasSolution;
    private bool _hasSolution;

    /// <summary>
    /// Clears only the flag; the native solver is kept.
    /// </summary>
    public void ResetWarmStart() => _hasSolution = false;

    /// <summary>Frees the persistent solver.</summary>
    public void Reset()
    {
        // Frees the native solver, so the next Solve must rebuild.
        Free();
        _hasSolution = false;
    }

    /// <summary>The effective cap a solve with this request will actually use.</summary>
    public int EffectiveIterationCap(int requested) =>
        Math.Clamp(requested, 1, IpmIterationCeiling);

    // ---- timing -----------------------------------------------------------
    public static double TotalSetupMs, TotalSolveMs;
    /// <summary>
    /// Process-wide totals over every workspace; ResetTimers zeroes them.
    /// </summary>
    public static long TotalCalls, TotalRebuilds, TotalIpmIterations, TotalRefinementFallbacks;

    /// <summary>
    /// Also restarts the ring index, so refilling begins at slot 0.
    /// </summary>
    public static void ResetTimers()
    {
        lock (StatsGate)
        {
            TotalSetupMs = TotalSolveMs = 0;
            TotalCalls = TotalRebuilds = TotalIpmIterations = TotalRefinementFallbacks = 0;
            SolveMsSamples.Clear();
            _solveSampleNext = 0;
        }
    }

    /// <summary>Nearest-rank percentile over this process's individual solve times. Pass 0.95 for the operating
    /// tail -- a mean hides it when only a few percent of solves follow a different path, as off-Linux does.</summary>
    public static double SolveMsPercentile(double q)
    {
        // Copied under the lock so sorting does not hold it or reorder the live ring.
        double[] snapshot;
        lock (StatsGate)
        {
            if (SolveMsSamples.Count == 0) return 0;
            snapshot = SolveMsSamples.ToArray();
        }
        Array.Sort(snapshot);
        // With 5 samples and q = 0.95, i = Round(3.8) = 4, the largest; the clamp covers q outside
        // [0, 1].
        int i = (int)Math.Round(q * (snapshot.Length - 1));
        return snapshot[Math.Clamp(i, 0, snapshot.Length - 1)];
    }

    /// <summary>Ring buffer rather than an unbounded list: the samples span the whole process, and once full
    /// the oldest entries are overwritten in turn. 1024 bounds it at 8 KiB.</summary>
    private const int MaxSolveSamples = 1024;
    /// <summary>
    /// Next slot to overwrite once the list holds MaxSolveSamples entries.
    /// </summary>
    private static int _solveSampleNext;
    /// <summary>
    /// Elapsed milliseconds since a Stopwatch timestamp.
    /// </summary>
    private static double Ms(long since) =>
        (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;

    /// <param name="A">(m x n) equality map.</param>
    /// <param name="b">Right-hand side, length m.</param>
    /// <param name="c">Cost vector, length n.</param>
    /// <param name="P">(n x n) quadratic cost, or null for none.</param>
    /// <param name="socDims">Dimensions of the trailing second-order cones, in order.</param>
    /// <param name="maxIterations">Requested iteration cap; clamped to <see cref="IpmIterationCeiling"/>.</param>
    public ScsStatus Solve(
        CcsAssembler A, double[] b, double[] c, CcsAssembler? P, int zeroDim, int posDim,
        int[] socDims, bool warmStart,
        bool verbose = false, int maxIterations = 100_000, double epsAbs = 1e-7, double epsRel = 1e-7)
    {
        // The cone sizes must tile the rows of A exactly: zeroDim 6, posDim 4 and socDims {3, 3}
        // require m = 16.
        int n = A.Cols, m = A.Rows;
        if (c.Length != n) throw new ArgumentException($"c is {c.Length}, expected n={n}");
        if (b.Length != m) throw new ArgumentException($"b is {b.Length}, expected m={m}");
        int conest = zeroDim + posDim; foreach (int s in socDims) conest += s;
        if (conest != m) throw new ArgumentException($"cone dims sum to {conest}, expected m={m}");

        double effectiveTolerance = EffectiveTolerance(epsAbs, epsRel);
        int effectiveCap = EffectiveIterationCap(maxIterations);

        // A P with no nonzeros is treated like no P, so it is never pinned or updated.
        bool hasP = P is not null && P.NonZeros > 0;
        long t0 = Stopwatch.GetTimestamp();

        bool wantIr = EffectiveIterativeRefinement();
        bool persistent = EffectivePersistent;
        bool rebuilt = false;
        // Verbosity is a build setting, so a verbose request always rebuilds; so does a
        // non-persistent workspace or a missing solver.
        if (!persistent || _solver == IntPtr.Zero || verbose
            || !SameStructure(A, hasP ? P : null, m, n, zeroDim, posDim, socDims, effectiveTolerance, effectiveCap, wantIr))
        {
            Rebuild(A, b, c, hasP ? P : null, m, n, zeroDim, posDim, socDims, effectiveTolerance, effectiveCap, wantIr, verbose);
            rebuilt = true;
        }
        else
        {
            Update(A, b, c, hasP ? P : null, n, m);
        }
        // Setup time covers the rebuild or in-place update only, not the solve.
        LastSetupMs = Ms(t0);

        long t1 = Stopwatch.GetTimestamp();
        ClarabelNative.clarabel_DefaultSolver_f64_solve(_solver);
        var sol = ClarabelNative.clarabel_DefaultSolver_f64_solution(_solver);
        // Anything outside these six exits (limits, numerical error, insufficient progress,
        // callback) counts as unsolved and may earn one retry.
        bool unsolved = sol.Status is not (ClarabelExit.Solved or ClarabelExit.PrimalInfeasible or ClarabelExit.DualInfeasible
            or ClarabelExit.AlmostSolved or ClarabelExit.AlmostPrimalInfeasible or ClarabelExit.AlmostDualInfeasible);
        bool numericalTrouble = sol.Status is ClarabelExit.NumericalError or ClarabelExit.InsufficientProgress;
        // A failed in-place update is retried from a fresh build in case stale factorization or
        // scaling is at fault; a fresh build is retried only when it hit numerical trouble without
        // refinement.
        if (unsolved && (!rebuilt || (!wantIr && numericalTrouble)))
        {
            if (!wantIr && numericalTrouble)
            {
                // Latches refinement on for this workspace, so every later build keeps it and
                // SameStructure stays consistent.
                _iterativeRefinement = true;
                wantIr = true;
                lock (StatsGate) TotalRefinementFallbacks++;
            }
            Rebuild(A, b, c, hasP ? P : null, m, n, zeroDim, posDim, socDims, effectiveTolerance, effectiveCap, wantIr, verbose);
            rebuilt = true;
            ClarabelNative.clarabel_DefaultSolver_f64_solve(_solver);
            sol = ClarabelNative.clarabel_DefaultSolver_f64_solution(_solver);
        }
        // Solve time includes any retry, its rebuild included.
        LastSolveMs = Ms(t1);
        LastRebuilt = rebuilt;

        var x = new double[n];
        // Copies only the first n entries; if the native vector is missing or short, x stays zero.
        if (sol.X != IntPtr.Zero && (int)sol.XLength >= n)
            Marshal.Copy(sol.X, x, 0, n);
        X = x;
        PrimalObjective = sol.ObjVal;
        Iterations = (int)sol.Iterations;
        NativeStatus = sol.Status;
        HitIterationLimit = sol.Status is ClarabelExit.MaxIterations or ClarabelExit.MaxTime;
        StatusText = sol.Status.ToString();
        var result = Map(sol.Status);
        // A last iterate from an iteration or time limit is reported but never marked as a warm
        // start.
        _hasSolution = result.IsUsable() && !HitIterationLimit;

        // The solution has already been copied out, so freeing here loses nothing.
        if (!persistent) Free();

        lock (StatsGate)
        {
            TotalSetupMs += LastSetupMs;
            TotalSolveMs += LastSolveMs;
            TotalCalls++;
            if (rebuilt) TotalRebuilds++;
            TotalIpmIterations += Iterations;
            double ms = LastSetupMs + LastSolveMs;
            // Appends until the list holds 1024 entries, then overwrites the oldest in turn.
            if (SolveMsSamples.Count < MaxSolveSamples) SolveMsSamples.Add(ms);
            else { SolveMsSamples[_solveSampleNext] = ms; _solveSampleNext = (_solveSampleNext + 1) % MaxSolveSamples; }
        }
        return result;
    }

    /// <summary>
    /// Limit exits map to SolvedInaccurate like AlmostSolved; HitIterationLimit is what tells them
    /// apart.
    /// </summary>
    private static ScsStatus Map(ClarabelExit s) => s switch
    {
        ClarabelExit.Solved => ScsStatus.Solved,
        ClarabelExit.AlmostSolved => ScsStatus.SolvedInaccurate,
        // The last iterate is still returned. The caller
        // decides whether the point is good enough.
        ClarabelExit.MaxIterations or ClarabelExit.MaxTime => ScsStatus.SolvedInaccurate,
        ClarabelExit.PrimalInfeasible => ScsStatus.Infeasible,
        ClarabelExit.AlmostPrimalInfeasible => ScsStatus.InfeasibleInaccurate,
        ClarabelExit.DualInfeasible => ScsStatus.Unbounded,
        ClarabelExit.AlmostDualInfeasible => ScsStatus.UnboundedInaccurate,
        ClarabelExit.CallbackTerminated => ScsStatus.Interrupted,
        _ => ScsStatus.Failed
    };

    /// <summary>
    /// The sparsity arrays are compared by reference, so a new array with the same contents still
    /// forces a rebuild; callers keep reuse by passing the same index arrays.
    /// </summary>
    private bool SameStructure(
        CcsAssembler A, CcsAssembler? P, int m, int n, int zeroDim, int posDim, int[] socDims,
        double eps, int cap, bool wantIr) =>
        m == _m && n == _n && zeroDim == _zeroDim && posDim == _posDim
        && eps == _eps && cap == _maxIter
        && EffectiveEquilibrateMaxIter == _equilibrateMaxIter
        && wantIr == _builtIterativeRefinement
        && A.ColumnPointers == _aColPtr
        && A.RowIndices == _aRowIdx
        && P?.ColumnPointers == _pColPtr
        && P?.RowIndices == _pRowIdx
        && socDims.AsSpan().SequenceEqual(_socDims);

    /// <summary>
    /// Pushes new values into the built solver; each array stays pinned only for the duration of
    /// the native calls, and the finally unpins them even if a call throws.
    /// </summary>
    private void Update(CcsAssembler A, double[] b, double[] c, CcsAssembler? P, int n, int m)
    {
        var pins = new List<GCHandle>(4);
        IntPtr Pin(Array array) { var pin = GCHandle.Alloc(array, GCHandleType.Pinned); pins.Add(pin); return pin.AddrOfPinnedObject(); }
        try
        {
            if (P != null) ClarabelNative.clarabel_DefaultSolver_f64_update_P(_solver, Pin(P.Values), (nuint)P.NonZeros);
            // With no nonzeros there is nothing to update, and Rebuild passed no value array
            // either.
            if (A.NonZeros > 0) ClarabelNative.clarabel_DefaultSolver_f64_update_A(_solver, Pin(A.Values), (nuint)A.NonZeros);
            ClarabelNative.clarabel_DefaultSolver_f64_update_q(_solver, Pin(c), (nuint)n);
            ClarabelNative.clarabel_DefaultSolver_f64_update_b(_solver, Pin(b), (nuint)m);
        }
        finally { foreach (var p in pins) p.Free(); }
    }

    /// <summary>
    /// Replaces the native solver with one built from the given problem and settings, then records
    /// the structure for SameStructure.
    /// </summary>
    private void Rebuild(CcsAssembler A, double[] b, double[] c, CcsAssembler? P, int m, int n,
        int zeroDim, int posDim, int[] socDims, double eps, int cap, bool wantIr, bool verbose)
    {
        Free();

        // Cone order must follow row order: equalities first, then nonnegatives, then each
        // second-order cone in socDims order; empty blocks are left out.
        var cones = new List<ClarabelNative.ClarabelSupportedCone>(socDims.Length + 2);
        if (zeroDim > 0) cones.Add(ClarabelNative.ClarabelSupportedCone.Of(ClarabelNative.ConeTag.Zero, zeroDim));
        if (posDim > 0) cones.Add(ClarabelNative.ClarabelSupportedCone.Of(ClarabelNative.ConeTag.Nonnegative, posDim));
        foreach (int d in socDims) cones.Add(ClarabelNative.ClarabelSupportedCone.Of(ClarabelNative.ConeTag.SecondOrder, d));
        var conesArr = cones.ToArray();

        // Clarabel wants native-width unsigned indices; keep the int copies for structure checks.
        static nuint[] Widen(int[] ca)
        {
            // Element-wise int to nuint copy; the int originals stay referenced for SameStructure.
            var r = new nuint[ca.Length];
            for (int i = 0; i < ca.Length; i++) r[i] = (nuint)ca[i];
            return r;
        }

        var pins = new List<GCHandle>();
        IntPtr Pin(Array array) { var pin = GCHandle.Alloc(array, GCHandleType.Pinned); pins.Add(pin); return pin.AddrOfPinnedObject(); }
        try
        {
            // With no nonzeros the row and value pointers are null and only the column pointers
            // are passed.
            var Amat = new ClarabelNative.ClarabelCscMatrix
            {
                M = (nuint)m, N = (nuint)n,
                ColPtr = Pin(Widen(A.ColumnPointers)),
                RowVal = A.NonZeros > 0 ? Pin(Widen(A.RowIndices)) : IntPtr.Zero,
                NzVal = A.NonZeros > 0 ? Pin(A.Values) : IntPtr.Zero,
            };
            // Without P this stays an n x n matrix with all-zero column pointers, so Clarabel sees
            // a purely linear cost.
            var Pmat = new ClarabelNative.ClarabelCscMatrix
            {
                M = (nuint)n, N = (nuint)n,
                ColPtr = Pin(new nuint[n + 1]), RowVal = IntPtr.Zero, NzVal = IntPtr.Zero,
            };
            if (P != null)
            {
                // P must hold only its upper triangle: a row index greater than its column throws.
                // Here colPtr is P's column pointer array and rowIdx its row indices.
                var colPtr = P.ColumnPointers; var rowIdx = P.RowIndices;
                for (int j = 0; j < n; j++)
                    for (int p = colPtr[j]; p < colPtr[j + 1]; p++)
                        if (rowIdx[p] > j) throw new ArgumentException($"P has an entry below the diagonal at ({rowIdx[p]},{j})");
                Pmat.ColPtr = Pin(Widen(colPtr));
                Pmat.RowVal = Pin(Widen(rowIdx));
                Pmat.NzVal = Pin(P.Values);
            }

            // Starts from Clarabel's defaults and overrides only the fields below.
            var settings = ClarabelNative.clarabel_DefaultSettings_f64_default();
            settings.Verbose = verbose;
            settings.MaxIter = (uint)cap;
            // No time limit, so MaxTime should not arise from this setting.
            settings.TimeLimit = double.PositiveInfinity;
            settings.TolGapAbs = eps;
            settings.TolGapRel = eps;
            settings.TolFeas = eps;
            // Presolve and zero-dropping stay off so the matrix structure Clarabel holds matches
            // the given arrays, which in-place value updates rely on.
            settings.PresolveEnable = false;
            settings.InputSparseDropzeros = false;
            settings.IterativeRefinementEnable = wantIr;
            var equilibrateMaxIter = EffectiveEquilibrateMaxIter;
            // Zero disables equilibration outright; null keeps Clarabel's default iteration count.
            if (equilibrateMaxIter == 0) settings.EquilibrateEnable = false;
            else if (equilibrateMaxIter is uint eq) settings.EquilibrateMaxIter = eq;

            // All inputs are pinned only for this call and are unpinned in the finally right after
            // it.
            _solver = ClarabelNative.clarabel_DefaultSolver_f64_new(
                ref Pmat, Pin(c), ref Amat, Pin(b), (nuint)conesArr.Length, Pin(conesArr), ref settings);
            // If construction fails nothing below is recorded and _solver stays zero, so the next
            // Solve rebuilds.
            if (_solver == IntPtr.Zero) throw new InvalidOperationException("clarabel_DefaultSolver_f64_new failed");
            _equilibrateMaxIter = equilibrateMaxIter;
            _builtIterativeRefinement = wantIr;
        }
        finally { foreach (var p in pins) p.Free(); }

        _aColPtr = A.ColumnPointers; _aRowIdx = A.RowIndices;
        _pColPtr = P?.ColumnPointers; _pRowIdx = P?.RowIndices;
        _m = m; _n = n; _zeroDim = zeroDim; _posDim = posDim;
        // Cloned so a caller mutating its socDims array cannot make SameStructure falsely match.
        _socDims = (int[])socDims.Clone();
        _eps = eps; _maxIter = cap;
    }

    private void Free()
    {
        // Idempotent: the handle is zeroed after freeing, so Reset, Dispose and the finalizer can
        // all call this.
        if (_solver != IntPtr.Zero)
        {
            ClarabelNative.clarabel_DefaultSolver_f64_free(_solver);
            _solver = IntPtr.Zero;
        }
    }

    public void Dispose() { Free(); GC.SuppressFinalize(this); }
    /// <summary>
    /// Frees the native solver if Dispose was never called.
    /// </summary>
    ~ClarabelWorkspace() => Free();
}
