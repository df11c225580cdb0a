/*
 * Holds the whole state of one transfer planner in static members, built up in a fixed order:
 * SetSource, then SetDestination to build the bounds, then StartCalculation, then Tick once per
 * frame. StartCalculation splits the grid's rows among thread-pool workers. Tick polls those
 * workers, and Collect assembles their bands into one grid, finds the two optima, builds the
 * rasters and selects a cell that a refine task then works on. Once a departure burn is planned,
 * StartCorrection can launch a correction task, and Tick turns its result into a queued burn.
 * Changing the source, destination or range goes through ResetCalculation, which cancels pending
 * work and clears every derived result.
 */
using System;
using KSA;
using System.Collections.Generic;
using System.Threading;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Logging;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Transfer;

/// <summary>
/// One transfer planner's state: a 292x292 porkchop grid of departure time against flight
/// time, computed by stock's <see cref="TransferTask.WorkerTask"/>s, its optima, the selected
/// cell and an optional correction burn.
/// </summary>
internal static class TransferSession
{
    /// <summary>
    /// Both axes take Size samples, so each range is split into Size - 1 = 291 steps and its two
    /// endpoints are both sampled.
    /// </summary>
    public const int Size = 292;

    /// <summary>Wall-clock guard for a calculation.</summary>
    private const double TimeoutMinutes = 3.0;

    // — state —
    public static Vehicle? Source { get; private set; }
    public static IOrbiter? Destination { get; private set; }
    public static OrbitalTransfers.TransferInfo? Info { get; private set; }
    public static bool Calculating { get; private set; }
    public static bool Calculated { get; private set; }
    /// <summary>
    /// Grid index of the lowest-Δv feasible cell; (-1, -1) means no calculation has finished or no
    /// cell was feasible.
    /// </summary>
    public static int2 BestDv { get; private set; } = new(-1, -1);
    public static int2 BestDvRel { get; private set; } = new(-1, -1);
    public static OrbitalTransfers.PorkChopEntry? SelectedEntry { get; private set; }
    /// <summary>
    /// True while a refine task exists and has not delivered its results; Select returns early
    /// during that time, so the selection cannot change mid-refinement.
    /// </summary>
    public static bool Refining => _refine != null && !_refine.IsResultsReady;
    public static PorkchopRaster? RasterDv { get; private set; }
    public static PorkchopRaster? RasterRel { get; private set; }
    /// <summary>The departure-time and flight-time axes of <see cref="Info"/>'s grid, in
    /// seconds.</summary>
    public static double DepartStartS { get; private set; }
    /// <summary>
    /// Set together with the grid in StartCalculation: DepartSpanS is the synodic period, and
    /// FlightSpanS is the maximum minus the minimum flight time after clamping.
    /// </summary>
    public static double DepartSpanS { get; private set; }
    public static double FlightMinS { get; private set; }
    public static double FlightSpanS { get; private set; }

    /// <summary>The transfer's departure burn; dropped once it leaves the plan or its time
    /// has passed.</summary>
    public static KSA.Burn? TransferBurn { get; private set; }

    /// <summary>Worker-summed progress, 0-1.</summary>
    public static float Progress
    {
        get
        {
            // There are no workers before a start and after Collect or a cancel, so progress then
            // reads 0.
            if (_workers == null || _workers.Length == 0)
                return 0f;
            long done = 0, total = 0;
            foreach (TransferTask.Worker w in _workers)
                if (w != null)
                {
                    done += w.AmountComplete;
                    total += w.TotalWork;
                }
            // Sums over all workers rather than averaging them; for example, 50 of 146 rows plus
            // 146 of 146 gives 196/292, about 0.67.
            return total <= 0 ? 0f : Math.Clamp((float)done / total, 0f, 1f);
        }
    }

    // — control —
    /// <summary>The minimum flight time, in seconds.</summary>
    public static double MinTofSec;

    /// <summary>The maximum flight time, in seconds.</summary>
    public static double MaxTofSec;

    /// <summary>Select the relative-speed optimum instead of the propellant one once a
    /// calculation completes.</summary>
    public static bool SelectBestRel;

    /// <summary>Stock's <c>ManeuverPlan</c> map toggle.</summary>
    public static bool ShowMap = true;

    /// <summary>The planner's tab is open.</summary>
    public static bool PageVisible;

    /// <summary>Correction-burn altitude above periapsis, in metres.</summary>
    public static double CorrectionPeAltitude = 100000.0;

