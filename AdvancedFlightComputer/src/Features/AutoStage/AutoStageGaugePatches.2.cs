/*
 * Makes a custom flight-computer enum value, AfcAutoStageToggle, behave as a gauge toggle by
 * intercepting the vehicle's toggle, is-set and disabled queries, plus the gauge button's disabled
 * check and packed render data. Each patch first checks whether the value or button is the
 * auto-stage one, and otherwise leaves stock behaviour untouched. The armed state lives in
 * StagingDetector. Clicks flip it, and every display path reads it back through IsArmed and the
 * shared IsToggleDisabled gate.
 */
using System;
using System.Reflection;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>
/// Wires the modded "Auto-sequence" toggle into the KSA gauge button toggle path, so our
/// <see cref="AfcAutoStageToggle"/> value behaves like a stock toggle:
/// it shows lit when armed, clicking flips it, and it greys out when there's nothing to do.
/// </summary>
internal static class AutoStageGaugePatches
{
    /// <summary>
    /// Reads the button's enum value through a reflected accessor. If that accessor is null, the
    /// null result fails the type test, so no button counts as ours.
    /// </summary>
    private static bool IsAutoStageButton(GaugeButtonFlightComputer button) =>
        GameReflection.GaugeButtonFlightComputer_enumValueRef?.Invoke(button) is AfcAutoStageToggle;

    /// <summary>
    /// True when arming staging on this vehicle has nothing to do, so the toggle button should
    /// render disabled. Arming is always allowed while disarmed, and whenever there's something
    /// meaningful to arm for: the next engine sequence, or an arm-time jettison to pull.
    /// </summary>
    private static bool IsToggleDisabled(Vehicle vehicle) =>
        !StagingDetector.IsArmed(vehicle)
        && !StagingHelpers.HasNextEngineSequence(vehicle)
        && (!StagingConfig.DropSpentStages
            || JettisonAnalysis.GetPendingJettison(vehicle, StagingDetector.StateOf(vehicle)) == null);

    // These patches make our custom toggle value behave like a stock toggle.

    [HarmonyPatch(typeof(Vehicle), nameof(Vehicle.ToggleEnum), new Type[] { typeof(Enum) })]
    internal static class TogglePatch
    {
        private static bool Prefix(Vehicle __instance, Enum enumValue)
        {
            // Returning true lets the stock ToggleEnum run for every other enum value.
            if (enumValue is not AfcAutoStageToggle)
                return true;

            // A click flips the armed state, and returning false skips the stock method, so it
            // never sees this value.
            StagingDetector.Arm(__instance, !StagingDetector.IsArmed(__instance));
            return false;
        }
    }

    [HarmonyPatch]
    internal static class IsSetPatch
    {
        /// <summary>
        /// The target method comes from GameReflection at patch time instead of from an attribute
        /// signature.
        /// </summary>
        private static MethodBase TargetMethod() => GameReflection.Vehicle_IsSet_Enum;

        private static bool Prefix(Vehicle __instance, Enum value, ref bool __result)
        {
            if (value is not AfcAutoStageToggle)
                return true;

            // The lit state is read directly from StagingDetector, so it follows arming done from
            // any path.
            __result = StagingDetector.IsArmed(__instance);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class IsDisabledPatch
    {
        private static MethodBase TargetMethod() => GameReflection.Vehicle_IsFlightComputerDisabled_Enum;

        private static bool Prefix(Vehicle __instance, Enum value, ref bool __result)
        {
            if (value is not AfcAutoStageToggle)
                return true;

            // While the vehicle is armed this gate is never true, so disarming always stays
            // possible. While disarmed, it disables only when there is no next engine sequence and
            // either spent-stage dropping is off or no jettison is pending.
            __result = IsToggleDisabled(__instance);
            return false;
        }
    }

    /// <summary>
    /// Re-applies the disable gate for our toggle button only, while a vehicle other than an
    /// EVA kitten is being controlled.
    /// </summary>
    [HarmonyPatch(typeof(GaugeButtonFlightComputer), nameof(GaugeButtonFlightComputer.IsDisabled), new Type[] { })]
    internal static class ButtonIsDisabledPatch
    {
        private static void Postfix(GaugeButtonFlightComputer __instance, ref bool __result)
        {
            // Replaces the stock result only for our button and only when a non-EVA vehicle is
            // controlled.
            if (IsAutoStageButton(__instance) &&
                KSA.Program.ControlledVehicle is { } vehicle and not KittenEva)
                __result = IsToggleDisabled(vehicle);
        }
    }

    /// <summary>
    /// Rewrites the packed state bits the cockpit gauge reads for our toggle button, so its
    /// enabled and armed state follow the staging state directly.
    /// </summary>
    [HarmonyPatch(typeof(GaugeButtonFlightComputer), nameof(GaugeButtonFlightComputer.PackData), new Type[] { })]
    internal static class ButtonPackDataPatch
    {
        private static void Postfix(GaugeButtonFlightComputer __instance, ref uint2 __result)
        {
            if (!IsAutoStageButton(__instance) ||
                KSA.Program.ControlledVehicle is not { } vehicle || vehicle is KittenEva)
                return;

            // When disabled, X becomes 4, or 6 if armed. When enabled, bit 0 of the stock X is
            // kept and 8 is added. For example, stock X = 11 while enabled and armed gives 1 | 8 |
            // 2 = 11.
            uint bits = IsToggleDisabled(vehicle) ? 4u : (__result.X & 1u) | 8u;
            if (StagingDetector.IsArmed(vehicle))
                bits |= 2u;

            // Y passes through unchanged; only X carries the rewritten state.
            __result = new uint2(bits, __result.Y);
        }
    }
}
