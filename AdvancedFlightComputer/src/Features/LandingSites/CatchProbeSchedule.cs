/*
 * Works out a chase probe's wall budget as the tighter of two limits in simulated time (the
 * command's read point and answer freshness), then turns it into wall seconds by the measured
 * simulation speed.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// When the catch chase's probe may stop for the answer it came to produce.
///
/// A probe integrating past the state its command is read at, or past the point its answer would be too stale
/// to use, measures what nobody reads, so its wall budget ends at whichever of the two comes first.
/// </summary>
internal static class CatchProbeSchedule
{
    /// <summary>
    /// The seconds a chase probe may run before its answer falls later than the state the command is read at.
    /// </summary>
    /// <param name="planIgnitionInS">When the plan being flown lights, from the instant the probe's last
    /// answer was read, the same clock the probe starts from.</param>
    /// <param name="seedCoastS">How long the command is read at, from the same instant.</param>
    /// <param name="leadS">Seconds of its own future a controller reads while starting an exchange.</param>
    /// <param name="lockS">The ignition lock: an answer that lands inside it cannot be used.</param>
    /// <param name="planAgeS">Seconds the plan has already been flown since the probe's answer was read.</param>
    /// <param name="readyAgeS">How fresh an answer must be when a controller reads it.</param>
    /// <param name="resolveWallS">Seconds a probe takes to reach its answer.</param>
    /// <param name="simPerWall">Simulated seconds made per real second, the probe's own measurement.</param>
    /// <returns>The probe's wall budget from its start; non-positive when no in-time answer is possible.</returns>
    public static double StandbyWallBudgetS(
        double planIgnitionInS,
        double seedCoastS,
        double leadS,
        double lockS,
        double planAgeS,
        double readyAgeS,
        double resolveWallS,
        double simPerWall)
    {
        // The speed is floored at 0.001 simulated seconds per wall second, so a zero or negative
        // measurement never divides by zero or flips the sign.
        double rate = Math.Max(simPerWall, 1e-3);
        // Simulated seconds until the earlier of ignition and the command read, less the lead and
        // the lock, each negative value counted as zero.
        double byAnswer = Math.Min(planIgnitionInS, seedCoastS) - Math.Max(leadS, 0) - Math.Max(lockS, 0);
        // Freshness left after the plan's age and the probe's own resolve time, the latter turned
        // into simulated seconds at the same rate.
        double byFreshness = readyAgeS - Math.Max(planAgeS, 0) - Math.Max(resolveWallS, 0) * rate;
        // For example, ignition 30, seed coast 20, lead 2 and lock 3 give 15. Ready age 10, plan
        // age 1 and resolve 0.5 at rate 4 give 10 − 1 − 2 = 7. The budget is 7 / 4 = 1.75 wall
        // seconds.
        return Math.Min(byAnswer, byFreshness) / rate;
    }
}
