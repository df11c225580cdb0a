/*
 * Builds a porkchop grid of departure-time and transit-time pairs on a background task, and
 * refines one chosen transfer on a worker thread by trial flight plans. PorkchopScores copies the
 * transfer inputs when it is constructed and starts scoring at once. The frame thread polls
 * Progress and Completion, and reads Data only after Completion ends. StillCurrent and
 * MatchesDeparture compare the copied orbits with live ones so that stale grids can be dropped.
 * TransferRefineTask runs RunRefine, or any given runner, on a worker and publishes IsDone and
 * Succeeded through volatile fields, with no waiting on the frame thread.
 */
using System;
using System.Threading;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;
using static KSA.OrbitalTransfers;
using System.Threading.Tasks;
namespace AdvancedFlightComputer.Features.Transfer;

/// <summary>
/// Asynchronous producer for one complete local-departure porkchop. The entire object graph is reachable before
/// publication; the worker-exclusive scoring buffer is read only after <see cref="Completion"/>, avoiding locks and
/// cancellation waits on the frame thread.
/// </summary>
internal sealed class PorkchopScores
{
    /// <summary>
    /// Copy of the transfer taken at construction; its Starting orbit is the reference for later
    /// staleness checks.
    /// </summary>
    readonly TransferInfo _snapshot;
    /// <summary>
    /// Orbit references captured at construction; StillCurrent compares them against whatever
    /// orbits the source and target hold later.
    /// </summary>
    readonly Orbit _sourceOrbit, _targetOrbit;
    readonly UniverseTime _start, _minTransit, _startStep, _transitStep;
    /// <summary>
    /// Counts rows that have finished, including rows cut short by cancellation, so Progress can
    /// reach 1 even when the grid is incomplete.
    /// </summary>
    int _rowsComplete;

    internal Cell[,] Data { get; }
    internal Task Completion { get; }
    internal string? Failure { get; private set; }
    /// <summary>
    /// Rows finished divided by row count; for a 64-row grid with 16 rows done this gives 0.25.
    /// </summary>
    internal float Progress => (float)Volatile.Read(ref _rowsComplete) / Data.GetLength(0);

    internal PorkchopScores(TransferInfo info, int size, UniverseTime start, UniverseTime minTransit, UniverseTime startStep, UniverseTime transitStep, CancellationToken stop)
    {
        _snapshot = new TransferInfo(info, false) { Starting = info.Starting };
        _sourceOrbit = info.Source.Orbit;
        _targetOrbit = info.Target.Orbit;
        _start = start;
        _minTransit = minTransit;
        _startStep = startStep;
        _transitStep = transitStep;
        Data = new Cell[size, size];
        // Scoring starts inside the constructor, so every field above must be assigned before this
        // line.
        Completion = Task.Run(() => Score(stop));
    }

    void Score(CancellationToken stop)
    {
        try
        {
            // Each row gets its own task, and the worker count is clamped to between 1 and the row
            // count; every task writes only its own row of Data, so no lock is needed.
            Parallel.For(0, Data.GetLength(0), new ParallelOptions
            {
                CancellationToken = stop,
                MaxDegreeOfParallelism = Math.Clamp(TransferTask.WorkerCount, 1, Data.GetLength(0)),
            },
                row =>
                {
                    // One TransferData per row, reused across columns; Solve resets Impacts for
                    // every cell.
                    var transfer = new TransferData();
                    // Cancellation is checked per cell, so a cancelled row stops partway and
                    // leaves its remaining cells at their default value.
                    for (int column = 0; column < Data.GetLength(1) && !stop.IsCancellationRequested; column++)
                    {
                        // Row picks the departure time and column picks the transit time; row 3
                        // with a 600 s step departs 1800 s after _start.
                        transfer.Start = _start + row * _startStep;
                        transfer.Transit = _minTransit + column * _transitStep;
                        // Cells whose solve fails stay default, with zero Transit, so Cell.Valid
                        // reports them invalid.
                        if (Solve(ref transfer))
                            Data[row, column] = new Cell(transfer.Start, transfer.Transit, transfer.TransferDvVlf.Length(), transfer.RelativeVelocityCci.Length(), transfer.Impacts);
                    }
                    Interlocked.Increment(ref _rowsComplete);
                });
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) { Failure = exception.GetBaseException().Message; }
    }

