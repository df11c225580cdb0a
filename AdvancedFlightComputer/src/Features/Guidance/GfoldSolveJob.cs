/*
 * Runs one min-fuel landing solve on a thread-pool task started by the constructor, while the host
 * polls for either the final Result or the newest preview. The worker first tests whether the
 * retained arrival time still gives a trajectory whose fuel fits, returns Resting for rest
 * searches, and otherwise runs a windowed search under one shared time budget. Fuel-fitting search
 * candidates go into a single preview slot. The worker writes that slot and TryTakeResult drains
 * it, both with Interlocked.Exchange, so each preview is handed out at most once. Dispose cancels
 * the token that the worker checks before each stage and passes into the search.
 */
using System.Diagnostics;
using AdvancedFlightComputer.Guidance.Gfold;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// One min-fuel GFOLD solve, kept off the KSA host thread: an interactive request is answered with the
/// search's best windowed candidate as a preview, the background continues to the exact window. The
/// host must not block on solver work. The worker is CPU only and never touches KSA state; parameters
/// are an immutable copy.
/// </summary>
internal sealed class GfoldSolveJob : IDisposable
{
    /// <summary>
    /// Cap in seconds for one solve leg when the options give a positive limit.
    /// </summary>
    const double RefinementLegTimeLimitS = 0.12;
    const double MinFuelSearchStepS = 0.25;

    public GfoldSolveJob(Request request)
    {
        SimTime = request.SimTime;
        Parameters = request.Parameters;
        var stop = _stop.Token;
        // A new preview replaces any unread one, so only the latest candidate waits to be taken.
        _task = Task.Run(() => Solve(request, stop, preview =>
            Interlocked.Exchange(ref _preview, preview)));
    }

    internal double SimTime { get; }
    internal GfoldParams Parameters { get; }

    /// <summary>One immutable job request: every field a solve needs, copied up front.</summary>
    internal sealed record Request(GfoldParams Parameters, int Nodes, double SimTime, double RetainedArrival,
        double MinTime, double MaxTime, bool RestSearch, GfoldOptions Options);

    internal enum Outcome { Ready, Resting, Unreachable, SearchTimedOut, FuelShort, Fault }

    /// <summary>The worker's answer. Arrival is absolute: the sim time plus the flight duration.</summary>
    internal sealed record Result(Outcome Status, double SolveMs, double Arrival,
        GfoldTrajectory? Trajectory = null, string? Error = null);

    readonly CancellationTokenSource _stop = new();
    readonly Task<Result> _task;
    Result? _preview;

