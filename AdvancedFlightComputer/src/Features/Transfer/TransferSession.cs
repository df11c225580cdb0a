/*
 * Holds one static transfer-planning session: a source craft, a destination, the TransferInfo
 * bounds built for them, a background scoring run over a Size by Size grid, the chosen cell, a
 * refine task and an optional plane-correction burn. SetSource and SetDestination rebuild Info and
 * reset everything derived from it. StartCalculation launches the scoring run. Tick must be called
 * repeatedly to collect the result, enforce the timeout, validate best cells one per call, apply
 * finished refine and correction tasks, and drop burns that were removed or flown.
 * ResetCalculation is the shared teardown that cancels every task and clears the grid and the
 * selection.
 */
using System;
using System.Collections.Generic;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;
using static KSA.OrbitalTransfers;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.MultiPass;
using HyperbolicTargets = AdvancedFlightComputer.Features.HyperbolicTargets.HyperbolicTargets;

namespace AdvancedFlightComputer.Features.Transfer;

// The whole transfer session state lives here: the window only picks from it and draws.
internal static class TransferSession
{
    // Grid size on both axes.
    public const int Size = 292;

    /// <summary>
    /// Compared in Tick against wall-clock minutes since _startedAt, so game time warp does not
    /// change it.
    /// </summary>
    private const double TimeoutMinutes = 3;
    /// <summary>
    /// At most this many best cells are tried and rejected per SelectBest run before
    /// PresetUnavailable is raised.
    /// </summary>
    private const int AutomaticValidationLimit = 8;

    public static Vehicle Source { get; private set; }
    public static IOrbiter Destination { get; private set; }
    public static TransferInfo Info { get; private set; }

    // Plan bounds in seconds and the raster min/span.
    public static double MinTofSec, MaxTofSec;
    /// <summary>
    /// Rows start at the calculation's start time and span one synodic period; columns start at the
    /// minimum time of flight and span the max minus min range.
    /// </summary>
    public static double DepartStartS { get; private set; }
    public static double DepartSpanS { get; private set; }
    public static double FlightMinS { get; private set; }
    public static double FlightSpanS { get; private set; }

    public static bool SelectBestRel; // which best cell the selection is pulled from
    public static bool PageVisible;   // the Orbit window is on Transfer this frame

    /// <summary>
    /// Null until StartCalculation; kept after a cancel only if it already finished, so a finished
    /// grid stays readable.
    /// </summary>
    private static PorkchopScores _scores;
    /// <summary>
    /// Non-null while best cells are being validated automatically; the value counts cells rejected
    /// so far in this run.
    /// </summary>
    private static int? _bestAttempts;
    private static System.Threading.CancellationTokenSource _cts;
    private static DateTime _startedAt;
    private static TransferRefineTask _refine;
    private static TransferCorrectionTask _correction;
    private static Burn _correctionBurn;
    /// <summary>
    /// Start time of the correction burn that was added, so CorrectionOffered can see that a burn
    /// at that time is still planned.
    /// </summary>
    private static UniverseTime? _correctionTime;
    private static bool _correctionFailed;
    /// <summary>
    /// Cells that failed automatic validation; SelectBestCells skips them, and only
    /// ResetCalculation clears them, so they stay excluded across later SelectBest calls.
    /// </summary>
    private static readonly HashSet<int2> _rejected = new();

    public static bool Calculating { get; private set; }
    public static bool Calculated { get; private set; }
    /// <summary>
    /// Reads 0 whenever no run is active, even if a finished grid exists.
    /// </summary>
    public static float Progress => Calculating ? _scores?.Progress ?? 0f : 0f;

    public static PorkchopRaster RasterDv { get; private set; }
    public static PorkchopRaster RasterRel { get; private set; }
    /// <summary>
    /// (-1, -1) means no cell qualifies; X is the row and Y the column.
    /// </summary>
    public static int2 BestDv { get; private set; } = new(-1, -1);
    public static int2 BestDvRel { get; private set; } = new(-1, -1);
    public static Burn TransferBurn { get; private set; }

