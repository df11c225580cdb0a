/*
 * Harmony patches that let the game's flight-computer gauge carry the auto-stage toggle. Toggling
 * the AfcAutoStageToggle value flips the StagingDetector armed flag, and the set query reports
 * that flag. The disabled queries on the vehicle and on the button both resolve through
 * IsToggleDisabled. The button's packed texture word is then rebuilt from the disabled and armed
 * states, and every other enum value falls through to the game's own code.
 */
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

// ============================================================
//  Gauge row
// ============================================================

internal static class AutoStageGaugePatches
{
	private static bool IsAutoStageButton(GaugeButtonFlightComputer button)
	{
		return GameReflection.GaugeButtonFlightComputer_enumValueRef?.Invoke(button) is AfcAutoStageToggle;
	}

	/// <summary>
	/// The toggle is offered while auto-staging is armed, or while there is an
	/// engine sequence, a spent stage or a shroud row left to release.
	/// </summary>
	private static bool IsToggleDisabled(Vehicle vehicle)
	{
		// Arming wins first, so an armed toggle stays usable even with nothing left, and the
		// player can always disarm it.
		if (StagingDetector.IsArmed(vehicle) ||
		    StagingHelpers.HasNextEngineSequence(vehicle))
			return false;

		if (StagingConfig.DropSpentStages &&
		    JettisonAnalysis.GetPendingJettison(vehicle,
			    StagingDetector.StateOf(vehicle)) is not null)
			return false;

		// Only a pure (non-mixed) shroud row keeps the toggle enabled, and an empty row list
		// disables it.
		return !FairingJettison.Rows(vehicle, StagingDetector.StateOf(vehicle))
			.Any(row => !row.Mixed);
	}

	[HarmonyPatch(typeof(Vehicle), nameof(Vehicle.ToggleEnum), typeof(Enum))]
	internal static class TogglePatch
	{
		private static bool Prefix(Vehicle __instance, Enum enumValue)
		{
			if (enumValue is not AfcAutoStageToggle)
				return true;

			// Returning false skips the game's own toggle, so this enum value never reaches it.
			StagingDetector.Arm(__instance, !StagingDetector.IsArmed(__instance));
			return false;
		}
	}

	[HarmonyPatch]
	internal static class IsSetPatch
	{
		private static System.Reflection.MethodBase TargetMethod() =>
			GameReflection.Vehicle_IsSet_Enum;

		private static bool Prefix(Vehicle __instance, Enum value, ref bool __result)
		{
			if (value is not AfcAutoStageToggle)
				return true;

			__result = StagingDetector.IsArmed(__instance);
			return false;
		}
	}

	[HarmonyPatch]
	internal static class IsDisabledPatch
	{
		private static System.Reflection.MethodBase TargetMethod() =>
			GameReflection.Vehicle_IsFlightComputerDisabled_Enum;

		private static bool Prefix(Vehicle __instance, Enum value, ref bool __result)
		{
			if (value is not AfcAutoStageToggle)
				return true;

			__result = IsToggleDisabled(__instance);
			return false;
		}
	}

	[HarmonyPatch(typeof(GaugeButtonFlightComputer), nameof(GaugeButtonFlightComputer.IsDisabled), new Type[0])]
	internal static class ButtonIsDisabledPatch
	{
		private static void Postfix(GaugeButtonFlightComputer __instance, ref bool __result)
		{
			if (!IsAutoStageButton(__instance))
				return;

			Vehicle? vehicle = Program.ControlledVehicle;
			// With no controlled vehicle, or an EVA kitten, the game's original result is kept.
			if (vehicle is null or KittenEva)
				return;

			__result = IsToggleDisabled(vehicle);
		}
	}

	[HarmonyPatch(typeof(GaugeButtonFlightComputer), nameof(GaugeButtonFlightComputer.PackData), new Type[0])]
	internal static class ButtonPackDataPatch
	{
		private static void Postfix(GaugeButtonFlightComputer __instance, ref uint2 __result)
		{
			if (!IsAutoStageButton(__instance))
				return;

			Vehicle? vehicle = Program.ControlledVehicle;
			if (vehicle is null or KittenEva)
				return;

			// When enabled, the low bit of the original X is kept and 8 is set: an original X of 5
			// gives 9, and 11 once armed adds 2.
			uint texture = IsToggleDisabled(vehicle) ? 4u : (__result.X & 1u) | 8u;

			if (StagingDetector.IsArmed(vehicle))
				texture |= 2u;

			__result = new uint2(texture, __result.Y);
		}
	}
}
