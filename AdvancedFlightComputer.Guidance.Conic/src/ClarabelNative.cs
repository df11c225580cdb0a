/*
 * P/Invoke declarations for the native Clarabel C library (clarabel_c, f64 DefaultSolver API): the
 * CSC matrix, cone, settings and solution structs in their C layout, and the solver functions.
 * Indices and sizes are uintptr_t on the C side, hence nuint here; C bools are single bytes.
 */
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>
/// Gathers the C-layout structs and entry points that ClarabelSolver uses to build one native
/// solver from pinned arrays, solve it, read its solution and free it.
/// </summary>
internal static class ClarabelNative
{
    /// <summary>
    /// The runtime adds the platform's own prefix and file extension when it looks for this library
    /// name.
    /// </summary>
    private const string Lib = "clarabel_c";

    /// <summary>ClarabelSupportedConeT's tag for the cones used here.</summary>
    internal enum ConeTag
    {
        /// <summary>
        /// The tag crosses into C as an integer, so these numbers must equal the C enum's values
        /// for the same cones.
        /// </summary>
        Zero = 0,
        Nonnegative = 1,
        SecondOrder = 2,
    }

    /// <summary>A tagged union: the tag, then the cone's dimension (or a power cone's exponent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ClarabelSupportedCone
    {
        public ConeTag Tag;
        public ConeBody Body;

        /// <summary>
        /// Only Dim is written, which fits the zero, nonnegative and second-order cones; for
        /// example, Of(SecondOrder, 3) gives tag 2 and Dim 3.
        /// </summary>
        public static ClarabelSupportedCone Of(ConeTag tag, int dim) =>
            new() { Tag = tag, Body = new ConeBody { Dim = (nuint)dim } };
    }

    /// <summary>
    /// Both fields sit at offset 0 to match the C union, so writing Dim or Power overwrites the
    /// other.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct ConeBody
    {
        [FieldOffset(0)] public nuint Dim;
        [FieldOffset(0)] public double Power;
    }

    /// <summary>An (M x N) matrix in compressed column storage; the arrays stay caller-owned.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ClarabelCscMatrix
    {
        public nuint M;
        public nuint N;
        /// <summary>
        /// ColPtr holds N + 1 uintptr-sized offsets, the last being the entry count; RowVal and
        /// NzVal have that many elements each, and ClarabelSolver pins all three for the native
        /// call.
        /// </summary>
        public IntPtr ColPtr;
        public IntPtr RowVal;
        public IntPtr NzVal;
    }

    /// <summary>ClarabelDefaultSettings_f64, every field in C order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ClarabelDefaultSettings
    {
        /// <summary>
        /// The whole struct crosses by value and by ref, so every field, private ones included,
        /// must keep its C order and size; dropping or reordering one shifts every later offset.
        /// </summary>
        public uint MaxIter;
        public double TimeLimit;
        /// <summary>
        /// A C bool is one byte, so bool settings are stored as byte and exposed through the
        /// properties below; a managed bool field would marshal as four bytes by default.
        /// </summary>
        private byte _verbose;
        private double _maxStepFraction;
        public double TolGapAbs;
        public double TolGapRel;
        public double TolFeas;
        private double _tolInfeasAbs;
        private double _tolInfeasRel;
        private double _tolKtratio;
        private double _reducedTolGapAbs;
        private double _reducedTolGapRel;
        private double _reducedTolFeas;
        private double _reducedTolInfeasAbs;
        private double _reducedTolInfeasRel;
        private double _reducedTolKtratio;
        private byte _equilibrateEnable;
        public uint EquilibrateMaxIter;
        private double _equilibrateMinScaling;
        private double _equilibrateMaxScaling;
        private double _linesearchBacktrackStep;
        private double _minSwitchStepLength;
        private double _minTerminateStepLength;
        private uint _maxThreads;
        private byte _directKktSolver;
        private int _directSolveMethod;
        private byte _staticRegularizationEnable;
        private double _staticRegularizationConstant;
        private double _staticRegularizationProportional;
        private byte _dynamicRegularizationEnable;
        private double _dynamicRegularizationEps;
        private double _dynamicRegularizationDelta;
        private byte _iterativeRefinementEnable;
        private double _iterativeRefinementReltol;
        private double _iterativeRefinementAbstol;
        private uint _iterativeRefinementMaxIter;
        private double _iterativeRefinementStopRatio;
        private byte _presolveEnable;
        private byte _chordalDecompositionEnable;
        private int _chordalDecompositionMergeMethod;
        private byte _chordalDecompositionCompact;
        private byte _chordalDecompositionCompleteDual;
        private byte _inputSparseDropzeros;

        /// <summary>
        /// Any nonzero byte reads as true; setting writes exactly 1 or 0.
        /// </summary>
        public bool Verbose { get => _verbose != 0; set => _verbose = value ? (byte)1 : (byte)0; }
        public bool EquilibrateEnable { get => _equilibrateEnable != 0; set => _equilibrateEnable = value ? (byte)1 : (byte)0; }
        public bool IterativeRefinementEnable { get => _iterativeRefinementEnable != 0; set => _iterativeRefinementEnable = value ? (byte)1 : (byte)0; }
        public bool PresolveEnable { get => _presolveEnable != 0; set => _presolveEnable = value ? (byte)1 : (byte)0; }
        public bool InputSparseDropzeros { get => _inputSparseDropzeros != 0; set => _inputSparseDropzeros = value ? (byte)1 : (byte)0; }
    }

