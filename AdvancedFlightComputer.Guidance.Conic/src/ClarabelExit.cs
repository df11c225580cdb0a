/*
 * The native Clarabel solver's exit status, in the order of its C enum, as ClarabelWorkspace
 * exposes it through NativeStatus.
 */
namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>Mirrors Clarabel's ClarabelSolverStatus.</summary>
public enum ClarabelExit
{
    Unsolved = 0,
    Solved,
    PrimalInfeasible,
    DualInfeasible,
    AlmostSolved,
    AlmostPrimalInfeasible,
    AlmostDualInfeasible,
    MaxIterations,
    MaxTime,
    NumericalError,
    InsufficientProgress,
    CallbackTerminated,
}
