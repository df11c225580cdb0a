/*
 * Derives a travel-time window for a transfer from its Hohmann time of flight, and builds the list
 * of destinations a vehicle can pick. Build returns null rather than throwing when no window can
 * be formed. Destinations gathers nearby vehicles first, then bodies filtered by system,
 * neighbourhood, orbit and sphere of influence, then the unbound targets.
 */
using System.Collections.Generic;
namespace AdvancedFlightComputer.Features.Transfer;

// Hohmann-based time-of-flight bounds for a transfer from the source to the destination. No solve;
// used to seed a porkchop scan.
internal static class TransferBounds
{
  public static KSA.OrbitalTransfers.TransferInfo? Build(KSA.Vehicle source, KSA.IOrbiter destination)
  {
    try
    {
      // A vehicle whose parent is an orbiter departs from its parent; otherwise the vehicle itself
      // is the departure object.
      var src = source.Parent as KSA.IOrbiter ?? source;
      var info = new KSA.OrbitalTransfers.TransferInfo(src, destination, source, true);
      var reference = source.Parent is KSA.IOrbiter parent ? parent.Orbit : info.Starting;
      if (KSA.OrbitalTransfers.SameSoiTransfer(info)) reference = info.Starting;

      info.HohmannTimeOfFlight = KSA.OrbitalTransfers.HohmannFlight(reference, destination.Orbit);
      double hohmann = info.HohmannTimeOfFlight.Seconds();
      // The negated comparison also rejects NaN.
      if (!(hohmann > 0.0)) return null;

      double minTime, maxTime;
      if (destination.Orbit.IsBound())
      {
        var period = destination.Orbit.Period;
        // For example, a Hohmann time of 100 and a period of 30 give a minimum of max(70, 50) = 70
        // and a maximum of 70 + min(60, 100) = 130.
        minTime = System.Math.Max(hohmann - period, hohmann / 2.0);
        maxTime = minTime + System.Math.Min(2.0 * period, hohmann);
      }
      else
      {
        minTime = hohmann * 0.3;
        maxTime = hohmann * 4.0;
      }
      if (!double.IsFinite(minTime) || !double.IsFinite(maxTime) || !(maxTime > minTime))
        return null;

      info.MinTransferTimeOfFlight = new KSA.UniverseTime(minTime);
      info.MaxTransferTimeOfFlight = new KSA.UniverseTime(maxTime);
      return info;
    }
    catch (System.Exception ex)
    {
      // The key groups these warnings by exception type.
      var key = "transfer-bounds:" + ex.GetType().Name;
      Core.LogHelper.WarnOnce(key,
        $"[AFC] Transfer window for '{source.Id}' to '{(destination as KSA.Astronomical)?.Id ?? "?"}' failed: {ex.Message}");
      return null;
    }
  }

  // The target list: vehicles sharing the source's parent, the non-escaping bodies of the source's
  // neighbourhood in its own system, then the unbound targets.
  public static void Destinations(KSA.Vehicle source, List<KSA.TransferObject> list)
  {
    list.Clear();
    foreach (var vehicle in KSA.Program.VehiclesInFrame)
      if (vehicle.Id != source.Id && vehicle.Parent == source.Parent)
        list.Add(new KSA.TransferObject(vehicle));

    var all = KSA.Universe.CurrentSystem.All.AsSpan();
    KSA.IParentBody? parent = source.Parent;
    // Without a parent, only the vehicles are listed, and the unbound targets are skipped as well.
    if (parent == null) return;
    for (int i = 0; i < all.Length; i++)
    {
      KSA.Astronomical a = all[i];
      if (a is KSA.Vehicle || a is KSA.FixedStar) continue;
      if (a is not KSA.IOrbiter o) continue;
      if (a.System.Id != source.System.Id) continue;
      if (((KSA.IObjectId)o).Id == source.Id || ((KSA.IObjectId)o).Id == ((KSA.IObjectId)parent).Id) continue;
      if (!InSameNeighbourhood(a, o, parent)) continue;
      // Escaping bodies, with eccentricity of at least 1, are left out here; the unbound targets
      // come from the call below.
      if (o.Orbit != null && o.Orbit.Eccentricity >= 1.0) continue;
      if (double.IsNaN(o.SphereOfInfluence) || o.SphereOfInfluence <= 0.0) continue;
      list.Add(new KSA.TransferObject(a));
    }
    HyperbolicTargets.HyperbolicTargets.AddUnboundTargets(source, list);
  }

  // A star orbits its system's barycenter (whose children are exactly its system's star and the
  // celestials around it). A celestial body orbits a star under the same barycenter as its own
  // star, or another celestial orbiting that star: the contiguous "Stellar->" navigation regions.
  private static bool InSameNeighbourhood(KSA.Astronomical astronomical, KSA.IOrbiter orbiter, KSA.IParentBody parent)
  {
    var parentCelestial = parent as KSA.Celestial;
    var parentStar = parent as KSA.StellarBody;
    if (parent is KSA.OrbitingStar star)
      return ((object?)orbiter.Parent == star) || ((object?)orbiter.Parent == star.Parent);
    if (((KSA.IObjectId)parent).IsMoon())
      return ((KSA.IObjectId)orbiter.Parent)?.Id == parentCelestial?.Parent.Id;
    // Otherwise, a moon qualifies only if it orbits the parent itself. Any other body must share
    // the parent's parent, or must orbit the parent when the parent is a star rather than a
    // celestial.
    return astronomical.IsMoon()
      ? ((KSA.IObjectId)orbiter.Parent)?.Id == ((KSA.IObjectId)parent).Id
      : ((KSA.IObjectId)orbiter.Parent)?.Id == (parentCelestial != null ? ((KSA.IObjectId)parentCelestial.Parent).Id : parentStar?.Id);
  }
}
