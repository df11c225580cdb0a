/*
 * Supplies a vehicle's full-throttle burn phases from its staged sequence performance, cached per
 * vehicle in a weak table. For hashes the part state that shapes staging, and recomputes only when
 * the tree object, that hash or the mass moves; otherwise it serves the cached buffer. Failures
 * and empty results fall back to the stock phases, or to one open-ended phase built from peak
 * engine performance. Reset drops every cache, OnVehicleDisposed drops one.
 */
using System;
using System.Runtime.CompilerServices;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// The static mass phases of the active engine sequence, computed from the staged burn of the
/// vehicle's sequence performance rather than the stock
/// <see cref="FlightComputer.GetFullThrottlePhases"/>.
/// </summary>
internal static class PlannedBurnPhases
{
    private const int MaxPhases = 16;
    /// <summary>
    /// Relative mass change tolerated before a recompute: at 1000 kg the phases hold until the mass
    /// moves more than 2 kg.
    /// </summary>
    private const double MassDriftFraction = 0.002;

    // times the stage phases were recomputed, diagnostics
    internal static int Recomputes { get; private set; }

    /// <summary>
    /// The reusable static phases of the engine sequence the vehicle has engaged, the stock phases
    /// when the vehicle has no parts, when the active engines give no thrust or when computing
    /// them fails. The handle is owned by the caller until its next call on the vehicle, the phases
    /// are recomputed when the staged part structure changes or the mass drifts past 0.2 %.
    /// </summary>
    public static ReadOnlySpan<FiniteBurnPhase> For(Vehicle vehicle)
    {
        FlightComputer flightComputer = vehicle.FlightComputer;
        PartTree tree = vehicle.Parts;
        if (tree == null) return flightComputer.GetFullThrottlePhases();

        // One cache per vehicle; the weak table does not keep the vehicle alive.
        VehicleCache cache = _caches.GetOrCreateValue(vehicle);
        try
        {
            // No thrust: stock phases, and the cached phases are left as they are.
            if (!BurnsFromActiveSequence(tree, flightComputer, out int structure))
                return flightComputer.GetFullThrottlePhases();

            double mass = vehicle.TotalMass;
            // Written negated so a NaN mass also recomputes. A fresh cache has no tree, so the
            // first call always recomputes. Example: cached 1000, now 997.5, the 2.5 difference
            // exceeds 2, so it recomputes.
            if (!ReferenceEquals(tree, cache.Tree) || structure != cache.Structure ||
                !(Math.Abs(mass - cache.Mass) <= MassDriftFraction * cache.Mass))
            {
                // The performance list is tied to one tree, so it is rebuilt only for a new tree
                // and reused otherwise.
                if (cache.Performance == null || !ReferenceEquals(tree, cache.Tree))
                    cache.Performance = new SequencePerformanceList(tree);
                cache.Tree = tree;
                cache.Structure = structure;
                cache.Mass = mass;
                // Zeroed first so a throw in the next two calls leaves no stale count and the
                // method falls back to stock phases.
                cache.Count = 0;
                cache.Performance.RecomputeForFlight(flightComputer.AmbientPressure);
                cache.Count = cache.Performance.FillStagedBurn(true, cache.Phases);
                Recomputes++;
            }

            // No staged phase came out but the engines thrust: a single phase of unbounded
            // duration at peak thrust and flow, starting from the current mass.
            if (cache.Count == 0 && flightComputer.ActiveEnginePerformanceMax.Thrust > 0f)
            {
                cache.Single[0] = new FiniteBurnPhase(
                    flightComputer.ActiveEnginePerformanceMax.Thrust,
                    flightComputer.ActiveEnginePerformanceMax.MassFlowRate,
                    flightComputer.TotalMassPropsBody.Mass,
                    Double.PositiveInfinity,
                    false);
                // The cached buffers may be rewritten by later calls, so the span is only valid
                // until the next call for this vehicle.
                return cache.Single;
            }
        }
        catch (Exception ex)
        {
            // Failure leaves the cache empty, so the stock phases are returned below, and the
            // cached mass is cleared so the next call recomputes.
            cache.Count = 0;
            cache.Mass = Double.NaN;
            LogHelper.WarnOnce("afc-planned-burn-phases:" + ex.GetType().Name,
                $"[AFC] The burn phases of the active sequence could not be computed, the stock phases " +
                $"are used: {ex}");
        }
        return cache.Count > 0 ? cache.Phases.AsSpan(0, cache.Count) : flightComputer.GetFullThrottlePhases();
    }

    public static void Reset()
    {
        _caches.Clear();
    }

    public static void OnVehicleDisposed(Vehicle vehicle)
    {
        _caches.Remove(vehicle);
    }

    // hashes the engines, decouplers, tanks and sequences that shape the staged burn into
    // structure, and answers whether the active engines give thrust
    private static bool BurnsFromActiveSequence(PartTree tree, FlightComputer flightComputer, out int structure)
    {
        tree.EnsureDerived(DerivedData.CollectedFueledEngines | DerivedData.CollectedTanks |
            DerivedData.CollectedDecouplers | DerivedData.SequenceData);
        ReadOnlySpan<MoleState> moles = tree.Moles.States;
        ReadOnlySpan<RocketState> rockets = RocketStates.Of(tree);

        var hash = new HashCode();
        bool engaged = flightComputer.ActiveEnginePerformanceMax.Thrust > 0f;
        Span<EngineController> engines = tree.Modules.Get<EngineController>();
        // Each list's length is hashed before its items, so adding or removing parts changes the
        // hash even when the item values repeat.
        hash.Add(engines.Length);
        for (int i = 0; i < engines.Length; i++)
        {
            EngineController engine = engines[i];
            bool fueled = VehiclePropellant.IsFueled(engine, moles, rockets, out _, out _);
            hash.Add(engine.IsActive);
            hash.Add(fueled);
            hash.Add(engine.Sequence);
        }
        Span<Decoupler> decouplers = tree.Modules.Get<Decoupler>();
        hash.Add(decouplers.Length);
        for (int i = 0; i < decouplers.Length; i++)
        {
            hash.Add(decouplers[i].IsEnabled);
            hash.Add(decouplers[i].Sequence);
        }
        Span<Tank> tanks = tree.Tanks.Modules;
        hash.Add(tanks.Length);
        for (int i = 0; i < tanks.Length; i++)
            hash.Add(tanks[i].PropellantUseEnabled);
        ReadOnlySpan<Sequence> sequences = tree.SequenceList.Sequences;
        hash.Add(sequences.Length);
        for (int i = 0; i < sequences.Length; i++)
        {
            hash.Add(sequences[i].Number);
            hash.Add((int)sequences[i].Environment);
        }
        hash.Add(tree.SequenceList.ActiveSequence);
        hash.Add(tree.Parts.Length);
        structure = hash.ToHashCode();
        return engaged;
    }

    private static readonly ConditionalWeakTable<Vehicle, VehicleCache> _caches = new();

    private sealed class VehicleCache
    {
        public int Count;
        public PartTree Tree;
        public SequencePerformanceList Performance;
        public int Structure;
        public double Mass;
        public readonly FiniteBurnPhase[] Phases = new FiniteBurnPhase[MaxPhases];
        public readonly FiniteBurnPhase[] Single = new FiniteBurnPhase[1];
    }
}
