/*
 * Estimates how long probe control parts run on battery, and how soon a planned burn ignites.
 * RemainingSeconds returns infinity once any control part is attended by a capable kitten or lacks
 * a power switch; otherwise it groups switched-on consumers by electrical circuit. Each circuit is
 * forecast from one representative part: active circuits set a base time, and circuits with idle
 * consumers may extend it. Per-thread scratch collections are reused and emptied on every exit.
 */
using System;
using System.Collections.Generic;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// How long the electrical power of the probe control parts lasts on their batteries under the
/// current draw.
/// </summary>
internal static class ProbePower
{
    /// <summary>
    /// Circuit index to its representative part (the last one merged), whether any consumer is
    /// wanted, and the summed draw of the unwanted ones.
    /// </summary>
    [ThreadStatic] private static Dictionary<int, (Part rep, bool active, double other)> _circuits;
    /// <summary>
    /// Keeps a consumer reached through several control modules from being counted twice.
    /// </summary>
    [ThreadStatic] private static HashSet<PowerConsumer> _seen;
    [ThreadStatic] private static Dictionary<int, PowerForecast> _estimates;

    // seconds, double.PositiveInfinity when the power does not run out or a control part is
    // crewed or unswitched, NaN when the vehicle has no powered control part
    internal static double RemainingSeconds(Vehicle vehicle)
    {
        if (vehicle.IsDisposed || vehicle.Parts is not { } tree) return double.NaN;
        Span<Control> controls = tree.Modules.Get<Control>();
        if (controls.IsEmpty) return double.NaN;
        tree.EnsureHabitatZones();
        UniverseTime elapsed = Universe.GetElapsedTime();
        // per-thread collections, reused across calls
        var circuits = _circuits ??= [];
        var seen = _seen ??= [];
        var estimates = _estimates ??= [];
        circuits.Clear();
        seen.Clear();
        estimates.Clear();
        try
        {
            foreach (Control module in controls)
            {
                Part part = module.Parent;
                if (HabitatZone.FindZone(tree, part) is { } zone)
                {
                    // a living, capable kitten in the zone keeps the control part going
                    bool attended = false;
                    foreach (IVASeat seat in zone.Seats)
                    {
                        // Empty seats are skipped; a seat whose kitten is missing from the roster
                        // or killed also does not count.
                        if (seat.AssignedKittenHash == KeyHash.Zero) continue;
                        KittenRosterEntryData kitten = Universe.KittenRoster.Find(seat.AssignedKittenHash);
                        if (kitten == null || kitten.Kia) continue;
                        // With life support off, any living kitten counts, whatever its condition.
                        if (!Universe.Rules.LifeSupport || !kitten.Condition.IsIncapacitated(elapsed))
                        {
                            attended = true;
                            break;
                        }
                    }
                    if (attended) return double.PositiveInfinity;
                    // An unattended part in a crewed zone is left out of the power sum entirely.
                    continue;
                }
                // dead or rebooting avionics are skipped under the radiation rule
                if (Universe.Rules.Radiation && part.Modules.Get<Avionics>() is { IsEmpty: false } avionics &&
                    (avionics[0].ComputeHealth() == AvionicsHealth.Dead || avionics[0].IsRebooting(elapsed.Seconds())))
                    continue;
                // the power switch of the part
                PowerConsumer pdcu = null;
                foreach (var consumer in part.Modules.Get<PowerConsumer>())
                    if (consumer.PowerSwitch)
                    {
                        pdcu = consumer;
                        break;
                    }
                // Returns at once, so later control parts are not examined.
                if (pdcu is null) return double.PositiveInfinity;
                // a switched-off or radiation-held unit does not consume
                if (pdcu.Mode != PowerSwitchMode.Off &&
                    !(Universe.Rules.Radiation && pdcu.Hold is PowerHold.Radiation or PowerHold.ElectricalFailure
                        or PowerHold.ElectricalFault)
                    && seen.Add(pdcu))
                {
                    int circuit = tree.ElectricalCircuits.IndexFor(part.FullPart);
                    bool wanted = pdcu.IsWanted(tree.PowerConsumers.States);
                    circuits.TryGetValue(circuit, out var state);
                    // Merging: active turns true if any consumer of the circuit is wanted;
                    // unwanted consumers add their draw to other, and the representative becomes
                    // this part.
                    circuits[circuit] = (part, state.active || wanted, state.other + (wanted ? 0 : pdcu.Consumed.Value()));
                }
            }
            // Every control part was skipped, off or held: NaN, as for a vehicle without control
            // parts.
            if (circuits.Count == 0) return double.NaN;
            // the forecast of every circuit: the longest remaining time of the active circuits
            double baseSeconds = 0;
            foreach (var (circuit, state) in circuits)
            {
                PowerForecast estimate = PowerForecast.Compute(tree, state.rep);
                estimates.Add(circuit, estimate);
                if (state.active)
                {
                    if (estimate.Remaining.IsEndOfTime()) return double.PositiveInfinity;
                    // The longest active circuit sets the base time, not their sum.
                    baseSeconds = System.Math.Max(baseSeconds, estimate.Remaining.Seconds());
                }
            }
            // circuits with consumers that are not yet drawing: the charge left after the active
            // time is spent at the net draw plus their consumption
            double remaining = baseSeconds;
            foreach (var (circuit, state) in circuits)
            {
                PowerForecast estimate = estimates[circuit];
                // Only circuits with idle draw and some drain can extend the time.
                if (!(state.other > 0) || estimate.Drain == PowerDrain.None) continue;
                double capacity = 0;
                foreach (var bm in tree.ElectricalCircuits.Batteries(circuit))
                    capacity += bm.MaximumCapacity.Value();
                double net = (estimate.Draw - estimate.Supply).Value();
                // Charge left after the base time, kept between empty and the summed battery
                // capacity. Example: charge 1000, net 2, base 100 s gives 800; with other 3 the
                // rate is 5, so 160 s more, 260 s.
                double held = System.Math.Clamp(estimate.Charge.Value() - net * baseSeconds, 0, capacity);
                double rate = net + state.other;
                // the circuit gains a net surplus
                if (rate <= 0) return double.PositiveInfinity;
                remaining = System.Math.Max(remaining, baseSeconds + held / rate);
            }
            return remaining;
        }
        finally
        {
            circuits.Clear();
            seen.Clear();
            estimates.Clear();
        }
    }

    // seconds until the node ignites: the flight computer's ignition time when the node is the
    // next executable burn and that time is set, else the node time
    internal static double UntilBurn(KSA.Vehicle vehicle, KSA.Burn node)
    {
        FlightComputer flightComputer = vehicle.FlightComputer;
        var ignition = flightComputer.BurnPlan.FindFirstExecutableBurn() == node &&
            flightComputer.Burn is { } burn && !burn.IgnitionTime.IsEndOfTime()
            ? burn.IgnitionTime : node.Time;
        // Negative once the ignition time has passed; for example ignition at 500 s with 480 s
        // elapsed gives 20.
        return (ignition - Universe.GetElapsedTime()).Seconds();
    }
}
