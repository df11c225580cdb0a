/*
 * The status both SCVX conic backends report, with SCS's status values; the Clarabel backend maps
 * its exits onto it. IsUsable tells whether a returned point may be used as a solution.
 */
namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>SCS's status values (scs_int status_val).</summary>
public enum ScsStatus
{
    InfeasibleInaccurate = -7,
    UnboundedInaccurate = -6,
    Interrupted = -5,
    Failed = -4,
    Indeterminate = -3,
    Infeasible = -2,
    Unbounded = -1,
    Unfinished = 0,
    Solved = 1,
    SolvedInaccurate = 2,
}

public static class ScsStatusExtensions
{
    /// <summary>True when the solve returned a primal point: solved, to full or reduced accuracy.</summary>
    public static bool IsUsable(this ScsStatus status) =>
        status is ScsStatus.Solved or ScsStatus.SolvedInaccurate;
}
