/*
 * Works out which vehicle control a set of parts keeps after staging by walking every Control
 * module the selection retains. A control part inside a habitat zone that has a surviving habitat
 * is judged by its crew; any other control part is judged by probe-core power, radiation and storm
 * state. The best crew and power values seen so far go into Vehicle.ComputeControl. The walk stops
 * early at the first fully good crew or probe. Selection decides membership: either the given set,
 * or its complement when Exclude is set.
 */
using System;
using System.Collections.Generic;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>The observable circuit-control result of one staging selection.</summary>
internal static partial class StageControl
{
    /// <summary>
    /// The best control a selection retains; null when it retains none.
    /// When <paramref name="parts"/> is null every part is considered.
    /// </summary>
    internal static VehicleControl? Evaluate(Vehicle vehicle, IReadOnlySet<Part>? parts = null, bool exclude = false)
    {
        PartTree tree = vehicle.Parts;
        Span<Control> controls = tree.Modules.Get<Control>();
        // Null is returned here when the vehicle has no Control module, and at the end when the
        // selection keeps none.
        if (controls.IsEmpty) return null;
        tree.EnsureHabitatZones();
        Selection selection = new(parts, exclude);
        UniverseTime now = Universe.GetElapsedTime();
        bool controlled = false;
        CommandPodCrew crew = default;
        ProbeCorePower power = default;
        // The first probe that needs the storm level computes it, and later parts reuse it,
        // because it depends only on vehicle position and time.
        int? stormLevel = null;
        foreach (Control control in controls)
        {
            Part part = control.Parent;
            if (!selection.Contains(part)) continue;
            controlled = true;
            HabitatZone? zone = HabitatZone.FindZone(tree, part);
            if (zone is not null && HasSelectedHabitat(zone, part, selection))
            {
                CommandPodCrew found = FindCrew(zone, selection, now);
                // This is the top crew rung, so no later part can improve the result; power is
                // whatever has been seen so far.
                if (found == CommandPodCrew.CrewedGoood)
                    return Vehicle.ComputeControl(found, power);
                // The comparison relies on the enum order, which ranks better rungs higher.
                if (found > crew)
                    crew = found;
                // A part judged by crew is never also judged as a probe core.
                continue;
            }
            ProbeCorePower probe = FindProbePower(vehicle, part, selection, now, ref stormLevel);
            if (probe == ProbeCorePower.Good)
                return Vehicle.ComputeControl(crew, probe);
            if (probe > power)
                power = probe;
        }
        // Example: two retained probe parts, one ModuleOff and one NoCircuitPower, give
        // ComputeControl with the default crew and whichever of the two ranks higher.
        return controlled ? Vehicle.ComputeControl(crew, power) : null;
    }

    /// <summary>Whether the habitat zone has a habitat that still survives the selection.</summary>
    private static bool HasSelectedHabitat(HabitatZone zone, Part part, Selection selection)
    {
        if (selection.Parts == null) return true; // no selection: every habitat survives
        // A habitat only counts if it rides in the same merged structural branch as the control
        // part, so a habitat that staging splits off keeps no crew.
        Part structural = selection.StructuralPart(part);
        foreach (Habitat habitat in zone.Habitats)
        {
            Part habitatPart = habitat.FullPart;
            if (selection.Contains(habitatPart) && selection.StructuralPart(habitatPart) == structural) return true;
        }
        return false;
    }

    /// <summary>The strongest rung among the seats the selection retains; the zone has one retained.</summary>
    private static CommandPodCrew FindCrew(HabitatZone zone, Selection selection, UniverseTime now)
    {
        CommandPodCrew crew = CommandPodCrew.Unmanned;
        foreach (IVASeat seat in zone.Seats)
        {
            // Skips empty seats, seats that were staged away, and seats whose own habitat did not
            // survive.
            if (seat.AssignedKittenHash == KeyHash.Zero || !selection.Contains(seat.Parent)
                || !HasSelectedHabitat(zone, seat.Parent, selection))
                continue;
            KittenRosterEntryData? kitten = Universe.KittenRoster.Find(seat.AssignedKittenHash);
            if (kitten == null || kitten.Kia) continue;
            // Without the life-support rule, any living kitten counts as fully good crew. With the
            // rule, an incapacitated kitten only raises the result to CrewedIncapacitated, and the
            // search goes on.
            if (!Universe.Rules.LifeSupport || !kitten.Condition.IsIncapacitated(now))
                return CommandPodCrew.CrewedGoood;
            crew = CommandPodCrew.CrewedIncapacitated;
        }
        return crew;
    }

