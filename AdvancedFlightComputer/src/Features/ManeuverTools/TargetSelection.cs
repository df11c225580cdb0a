/*
 * Builds and keeps the list of rendezvous candidates that share the vehicle's parent body.
 * BuildList refills a list the caller owns, adding other vehicles in frame first and then orbiting
 * celestials. Reconcile then picks the entry whose key matches a persisted id, or else the first
 * entry, and writes the chosen key back. Resolve turns a stored id back into an orbiter from the
 * current system's catalog, and returns null for one now under a different parent.
 */
using System;
using System.Collections.Generic;
using KSA;

namespace AdvancedFlightComputer.Features.ManeuverTools;

/// <summary>
/// Candidate rendezvous targets are the same frame as the vehicle: the parent's other live vehicles,
/// then catalog bodies that share that parent.
/// </summary>
internal static class TargetSelection
{
    /// <summary>
    /// Fills <paramref name="list"/> with the vehicles in frame that share the source's parent, then the
    /// orbiting celestials of the current system that share it.
    /// </summary>
    public static void BuildList(Vehicle source, List<TransferObject> list)
    {
        // Cleared first, so a missing parent or system leaves an empty list rather than stale
        // entries.
        list.Clear();
        IParentBody parent = source.Parent;
        if (parent == null || Universe.CurrentSystem == null) return;
        // Parents are compared by Id, and the source is skipped so it never becomes its own
        // target.
        foreach (Vehicle vehicle in Program.VehiclesInFrame)
            if (vehicle != source && vehicle.Parent?.Id == parent.Id)
                list.Add(new TransferObject(vehicle));
        // Only celestials that have an orbit are added, and they always come after every vehicle
        // in list order.
        foreach (Astronomical obj in Universe.CurrentSystem.All.AsSpan())
            if (obj is Celestial body && body.Orbit != null && body.Parent?.Id == parent.Id)
                list.Add(new TransferObject(obj));
    }

    /// <summary>
    /// Resolve the orbiter for the persisted target id, verifying it still shares the source's
    /// parent (a reparented vehicle would otherwise feed cross-frame points into the gauge).
    /// </summary>
    public static IOrbiter Resolve(string targetId, string parentId)
    {
        if (targetId == null) return null;
        CelestialSystem system = Universe.CurrentSystem;
        if (system == null) return null;
        if (!system.All.TryGet(targetId, out Astronomical obj)) return null;
        if (obj is not IOrbiter resolved) return null;
        // A null parent gives a null Id, which matches only a null parentId.
        return resolved.Parent?.Id == parentId ? resolved : null;
    }

    /// <summary>Reconcile selection against <paramref name="list"/>: keep the persisted id if present, else default to [0].</summary>
    public static TransferObject? Reconcile(List<TransferObject> list, ref string targetId)
    {
        // An empty list also clears the persisted id, so no stale target survives.
        if (list.Count == 0) { targetId = null; return null; }
        TransferObject selected = list[0];
        if (targetId != null)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].GetKey() == targetId) { selected = list[i]; break; }
        }
        // Written back even when unchanged, so a missing or vanished id becomes the key of
        // list[0].
        targetId = selected.GetKey();
        return selected;
    }
}