    public static int2 Selected { get; private set; } = new(-1, -1);
    public static PorkChopEntry SelectedEntry { get; private set; }
    public static bool ShowMap = true;
    /// <summary>
    /// Set when automatic validation ran out of cells or attempts; cleared by any later successful
    /// selection.
    /// </summary>
    internal static bool PresetUnavailable { get; private set; }
    // Automatic validation of the best cells or a pending refine both count as refining.
    public static bool Refining => _bestAttempts.HasValue || InterceptPending;

    private static bool InterceptPending => _refine is { IsDone: false };

    /// <summary>
    /// Copied into Info.RequiredPeAltitude and handed to the correction task; CancelAll restores
    /// this same default.
    /// </summary>
    public static double CorrectionPeAltitude = 100_000;

    // A transfer flown by multi-pass passes is not a single burn.
    public static bool SingleBurnCreated => TransferBurn != null && Source != null
        && !MultiPassRegistry.Has(Source.Id);

    public static void SetSource(Vehicle source)
    {
        // Any new source clears the destination, because Info was built for the old pair.
        if (ReferenceEquals(source, Source)) return;
        Source = source;
        Destination = null;
        ResetCalculation();
        Info = null;
    }

    // The same destination is a no-op unless Info was dropped, which rebuilds it.
    public static void SetDestination(IOrbiter destination)
    {
        // RefreshOrigin relies on this: it nulls Info first so that passing the same destination
        // still rebuilds it.
        if (ReferenceEquals(destination, Destination) && Info != null) return;
        Destination = destination;
        ResetCalculation();
        Info = Source != null && destination != null ? TransferBounds.Build(Source, destination) : null;
        MinTofSec = Info?.MinTransferTimeOfFlight.Seconds() ?? 0;
        MaxTofSec = Info?.MaxTransferTimeOfFlight.Seconds() ?? 0;
        // The past-window alert is raised only for destinations on an unbound orbit.
        if (Info != null && destination.Orbit is {} destOrb && !destOrb.IsBound())
            HyperbolicTargets.HyperbolicTargets.MaybeAlertDepartureWindowPast(destination, Info.HohmannTimeOfFlight);
    }

    /// <summary>
    /// An empty string means a calculation may start; callers test its Length.
    /// </summary>
    public static string CalculateRefusal()
    {
        if (Source == null || Source.IsDisposed) return "No craft";
        if (Source.Orbit?.IsBound() != true) return "Must have a valid orbit";
        if (Destination == null) return "No destination";
        if (Info == null) return "No transfer window for this destination";
        return "";
    }

    public static void StartCalculation()
    {
        // Predicted orbits go stale.
        RefreshOrigin();
        // Checked after RefreshOrigin, which may have rebuilt or dropped Info.
        if (CalculateRefusal().Length > 0 || Info == null) return;
        ResetCalculation();

        var info = Info;
        // The scores build the departure position from Info.Starting.
        info.Starting = info.Vehicle.Orbit;
        // Min is at least 1 s and max at least 1 s above it; e.g. MinTofSec 5000 with MaxTofSec
        // 3000 gives 5000 to 5001, a one-second span.
        info.MinTransferTimeOfFlight = new UniverseTime(Math.Max(1, MinTofSec));
        info.MaxTransferTimeOfFlight = new UniverseTime(Math.Max(Math.Max(1, MinTofSec) + 1, MaxTofSec));

        var now = Universe.GetElapsedTime();
        // Must run before the synodic period is taken, since it may replace info.Source with the
        // craft itself.
        PrepareCalculationOrigin(info, now);
        var synodic = PatchedConic.CalculateSynodicPeriod(info.Source.Orbit, info.Target.Orbit);
        var span = info.MaxTransferTimeOfFlight - info.MinTransferTimeOfFlight;

        // TimeStep = span / (Size - 1)
        var dt = span / (Size - 1);
        // Each axis is split into Size - 1 steps; e.g. a synodic period of 2910 days gives a
        // departure step of 10 days.
        var timeStepA = new UniverseTime(synodic) / (Size - 1);

        // Entries start empty and are filled one by one in TrySelect when a cell is first
        // selected.
        info.PorkChopData = new PorkChopEntry[Size, Size];
        DepartStartS = now.Seconds();
        DepartSpanS = synodic;
        FlightMinS = info.MinTransferTimeOfFlight.Seconds();
        FlightSpanS = span.Seconds();

        _cts = new System.Threading.CancellationTokenSource();
        // The token is shared with the scores so CancelCalculation can stop the background work.
        _scores = new PorkchopScores(info, Size, now, info.MinTransferTimeOfFlight, timeStepA, dt, _cts.Token);
        _startedAt = DateTime.UtcNow;
        Calculating = true;
    }

