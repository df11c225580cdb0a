/*
 * Harmony patches on the transfer planner: a postfix that appends unbound targets to the planner's
 * list, and a prefix that supplies the Hohmann time of flight whenever either orbit is unbound.
 */
namespace AdvancedFlightComputer.Features.HyperbolicTargets;

using Core;
using HarmonyLib;
using KSA;

// The stock Hohmann time of flight is worked out from the two orbits' semi-major axes, which
// gives no usable time when either orbit is not bound (hyperbolic or parabolic). For such a
// pair the prefix below estimates it from the periapsis of each unbound end instead.
// Patching OrbitalTransfers.HohmannFlight rather than every caller keeps all of them safe
// at the one site. The postfix on PopulateWithPlanets adds the unbound targets to the
// planner's list.

[HarmonyPatch(typeof(TransferPlanner), "PopulateWithPlanets",
    new[] { typeof(Span<TransferObject>), typeof(int), typeof(bool) },
    new[] { ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal })]
internal static class Patch_PopulateWithPlanets
{
    private static void Postfix(Span<TransferObject> list, ref int count, bool getAll)
    {
        // The full list that getAll requests is left exactly as stock built it.
        if (getAll)
            return;
        try
        {
            var vehicle = StockPlanner.SourceVehicle;
            if (vehicle is not null)
                HyperbolicTargets.AddUnboundTargets(vehicle, list, ref count);
        }
        catch (Exception ex)
        {
            // The key holds only the exception type, so each kind of failure is logged once and
            // never rethrown into the planner.
            LogHelper.WarnOnce($"populate-with-planets:{ex.GetType().Name}",
                $"[AFC] PopulateWithPlanets postfix: {ex}");
        }
    }
}

[HarmonyPatch(typeof(OrbitalTransfers), "HohmannFlight", typeof(Orbit), typeof(Orbit))]
internal static class Patch_HohmannFlight
{
    // Stock HohmannFlight runs for any pair with both ends bound; otherwise this prefix
    // gives the time of flight itself.
    private static bool Prefix(Orbit origin, Orbit destination, ref UniverseTime __result)
    {
        if (origin.IsBound() && destination.IsBound())
            return true; // continue to stock; no effect on bound-bound transfers.

        // An unbound end uses its periapsis as its radius, and a bound end keeps its semi-major
        // axis.
        var sma_origin = origin.IsBound() ? origin.SemiMajorAxis : origin.Periapsis;
        var sma_dest = destination.IsBound() ? destination.SemiMajorAxis : destination.Periapsis;
        // The transfer ellipse's semi-major axis is the mean of the two radii, and the time of
        // flight is half its period, π√(a³/μ). For example, 6.7e6 m and 4.2e7 m give a = 2.435e7
        // m; with μ = 3.986e14 this is about 18,900 s.
        var sma_transfer = (sma_origin + sma_dest) * 0.5;
        // Only the origin's parent gives μ; the destination's parent is not consulted.
        var mu = origin.Parent.Mu;
        var tof = System.Math.PI * System.Math.Sqrt(sma_transfer * sma_transfer * sma_transfer / mu);
        if (!double.IsFinite(tof))
        {
            // No finite time of flight for this geometry: report no estimate.
            LogHelper.WarnOnce("hohmann-tof-degenerate-" + (origin.Parent?.Id ?? "?"),
                $"[AFC] HohmannFlight: degenerate geometry (r1={sma_origin:E3}m r2={sma_dest:E3}m " +
                $"mu={mu:E3}); reporting no transfer estimate.");
            // Zero is returned, and the stock method is still skipped, so the degenerate case
            // never reaches it.
            __result = UniverseTime.Zero;
            return false;
        }
        __result = new UniverseTime(tof);
        return false; // skip the stock path
    }
}
