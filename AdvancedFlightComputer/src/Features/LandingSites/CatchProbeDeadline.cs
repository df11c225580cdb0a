/*
 * Holds one probe's wall-clock limit and a cancel flag shared between the thread that starts the
 * probe and the thread running it; Late is the single check the probe polls.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// The wall-clock budget for one catch-planner probe and a cancel flag visible to both threads: the control
/// thread cancels through it when its own budget runs out, and the probe reads it so it stops on its own
/// rather than being abandoned.
/// </summary>
internal sealed class CatchProbeDeadline
{
    /// <summary>
    /// volatile, so a Cancel made on the control thread is seen by the probe's next Late call
    /// without a lock.
    /// </summary>
    private volatile bool _cancelled;

    public CatchProbeDeadline(double wallBudgetS)
    {
        WallBudgetS = wallBudgetS;
    }

    /// <summary>How long past its start a probe may run before its answer is too late to use and it stops.</summary>
    public double WallBudgetS { get; }

    /// <summary>True after <see cref="Cancel"/>.</summary>
    public bool Cancelled => _cancelled;

    /// <summary>Stops the probe whether or not it has reached its own limit.</summary>
    public void Cancel() => _cancelled = true;

    /// <summary>
    /// Whether the probe is past its budget by this wall reading, or was cancelled. A reading that cannot be
    /// compared counts as past the budget.
    /// </summary>
    public bool Late(double elapsedWallS) => _cancelled || !(elapsedWallS <= WallBudgetS);
}
