/*
 * How a one-shot conic solve ended, as ClarabelSolver reports it in ConicResult.
 */
namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>Outcome of a conic solve.</summary>
public enum ConicStatus
{
    /// <summary>Solved to the requested tolerances.</summary>
    Optimal,
    /// <summary>Solved only to the backend's reduced tolerances.</summary>
    OptimalInaccurate,
    /// <summary>The constraints admit no point (certificate found, possibly to reduced accuracy).</summary>
    PrimalInfeasible,
    /// <summary>The cost is unbounded below on the constraints.</summary>
    DualInfeasible,
    /// <summary>Stopped at the iteration cap without a certified answer.</summary>
    IterationLimit,
    /// <summary>Stopped at the time limit without a certified answer.</summary>
    TimeLimit,
    /// <summary>Numerical breakdown or no further progress.</summary>
    Failed,
}