    /// <summary>ClarabelDefaultSolution_f64; the arrays belong to the solver and live until its next solve or free.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ClarabelDefaultSolution
    {
        /// <summary>
        /// ClarabelSolver copies n values from X only when X is non-null and XLength is at least n;
        /// otherwise it leaves x as zeros.
        /// </summary>
        public IntPtr X;
        public nuint XLength;
        private IntPtr _z;
        private nuint _zLength;
        private IntPtr _s;
        private nuint _sLength;
        /// <summary>
        /// Read as ClarabelExit, whose members start at 0 (Unsolved) in the C enum's order.
        /// </summary>
        public ClarabelExit Status;
        public double ObjVal;
        private double _objValDual;
        private double _solveTime;
        public uint Iterations;
        private double _rPrim;
        private double _rDual;
    }

    /// <summary>
    /// The defaults come back by value; ClarabelSolver changes only the fields it exposes before
    /// passing them to new.
    /// </summary>
    [DllImport(Lib)]
    internal static extern ClarabelDefaultSettings clarabel_DefaultSettings_f64_default();

    /// <summary>Returns the solver handle, or zero when the problem is rejected.</summary>
    [DllImport(Lib)]
    internal static extern IntPtr clarabel_DefaultSolver_f64_new(
        ref ClarabelCscMatrix P, IntPtr q, ref ClarabelCscMatrix A, IntPtr b,
        nuint nCones, IntPtr cones, ref ClarabelDefaultSettings settings);

    [DllImport(Lib)]
    internal static extern void clarabel_DefaultSolver_f64_solve(IntPtr solver);

    /// <summary>
    /// Call this after solve; it returns pointers into the solver's own memory rather than copies.
    /// </summary>
    [DllImport(Lib)]
    internal static extern ClarabelDefaultSolution clarabel_DefaultSolver_f64_solution(IntPtr solver);

    /// <summary>
    /// Each non-zero handle needs exactly one free; ClarabelSolver calls it in its finally block.
    /// </summary>
    [DllImport(Lib)]
    internal static extern void clarabel_DefaultSolver_f64_free(IntPtr solver);

    /// <summary>
    /// Only a pointer and a count are passed, with no index arrays. The new values are therefore
    /// taken in the nonzero order of the matrix that the solver was built with.
    /// </summary>
    [DllImport(Lib)]
    internal static extern void clarabel_DefaultSolver_f64_update_P(IntPtr solver, IntPtr nzval, nuint nnz);

    [DllImport(Lib)]
    internal static extern void clarabel_DefaultSolver_f64_update_A(IntPtr solver, IntPtr nzval, nuint nnz);

    /// <summary>
    /// The vector updates take n values, one per variable for q and one per constraint row for b.
    /// </summary>
    [DllImport(Lib)]
    internal static extern void clarabel_DefaultSolver_f64_update_q(IntPtr solver, IntPtr values, nuint n);

    [DllImport(Lib)]
    internal static extern void clarabel_DefaultSolver_f64_update_b(IntPtr solver, IntPtr values, nuint n);
}