    /// <summary>Whether the page should offer its correction burn: a transfer is planned that
    /// misses an inclined destination and stays bound.</summary>
    public static bool CorrectionOffered
    {
        get
        {
            if (Info?.Target == null || TransferBurn == null || Source == null
                || SelectedEntry == null || _correctionBurn != null)
                return false;
            // _correctionTime outlives _correctionBurn, so a burn still found at that time still
            // counts as a planned correction.
            if (_correctionTime is { } prev && Source.FlightComputer.BurnPlan.TryGetBurn(prev, out _))
                return false; // a correction is already planned
            Astronomical? target = Info.Target as Astronomical;
            if (target == null || TransferBurn.FlightPlan.Intersects(target))
                return false;
            // Written as a negated greater-than, so a NaN inclination also refuses the offer.
            if (!(Info.Starting.GetRelativeInclination(Info.Target.Orbit).Value()
                > 0.017453292519943295)) // one degree
                return false;
            List<PatchedConic> patches = TransferBurn.FlightPlan.Patches;
            // An eccentricity below 1 on the last patch means the plan ends on a bound orbit.
            return patches.Count > 0 && patches[patches.Count - 1].Orbit.Eccentricity < 1.0;
        }
    }

    public static bool CorrectionCalculating
        => _correction != null && !_correction.IsResultsReady;

    public static bool CorrectionFailed { get; private set; }

    /// <summary>
    /// RequiredPeAltitude is written onto the shared Info before the task is built from it; Tick
    /// later notices the ready task and calls FinishCorrection.
    /// </summary>
    public static void StartCorrection()
    {
        if (!CorrectionOffered || CorrectionCalculating || Info == null
            || SelectedEntry == null || TransferBurn == null)
            return;
        Info.RequiredPeAltitude = CorrectionPeAltitude;
        CorrectionFailed = false;
        _correction = new CorrectionBurnTask(Info, SelectedEntry.TransferData, TransferBurn.FlightPlan);
    }