    public static void CancelCalculation()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        Calculating = false;
        _bestAttempts = null;
        // A finished grid survives the cancel; an unfinished one is dropped.
        if (!Calculated) _scores = null;
    }

    public static void Tick()
    {
        // Origin changes are handled first, so the basis check below sees the rebuilt Info.
        RefreshOrigin();
        // A stale grid is discarded only while no transfer burn is committed.
        if (_scores != null && TransferBurn == null && !BasisCurrent())
            ResetCalculation();

        if (Calculating && !Calculated && _scores is { } scores)
        {
            // Calculated is set by Collect, so a finished run is collected exactly once.
            if (scores.Completion.IsCompleted)
                Collect(scores);
            else if ((DateTime.UtcNow - _startedAt).TotalMinutes > TimeoutMinutes)
            {
                DefaultCategory.Log.Warning("[AFC] Transfer calculation took over three minutes and was cancelled, as stock's planner does.");
                CancelCalculation();
            }
        }

        // Only one candidate cell is tried per call, spreading the plan builds over several calls.
        if (_bestAttempts is { } attempts) ValidateNextBest(attempts);
        if (_refine is { IsDone: true }) FinishRefine();

        // Stock's burn can be destroyed behind our back. Forget it so the next burn is not
        // appended to a dead list; once it is flown, the session ends unless passes carry it.
        if (TransferBurn != null)
        {
            var vehicle = Source;
            // A burn whose time has passed counts as flown.
            var flown = TransferBurn.Time < Universe.GetElapsedTime();
            var removed = vehicle == null || vehicle.IsDisposed
                || !vehicle.FlightComputer.BurnPlan.TryGetBurn(TransferBurn);
            if (removed || flown)
            {
                TransferBurn = null;
                _correctionTime = null;
                // When a multi-pass transfer carries the burn, the grid and selection are kept.
                if (flown && !RunsTransferPasses(vehicle))
                    ResetCalculation();
            }
        }
        // The correction burn reference is also forgotten once it leaves the plan or the source is
        // gone.
        if (_correctionBurn != null
            && (Source == null
                || !Source.FlightComputer.BurnPlan.TryGetBurn(_correctionBurn)))
            _correctionBurn = null;
        // After that check: a correction finished now is queued, not yet in the plan.
        if (_correction is { IsDone: true }) FinishCorrection();
    }

    // Whether the departure burn is one of this mod's scheduled transfer passes.
    private static bool RunsTransferPasses(Vehicle source) =>
        source != null && MultiPassRegistry.TryGet(source.Id, out var run)
        && run.Intent is HohmannTransferIntent;

    // Rebuild Info when the source's parent body changes. Skipped while a committed burn
    // owns the transfer.
    private static void RefreshOrigin()
    {
        // Parents are compared by reference; a craft now orbiting another body makes the whole
        // Info stale.
        if (TransferBurn == null && Source?.Orbit is {} current
            && Info != null && !ReferenceEquals(Info.Starting.Parent, current.Parent))
        {
            Info = null;
            SetDestination(Destination);
        }
    }

    private static void Collect(PorkchopScores scores)
    {
        var info = Info;
        // A run cancelled while its task completed is discarded, not collected.
        if (info == null || _cts == null || _cts.IsCancellationRequested)
        {
            CancelCalculation();
            return;
        }

        if (scores.Failure is { } failed)
        {
            DefaultCategory.Log.Warning("[AFC] Transfer score calculation failed: " + failed);
            CancelCalculation();
            return;
        }

        _cts.Dispose();
        _cts = null;
        // Calculating stays true here; ValidateNextBest clears it once the best cell has been
        // validated or given up.
        Calculated = true;

        var data = scores.Data!;
        UpdateBestScores(info, data);

        // Invalid cells are masked in both rasters; one shows departure delta-v, the other arrival
        // speed.
        RasterDv = PorkchopRaster.Build((r, c) => data[r, c].DepartureDv, (r, c) => data[r, c].Valid);
        RasterRel = PorkchopRaster.Build((r, c) => data[r, c].ArrivalSpeed, (r, c) => data[r, c].Valid);
        // Queues automatic validation of the best cell, which Tick then drives.
        SelectBest(SelectBestRel);
    }

    internal static void PrepareCalculationOrigin(TransferInfo info, UniverseTime now)
    {
        // Within one sphere of influence the craft itself is the origin; for a celestial origin
        // the alignment time is recomputed from now.
        if (OrbitalTransfers.SameSoiTransfer(info)) info.Source = info.Vehicle;
        if (info.Source is Celestial)
            info.OptimalPhaseAngleTime = OrbitalTransfers.AlignmentTime(info, now, 0);
    }

    private static void UpdateBestScores(TransferInfo info, PorkchopScores.Cell[,] data)
    {
        var (dv, dvRel) = SelectBestCells(data, _rejected);
        info.BestDvTransferIndex = dv;
        info.BestDvRelSpeedTransferIndex = dvRel;
        BestDv = dv;
        BestDvRel = dvRel;
    }

    // Cheapest departure, and cheapest departure plus arrival speed, among valid cells that
    // do not impact on departure and were not rejected.
    internal static (int2, int2) SelectBestCells(PorkchopScores.Cell[,] data, HashSet<int2> rejected)
    {
        // Strict less-than keeps the first cell in row-major order on ties; e.g. equal delta-v at
        // (3, 7) and (4, 0) picks (3, 7).
        double minDv = double.MaxValue;
        double minTotal = double.MaxValue;
        var bestDv = new int2(-1, -1);
        var bestRel = new int2(-1, -1);
        var rows = data.GetLength(0);
        var columns = data.GetLength(1);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
            {
                var cell = data[r, c];
                if (!cell.Valid || cell.DepartureImpact) continue;
                if (rejected != null && rejected.Contains(new int2(r, c))) continue;
                var dv = cell.DepartureDv;
                if (dv < minDv) { bestDv = new(r, c); minDv = dv; }
                var total = dv + cell.ArrivalSpeed;
                // A cell with a non-finite arrival speed can still be the cheapest departure but
                // never the best combined cell.
                if (double.IsFinite(total) && total < minTotal) { bestRel = new(r, c); minTotal = total; }
            }
        return (bestDv, bestRel);
    }

    internal static PorkchopScores.Cell? ScoreAt(int row, int column)
    {
        // Casting to uint turns negative indices into huge values, so (-1, -1) falls outside Size
        // and yields null.
        if (Calculated && _scores is { } scores
            && (uint)row < Size && (uint)column < Size && scores.Data[row, column].Valid)
            return scores.Data[row, column];
        return null;
    }

    /// <summary>
    /// False when there is no scoring run at all.
    /// </summary>
    internal static bool BasisCurrent() =>
        _scores?.StillCurrent(Universe.GetElapsedTime()) ?? false;

    internal static bool DepartureMatchesBasis(PatchedConic patch, UniverseTime time) =>
        _scores?.MatchesDeparture(patch?.Orbit, time) ?? false;
    internal static bool IsValidated(int2 index)
    {
        // A cell counts as validated only once its plan has been built and none of the three
        // failure flags is set; unbuilt cells do not count.
        if (!ScoreAt(index.X, index.Y).HasValue) return false;
        var t = Info?.PorkChopData[index.X, index.Y]?.TransferData;
        return t is { Impacts: false, BadEncounter: false, DepartureInfeasible: false };
    }

    // Moving the selection while a refine is still running would unwind it.
    public static void Select(int2 index)
    {
        // PresetUnavailable is cleared only when the selection succeeds.
        if (!Refining && TrySelect(index)) PresetUnavailable = false;
    }

    // Switch the table to byArrival's best cell and validate it.
    internal static void SelectBest(bool byArrival)
    {
        // Refused during a refine or validation so the running task is not unwound.
        if (!Calculated || Refining) return;
        SelectBestRel = byArrival;
        PresetUnavailable = false;
        if (Info != null && _scores != null)
            UpdateBestScores(Info, _scores.Data);
        // Zero starts a validation run that Tick advances through ValidateNextBest.
        _bestAttempts = 0;
    }

    // Try the best cell; when it is unreachable, reject it and move on to the next best.
    private static void ValidateNextBest(int attempts)
    {
        // Falls back to the cheapest departure when no combined best cell exists.
        var best = SelectBestRel && BestDvRel.X >= 0 ? BestDvRel : BestDv;
        // A failed candidate is rejected, the best cells are recomputed without it and the next
        // call tries the new best; e.g. after eight rejections the limit is reached.
        if (best.X >= 0 && attempts < AutomaticValidationLimit && !TrySelect(best, automatic: true))
        {
            _rejected.Add(best);
            if (Info != null && _scores != null)
                UpdateBestScores(Info, _scores.Data);
            _bestAttempts = attempts + 1;
            return;
        }
        // Nothing usable was found: drop the unvalidated recommendations and selection.
        if (best.X < 0 || attempts >= AutomaticValidationLimit)
        {
            PresetUnavailable = true;
            ClearUnvalidatedBest();
            // A selection that is still validated is kept even when no recommendation is.
            if (!IsValidated(Selected))
            {
                Selected = new(-1, -1);
                SetSelectedEntry(null);
                CancelRefine();
            }
        }
        _bestAttempts = null;
        // Ends the run that Collect left marked as calculating.
        Calculating = false;
    }

    // An Impacts, BadEncounter or infeasible cell never becomes a recommendation.
    private static void ClearUnvalidatedBest()
    {
        if (!IsValidated(BestDv)) BestDv = new(-1, -1);
        if (!IsValidated(BestDvRel)) BestDvRel = new(-1, -1);
        if (Info is { } info)
        {
            info.BestDvTransferIndex = BestDv;
            info.BestDvRelSpeedTransferIndex = BestDvRel;
        }
    }

    private static bool TrySelect(int2 index, bool automatic = false)
    {
        var info = Info;
        if (info?.PorkChopData == null) return false;
        var target = info.Target;
        // No selection while a refine is pending or the scores no longer match the current
        // departure.
        if (target == null || InterceptPending || !BasisCurrent()) return false;
        if (ScoreAt(index.X, index.Y) == null) return false;

        // A stored row whose departure no longer matches the basis is infeasible.
        if (info.PorkChopData[index.X, index.Y] is { } stored
            && !HasDepartureBasis(info.Vehicle, stored.TransferData.Start))
            stored.TransferData.DepartureInfeasible = true;

        var cell = info.PorkChopData[index.X, index.Y];
        if (cell == null)
        {
            // The flight plan is solved on first selection and cached in PorkChopData for later
            // selections.
            var solved = _scores?.SolveForSelection(index.X, index.Y);
            if (solved != null)
            {
                cell = BuildSelection(info, target, solved);
                info.PorkChopData[index.X, index.Y] = cell;
            }
        }
        if (cell == null) return false;
        // Automatic validation refuses flagged cells; a manual selection still shows them.
        if (automatic && (cell.TransferData.Impacts || cell.TransferData.BadEncounter
            || cell.TransferData.DepartureInfeasible)) return false;
        Selected = index;
        // Any refine of the previous selection is cancelled before the new entry is set.
        CancelRefine();

        var display = new PorkChopEntry(cell);
        SetSelectedEntry(display);
        var direct = false;
        // The trip counts as direct when some patch ends in an encounter with the destination,
        // compared by Id.
        foreach (var patch in display.FlightPlan.Patches)
        {
            if (patch is { EndTransition: PatchTransition.TargetEncounter }
                && patch.EncounterBody?.Id == Destination?.Id) direct = true;
        }

        // Refine runs only for trips that are neither direct nor flagged; the selection succeeds
        // either way.
        if (!direct && !display.TransferData.Impacts && !display.TransferData.BadEncounter && !display.TransferData.DepartureInfeasible)
            StartRefine(info, target, cell);
        return true;
    }

    // Refines the selected cell on a copy of the departure patch.
    private static void StartRefine(TransferInfo info, IOrbiter target, PorkChopEntry cell)
    {
        var departure = cell.TransferData.Start;
        // The departure patch is looked up in the flight plan first, then in the burn plan;
        // without one no refine starts.
        var patch = info.Vehicle.FlightPlan.TryFindPatch(departure);
        if (patch == null) info.Vehicle.FlightComputer.BurnPlan.FindPatchAt(departure, ref patch);
        if (patch == null) return;
        _refine = new(new PorkChopEntry(cell), new PatchedConic(patch), info.Vehicle.Orbit.GetPointAt(departure), info.Vehicle.Hash, target);
    }

    internal static void StartRefineForTest(PorkChopEntry workEntry, Func<System.Threading.CancellationToken, PorkChopEntry, bool> runner)
    {
        CancelRefine();
        _refine = new(workEntry, runner);
    }

    private static void FinishRefine()
    {
        var refine = _refine;
        _refine = null;
        // The refine is disposed either way; its result is applied only when it succeeded and was
        // not cancelled.
        var apply = !refine.IsCancellationRequested && refine.Succeeded;
        refine.Dispose();
        if (apply) SetSelectedEntry(refine.Result);
    }

    // Releases the previous entry's cached points when the selection changes.
    private static void SetSelectedEntry(PorkChopEntry next)
    {
        // Skipping the same entry avoids releasing points of the entry that stays selected.
        if (ReferenceEquals(SelectedEntry, next)) return;
        SelectedEntry?.FlightPlan.ReleaseCachedPoints();
        SelectedEntry = next;
    }

    private static void CancelRefine()
    {
        if (_refine is null) return;
        _refine.Cancel();
        _refine = null;
    }


    private static PorkChopEntry BuildSelection(TransferInfo info, IOrbiter target, TransferData data)
    {
        var plan = FlightPlan.CreateUninitialized(info.Vehicle.Hash);
        // Starts at the craft's own orbit point at departure; replaced by the plan's final point
        // when the plan builds.
        data.Point = info.Vehicle.Orbit.GetPointAt(data.Start);
        OrbitPointCce finalPoint = default;
        double finalDistance = 0;
        // A departure that no longer matches the basis, or a plan that fails to build, marks the
        // trip infeasible.
        if (HasDepartureBasis(info.Vehicle, data.Start)
            && OrbitalTransfers.BuildFlightPlan(ref plan, info, data.Start, data.TransferDvVlf, ref finalPoint, ref finalDistance))
        {
            data.ClosestApproachDistance = finalDistance;
            data.Point = finalPoint;
            foreach (var patch in plan.Patches)
            {
                // An impact on a body other than the target before arrival marks the trip as
                // impacting.
                if (patch.EndTransition == PatchTransition.TargetImpact
                    && !ReferenceEquals(patch.Orbit.Parent, target)
                    && patch.EndTime < data.Arrival)
                    data.Impacts = true;
                else if (patch.PrimaryBody.Id == target.Parent.Id)
                {
                    patch.CalculateSetTargetData(target, 4, true);
                    if (patch.TryFindClosestApproach(target) is { Body: not null } ca)
                        data.ClosestApproachDistance = Math.Min(data.ClosestApproachDistance, ca.ClosestDistance);
                }
                else if (patch.PrimaryBody.Id != info.Source.Id
                         && patch.PrimaryBody.Id != info.Source.Parent.Id
                         && patch.PrimaryBody.Id != target.Id)
                    data.BadEncounter = true;
            }
        }
        else data.DepartureInfeasible = true;
        return new(data, plan);
    }

    // Whether the patch at the departure time matches the basis the scores were built on.
    private static bool HasDepartureBasis(Vehicle vehicle, UniverseTime time)
    {
        // Same patch lookup order as StartRefine: flight plan first, then burn plan.
        var patch = vehicle.FlightPlan.TryFindPatch(time);
        if (patch is null) vehicle.FlightComputer.BurnPlan.FindPatchAt(time, ref patch);
        return DepartureMatchesBasis(patch, time);
    }

    public static void Step(int dRow, int dCol)
    {
        if (Selected.X < 0) return;
        // Clamped to the grid, so stepping past an edge reselects the edge cell; e.g. (291, 5)
        // stepped by (+1, 0) stays (291, 5).
        Select(new(Math.Clamp(Selected.X + dRow, 0, Size - 1),
            Math.Clamp(Selected.Y + dCol, 0, Size - 1)));
    }

    public static void OnCreated(Burn burn) => TransferBurn = burn;

    // A departure pass made under a transfer keeps the transfer's burn.
    public static void OnPassBurn(Burn burn)
    {
        // Only burns on the session's own source are taken.
        if (Source != null && ReferenceEquals(burn.Vehicle, Source)) TransferBurn = burn;
    }

    public static void OnTransferPassesCompleted(string vehicleId)
    {
        if (Source == null || Source.Id != vehicleId) return;
        // Ends the session for this craft; calls for any other vehicle are ignored.
        TransferBurn = null;
        _correctionTime = null;
        ResetCalculation();
    }

    // ---- Phase correction -----
    // Offered only when the transfer misses the target, the planes differ by over 1 degree
    // and the transfer plan ends bound.
    public static bool CorrectionOffered
    {
        get
        {
            if (Info?.Target == null || TransferBurn == null || Source == null || SelectedEntry == null
                || _correctionBurn != null)
                return false;
            // Hidden while a correction burn at the remembered time is still in the plan.
            if (_correctionTime is { } time && Source.FlightComputer.BurnPlan.TryGetBurn(time, out _))
                return false;
            if (Info.Target is not Astronomical target || TransferBurn.FlightPlan.Intersects(target))
                return false;
            // The threshold is one degree in radians.
            if (!(Info.Starting.GetRelativeInclination(Info.Target.Orbit).Value() > 0.017453292519943295))
                return false;
            var patches = TransferBurn.FlightPlan.Patches;
            // An empty transfer plan never offers a correction.
            return patches.Count > 0 && patches[patches.Count - 1].Orbit.IsBound();
        }
    }

    public static bool CorrectionCalculating => _correction is { IsDone: false };
    public static bool CorrectionFailed => _correctionFailed;

    public static void StartCorrection()
    {
        if (!CorrectionOffered || CorrectionCalculating || Info?.Target == null
            || SelectedEntry == null || TransferBurn == null) return;
        // The requested periapsis altitude is written to Info as well as passed to the task.
        Info.RequiredPeAltitude = CorrectionPeAltitude;
        _correctionFailed = false;
        // A previous correction task is cancelled before the new one replaces it.
        CancelCorrection();

        // Untouched copies.
        var data = new TransferData(SelectedEntry.TransferData);
        var plan = new FlightPlan(TransferBurn.FlightPlan);
        _correction = new(Info.Target, CorrectionPeAltitude, data, plan);
    }

    internal static void StartCorrectionForTest(
        TransferData dataSnapshot,
        Func<System.Threading.CancellationToken, TransferData, bool> runner)
    {
        _correctionFailed = false;
        CancelCorrection();
        _correction = new(dataSnapshot, runner);
    }

    // A finite delta-v starting after the current time.
    internal static bool IsValidCorrection(TransferData data, UniverseTime now) =>
        double.IsFinite(data.CorrectionDvVlf.X) && double.IsFinite(data.CorrectionDvVlf.Y)
        && double.IsFinite(data.CorrectionDvVlf.Z) && data.CorrectionStart > now;

    private static void FinishCorrection()
    {
        var correction = _correction!;
        _correction = null;
        // Results are read before Dispose releases the task.
        var cancelled = correction.IsCancellationRequested;
        var ok = correction.Succeeded;
        var data = correction.TransferData;
        correction.Dispose();
        // A cancelled task neither adds a burn nor reports failure.
        if (cancelled) return;
        if (!ok || TransferBurn == null || Source == null)
        {
            // A lost transfer burn or source drops a successful result without flagging failure.
            _correctionFailed = !ok;
            return;
        }

        if (!IsValidCorrection(data, Universe.GetElapsedTime()))
        {
            _correctionFailed = true;
            return;
        }
        // The correction must fall inside one of the transfer burn's patches.
        if (TransferBurn.FlightPlan.TryFindPatch(data.CorrectionStart) is not { } patch)
        {
            _correctionFailed = true;
            return;
        }
        var burn = Burn.Create(data.CorrectionPoint, data.CorrectionStart.Seconds(), data.CorrectionDvVlf, patch, Source);
        burn.IsGizmoActive = false;
        // The new burn goes into InputEvents.BurnUpdateBuffer with AddBurn set rather than
        // straight into the burn plan.
        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData
        {
            Burn = burn,
            FlightComputer = Source.FlightComputer,
            AddBurn = true,
        });
        // Remembered so Tick can drop it when it leaves the plan and CorrectionOffered stops
        // offering another.
        _correctionBurn = burn;
        _correctionTime = data.CorrectionStart;
    }

    private static void CancelCorrection()
    {
        if (_correction is null) return;
        _correction.Cancel();
        _correction = null;
    }

    private static void ResetCalculation()
    {
        // Source, destination, Info and committed burns are left alone; only derived results and
        // tasks are cleared.
        CancelCalculation();
        Calculated = false;
        _scores = null;
        _rejected.Clear();
        BestDv = new(-1, -1);
        BestDvRel = new(-1, -1);
        Selected = new(-1, -1);
        SetSelectedEntry(null);
        PresetUnavailable = false;
        CancelRefine();
        RasterDv = null;
        RasterRel = null;
        CancelCorrection();
        _correctionFailed = false;
    }

    public static void OnVehicleDisposed(Vehicle vehicle)
    {
        // A disposed source clears the destination too, through SetSource.
        if (ReferenceEquals(Source, vehicle)) SetSource(null);
        else if (ReferenceEquals(Destination, vehicle)) SetDestination(null);
        if (TransferBurn != null && ReferenceEquals(TransferBurn.Vehicle, vehicle)) TransferBurn = null;
        if (_correctionBurn != null && ReferenceEquals(_correctionBurn.Vehicle, vehicle))
        {
            _correctionBurn = null;
            _correctionTime = null;
        }
    }

    public static void CancelAll()
    {
        // Restores every field to its initial value, including ShowMap and CorrectionPeAltitude.
        ResetCalculation();
        Source = null;
        Destination = null;
        Info = null;
        TransferBurn = null;
        _correctionBurn = null;
        _correctionTime = null;
        MinTofSec = MaxTofSec = 0;
        SelectBestRel = false;
        ShowMap = true;
        PageVisible = false;
        CorrectionPeAltitude = 100_000;
    }
}