    /// <summary>
    /// Recomputes a single grid cell in full, on the caller's thread, using the same Solve as the
    /// background scoring.
    /// </summary>
    internal TransferData? SolveForSelection(int row, int column)
    {
        var transfer = new TransferData
        {
            Start = _start + row * _startStep,
            Transit = _minTransit + column * _transitStep,
            ClosestApproachDistance = double.MaxValue,
        };
        return Solve(ref transfer) ? transfer : null;
    }

    /// <summary>
    /// Stale if the vehicle is disposed or any of its starting, source or target orbit has moved
    /// beyond the SameOrbit tolerances at the given time.
    /// </summary>
    internal bool StillCurrent(UniverseTime now) =>
        !_snapshot.Vehicle.IsDisposed
        && SameOrbit(_snapshot.Starting, _snapshot.Vehicle.Orbit, now)
        && SameOrbit(_sourceOrbit, _snapshot.Source.Orbit, now)
        && SameOrbit(_targetOrbit, _snapshot.Target?.Orbit, now);

    internal bool MatchesDeparture(Orbit orbit, UniverseTime time) => SameOrbit(_snapshot.Starting, orbit, time);

    static bool SameOrbit(Orbit original, Orbit? current, UniverseTime now)
    {
        // The same instance is trivially unchanged, so no state vectors need to be evaluated.
        if (ReferenceEquals(original, current))
            return true;
        // A missing orbit, a different parent body or a change between bound and unbound counts as
        // different without comparing states.
        if (current == null || !ReferenceEquals(original.Parent, current.Parent) || original.IsBound() != current.IsBound())
            return false;
        var x = original.GetStateVectorsAt(now);
        var y = current.GetStateVectorsAt(now);
        // Both orbits are sampled at the same moment and must agree within 10 in position and 0.05
        // in velocity.
        return (x.PositionCci - y.PositionCci).Length() <= 10.0 && (x.VelocityCci - y.VelocityCci).Length() <= 0.05;
    }

    bool Solve(ref TransferData transfer)
    {
        transfer.Impacts = false;
        // When the source is not the vehicle itself, the library Lambert solver handles the whole
        // case.
        if (!ReferenceEquals(_snapshot.Source, _snapshot.Vehicle))
            return OrbitalTransfers.SolveLambert(_snapshot, ref transfer);

        var source = _sourceOrbit.GetStateVectorsAt(transfer.Start);
        var target = _targetOrbit.GetStateVectorsAt(transfer.Arrival);
        // Gravitational parameter of the target's parent, its mass times the gravitational
        // constant.
        double mu = _targetOrbit.Parent!.Mass * 6.6743e-11;
        double3 sourceVelocity = default, arrivalVelocity = default;
        OrbitalTransfers.SuperiorLambert(mu, source.PositionCci, target.PositionCci, transfer.Transit, ref sourceVelocity, ref arrivalVelocity);
        var departureVelocity = sourceVelocity - source.VelocityCci;
        double dv = departureVelocity.Length();
        // A non-finite burn means the Lambert solve failed for this time pair, and the cell is
        // skipped.
        if (!double.IsFinite(dv))
            return false;

        // Falls back to identity when the source has no usable local frame, so the burn is then
        // left in the parent frame.
        var frame = source.GetVlf2ParentCci().OrIdentity();
        transfer.DepartureVelocityCci = departureVelocity;
        transfer.DeltaVelocityCci = departureVelocity;
        transfer.SourcePositionCci = source.PositionCci;
        transfer.SourceTransferVelocityCci = sourceVelocity;
        transfer.CaptureVelocityCci = arrivalVelocity;
        transfer.RelativeVelocityCci = arrivalVelocity - target.VelocityCci;
        // The departure burn is expressed in the source's local frame by rotating it with the
        // inverse of the frame quaternion.
        transfer.TransferDvVlf = Double3Ex.Transform(departureVelocity, QuaternionEx.Inverse(frame));
        transfer.VesselSpeed = Math.Sqrt(mu / source.PositionCci.Length());
        // Departure inclination is the asin of the burn's Z share, clamped against rounding; a
        // zero burn gives 0 rather than dividing by zero.
        transfer.DepartureInclination = dv > 0 ? Math.Asin(Math.Clamp(departureVelocity.Z / dv, -1.0, 1.0)) : 0.0;
        transfer.Impacts = PassesPeriapsisBelow(mu, source.PositionCci, sourceVelocity, target.PositionCci, ((IRadius)_targetOrbit.Parent).MeanRadius);
        // A solve is accepted only if the arrival relative speed is finite as well.
        return double.IsFinite(transfer.RelativeVelocityCci.Length());
    }