    /// <summary>The strongest ladder case among a part's modules the selection retains.</summary>
    private static ProbeCorePower FindProbePower(Vehicle vehicle, Part part, Selection selection, UniverseTime now,
        ref int? stormLevel)
    {
        // Only the first consumer that has a power switch is judged.
        PowerConsumer? consumer = null;
        foreach (PowerConsumer candidate in part.Modules.Get<PowerConsumer>())
        {
            if (!candidate.PowerSwitch) continue;
            consumer = candidate;
            break;
        }

        bool rebooting = false;
        // Destroyed avionics, storm standby and reboots only matter under the radiation rule.
        if (Universe.Rules.Radiation)
        {
            Span<Avionics> avionics = part.Modules.Get<Avionics>();
            // Only the first Avionics module is checked.
            if (!avionics.IsEmpty && avionics[0].ComputeHealth() == AvionicsHealth.Destroyed)
                return ProbeCorePower.Destroyed;
            if (consumer is not null && consumer.StandbyInStorms && consumer.Mode != PowerSwitchMode.Off)
            {
                // ComputeStormFlux needs the position; compute once and reuse across parts.
                int level = stormLevel ??= SpaceWeatherAlerts.GetSLevel(
                    SpaceWeatherAlerts.ComputeStormFlux(vehicle.GetPositionEcl(), now.Seconds()));
                // Any storm level above zero puts a probe set to stand by in storms on standby.
                if (level > 0)
                    return ProbeCorePower.InStorm;
            }
            rebooting = !avionics.IsEmpty && avionics[0].IsRebooting(now.Seconds());
        }

        // A part with no switched consumer needs no circuit power.
        if (consumer is null) return rebooting ? ProbeCorePower.Rebooting : ProbeCorePower.Good;
        if (consumer.Mode == PowerSwitchMode.Off) 
            return ProbeCorePower.ModuleOff;
        // With a selection, power must come from parts that survive it, not from the whole tree.
        if ((selection.Parts == null ? consumer.HasPower(vehicle.Parts) : HasSelectedPower(vehicle.Parts, consumer, selection)) == false) 
            return ProbeCorePower.NoCircuitPower;
        return rebooting ? ProbeCorePower.Rebooting : ProbeCorePower.Good;
    }

    /// <summary>Whether a battery on the consumer's circuit that the selection keeps still holds charge.</summary>
    private static bool HasSelectedPower(PartTree tree, PowerConsumer consumer, Selection selection)
    {
        int circuit = tree.ElectricalCircuits.IndexFor(consumer.Parent.FullPart);
        foreach (Battery battery in tree.ElectricalCircuits.Batteries(circuit))
            if (selection.Contains(battery.Parent) && battery.Charge.Value() > 0) return true;
        return false;
    }

    /// <summary>The staging selection under evaluation; holds every part without one.</summary>
    private readonly record struct Selection(IReadOnlySet<Part>? Parts, bool Exclude)
    {
        /// <summary>
        /// With Exclude false, the part's FullPart must be in Parts; with Exclude true, it must not
        /// be.
        /// </summary>
        public bool Contains(Part part) => Parts == null || Parts.Contains(part.FullPart) != Exclude;

        /// <summary>The top of the merged structural branch the part rides in.</summary>
        public Part StructuralPart(Part part)
        {
            Part current = part.FullPart;
            // Climbs while the part is attached internally and its parent is retained, and stops
            // at the first parent that was staged away.
            while (current.IsAttachedInternal)
            {
                Part? parent = current.TreeParent;
                if (parent == null || !Contains(parent)) break;
                current = parent.FullPart;
            }
            return current;
        }
    }
}
