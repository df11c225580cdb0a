/*
 * The Harmony hooks on the game's vehicle that several features share: the per-vehicle tick (after
 * the vehicle's own update), its disposal (before it leaves the game) and the end of a stock
 * auto-burn (captured before the flight computer lets go of the burn). Features subscribe to the
 * events; every subscriber runs on its own, so one that throws is logged once and the others still
 * run. Each feature's flag says whether the hooks it needs loaded; the entry class sets them from
 * the outcome of Install and of the feature's own patches.
 */
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>The shared per-vehicle hooks, and per feature whether its game hooks loaded.</summary>
internal static class SharedVehicleHooks
{
    // ---- one flag per feature: its game hooks loaded ----
    internal static bool GuidanceEnabled;
    internal static bool RcsEnabled;
    internal static bool MultiPassEnabled;
    internal static bool AutoStageEnabled;
    internal static bool AutoRemoveEnabled;

    /// <summary>Every vehicle, once per simulation step, after the game moved it.</summary>
    internal static event Action<Vehicle>? Tick;

    /// <summary>A vehicle about to leave the game.</summary>
    internal static event Action<Vehicle>? Disposing;

    /// <summary>A stock auto-burn that delivered its delta-v, with the burn it flew.</summary>
    internal static event Action<Vehicle, Burn>? BurnCompleted;

    /// <summary>Which of the three hooks are in place.</summary>
    internal readonly record struct Outcome(bool Tick, bool Dispose, bool BurnEnd);

    /// <summary>Patches each hook on its own, so one missing game method leaves the others working.</summary>
    internal static Outcome Install(Harmony harmony) => new(
        TryPatch(harmony, AccessTools.DeclaredMethod(typeof(Vehicle), nameof(Vehicle.Update)), nameof(TickPostfix), prefix: false),
        TryPatch(harmony, AccessTools.DeclaredMethod(typeof(Vehicle), nameof(Vehicle.Dispose), Type.EmptyTypes), nameof(DisposePrefix), prefix: true),
        TryPatch(harmony, AccessTools.DeclaredMethod(typeof(FlightComputer), nameof(FlightComputer.ReleaseBurn)), nameof(ReleaseBurnPrefix), prefix: true));

    /// <summary>Drops every subscriber and clears the flags (on unload).</summary>
    internal static void Reset()
    {
        Tick = null;
        Disposing = null;
        BurnCompleted = null;
        GuidanceEnabled = RcsEnabled = MultiPassEnabled = AutoStageEnabled = AutoRemoveEnabled = false;
    }

    private static bool TryPatch(Harmony harmony, System.Reflection.MethodBase? target, string patch, bool prefix)
    {
        if (target is null)
        {
            LogHelper.WarnOnce("shared-hooks-missing:" + patch, $"[AFC] The game method for {patch} was not found; the features that need it stay off.");
            return false;
        }
        try
        {
            var method = new HarmonyMethod(typeof(SharedVehicleHooks), patch);
            if (prefix) harmony.Patch(target, prefix: method);
            else harmony.Patch(target, postfix: method);
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("shared-hooks-patch:" + patch, $"[AFC] Could not hook {target.DeclaringType?.Name}.{target.Name}: {ex}");
            return false;
        }
    }

    private static void TickPostfix(Vehicle __instance) => Fan(Tick, __instance, "tick");

    private static void DisposePrefix(Vehicle __instance) => Fan(Disposing, __instance, "dispose");

    // Runs before the flight computer clears its burn, while stock's end flags are still readable.
    private static void ReleaseBurnPrefix(FlightComputer __instance, Vehicle vehicle)
    {
        StockBurnEnd end = StockBurnEnd.Capture(__instance);
        if (end.Burn is null || !end.Completed || BurnCompleted is not { } handlers) return;
        foreach (Action<Vehicle, Burn> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(vehicle, end.Burn);
            }
            catch (Exception ex)
            {
                LogHelper.WarnOnce("shared-hooks-burn:" + handler.Method.DeclaringType?.Name + ":" + ex.GetType().Name,
                    $"[AFC] Burn-end handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name} failed: {ex}");
            }
        }
    }

    private static void Fan(Action<Vehicle>? handlers, Vehicle vehicle, string hook)
    {
        if (handlers is null) return;
        foreach (Action<Vehicle> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(vehicle);
            }
            catch (Exception ex)
            {
                LogHelper.WarnOnce("shared-hooks-" + hook + ":" + handler.Method.DeclaringType?.Name + ":" + ex.GetType().Name,
                    $"[AFC] Vehicle {hook} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name} failed for '{vehicle.Id}': {ex}");
            }
        }
    }
}