    /// <summary>
    /// Reports whether the transfer arc dips below radius on its way from position to arrival.
    /// </summary>
    internal static bool PassesPeriapsisBelow(double mu, double3 position, double3 velocity, double3 arrival, double radius)
    {
        var specific = double3.Cross(position, velocity);
        // Eccentricity vector from v×h/mu minus the unit position; its length is the eccentricity.
        var eccentricity = double3.Cross(velocity, specific) / mu - Double3Ex.Normalized(position);
        double eccentricityMagnitude = eccentricity.Length();
        // Periapsis radius is h²/mu/(1+e). The e≥1e-9 test drops near-circular arcs, where
        // periapsis has no direction. The arc passes periapsis only when true anomaly wraps:
        // departing at 300° and arriving at 30° gives 30 < 300, so the arc crossed 0°.
        return double3.Dot(specific, specific) / mu / (1.0 + eccentricityMagnitude) < radius
            && eccentricityMagnitude >= 1e-9
            && TrueAnomaly(specific, eccentricity, arrival) < TrueAnomaly(specific, eccentricity, position);
    }

    static double TrueAnomaly(double3 h, double3 e, double3 position)
    {
        // Signed angle from the eccentricity vector to the position about the orbit normal, mapped
        // from (−π, π] into [0, 2π).
        double anomaly = Math.Atan2(double3.Dot(Double3Ex.Normalized(h), double3.Cross(e, position)), double3.Dot(e, position));
        return anomaly < 0 ? anomaly + 2.0 * Math.PI : anomaly;
    }

    internal readonly record struct Cell(UniverseTime Start, UniverseTime Transit, double DepartureDv, double ArrivalSpeed, bool DepartureImpact)
    {
        /// <summary>
        /// Default cells have zero Transit, so unsolved or cancelled cells fail this test.
        /// </summary>
        internal bool Valid => Transit > UniverseTime.Zero && double.IsFinite(DepartureDv) && double.IsFinite(ArrivalSpeed);
    }
}

/// <summary>
/// Runs the transfer intercept refinement on a worker thread. Cancellation (new departure) stops the worker promptly
/// without waiting for it.
/// </summary>
internal sealed class TransferRefineTask
{
    readonly CancellationTokenSource _cts;
    int _done, _disposed;
    /// <summary>
    /// Written by the worker and read from the frame thread, so they are volatile.
    /// </summary>
    volatile bool _cancelled, _succeeded;

    internal PorkChopEntry Result { get; }
    internal bool IsDone => Volatile.Read(ref _done) != 0;
    internal bool Succeeded => _succeeded;
    internal bool IsCancellationRequested => _cancelled;

    internal TransferRefineTask(PorkChopEntry workEntry, PatchedConic departurePatchSnapshot, OrbitPointCce departurePoint, KeyHash vehicleHash, IOrbiter target)
        : this(workEntry, (stop, entry) => RunRefine(stop, entry, departurePatchSnapshot, departurePoint, vehicleHash, target))
    {
    }

    internal TransferRefineTask(PorkChopEntry workEntry, Func<CancellationToken, PorkChopEntry, bool> runner)
    {
        _cts = new CancellationTokenSource();
        Result = workEntry;
        var token = _cts.Token;
        // The worker is not stored or awaited; callers learn it finished only through IsDone.
        Task.Run(() =>
        {
            // Skips the run if it was cancelled before starting. _done is set in finally, so
            // IsDone becomes true on success, failure, exception or cancellation alike.
            try { if (!token.IsCancellationRequested) _succeeded = runner(token, Result); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) { DefaultCategory.Log.Warning($"[AFC] Transfer intercept refinement failed: {exception.GetBaseException().Message}"); }
            finally { Volatile.Write(ref _done, 1); }
        });
    }

    /// <summary>
    /// The flag is set first so IsCancellationRequested is true at once. The exchange makes cancel
    /// and dispose happen at most once, whichever of Cancel or Dispose comes first.
    /// </summary>
    internal void Cancel()
    {
        _cancelled = true;
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }

    /// <summary>
    /// Disposes without cancelling; after this, Cancel only sets the flag.
    /// </summary>
    internal void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _cts.Dispose();
    }

    static bool RunRefine(CancellationToken stop, PorkChopEntry entry, PatchedConic departurePatch, OrbitPointCce departurePoint, KeyHash vehicleHash, IOrbiter target)
    {
        // With an unbound target orbit, the given burn is kept unchanged and only its closest
        // approach over the transit time is measured.
        if (target.Orbit != null && !target.Orbit.IsBound())
        {
            if (stop.IsCancellationRequested)
                return false;
            var plan = FlightPlan.CreateUninitialized(vehicleHash);
            if (!BuildSnapshotFlightPlan(plan, departurePatch, entry.TransferData.Start, entry.TransferData.TransferDvVlf, target))
                return false;
            if (stop.IsCancellationRequested)
                return false;

            entry.FlightPlan = plan;
            entry.TransferData.Point = departurePoint;
            entry.TransferData.ClosestApproachDistance =
                AdvancedFlightComputer.Features.HyperbolicTargets.Patch_TryFindIntercept.FindPatchedConicClosestApproach(
                    plan, target, entry.TransferData.Transit.Seconds());
            // Succeeds whenever the plan builds, whatever the closest approach turns out to be.
            return true;
        }

        if (target is not IParentBody parent)
            return false;

        // A bound target is searched by sweeping only the burn's local X component across ±5%, in
        // steps of 1.0.
        double delta = entry.TransferData.TransferDvVlf.X * 0.05;
        double start = entry.TransferData.TransferDvVlf.X - delta, end = entry.TransferData.TransferDvVlf.X + delta;
        if (start > end)
            (start, end) = (end, start);

        // Caps the attempts: X = 200 gives delta 10, a range of 190 to 210 and limit 19, so 190
        // through 208 are tried. When |X| ≤ 10, limit is 0 or less and nothing is tried.
        double limit = Math.Abs(delta) * 2.0 - 1.0;
        int count = 0;
        for (double varying = start; varying < end && count < limit; count++, varying += 1.0)
        {
            if (stop.IsCancellationRequested)
                return false;

            var variation = new double3(varying,
                entry.TransferData.TransferDvVlf.Y,
                entry.TransferData.TransferDvVlf.Z);
            var plan = FlightPlan.CreateUninitialized(vehicleHash);
            if (!BuildSnapshotFlightPlan(plan, departurePatch, entry.TransferData.Start, variation, target))
                continue;
            // The first variation whose plan enters the target's sphere of influence is accepted,
            // not the one with the closest approach.
            if (!InterceptsBody(target, plan, parent.SphereOfInfluence, out double approach))
                continue;

            entry.FlightPlan = plan;
            entry.TransferData.TransferDvVlf = variation;
            entry.TransferData.Point = departurePoint;
            entry.TransferData.ClosestApproachDistance = approach;
            return true;
        }
        return false;
    }

    internal static bool BuildSnapshotFlightPlan(
        FlightPlan flightPlan, PatchedConic departurePatch, UniverseTime startTime, double3 dvVlf, IOrbiter target)
    {
        // Works on a copy, so the shared departure patch snapshot is never changed.
        var departure = new PatchedConic(departurePatch);
        // Cuts the departure patch at the burn time and sets its end anomaly to match, so the burn
        // patch starts where the coast ends.
        departure.EndTime = startTime;
        var pointTime = departure.Orbit.GetTimeSincePeriapsisThisOrbit(startTime);
        departure.EndTrueAnomaly = departure.Orbit.GetTrueAnomaly(pointTime);
        var burn = flightPlan.CalculateBurnPatch(departure, pointTime, dvVlf, startTime);
        flightPlan.Patches.Add(burn);
        flightPlan.ComputeCompleteTrajectory(out bool invalid, 5, 8, target, false);
        // The plan is usable only if trajectory propagation did not flag it invalid.
        return !invalid;
    }

    static bool InterceptsBody(IOrbiter target, FlightPlan flightPlan, double soi, out double closestApproach)
    {
        closestApproach = double.MaxValue;
        // Patches are checked in order and the first inside the sphere of influence wins; its
        // distance is returned, even if a later patch passes closer.
        foreach (var patch in flightPlan.Patches)
        {
            var encounter = patch.TryFindClosestEncounter(target);
            if (encounter is { ClosestDistance: var distance } && distance < soi)
            {
                closestApproach = distance;
                return true;
            }
        }

        return false;
    }
}
