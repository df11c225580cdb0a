/*
 * Computes a mid-course correction burn on a background task and leaves it in a captured
 * TransferData snapshot for the main thread to read. The constructor starts the work at once; the
 * caller polls IsDone, then reads Succeeded and the snapshot's correction fields, or calls Cancel
 * to abandon the run. The solve has two stages: a Brent search for the cheapest burn time that
 * reaches the target's centre, then a Lambert solve from that burn time to an offset aim point
 * sized for the required periapsis. Every search objective checks the token, so a cancelled run
 * ends by OperationCanceledException.
 */
using Brutal.Logging;
using Brutal.Numerics;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AdvancedFlightComputer.Features.Transfer;

#region Transfer Correction Task

/// <summary>
/// Snapshot-confined async transfer correction work. The target orbit snapshot and context are captured
/// by the caller; the background task computes a detached delta-v candidate only, while the main-thread
/// maneuver-planning path remains responsible for installing the accepted result.
/// </summary>
internal sealed class TransferCorrectionTask
{
    // volatile gives the background task and Cancel a memory-barrier-correct shared bool.
    private int _done;
    /// <summary>
    /// These are ints so Volatile and Interlocked can operate on them; each only ever goes from 0
    /// to 1.
    /// </summary>
    private int _disposed;
    private volatile bool _cancelled;
    private volatile bool _succeeded;

    internal KSA.OrbitalTransfers.TransferData TransferData { get; }
    /// <summary>
    /// Acquire read paired with the release write in the task's finally, so once this is true the
    /// runner's writes to Succeeded and the snapshot are visible.
    /// </summary>
    internal bool IsDone => Volatile.Read(ref _done) != 0;
    internal bool Succeeded => _succeeded;
    internal bool IsCancellationRequested => _cancelled;

    internal TransferCorrectionTask(KSA.IOrbiter target,
        double requiredPeAltitude,
        KSA.OrbitalTransfers.TransferData dataSnapshot,
        KSA.FlightPlan planSnapshot)
        : this(dataSnapshot, (stop, data) =>
            CalculateCorrection(target, requiredPeAltitude, data, planSnapshot, stop))
    {
    }

    /// <summary>
    /// Work starts immediately; the runner gets the token and the same TransferData instance
    /// exposed by the property, and writes its candidate into it.
    /// </summary>
    internal TransferCorrectionTask(KSA.OrbitalTransfers.TransferData dataSnapshot,
        Func<CancellationToken, KSA.OrbitalTransfers.TransferData, bool> runner)
    {
        _cts = new CancellationTokenSource();
        TransferData = dataSnapshot;
        CancellationToken token = _cts.Token;

        _ = Task.Run(() =>
        {
            try
            {
                if (!token.IsCancellationRequested)
                    _succeeded = runner(token, TransferData);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancelled; nothing to report.
            }
            catch (Exception ex)
            {
                // Other failures, including a cancellation exception thrown while the token is not
                // cancelled, are logged and leave Succeeded false.
                DefaultCategory.Log.Warning($"[AFC] Transfer correction calculation failed: {ex.GetBaseException().Message}");
            }
            finally
            {
                // Release on both paths so the main-thread acquire makes the winning store plus candidate fields
                // visible when it consumes this result.
                Volatile.Write(ref _done, 1);
            }
        });
    }

    private readonly CancellationTokenSource _cts;

    /// <summary>
    /// Setting _cancelled before the exchange makes IsCancellationRequested true even when Dispose
    /// already ran and no cancel is signalled.
    /// </summary>
    internal void Cancel()
    {
        // Publish main-thread ownership of the stale result before cancellation, then Dispose is idempotent.
        _cancelled = true;
        // Cancel and Dispose share one flag, so whichever runs first disposes the source and any
        // later call returns.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _cts.Cancel();
        _cts.Dispose();
    }

