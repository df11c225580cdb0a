/*
 * Runs one caller-supplied job at a time on a dedicated background thread and keeps its timings
 * and any failure. TryRun claims the single slot under _gate, makes a fresh cancellation source
 * and signals the semaphore. Loop wakes, takes the pending job, runs it, records a failure if it
 * threw, and then stores the timings and clears _busy. Dispose sets _running to false, cancels the
 * current token and wakes the loop so that it exits. TakeError hands a recorded failure only to
 * the guidance object that queued the job.
 */
using System.Diagnostics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// One thread for the KSA-model fit.
///
/// <para>
/// Runs the fit off the thread that steps guidance, so a fit does not block
/// that thread.
/// </para>
///
/// <para>
/// <b>The worker never touches guidance state.</b> It runs a closure the caller
/// built on the stepping thread, together with the cancellation token, and
/// keeps only the timings and any failure of that closure.
/// </para>
///
/// <para>
/// One job is ever in flight. A caller that gets <c>false</c> from
/// <see cref="TryRun"/> is not queued, so it can run the work inline instead.
/// </para>
/// </summary>
public sealed class Ksa3DofWorker : IDisposable
{
    /// <summary>
    /// A job and the timestamp at which <see cref="TryRun"/> queued it.
    /// </summary>
    sealed record Job(object? Guidance, Action<CancellationToken> Run, CancellationToken Stop, long Queued);

    /// <summary>
    /// A job that threw. The exception cannot cross back to the stepping thread
    /// through a callback, so it is recorded here. Taking and clearing the
    /// record is <see cref="TakeError"/>, which only hands it to the guidance
    /// that queued the job.
    /// </summary>
    sealed record Failure(object? Guidance, string Text);

    readonly Thread _thread;
    /// <summary>
    /// Capacity one matches the one-job rule: TryRun releases once per job and Loop waits once per
    /// job. A Dispose release can find the count already full, so Dispose catches
    /// SemaphoreFullException.
    /// </summary>
    readonly SemaphoreSlim _work = new(0, 1);
    readonly object _gate = new();

    /// <summary>
    /// Only Dispose clears this. Once it is false, TryRun refuses new jobs and the loop exits on
    /// its next wake.
    /// </summary>
    bool _running = true;
    bool _busy;
    Job? _pending;
    CancellationTokenSource? _cancel;
    Failure? _failure;
    /// <summary>
    /// NaN means no job has finished yet, so LastWaitMs and LastRunMs have nothing to report.
    /// </summary>
    double _waitMs = double.NaN;
    double _runMs = double.NaN;

    public Ksa3DofWorker()
    {
        // A background thread does not keep the process alive at exit.
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "afc-entry-solve",
        };
        _thread.Start();
    }

    /// <summary>Whether a job is queued or running.</summary>
    public bool Busy
    {
        get { lock (_gate) return _busy; }
    }

    /// <summary>Blocks until the job in flight, if any, has ended.</summary>
    public void Wait() => SpinWait.SpinUntil(() => !Busy);

    /// <summary>
    /// Wall-clock time the last job spent waiting to start, in milliseconds.
    /// <c>NaN</c> until a job has run.
    /// </summary>
    public double LastWaitMs
    {
        get { lock (_gate) return _waitMs; }
    }

    /// <summary>
    /// Wall-clock time the last job spent running, in milliseconds.
    /// <c>NaN</c> until a job has run.
    /// </summary>
    public double LastRunMs
    {
        get { lock (_gate) return _runMs; }
    }

    /// <summary>
    /// Queue a job, unless one is already in flight. Returns <c>false</c> without
    /// queuing when this worker is busy or has been disposed, so the caller can
    /// run the work inline instead of waiting on the thread.
    /// </summary>
    public bool TryRun(object? guidance, Action<CancellationToken> job)
    {
        lock (_gate)
        {
            // _busy stays true from queuing until Loop has finished the job, so a second caller is
            // refused, not queued.
            if (_busy || !_running)
                return false;

            // The old source can be disposed here because _busy being false means its job has
            // already ended.
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            // A new job drops the previous job's failure, so TakeError must run before the next
            // TryRun to see it.
            _failure = null;
            _pending = new Job(guidance, job, _cancel.Token, Stopwatch.GetTimestamp());
            _busy = true;
        }
        _work.Release();
        return true;
    }

    void Loop()
    {
        while (true)
        {
            // Blocks until TryRun or Dispose releases the semaphore.
            _work.Wait();

            Job? job;
            lock (_gate)
            {
                // Shutdown is checked on every wake, so a release from Dispose ends the thread
                // even when a job was queued but not yet taken.
                if (!_running)
                    break;
                job = _pending;
                _pending = null;
            }

            if (job is null)
                continue;

            long started = Stopwatch.GetTimestamp();
            try
            {
                // A job whose token was cancelled before it started is skipped, but it is still
                // timed and still clears _busy.
                if (!job.Stop.IsCancellationRequested)
                    job.Run(job.Stop);
            }
            catch (Exception ex)
            {
                // Report it rather than letting it die silently on this thread.
                // An exception from a job that was cancelled is not recorded.
                if (!job.Stop.IsCancellationRequested)
                    Interlocked.Exchange(ref _failure, new Failure(job.Guidance, ex.ToString()));
            }
            long finished = Stopwatch.GetTimestamp();

            lock (_gate)
            {
                // Ticks become milliseconds. With a Frequency of 10,000,000, a gap of 25,000 ticks
                // gives 25,000 × 1000 / 10,000,000 = 2.5 ms.
                _waitMs = (started - job.Queued) * 1000.0 / Stopwatch.Frequency;
                _runMs = (finished - started) * 1000.0 / Stopwatch.Frequency;
                // _busy is cleared after the timings are stored, so once Busy reads false the Last
                // properties describe the job that just ended.
                _busy = false;
            }
        }
    }

    /// <summary>
    /// The exception, if any, that the last job to end gave. Taking it clears
    /// it; the empty string is returned when there is none or when that job
    /// belonged to a different guidance.
    /// </summary>
    internal string TakeError(object? guidance)
    {
        // The exchange takes and clears the record in one step, so a record is returned at most
        // once. A record that belongs to another guidance is discarded, not put back.
        Failure? failure = Interlocked.Exchange(ref _failure, null);
        return (failure is not null && ReferenceEquals(failure.Guidance, guidance))
            ? failure.Text
            : "";
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (!_running)
                return;
            _running = false;
            // This cancels the in-flight job's token, but the job runs until it checks that token.
            // The loop exits after the job returns.
            _cancel?.Cancel();
            _cancel?.Dispose();
            _cancel = null;
        }
        // Drop any error record left behind.
        Interlocked.Exchange(ref _failure, null);
        // If a job was queued but not yet taken, the count is already one and Release throws. The
        // loop wakes anyway and sees that _running is false.
        try { _work.Release(); }
        catch (SemaphoreFullException) { /* already woken; it will see shutdown */ }
    }
}
