/*
 * Caches a single finite-burn version of the selected transfer for one vehicle at a time: the
 * refined departure impulse and a flight plan flown with that burn. Plan and DvVlf rebuild when
 * the vehicle, the transfer's start, transit or impulsive delta-v, or the full-throttle phases
 * change. Kept ignores the phases and rebuilds only when the transfer itself differs. When no
 * finite plan exists, callers get the entry's own flight plan and the impulsive delta-v. All state
 * is static, so a new selection replaces the previous one.
 */
using System;

namespace AdvancedFlightComputer.Features.Transfer
{
    internal static class TransferFlownPlan
    {
        /// <summary>
        /// Counts every Build call, including builds that end without a plan.
        /// </summary>
        internal static int Builds
        {
            get;
            private set;
        }

        public static KSA.FlightPlan Plan(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
        {
            Refresh(source, entry);
            return _plan ?? entry.FlightPlan;
        }

        public static KSA.FlightPlan Kept(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
        {
            // Phases are read only for a rebuild, so a kept plan may reflect phases from an
            // earlier build.
            if (!Holds(source, entry.TransferData))
                Build(source, entry, Core.FiniteBurns.FullThrottlePhases(source));

            return _plan ?? entry.FlightPlan;
        }

        public static Brutal.Numerics.double3 DvVlf(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
        {
            Refresh(source, entry);
            return _dvVlf;
        }

        public static void Reset()
        {
            _source = null;
            // The dropped plan's cached points are released before the reference is cleared, and
            // Build does the same whenever it replaces a plan.
            _plan?.ReleaseCachedPoints();
            _plan = null;
            _built = false;
            _phaseCount = 0;
        }

        public static void OnVehicleDisposed(KSA.Vehicle vehicle)
        {
            if (ReferenceEquals(_source, vehicle))
                Reset();
        }

        private static void Refresh(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry)
        {
            ReadOnlySpan<KSA.FiniteBurnPhase> current = Core.FiniteBurns.FullThrottlePhases(source);
            // Phases are compared element by element against the copy kept from the last build,
            // using only its first _phaseCount entries.
            if (Holds(source, entry.TransferData)
                && MemoryExtensions.SequenceEqual(current, MemoryExtensions.AsSpan(_phases, 0, _phaseCount)))
            {
                return;
            }

            Build(source, entry, current);
        }

        private static bool Holds(KSA.Vehicle source, KSA.OrbitalTransfers.TransferData data)
        {
            return _built
                && ReferenceEquals(source, _source) && data.Start == _start && data.Transit == _transit
                && data.TransferDvVlf == _instantDvVlf;
        }

        private static void Build(KSA.Vehicle source, KSA.OrbitalTransfers.PorkChopEntry entry,
            ReadOnlySpan<KSA.FiniteBurnPhase> phases)
        {
            KSA.OrbitalTransfers.TransferData data = entry.TransferData;
            // The key fields are stored before any step that can fail or return early, so a failed
            // build is not retried until an input changes; _dvVlf starts out as the impulsive
            // fallback.
            _built = true;
            Builds++;
            _source = source;
            _start = data.Start;
            _transit = data.Transit;
            _instantDvVlf = data.TransferDvVlf;
            // The phase buffer only grows from its starting size of 16 and is otherwise reused.
            if (phases.Length > _phases.Length)
                _phases = new KSA.FiniteBurnPhase[phases.Length];

            _phaseCount = phases.Length;
            phases.CopyTo(_phases);

            _dvVlf = data.TransferDvVlf;
            _plan?.ReleaseCachedPoints();
            _plan = null;

            KSA.PatchedConic departure = source.FlightPlan.TryFindPatch(_start);
            if (departure is null)
                return;

            KSA.FlightPlan plan = null;
            try
            {
                (_, _dvVlf) = Core.FiniteBurns.Refine(departure.Orbit, _start, _instantDvVlf, phases,
                    Core.FiniteBurnGoal.Transfer(data.Arrival));
                plan = KSA.FlightPlan.CreateUninitialized(source.Hash);
                if (Core.FiniteBurns.TryAddFiniteBurn(plan, departure, _start, _dvVlf, phases, out bool burnAdded) is null)
                {
                    _dvVlf = _instantDvVlf;
                    return;
                }

                // When TryAddFiniteBurn reports that no burn was added, the complete trajectory is
                // computed here instead, passing the transfer target.
                if (!burnAdded)
                {
                    plan.ComputeCompleteTrajectory(out bool ignoredChange,
                        plan.Patches.Count + 4, 8,
                        TransferSession.Info?.Target, false);
                }

                foreach (KSA.PatchedConic patch in plan.Patches)
                {
                    patch.HidePatch = false;
                    patch.Orbit.UpdateCachedPoints(KSA.UpdateTaskUtils.GenerateSpacedPoints(patch));
                }

                _plan = plan;
                // The local is cleared once _plan owns the plan, so the catch block can release
                // only a plan that was never stored.
                plan = null;
            }
            catch (Exception ex)
            {
                plan?.ReleaseCachedPoints();
                // On failure, the impulsive delta-v and the entry's own plan are used, and the
                // warning is logged once for each exception type.
                _dvVlf = _instantDvVlf;
                _plan = null;
                Core.LogHelper.WarnOnce("afc-transfer-flown:" + ex.GetType().Name,
                    $"[AFC] The finite burn plan of the selected transfer failed, the impulsive transfer is used: {ex}");
            }
        }

        private static KSA.FiniteBurnPhase[] _phases = new KSA.FiniteBurnPhase[16];
        private static int _phaseCount;
        private static KSA.Vehicle _source;
        private static KSA.UniverseTime _start;
        private static KSA.UniverseTime _transit;
        private static Brutal.Numerics.double3 _instantDvVlf;
        private static Brutal.Numerics.double3 _dvVlf;
        private static KSA.FlightPlan _plan;
        private static bool _built;
    }
}