    internal void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _cts.Dispose();
    }

    /// <summary>
    /// Uses the plan's first patch after the departure orbiting the same body as the target and solves in that patch's
    /// parent frame. Returns false before storing anything when no such patch exists, the target is
    /// not a parent body, the run was cancelled or the burn is not finite; otherwise stores burn
    /// time, burn point and finally a VLF-frame delta-v.
    /// </summary>
    private static bool CalculateCorrection(
        KSA.IOrbiter target,
        double requiredPeAltitude,
        KSA.OrbitalTransfers.TransferData transferData,
        KSA.FlightPlan flightPlan,
        CancellationToken stop)
    {
        KSA.PatchedConic? startingPatch = null;

        foreach (KSA.PatchedConic patch in flightPlan.Patches)
        {
            // The coast up to the departure burn is not the transfer orbit, even around the same body.
            if (patch.Orbit.Parent.Id == target.Parent.Id && patch.EndTime > transferData.Start)
            {
                startingPatch = patch;
                break;
            }
        }

        if (startingPatch is null)
        {
            DefaultCategory.Log.Warning("[AFC] Transfer correction failed: transfer orbit not found.");
            return false;
        }

        KSA.IParentBody? parentBody = target as KSA.IParentBody;
        if (parentBody is null)
        {
            return false;
        }

        KSA.Orbit transferOrbit = startingPatch.Orbit;
        // Periapsis is passed as a radius from the target's centre: a MeanRadius of 600 000 m and
        // an altitude of 80 000 m give 680 000 m.
        double3 courseCorrectionDv = CourseCorrectCci(
            transferOrbit,
            startingPatch.StartTime,
            target,
            parentBody.Mu,
            target.MeanRadius + requiredPeAltitude,
            out KSA.UniverseTime correctionBurnTime,
            stop);

        if (stop.IsCancellationRequested || !IsFinite(courseCorrectionDv) ||
            !double.IsFinite(correctionBurnTime.Seconds()))
        {
            return false;
        }

        transferData.CorrectionStart = correctionBurnTime;
        KSA.StateVectors correctionStateVectors = transferOrbit.GetStateVectorsAt(correctionBurnTime);
        transferData.CorrectionPoint = transferOrbit.GetPointAt(correctionBurnTime);
        // GetVlf2ParentCci rotates VLF vectors into parent CCI, so its inverse carries the CCI
        // delta-v into VLF; OrIdentity supplies a fallback rotation.
        doubleQuat cciToVlf = KSA.QuaternionEx.Inverse(KSA.QuaternionEx.OrIdentity(correctionStateVectors.GetVlf2ParentCci()));
        double3 vlfCorrectionDv = KSA.Double3Ex.Transform(courseCorrectionDv, cciToVlf);
        if (!IsFinite(vlfCorrectionDv))
        {
            return false;
        }

        transferData.CorrectionDvVlf = vlfCorrectionDv;
        return true;
    }

    /// <summary>
    /// Second stage: applies the first-stage burn, finds the new closest approach, then retargets
    /// from the same burn time to arrive at that instant offset from the target by the impact
    /// parameter for targetPe, instead of at its centre.
    /// </summary>
    private static double3 CourseCorrectCci(
        KSA.Orbit orbit,
        KSA.UniverseTime gameTime,
        KSA.IOrbiter target,
        double targetMu,
        double targetPe,
        out KSA.UniverseTime burnTime,
        CancellationToken stop)
    {
        double3 deltaV = CourseCorrectCci(orbit, gameTime, target.Orbit, out burnTime, stop);
        stop.ThrowIfCancellationRequested();
        KSA.StateVectors stateVectors = orbit.GetStateVectorsAt(burnTime);

        KSA.Orbit newOrbit = KSA.Orbit.CreateFromStateCci(
            orbit.Parent,
            burnTime,
            stateVectors.PositionCci,
            stateVectors.VelocityCci + deltaV,
            orbit.OrbitLineColor);

        KSA.UniverseTime closestApproachTime = NextClosestApproach(newOrbit, target.Orbit, burnTime, stop);
        stop.ThrowIfCancellationRequested();
        KSA.StateVectors transferNow = newOrbit.GetStateVectorsAt(closestApproachTime);
        KSA.StateVectors targetNow = target.Orbit.GetStateVectorsAt(closestApproachTime);
        double3 vInfNow = transferNow.VelocityCci - targetNow.VelocityCci;
        // SOI entry is estimated by backing off along straight-line relative motion: a 50 000 000
        // m sphere and 2 000 m/s relative speed put entry 25 000 s before closest approach.
        KSA.UniverseTime approachTime = closestApproachTime - target.SphereOfInfluence / vInfNow.Length();
        KSA.StateVectors transferAtSoi = newOrbit.GetStateVectorsAt(approachTime);
        KSA.StateVectors targetAtSoi = target.Orbit.GetStateVectorsAt(approachTime);
        double3 vInfFinal = transferAtSoi.VelocityCci - targetAtSoi.VelocityCci;

        double b = KSA.OrbitalTransfers.ImpactParameterAtSoiEntry(
            targetMu,
            target.SphereOfInfluence,
            vInfFinal.Length(),
            targetPe);

        // The offset lies in the transfer plane, perpendicular to the relative velocity; if the
        // two are parallel, NormalizeOrZero yields zero and the aim point is the target's centre.
        double3 aimNormal = KSA.Double3Ex.NormalizeOrZero(double3.Cross(vInfNow, orbit.GetOrbitNormalCci()));
        double3 aimPoint = targetNow.PositionCci + b * aimNormal;

        KSA.StateVectors burnStateVectors = orbit.GetStateVectorsAt(burnTime);
        KSA.UniverseTime approachDuration = closestApproachTime - burnTime;
        double3 burnVelocity = default;
        double3 _ = default;
        KSA.OrbitalTransfers.SuperiorLambert(
            orbit.Mu,
            burnStateVectors.PositionCci,
            aimPoint,
            approachDuration,
            ref burnVelocity,
            ref _);

        return burnVelocity - burnStateVectors.VelocityCci;
    }

    /// <summary>
    /// First stage: searches burn times between 1/40 and 39/40 of the way to the next closest
    /// approach for the cheapest Lambert intercept arriving at that fixed instant. With gameTime 0
    /// and closest approach 4 000 s the range is 100 s to 3 900 s, keeping both burn delay and
    /// flight time away from zero.
    /// </summary>
    private static double3 CourseCorrectCci(
        KSA.Orbit orbit,
        KSA.UniverseTime gameTime,
        KSA.Orbit target,
        out KSA.UniverseTime burnTime,
        CancellationToken stop)
    {
        KSA.UniverseTime closestTime = NextClosestApproach(orbit, target, gameTime + 1.0, stop);
        KSA.UniverseTime lower = gameTime + (closestTime - gameTime) / 40L;
        KSA.UniverseTime upper = gameTime + (closestTime - gameTime) * 39L / 40L;

        burnTime = new KSA.UniverseTime(KSA.MathEx.BrentMin(
            testTime =>
            {
                stop.ThrowIfCancellationRequested();
                return DeltaVToInterceptAt(orbit, new KSA.UniverseTime(testTime), target,
                    closestTime - testTime).Length();
            },
            lower.Seconds(),
            upper.Seconds(),
            1.0e-6,
            50));

        return DeltaVToInterceptAt(orbit, burnTime, target, closestTime - burnTime);
    }

    /// <summary>
    /// Lambert from the orbit's position at startTime to the target's position after deltaTime,
    /// under the orbit's Mu; returns the departure velocity minus the current one and discards the
    /// arrival velocity.
    /// </summary>
    private static double3 DeltaVToInterceptAt(
        KSA.Orbit orbit,
        KSA.UniverseTime startTime,
        KSA.Orbit target,
        KSA.UniverseTime deltaTime)
    {
        KSA.StateVectors start = orbit.GetStateVectorsAt(startTime);
        KSA.StateVectors end = target.GetStateVectorsAt(startTime + deltaTime);

        double3 v0 = default;
        double3 _ = default;
        KSA.OrbitalTransfers.SuperiorLambert(orbit.Mu, start.PositionCci, end.PositionCci, deltaTime, ref v0, ref _);
        return v0 - start.VelocityCci;
    }

    private static KSA.UniverseTime NextClosestApproach(
        KSA.Orbit a,
        KSA.Orbit b,
        KSA.UniverseTime gameTime,
        CancellationToken stop)
    {
        // Ellipses search one period ahead; hyperbolas have no period, so a multiple of the
        // inverse mean motion is used. Eccentricity exactly 1 takes the period branch.
        double mark = a.Eccentricity > 1.0 ? 110.0 / a.GetMeanMotion() : a.Period;
        KSA.UniverseTime searchTime = gameTime + mark;
        return new KSA.UniverseTime(KSA.MathEx.BrentMin(
            testTime =>
            {
                stop.ThrowIfCancellationRequested();
                KSA.UniverseTime tempTime = new(testTime);
                return (a.GetStateVectorsAt(tempTime).PositionCci - b.GetStateVectorsAt(tempTime).PositionCci)
                    .Length();
            },
            gameTime.Seconds(),
            searchTime.Seconds(),
            1.0e-6,
            50));
    }

    private static bool IsFinite(double3 v) =>
        double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
}

#endregion