    static Result Solve(Request request, CancellationToken stop, Action<Result> offerPreview)
    {
        var clock = Stopwatch.StartNew();
        var p = request.Parameters;
        // The retained arrival is absolute, so subtracting sim time gives the flight duration. An
        // arrival that is past or too near gives a duration at or below MinTime, which skips the
        // feasibility gate.
        double durationSeconds = request.RetainedArrival - request.SimTime;
        // For example, a limit of 0.5 gives a 0.12 s leg, 0.05 stays 0.05, and 0 (no limit) stays 0.
        double legLimit = request.Options.SolveTimeLimitS > 0
            ? Math.Min(request.Options.SolveTimeLimitS, RefinementLegTimeLimitS)
            : 0;
        var legOptions = request.Options with { SolveTimeLimitS = legLimit };
        // The whole search shares one cumulative budget, a bounded multiple of a single leg's limit;
        // without a limit it has none.
        double cumulativeBudget = legLimit > 0 ? Math.Clamp(legLimit * 8, 0.4, 0.6) : double.PositiveInfinity;
        // Reads the clock on each call and turns negative once the budget is spent.
        double RemainingBudget() => cumulativeBudget - clock.Elapsed.TotalSeconds;

        try
        {
            // 1. Fuel feasibility gate: a structurally valid trajectory whose fuel fits.
            if (!stop.IsCancellationRequested && durationSeconds > request.MinTime)
            {
                var feasibility = GfoldPlanner.SolveMinFuel(p, durationSeconds, request.Nodes,
                    p.Rf, treatIllumAsNoFlyBox: false, legOptions);
                if (feasibility.IsUsable && feasibility.FuelUsed <= p.FuelMass)
                    return new Result(Outcome.Ready, clock.Elapsed.TotalMilliseconds,
                        request.RetainedArrival, feasibility);
            }

            // A rest search keeps the retained arrival as it is, without a GFOLD solve.
            if (request.RestSearch)
                return new Result(Outcome.Resting, clock.Elapsed.TotalMilliseconds, request.RetainedArrival);

            // 2. The min-fuel refinement search seeded at the current retained arrival (windowed bisection).
            double budgetSeconds = RemainingBudget();
            // The search starts from the retained duration when that clears MinTime, otherwise
            // from the EstimateTime guess.
            var search = !stop.IsCancellationRequested && budgetSeconds > 0
                ? GfoldPlanner.SearchMinFuel(p, request.Nodes, halfWindowS: 10,
                    step: MinFuelSearchStepS, minTime: request.MinTime, maxTime: request.MaxTime,
                    options: legOptions, initialTime: durationSeconds > request.MinTime
                        ? durationSeconds : EstimateTime(p), budgetSeconds,
                    stop: stop, preview: candidate =>
                    {
                        // Only candidates whose fuel fits are previewed, each stamped with an
                        // absolute arrival.
                        if (candidate.FuelUsed <= p.FuelMass)
                            offerPreview(new Result(Outcome.Ready, clock.Elapsed.TotalMilliseconds,
                                request.SimTime + candidate.TimeOfFlight, candidate.Trajectory));
                    })
                : null;

            // No search means the stop token was cancelled or the budget was used up. Only an
            // exhausted budget reports SearchTimedOut; cancellation reports Unreachable. A NaN
            // arrival marks that there is no plan.
            if (search is null)
                return new Result(clock.Elapsed.TotalSeconds >= cumulativeBudget
                    ? Outcome.SearchTimedOut : Outcome.Unreachable, clock.Elapsed.TotalMilliseconds,
                    double.NaN);
            // An unfinished search with no fuel-fitting answer counts as timed out, not as short
            // of fuel.
            if (!search.Complete && search.FuelUsed > p.FuelMass)
                return new Result(Outcome.SearchTimedOut, clock.Elapsed.TotalMilliseconds, double.NaN);
            return new Result(search.FuelUsed <= p.FuelMass ? Outcome.Ready : Outcome.FuelShort,
                clock.Elapsed.TotalMilliseconds, request.SimTime + search.TimeOfFlight, search.Trajectory);
        }
        catch (Exception ex)
        {
            // Catching every exception lets the task end with a Result, which TryTakeResult
            // detects through IsCompletedSuccessfully.
            return new Result(Outcome.Fault, clock.Elapsed.TotalMilliseconds, double.NaN, null, ex.Message);
        }
    }

    /// <summary>
    /// First search guess from a peak-thrust profile: the larger of the vertical stop-and-drop time and the
    /// horizontal accelerate-decelerate time. This only says where the search starts.
    /// </summary>
    static double EstimateTime(GfoldParams p)
    {
        // Net upward acceleration has a floor of 0.05 so a craft that cannot beat gravity never
        // causes a division by zero.
        double accel = Math.Max(0.05, Math.Min(p.R2 / p.WetMass, p.AccelMax) - p.GravityMag);
        double altitude = Math.Max(0, p.R0[0] - p.Rf[0]);
        // Time to cancel the vertical velocity change plus the drop time sqrt(2h/a). For example,
        // h = 100 and a = 2 give 10 s for the drop.
        double vertical = Math.Abs(p.V0[0] - p.Vf[0]) / accel + Math.Sqrt(2 * altitude / accel);
        double horizontal = Math.Sqrt(Math.Pow(p.R0[1] - p.Rf[1], 2) + Math.Pow(p.R0[2] - p.Rf[2], 2));
        // For example, 200 m of horizontal distance at a = 2 gives 2·sqrt(100) = 20 s.
        return Math.Max(vertical, 2 * Math.Sqrt(horizontal / accel));
    }

    /// <summary>Takes the final result when the task is done, otherwise the latest preview, if any.</summary>
    public bool TryTakeResult(out Result? result, out bool final)
    {
        // After completion, every call returns the same final result. Before that, taking the
        // preview clears the slot, so a repeat call returns false until a new preview arrives.
        final = _task.IsCompletedSuccessfully;
        result = final ? _task.Result : Interlocked.Exchange(ref _preview, null);
        return result is not null;
    }

    /// <summary>Waits for the worker's final result.</summary>
    public void Wait() => _task.Wait();

    public void Dispose()
    {
        // Cancelling does not wait for the worker, so the task may still finish after disposal.
        _stop.Cancel();
        _stop.Dispose();
    }
}
