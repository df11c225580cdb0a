/*
 * Routes each vehicle tick to the RCS executor, but only after ReconcileClaim approves it. Any
 * exception from the tick stops that vehicle's execution and is logged once per vehicle and
 * exception type. Burn-mode writes through SetEnum go to the executor, which decides whether the
 * stock write runs, and disposal drops the vehicle's registry entry.
 */
using System;
using AdvancedFlightComputer.Core;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsDriverPatch
{
    internal static void TickVehicle(Vehicle vehicle)
    {
        if (!RcsExecutor.ReconcileClaim(vehicle)) return;
        try
        {
            RcsExecutor.Tick(vehicle);
        }
        catch (Exception ex)
        {
            RcsExecutor.StopAfterFault(vehicle);
            LogHelper.WarnOnce("rcs-driver-" + vehicle.Id + ":" + ex.GetType().Name,
                $"[AFC] RcsDriverPatch for vehicle='{vehicle.Id}': {ex}");
        }
    }
}

// Burn-mode writes through SetEnum are passed to the RCS executor, which
// decides whether the stock write goes ahead.
[HarmonyPatch(typeof(Vehicle), nameof(Vehicle.SetEnum), [typeof(Enum)])]
internal static class RcsSetEnumPatch
{
    private static bool Prefix(Vehicle __instance, Enum enumValue)
    {
        // Returning true lets the stock SetEnum run unchanged for any enum that is not a burn
        // mode.
        if (enumValue is not FlightComputerBurnMode burnMode) return true;
        return RcsExecutor.OnBurnModeSetEnum(__instance, burnMode);
    }
}

internal static class RcsVehicleDisposePatch
{
    /// <summary>
    /// Entries are keyed by vehicle Id, so this clears any execution state held for the vehicle.
    /// </summary>
    internal static void Remove(Vehicle vehicle) => RcsExecRegistry.Remove(vehicle.Id);
}
