/*
 * Holds the environment switches and the pure arithmetic and decisions behind the idle ignition
 * search: how often it runs, how much wall time it gets, whether one may start now, and whether a
 * found ignition is taken. The methods chain through their parameters. Average keeps a running
 * mean of measured time; ExpectedWallS scales a per-iteration time up to a whole search;
 * WallBudgetS doubles that; MinCandidateCoastS turns it into simulated coast; and Due compares
 * that with the coast left. Answer then judges the search's result against the lock.
 */
using System.Globalization;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// What the chase does about the candidate its idle search found: take it, lock onto its ignition, or leave
/// it alone. Kept free of the game so the decisions that make the controller act on it can be tested on
/// their own.
/// </summary>
internal static class IgnitionSearchRules
{
    /// <summary>Searches run by default; AFC_X_FFI=0 turns them off.</summary>
    public static readonly bool On =
        Environment.GetEnvironmentVariable("AFC_X_FFI") != "0";

    /// <summary>
    /// Seconds between searches: 1 unless AFC_X_FFI_PERIOD gives a positive number.
    /// </summary>
    public static readonly double PeriodS =
        double.TryParse(Environment.GetEnvironmentVariable("AFC_X_FFI_PERIOD"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double period) && period > 0 ? period : 1;

    /// <summary>
    /// How close a found ignition must be to the flown plan's own to count as within the search's resolution.
    /// </summary>
    public const double ToleranceS = 0.25;

    /// <summary>Iterations per test answer.</summary>
    public const int IterationsPerTest = 8;

    /// <summary>The number of tests a search is taken to cost before one has been measured.</summary>
    public const double TestsPrior = 5;

    /// <summary>How much one search's measured time counts in the mean it is averaged into.</summary>
    public const double MeasuredWeight = 0.3;

    /// <summary>The mean fed the next budget: blended once a search has been measured, else the sample itself.</summary>
    public static double Average(double average, double sample)
    {
        // A NaN or infinite sample leaves the mean unchanged, so one failed measurement does not
        // spoil it.
        if (!double.IsFinite(sample))
        {
            return average;
        }
        // For example, mean 10 and sample 20 give 0.7 × 10 + 0.3 × 20 = 13. With no usable mean
        // (NaN, zero or negative), the sample becomes the mean.
        return double.IsFinite(average) && average > 0 ? (1 - MeasuredWeight) * average + MeasuredWeight * sample : sample;
    }

    /// <summary>
    /// An allowance for the wall-clock time one search costs this machine: the time per iteration, times the
    /// iterations per test, times the tests per search.
    /// </summary>
    /// <param name="iterationsPerTest">The iteration count for this coast; defaults to 8 for callers
    /// without one at hand.</param>
    public static double ExpectedWallS(
        double msPerIteration, double testsPerSearch, int iterationsPerTest = IterationsPerTest)
    {
        // The floors keep the result non-negative and count at least one test and one iteration.
        // For example, 2 ms per iteration, 5 tests and 8 iterations give 0.08 s.
        return Math.Max(msPerIteration, 0) * Math.Max(testsPerSearch, 1)
            * Math.Max(iterationsPerTest, 1) / 1000.0;
    }

    /// <summary>Twice the expected time, since a search can exceed any estimate.</summary>
    public static double WallBudgetS(double expectedWallS)
    {
        // A negative estimate gives a zero budget.
        return 2 * Math.Max(expectedWallS, 0);
    }

    /// <summary>
    /// The coast at which a fresh test is worth starting: the allowance its time costs plus its lock, since a
    /// test ending inside its own lock has nothing worth holding.
    /// </summary>
    public static double MinCandidateCoastS(double wallBudgetS, double simPerWall, double lockS)
    {
        // For example, a 0.16 s budget at 50 simulated seconds per wall second with a 3 s lock
        // gives 11, and Due then wants more than 11 s of coast left.
        return Math.Max(wallBudgetS, 0) * Math.Max(simPerWall, 1e-3) + Math.Max(lockS, 0);
    }

    /// <summary>
    /// Whether another search should start now, and why not when it shouldn't, so the diagnostics say what
    /// the cadence read rather than leaving a stalled search mysterious.
    /// </summary>
    public static Skip Due(
        bool on, bool applicable, bool running, double now, double lastDispatchAt, bool dueNow,
        double coastLeftS, double minCandidateCoastS, double periodS)
    {
        // Checks run in a fixed order and the first failing one is reported, so a search that is
        // switched off reads Off even while one is still running.
        if (!on)
        {
            return Skip.Off;
        }
        if (!applicable)
        {
            return Skip.NotApplicable;
        }
        if (running)
        {
            return Skip.Running;
        }
        // dueNow bypasses the period, as does a non-finite lastDispatchAt. For example, with
        // period 1, last dispatch at 10.0 and now 10.4, the result is NotDue.
        if (!dueNow && double.IsFinite(lastDispatchAt) && now - lastDispatchAt < periodS)
        {
            return Skip.NotDue;
        }
        // Written negated so a NaN coast or minimum reports CoastTooShort instead of passing.
        if (!(coastLeftS > minCandidateCoastS))
        {
            return Skip.CoastTooShort;
        }
        return Skip.None;
    }

    /// <summary>
    /// Takes or refuses a searched ignition, with the reason in words.
    /// </summary>
    public static (Action Action, string Reason) Answer(
        double foundAt, double now, double planIgnitionAt, double lockS, double toleranceS = IgnitionSearchRules.ToleranceS,
        bool lockEngaged = false)
    {
        if (!double.IsFinite(foundAt))
        {
            return (Action.Keep, "no physical ignition found");
        }
        if (lockEngaged)
        {
            return (Action.Keep, "the ignition lock has the ignition already");
        }
        // Negated so a NaN time is kept rather than taken. For example, found at 105 with a 3 s
        // lock: at now 100 it is 5 s ahead and taken, while at now 102.5 only 2.5 s remain and it
        // is kept out.
        if (!(foundAt - now > Math.Max(lockS, 0)))
        {
            return (Action.Keep, string.Create(
                CultureInfo.InvariantCulture,
                $"its ignition is {foundAt - now:F2} s away by now, inside the lock"));
        }
        // The tolerance changes only the reason text, adding the resolution note when the found
        // ignition is within 0.25 s (by default) of the plan's.
        return (Action.LockAndAdopt, string.Create(
            CultureInfo.InvariantCulture,
            $"the plan flown lit {(double.IsFinite(planIgnitionAt) ? planIgnitionAt - now : double.NaN):F2} s from now{(double.IsFinite(planIgnitionAt) && Math.Abs(foundAt - planIgnitionAt) <= Math.Max(toleranceS, 0) ? ", within the search's resolution" : "")}"));
    }

    /// <summary>Whether a searched ignition has been committed.</summary>
    public static bool Committed(double searchedIgnitionAt)
    {
        // Any finite time counts as committed; NaN or an infinity counts as not.
        return double.IsFinite(searchedIgnitionAt);
    }

    /// <summary>
    /// The text printed until a search has been taken or refused: the search number, and the last answer
    /// when there is one, since a repeated number with nothing to compare against reads as dead.
    /// </summary>
    public static string UncommittedText(int searches, string lastAnswer)
    {
        // For example, 4 searches with the last answer "inside the lock" print (4 SEARCHES, THE
        // LAST: INSIDE THE LOCK).
        return string.Create(
            CultureInfo.InvariantCulture,
            $"ITS IGNITION NOT FOUND BY THE SEARCH YET ({searches} SEARCHES{(string.IsNullOrEmpty(lastAnswer) ? "" : ", THE LAST: " + lastAnswer.ToUpperInvariant())})");
    }

    /// <summary>
    /// The outcomes Due reports, listed in the order it checks them.
    /// </summary>
    public enum Skip
    {
        /// <summary>
        /// Nothing stands in the way of a search starting now.
        /// </summary>
        None,
        /// <summary>The process flag is off.</summary>
        Off,
        /// <summary>No coast to search over.</summary>
        NotApplicable,
        /// <summary>A search already went out and has not returned.</summary>
        Running,
        /// <summary>Less than a period since the last search went out.</summary>
        NotDue,
        /// <summary>Less coast left than even one test would cost.</summary>
        CoastTooShort,
    }

    /// <summary>
    /// What the controller does with a searched ignition.
    /// </summary>
    public enum Action
    {
        /// <summary>Leave the state machine's own answer in place.</summary>
        Keep,
        /// <summary>Keep the restart and let the ignition lock hold it to the searched time.</summary>
        Lock,
        /// <summary>Keep the restart and take the searched time as its ignition directly.</summary>
        LockAndAdopt,
    }
}
