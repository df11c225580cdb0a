/*
 * The surface the SCVX solvers use to run their conic subproblems, implemented by the Clarabel and
 * the SCS backend so that ScvxConicWorkspaces can hand out either.
 */
namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>A conic backend that keeps its state between the subproblems of one optimisation.</summary>
public interface IScvxConicWorkspace
{
    /// <summary>
    /// Solves minimize ½xᵀPx + cᵀx subject to Ax + s = b, with s in zeroDim zero rows, posDim
    /// nonnegative rows and then the second-order cones of socDims, in row order.
    /// </summary>
    ScsStatus Solve(
        CcsAssembler A, double[] b, double[] c, CcsAssembler? P, int zeroDim, int posDim,
        int[] socDims, bool warmStart,
        bool verbose = false, int maxIterations = 100_000, double epsAbs = 1e-7, double epsRel = 1e-7);

    double[] X { get; }
    double PrimalObjective { get; }
    int Iterations { get; }
    bool HitIterationLimit { get; }
    string StatusText { get; }
    bool HasWarmStart { get; }
    double LastSetupMs { get; }
    double LastSolveMs { get; }

    /// <summary>Forgets the stored solution, so the next solve starts cold.</summary>
    void ResetWarmStart();

    /// <summary>Releases the native solver; the next solve builds it anew.</summary>
    void Reset();
}
