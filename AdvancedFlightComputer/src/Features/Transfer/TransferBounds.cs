/*
 * Builds the allowed transfer-time window for a vessel's transfer and the list of destinations
 * offered for it. Build derives the window from the Hohmann flight time and returns null rather
 * than an empty or non-finite window; Destinations fills a caller-owned list with sibling vessels,
 * then nearby bound bodies, then unbound targets.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.HyperbolicTargets;
using KSA;
using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Transfer;

// Widen the in-game transfer-time window beyond the stock Hohmann-centered range.
internal static class TransferBounds
{
    public static OrbitalTransfers.TransferInfo? Build(KSA.Vehicle source, IOrbiter destination)
    {
        try
        {
            // When the vessel's parent is itself an orbiter, the transfer is planned from that
            // parent; otherwise from the vessel.
            IOrbiter? sourceOrbiter = source.Parent as IOrbiter;
            IOrbiter transferParent = sourceOrbiter ?? source;
            OrbitalTransfers.TransferInfo info = new(transferParent, destination, source, findPhaseAngle: true);
            Orbit startingOrbit = sourceOrbiter?.Orbit ?? info.Starting;
            // Within one sphere of influence the vessel's own starting orbit from TransferInfo is
            // used instead of the parent's.
            if (OrbitalTransfers.SameSoiTransfer(info))
                startingOrbit = info.Starting;

            info.HohmannTimeOfFlight = OrbitalTransfers.HohmannFlight(startingOrbit, destination.Orbit);
            double hohmann = info.HohmannTimeOfFlight.Seconds();
            // The negated test also rejects NaN along with zero and negative times.
            if (!(hohmann > 0))
                return null;

            double minimum;
            double maximum;
            if (destination.Orbit.IsBound())
            {
                // Bound targets let the user arrive up to a full target period earlier than Hohmann (but no
                // earlier than half the Hohmann time), over a window of up to two target periods.
                double targetPeriod = destination.Orbit.Period;
                // Hohmann 100 days and target period 30 days give minimum max(70, 50) = 70 and
                // maximum 70 + min(60, 100) = 130 days.
                minimum = System.Math.Max(hohmann - targetPeriod, hohmann / 2.0);
                maximum = minimum + System.Math.Min(2.0 * targetPeriod, hohmann);
            }
            else
            {
                // A 1 000 s Hohmann time gives 300 s to 4 000 s.
                minimum = hohmann * 0.3;
                maximum = hohmann * 4.0;
            }

            if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || maximum <= minimum)
                return null;

            info.MinTransferTimeOfFlight = new UniverseTime(minimum);
            info.MaxTransferTimeOfFlight = new UniverseTime(maximum);
            return info;
        }
        catch (System.Exception ex)
        {
            // The once-key holds only the exception type name, so same-type failures for other
            // vessel pairs share it.
            LogHelper.WarnOnce($"transfer-bounds:{ex.GetType().Name}",
                $"[AFC] Transfer window for '{source.Id}' to '{(destination as Astronomical)?.Id ?? "?"}' failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The list is cleared first; with no parent body only sibling vessels are listed and no
    /// unbound targets are added.
    /// </summary>
    public static void Destinations(Vehicle source, List<TransferObject> list)
    {
        list.Clear();
        ReadOnlySpan<Astronomical> all = Universe.CurrentSystem.All.AsSpan();

        foreach (Astronomical astronomical in all)
        {
            // Vessels qualify only when they share the source's parent exactly.
            if (astronomical is Vehicle vehicle && !vehicle.IsDisposed &&
                astronomical.Id != source.Id && vehicle.Parent == source.Parent)
                list.Add(new TransferObject(astronomical));
        }

        IParentBody? parent = source.Parent;
        if (parent is null)
            return;

        foreach (Astronomical astronomical in all)
        {
            if (astronomical is Vehicle || astronomical is FixedStar)
                continue;
            if (astronomical is not IOrbiter orbiter || astronomical.System.Id != source.System.Id)
                continue;
            if (orbiter.Id == source.Id || orbiter.Id == parent.Id || !InSameNeighbourhood(astronomical, orbiter, parent))
                continue;
            // Bodies with no orbit pass; only those whose orbit is unbound are dropped.
            if (orbiter.Orbit is not null && !orbiter.Orbit.IsBound())
                continue;
            if (double.IsNaN(orbiter.SphereOfInfluence) || orbiter.SphereOfInfluence <= 0)
                continue;

            list.Add(new TransferObject(astronomical));
        }

        HyperbolicTargets.HyperbolicTargets.AddUnboundTargets(source, list);
    }

    /// <summary>
    /// Checks run in order: an orbiting-star parent, then a parent that is a moon (bodies sharing
    /// its parent), then a candidate moon (bodies orbiting the parent), otherwise bodies sharing
    /// the parent's parent or orbiting the parent star directly.
    /// </summary>
    private static bool InSameNeighbourhood(Astronomical astronomical, IOrbiter orbiter, IParentBody parent)
    {
        Celestial? parentCelestial = parent as Celestial;
        StellarBody? parentStar = parent as StellarBody;
        OrbitingStar? orbitingStar = parent as OrbitingStar;

        if (orbitingStar is not null)
            return orbiter.Parent == orbitingStar || orbiter.Parent == orbitingStar.Parent;
        if (parent.IsMoon())
            return orbiter.Parent?.Id == parentCelestial?.Parent.Id;
        if (astronomical.IsMoon())
            return orbiter.Parent?.Id == parent.Id;

        return orbiter.Parent?.Id == (parentCelestial is not null ? parentCelestial.Parent.Id : parentStar?.Id);
    }
}
