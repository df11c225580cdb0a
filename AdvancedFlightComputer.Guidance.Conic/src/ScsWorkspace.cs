/*
 * Runs conic programs through the native SCS library and keeps its workspace between calls. A solve
 * whose structure, matrix values and settings match the last build passes only the new b and c
 * through scs_update; anything else finishes the old workspace and initialises a new one. The last
 * solution stays in native buffers, which SCS reads as its warm start when one is asked for and a
 * usable solution is held. The exit is SCS's own status.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>Persistent SCS solver for the SCVX subproblems.</summary>
public sealed class ScsWorkspace : IScvxConicWorkspace
{
    public double[] X { get; private set; } = Array.Empty<double>();
    public double PrimalObjective { get; private set; }
    public int Iterations { get; private set; }
    /// <summary>True when the last solve used up its iteration cap.</summary>
    public bool HitIterationLimit { get; private set; }
    public string StatusText { get; private set; } = "";
    public double LastSetupMs { get; private set; }
    public double LastSolveMs { get; private set; }

    /// <summary>Set only after a usable result that did not stop at the iteration cap.</summary>
    public bool HasWarmStart => _hasSolution;
    private bool _hasSolution;

    /// <summary>Native ScsWork*, zero when none is built.</summary>
    private IntPtr _work;
    /// <summary>Native solution buffers x (n), y (m), s (m): the last solution and the warm start.</summary>
    private IntPtr _x, _y, _s;

    // What the current workspace was built with.
    private int[]? _aColPtr, _aRowIdx, _pColPtr, _pRowIdx;
    private double[] _aValues = Array.Empty<double>(), _pValues = Array.Empty<double>();
    private int[] _socDims = Array.Empty<int>();
    private int _m, _n, _zeroDim, _posDim, _maxIter;
    private double _epsAbs, _epsRel;
    private bool _verbose;

    public void ResetWarmStart() => _hasSolution = false;

    /// <summary>Finishes the native workspace and drops the stored solution.</summary>
    public void Reset()
    {
        Free();
        _hasSolution = false;
    }

    private static double Ms(long since) =>
        (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;

    /// <param name="A">(m x n) constraint map.</param>
    /// <param name="b">Right-hand side, length m.</param>
    /// <param name="c">Cost vector, length n.</param>
    /// <param name="P">(n x n) quadratic cost (upper triangle), or null for none.</param>
    /// <param name="socDims">Dimensions of the trailing second-order cones, in order.</param>
    public ScsStatus Solve(
        CcsAssembler A, double[] b, double[] c, CcsAssembler? P, int zeroDim, int posDim,
        int[] socDims, bool warmStart,
        bool verbose = false, int maxIterations = 100_000, double epsAbs = 1e-7, double epsRel = 1e-7)
    {
        int n = A.Cols, m = A.Rows;
        if (c.Length != n) throw new ArgumentException($"c is {c.Length}, expected n={n}");
        if (b.Length != m) throw new ArgumentException($"b is {b.Length}, expected m={m}");
        int conest = zeroDim + posDim; foreach (int s in socDims) conest += s;
        if (conest != m) throw new ArgumentException($"cone dims sum to {conest}, expected m={m}");

        bool hasP = P is not null && P.NonZeros > 0;
        long t0 = Stopwatch.GetTimestamp();
        // SCS can update only b and c in place; new matrix values need a new workspace.
        if (_work != IntPtr.Zero && SameProblem(A, hasP ? P : null, m, n, zeroDim, posDim, socDims, maxIterations, epsAbs, epsRel, verbose))
            Update(b, c);
        else
            Rebuild(A, b, c, hasP ? P : null, m, n, zeroDim, posDim, socDims, maxIterations, epsAbs, epsRel, verbose);
        LastSetupMs = Ms(t0);

        long t1 = Stopwatch.GetTimestamp();
        var sol = new ScsNative.ScsSolution { X = _x, Y = _y, S = _s };
        var info = new ScsNative.ScsInfo();
        bool warm = warmStart && _hasSolution;
        var status = (ScsStatus)ScsNative.scs_solve(_work, ref sol, ref info, warm ? 1 : 0);
        LastSolveMs = Ms(t1);

        var x = new double[n];
        if (n > 0) Marshal.Copy(_x, x, 0, n);
        X = x;
        PrimalObjective = info.Pobj;
        Iterations = info.Iter;
        HitIterationLimit = info.Iter >= maxIterations;
        StatusText = info.StatusString;
        _hasSolution = status.IsUsable() && !HitIterationLimit;
        return status;
    }

    private bool SameProblem(CcsAssembler A, CcsAssembler? P, int m, int n, int zeroDim, int posDim,
        int[] socDims, int maxIter, double epsAbs, double epsRel, bool verbose) =>
        m == _m && n == _n && zeroDim == _zeroDim && posDim == _posDim
        && maxIter == _maxIter && epsAbs == _epsAbs && epsRel == _epsRel && verbose == _verbose
        && A.ColumnPointers == _aColPtr && A.RowIndices == _aRowIdx
        && P?.ColumnPointers == _pColPtr && P?.RowIndices == _pRowIdx
        && A.Values.AsSpan().SequenceEqual(_aValues)
        && (P?.Values ?? Array.Empty<double>()).AsSpan().SequenceEqual(_pValues)
        && socDims.AsSpan().SequenceEqual(_socDims);

    private unsafe void Update(double[] b, double[] c)
    {
        fixed (double* pb = b)
        fixed (double* pc = c)
            ScsNative.scs_update(_work, (IntPtr)pb, (IntPtr)pc);
    }

    private unsafe void Rebuild(CcsAssembler A, double[] b, double[] c, CcsAssembler? P, int m, int n,
        int zeroDim, int posDim, int[] socDims, int maxIter, double epsAbs, double epsRel, bool verbose)
    {
        Free();
        var pPtr = P?.ColumnPointers ?? new int[n + 1];
        var pRow = P?.RowIndices ?? Array.Empty<int>();
        var pVal = P?.Values ?? Array.Empty<double>();
        // SCS copies the data at scs_init, so the arrays need to be fixed only for that call.
        fixed (int* aColPtr = A.ColumnPointers, aRowIdx = A.RowIndices, pColPtr = pPtr, pRowIdx = pRow, q = socDims)
        fixed (double* aVal = A.Values, pValues = pVal, pb = b, pc = c)
        {
            var aMat = new ScsNative.ScsMatrix { X = (IntPtr)aVal, I = (IntPtr)aRowIdx, P = (IntPtr)aColPtr, M = m, N = n };
            var pMat = new ScsNative.ScsMatrix { X = (IntPtr)pValues, I = (IntPtr)pRowIdx, P = (IntPtr)pColPtr, M = n, N = n };
            var data = new ScsNative.ScsData
            {
                M = m, N = n, A = (IntPtr)(&aMat), P = P != null ? (IntPtr)(&pMat) : IntPtr.Zero, B = (IntPtr)pb, C = (IntPtr)pc,
            };
            var cone = new ScsNative.ScsCone { Z = zeroDim, L = posDim, Q = (IntPtr)q, QSize = socDims.Length };
            var settings = new ScsNative.ScsSettings();
            ScsNative.scs_set_default_settings(ref settings);
            settings.MaxIters = maxIter;
            settings.EpsAbs = epsAbs;
            settings.EpsRel = epsRel;
            settings.Verbose = verbose ? 1 : 0;
            _work = ScsNative.scs_init(ref data, ref cone, ref settings);
        }
        if (_work == IntPtr.Zero) throw new InvalidOperationException("scs_init failed");
        _x = Marshal.AllocHGlobal(sizeof(double) * Math.Max(n, 1));
        _y = Marshal.AllocHGlobal(sizeof(double) * Math.Max(m, 1));
        _s = Marshal.AllocHGlobal(sizeof(double) * Math.Max(m, 1));
        // A fresh workspace has no solution of this problem in its buffers yet.
        _hasSolution = false;

        _aColPtr = A.ColumnPointers; _aRowIdx = A.RowIndices;
        _pColPtr = P?.ColumnPointers; _pRowIdx = P?.RowIndices;
        _aValues = (double[])A.Values.Clone();
        _pValues = P != null ? (double[])P.Values.Clone() : Array.Empty<double>();
        _socDims = (int[])socDims.Clone();
        _m = m; _n = n; _zeroDim = zeroDim; _posDim = posDim;
        _maxIter = maxIter; _epsAbs = epsAbs; _epsRel = epsRel; _verbose = verbose;
    }

    private void Free()
    {
        if (_work != IntPtr.Zero)
        {
            ScsNative.scs_finish(_work);
            _work = IntPtr.Zero;
        }
        foreach (var buffer in new[] { _x, _y, _s })
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        _x = _y = _s = IntPtr.Zero;
    }

    /// <summary>Frees the native workspace if Reset was never called.</summary>
    ~ScsWorkspace() => Free();

    /// <summary>P/Invoke to the native SCS 3 library (scs_int = int, scs_float = double).</summary>
    private static class ScsNative
    {
        private const string Lib = "scs";

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScsMatrix
        {
            public IntPtr X;
            public IntPtr I;
            public IntPtr P;
            public int M;
            public int N;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScsData
        {
            public int M;
            public int N;
            public IntPtr A;
            public IntPtr P;
            public IntPtr B;
            public IntPtr C;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScsCone
        {
            public int Z;
            public int L;
            public IntPtr Bu;
            public IntPtr Bl;
            public int BSize;
            public IntPtr Q;
            public int QSize;
            public IntPtr S;
            public int SSize;
            public int Ep;
            public int Ed;
            public IntPtr P;
            public int PSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScsSettings
        {
            public int Normalize;
            public double Scale;
            public int AdaptiveScale;
            public double RhoX;
            public int MaxIters;
            public double EpsAbs;
            public double EpsRel;
            public double EpsInfeas;
            public double Alpha;
            public double TimeLimitSecs;
            public int Verbose;
            public int WarmStart;
            public int AccelerationLookback;
            public int AccelerationInterval;
            public IntPtr WriteDataFilename;
            public IntPtr LogCsvFilename;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScsSolution
        {
            public IntPtr X;
            public IntPtr Y;
            public IntPtr S;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct ScsInfo
        {
            public int Iter;
            public fixed byte Status[128];
            public fixed byte LinSysSolver[128];
            public int StatusVal;
            public int ScaleUpdates;
            public double Pobj;
            public double Dobj;
            public double ResPri;
            public double ResDual;
            public double Gap;
            public double ResInfeas;
            public double ResUnbddA;
            public double ResUnbddP;
            public double SetupTime;
            public double SolveTime;
            public double Scale;
            public double CompSlack;
            public int RejectedAccelSteps;
            public int AcceptedAccelSteps;
            public double LinSysTime;
            public double ConeTime;
            public double AccelTime;

            public string StatusString
            {
                get
                {
                    fixed (byte* p = Status) return Marshal.PtrToStringUTF8((IntPtr)p) ?? "";
                }
            }
        }

        [DllImport(Lib)]
        internal static extern void scs_set_default_settings(ref ScsSettings settings);

        [DllImport(Lib)]
        internal static extern IntPtr scs_init(ref ScsData data, ref ScsCone cone, ref ScsSettings settings);

        [DllImport(Lib)]
        internal static extern int scs_solve(IntPtr work, ref ScsSolution solution, ref ScsInfo info, int warmStart);

        [DllImport(Lib)]
        internal static extern int scs_update(IntPtr work, IntPtr b, IntPtr c);

        [DllImport(Lib)]
        internal static extern void scs_finish(IntPtr work);
    }
}
