/*
 * The HyperbolicTargets class: objects on unbound (escaping) orbits that a craft can still go to.
 * The stock planner lists only bound bodies; AddUnboundTargets appends the escaping ones around the
 * craft's parent body, or around that body's own parent when the transfer is planned from the
 * parent, to the planner's span or to AFC's destination list. MaybeAlertDepartureWindowPast warns
 * once per target when a departure now, flown for the given time, can only arrive after the
 * escaping object has passed its periapsis, the closest it comes.
 */
namespace AdvancedFlightComputer.Features.HyperbolicTargets;

using System.Collections.Generic;
using Brutal.Numerics;
using Core;
using KSA;

internal static class HyperbolicTargets
{
    /// <summary>Targets already warned about, so each escaping object alerts once.</summary>
    private static readonly HashSet<string> _alerted = new();

    // Appends to the planner's span after its first count entries, as far as the span has room.
    public static void AddUnboundTargets(Vehicle source, Span<TransferObject> list, ref int count)
    {
        foreach (var target in UnboundTargets(source))
        {
            if (count >= list.Length)
                return;
            if (!Listed(list[..count], target.Id))
                list[count++] = new TransferObject(target);
        }
    }

    public static void AddUnboundTargets(Vehicle source, List<TransferObject> list)
    {
        foreach (var target in UnboundTargets(source))
        {
            if (!Listed(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list), target.Id))
                list.Add(new TransferObject(target));
        }
    }

    public static void MaybeAlertDepartureWindowPast(IOrbiter destination, UniverseTime hohmannTimeOfFlight)
    {
        if (destination.Orbit is not { } orbit || orbit.IsBound())
            return;
        var arrival = Universe.GetElapsedTime() + hohmannTimeOfFlight;
        // Past periapsis the object only recedes, so an arrival after it finds the target leaving.
        if (!(arrival > orbit.TimeAtPeriapsis) || !_alerted.Add(destination.Id))
            return;
        AfcAlerts.Info($"{destination.Id} passes its periapsis before a transfer leaving now arrives; it is already escaping.",
            Color.Yellow, 6.0);
    }

    // Escaping objects of the source's system around its parent or its parent's parent.
    private static IEnumerable<Astronomical> UnboundTargets(Vehicle source)
    {
        var parent = source.Parent;
        if (parent is null || Universe.CurrentSystem is not { } system)
            yield break;
        var grandParent = (parent as IOrbiter)?.Parent;
        foreach (var astronomical in system.All.AsSpan().ToArray())
        {
            if (ReferenceEquals(astronomical, source) || astronomical is not IOrbiter orbiter)
                continue;
            if (astronomical is Vehicle { IsDisposed: true })
                continue;
            if (orbiter.Orbit is not { } orbit || orbit.IsBound())
                continue;
            if (ReferenceEquals(orbiter.Parent, parent) || (grandParent is not null && ReferenceEquals(orbiter.Parent, grandParent)))
                yield return astronomical;
        }
    }

    private static bool Listed(ReadOnlySpan<TransferObject> list, string id)
    {
        foreach (var entry in list)
            if (entry?.Body?.Id == id)
                return true;
        return false;
    }
}