    private static void FinishCorrection()
    {
        // _correction is cleared first so Tick cannot finish the same task twice.
        CorrectionBurnTask task = _correction!;
        _correction = null;
        if (!task.Success || TransferBurn == null || Source == null)
        {
            // CorrectionFailed reflects only the task's own outcome; a vanished burn or source
            // drops the result without flagging a failure.
            CorrectionFailed = !task.Success;
            return;
        }
        OrbitalTransfers.TransferData d = task.TransferData;
        PatchedConic? patch = TransferBurn.FlightPlan.TryFindPatch(d.CorrectionStart);
        // Without a patch covering the correction start there is nothing to attach the burn to, so
        // the result is dropped and no failure is flagged.
        if (patch == null)
            return;
        KSA.Burn burn = KSA.Burn.Create(d.CorrectionPoint, d.CorrectionStart.Seconds(), d.CorrectionDvVlf,
            patch, Source);
        burn.IsGizmoActive = false;
        // The burn is queued through the input buffer with AddBurn rather than inserted directly;
        // Tick forgets _correctionBurn once the plan no longer holds it.
        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData
        {
            Burn = burn,
            FlightComputer = Source.FlightComputer,
            AddBurn = true,
        });
        _correctionBurn = burn;
        _correctionTime = d.CorrectionStart;
    }

    public static void SetSource(Vehicle? source)
    {
        // Re-setting the same source is a no-op. A new source clears the destination and Info,
        // because the bounds depend on both ends.
        if (source == Source)
            return;
        Source = source;
        Destination = null;
        ResetCalculation();
        Info = null;
    }

    public static void SetDestination(IOrbiter? destination)
    {
        // The no-op needs an existing Info, so choosing the same destination again retries a
        // bounds build that came back null.
        if (destination == Destination && Info != null)
            return;
        Destination = destination;
        ResetCalculation();
        Info = Source != null && destination != null
            ? TransferBounds.Build(Source, destination)
            : null;
        // The editable range starts at the bounds' own flight times, or 0 when there is no Info.
        MinTofSec = Info?.MinTransferTimeOfFlight.Seconds() ?? 0.0;
        MaxTofSec = Info?.MaxTransferTimeOfFlight.Seconds() ?? 0.0;

        // An unbound destination may already be past its departure window.
        if (Info != null && destination?.Orbit is { } target && !target.IsBound())
            HyperbolicTargets.HyperbolicTargets.MaybeAlertDepartureWindowPast(
                destination, Info.HohmannTimeOfFlight);
    }

    /// <summary>Why a calculation cannot start, or empty when it can.</summary>
    public static string CalculateRefusal()
    {
        if (Source == null || Source.IsDisposed)
            return "No craft";
        // The property pattern fails for a null orbit as well as for an eccentricity of 1 or more,
        // so both give the same refusal.
        if (Source.Orbit is not { Eccentricity: < 1.0 })
            return "Must have a valid orbit";
        if (Destination == null)
            return "No destination";
        if (Info == null)
            return "No transfer window for this destination";
        return "";
    }

    /// <summary>
    /// Runs <see cref="TransferTask.Worker"/>s × <see cref="TransferTask.WorkerTask"/>s over
    /// row bands of the grid on the thread pool: departures over one synodic period from now,
    /// flight times over the chosen range, in 291 steps each.
    /// </summary>
    public static void StartCalculation()
    {
        if (CalculateRefusal().Length > 0 || Info == null)
            return;
        // Cancels any running workers and clears the old optima, selection and rasters before new
        // buffers are made.
        ResetCalculation();
        OrbitalTransfers.TransferInfo info = Info;
        // Keeps the minimum at 1 s or more and the maximum at least 1 s above it; for example,
        // 5000 s and 4000 s become 5000 s and 5001 s.
        info.MinTransferTimeOfFlight = new UniverseTime(Math.Max(1.0, MinTofSec));
        info.MaxTransferTimeOfFlight = new UniverseTime(
            Math.Max(Math.Max(1.0, MinTofSec) + 1.0, MaxTofSec));
        UniverseTime start = Universe.GetElapsedTime();
        // a vehicle source gets no alignment time
        if (info.Source is not Vehicle)
            info.OptimalPhaseAngleTime = OrbitalTransfers.AlignmentTime(info, start, 0.0);
        // This replaces Source on the shared Info, so the synodic period below, and any later run,
        // uses the vehicle's orbit.
        if (OrbitalTransfers.SameSoiTransfer(info))
            info.Source = info.Vehicle;
        double synodic = PatchedConic.CalculateSynodicPeriod(info.Source.Orbit, info.Target.Orbit);
        // For example, a range of 1,000,000 s gives a step of 1,000,000 / 291, about 3436 s.
        UniverseTime step = (info.MaxTransferTimeOfFlight - info.MinTransferTimeOfFlight) / (Size - 1);
        UniverseTime stepY = new UniverseTime(synodic) / (Size - 1);
        // The full grid is allocated here, but Collect replaces it with the grid assembled from
        // the workers' bands.
        info.PorkChopData = new OrbitalTransfers.PorkChopEntry[Size, Size];
        DepartStartS = start.Seconds();
        DepartSpanS = synodic;
        FlightMinS = info.MinTransferTimeOfFlight.Seconds();
        FlightSpanS = (info.MaxTransferTimeOfFlight - info.MinTransferTimeOfFlight).Seconds();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        int n = Math.Max(1, TransferTask.WorkerCount);
        // Rows are shared as evenly as possible. With 8 workers, 292 / 8 = 36 remainder 4, so the
        // first four get 37 rows and the rest 36: 4·37 + 4·36 = 292.
        int rowsEach = Size / n;
        int rem = Size % n;
        _workers = new TransferTask.Worker[n];
        _tasks = new TransferTask.WorkerTask[n];
        int offset = 0;
        for (int i = 0; i < n; i++)
        {
            int rows = rowsEach + (i < rem ? 1 : 0);
            _workers[i] = new TransferTask.Worker(false, rows);
            // Each task gets its own TransferInfo copy and its own rows × Size buffer, plus the
            // offset of its first grid row; all tasks share one token.
            _tasks[i] = new TransferTask.WorkerTask(
                _workers[i],
                new OrbitalTransfers.TransferInfo(info, false),
                new OrbitalTransfers.PorkChopEntry[rows, Size],
                offset, rows, start, info.MinTransferTimeOfFlight, step, stepY, token);
            ThreadPool.QueueUserWorkItem(_tasks[i].ThreadPoolCallback, i);
            offset += rows;
        }
        // The timeout in Tick is measured from this moment.
        _startedAt = DateTime.UtcNow;
        Calculating = true;
    }

    public static void CancelCalculation()
    {
        // Only signals the token and drops the worker arrays; Calculated, the optima and the
        // selection stay as they were until ResetCalculation.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        Calculating = false;
        _workers = null;
        _tasks = null;
    }

    /// <summary>Per-frame: collect on done, cancel past the guard, finish a correction, and
    /// drop burns that left the plan or whose time has passed.</summary>
    public static void Tick()
    {
        if (Calculating && _workers != null && _tasks != null)
        {
            bool done = true;
            foreach (TransferTask.Worker w in _workers)
                if (!w.DoneEvent.WaitOne(0)) { done = false; break; }
            if (done)
                Collect();
            else if ((DateTime.UtcNow - _startedAt).TotalMinutes > TimeoutMinutes)
            {
                DefaultCategory.Log.Warning("[AFC] Transfer calculation took over three minutes and was "
                    + "cancelled, as stock's planner does.");
                CancelCalculation();
            }
        }

        if (_correction is { IsResultsReady: true })
            FinishCorrection();

        if (TransferBurn != null)
        {
            Vehicle? source = Source;
            // A burn whose time has passed is dropped even while it is still in the plan.
            bool passed = TransferBurn.Time < Universe.GetElapsedTime();
            if (source == null || source.IsDisposed
                || !source.FlightComputer.BurnPlan.TryGetBurn(TransferBurn) || passed)
            {
                TransferBurn = null;
                _correctionTime = null;
                // Once the burn time passes, the grid is reset, unless the vehicle has a
                // registered multi-pass execution with a Hohmann transfer intent.
                if (passed && !RunsTransferPasses(source))
                    ResetCalculation();
            }
        }
        if (_correctionBurn != null
            && (Source == null || !Source.FlightComputer.BurnPlan.TryGetBurn(_correctionBurn)))
            _correctionBurn = null; // the correction left the plan
    }

    private static bool RunsTransferPasses(Vehicle? source)
        => source != null
           && MultiPassRegistry.TryGet(source.Id, out MultiPassExecution execution)
           && execution.Intent is HohmannTransferIntent;

    private static void Collect()
    {
        OrbitalTransfers.TransferInfo info = Info!;
        TransferTask.WorkerTask[] done = _tasks!;
        // Flags and arrays are cleared before the checks, so a cancelled run also ends with
        // Calculating false; its results are then discarded.
        Calculating = false;
        _workers = null;
        _tasks = null;
        if (info == null || _cts == null || _cts.IsCancellationRequested)
            return;

        var data = new OrbitalTransfers.PorkChopEntry[Size, Size];
        foreach (TransferTask.WorkerTask t in done)
            for (int r = 0; r < t.Rows; r++)
                for (int c = 0; c < Size; c++)
                    data[t.Offset + r, c] = t.PorkChopData[r, c];
        info.PorkChopData = data;

        // Optima over feasible cells: the lowest Δv, and the lowest relative speed whose
        // Δv also improves on the cells before it.
        double minDv = double.MaxValue, minVr = double.MaxValue, minDvAtRel = double.MaxValue;
        int2 bestDv = new(-1, -1), bestDvRel = new(-1, -1);
        for (int i = 0; i < Size; i++)
            for (int j = 0; j < Size; j++)
            {
                OrbitalTransfers.PorkChopEntry? e = data[i, j];
                if (e?.TransferData is not { Impacts: false, BadEncounter: false,
                    DepartureInfeasible: false } d)
                    continue;
                double dv = d.TransferDvVlf.Length();
                if (dv < minDv) { bestDv = new int2(i, j); minDv = dv; }
                double vr = d.RelativeVelocityCci.Length();
                // A cell becomes the relative-speed optimum only if it beats the current one on
                // both Δv and speed, so scan order matters. Given A (3000 m/s, 800 m/s) then B
                // (3500 m/s, 500 m/s), B is rejected and A stays.
                if (dv < minDvAtRel && vr < minVr)
                {
                    bestDvRel = new int2(i, j);
                    minVr = vr;
                    minDvAtRel = dv;
                }
            }
        info.BestDvTransferIndex = bestDv;
        info.BestDvRelSpeedTransferIndex = bestDvRel;
        BestDv = bestDv;
        BestDvRel = bestDvRel;

        // Missing data becomes NaN. Usable filters impacts and infeasible departures but, unlike
        // the optima scan, lets bad encounters through.
        RasterDv = PorkchopRaster.Build(
            (r, c) => data[r, c]?.TransferData?.TransferDvVlf.Length() ?? double.NaN,
            (r, c) => Usable(data[r, c]));
        RasterRel = PorkchopRaster.Build(
            (r, c) => data[r, c]?.TransferData?.RelativeVelocityCci.Length() ?? double.NaN,
            (r, c) => Usable(data[r, c]));

        // Set before Select, because Select returns early unless Calculated is true.
        Calculated = true;
        // The relative optimum is used only when it was requested and found; with no feasible
        // cell, nothing is selected.
        if (bestDv.X >= 0)
            Select(SelectBestRel && bestDvRel.X >= 0 ? bestDvRel : bestDv);
    }

    private static bool Usable(OrbitalTransfers.PorkChopEntry? e)
        => e?.TransferData is { Impacts: false, DepartureInfeasible: false } td;

    /// <summary>
    /// Selects a grid cell: copies its entry and, unless its flight plan already intercepts
    /// the destination, refines it with a <see cref="RefineBurnTask"/>.
    /// </summary>
    public static void Select(int2 index)
    {
        OrbitalTransfers.TransferInfo? info = Info;
        if (!Calculated || info?.PorkChopData == null || Refining)
            return;
        if (index.X < 0 || index.Y < 0
            || index.X >= info.PorkChopData.GetLength(0)
            || index.Y >= info.PorkChopData.GetLength(1))
            return;
        OrbitalTransfers.PorkChopEntry? entry = info.PorkChopData[index.X, index.Y];
        if (entry == null)
            return;

        Selected = index;
        // A new entry built from the grid's entry becomes the selection and is passed by ref to
        // the refine task.
        var refined = new OrbitalTransfers.PorkChopEntry(entry);
        SelectedEntry = refined;
        // Any earlier refinement is dropped, so an intercepting cell leaves _refine null and
        // Refining false.
        _refine = null;

        // A plan that already reaches the destination needs no refinement.
        bool intercepts = false;
        // Any patch that ends in an intercept with the destination's id counts, not only the last
        // patch.
        foreach (PatchedConic? patch in refined.FlightPlan.Patches)
            if (patch.EndTransition == PatchTransition.Intercept
                && patch.EncounterBody?.Id == Destination?.Id)
                intercepts = true;
        if (!intercepts)
            _refine = new RefineBurnTask(info, ref refined);
    }

    public static int2 Selected { get; private set; } = new(-1, -1);

    /// <summary>Steps the selection by the given rows and columns, clamped to the grid.</summary>
    public static void Step(int dRow, int dCol)
    {
        // Does nothing until a cell is selected. At an edge the clamp reselects the same cell; for
        // example, (291, 10) stepped by (1, 0) stays (291, 10) and restarts its refinement.
        if (Selected.X < 0)
            return;
        Select(new int2(Math.Clamp(Selected.X + dRow, 0, Size - 1),
                        Math.Clamp(Selected.Y + dCol, 0, Size - 1)));
    }

    private static KSA.CorrectionBurnTask? _correction;
    /// <summary>The correction burn added to the craft's plan, and its start time — kept
    /// only while that burn stays in the plan.</summary>
    private static KSA.Burn? _correctionBurn;
    private static KSA.UniverseTime? _correctionTime;

    // — internals —
    private static TransferTask.Worker[]? _workers;
    private static TransferTask.WorkerTask[]? _tasks;
    private static System.Threading.CancellationTokenSource? _cts;
    private static DateTime _startedAt;
    /// <summary>The refinement of the selected cell.</summary>
    private static KSA.RefineBurnTask? _refine;

    /// <summary>Records the burn created for this transfer.</summary>
    public static void OnCreated(KSA.Burn burn) => TransferBurn = burn;

    /// <summary>Adopts a burn planned for the source vehicle as the transfer burn.</summary>
    public static void OnPassBurn(KSA.Burn burn)
    {
        // Only burns belonging to the current source vehicle are adopted; the rest are ignored.
        if (Source != null && burn.Vehicle == Source)
            TransferBurn = burn;
    }

    /// <summary>The source vehicle's transfer passes are done: the transfer burn and the grid
    /// go with them.</summary>
    public static void OnTransferPassesCompleted(string vehicleId)
    {
        // Completion for any other vehicle leaves this planner untouched.
        if (Source == null || Source.Id != vehicleId)
            return;
        TransferBurn = null;
        _correctionTime = null;
        ResetCalculation();
    }

    /// <summary>
    /// Keeps the source, destination, Info, transfer burn and flight-time range. A running
    /// correction task is abandoned, not waited on.
    /// </summary>
    private static void ResetCalculation()
    {
        CancelCalculation();
        Calculated = false;
        BestDv = new int2(-1, -1);
        BestDvRel = new int2(-1, -1);
        Selected = new int2(-1, -1);
        SelectedEntry = null;
        _refine = null;
        RasterDv = null;
        RasterRel = null;
        _correction = null;
        CorrectionFailed = false;
    }

    /// <summary>Clears all transfer state, leaving the next transfer a clean slate.</summary>
    public static void CancelAll()
    {
        // Restores every control to its field initialiser value, along with clearing all state.
        ResetCalculation();
        Source = null;
        Destination = null;
        Info = null;
        TransferBurn = null;
        _correctionBurn = null;
        _correctionTime = null;
        MinTofSec = 0.0;
        MaxTofSec = 0.0;
        SelectBestRel = false;
        ShowMap = true;
        PageVisible = false;
        CorrectionPeAltitude = 100000.0;
    }
}
