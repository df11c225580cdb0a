/*
 * Hooks the game's sequence list with Harmony to keep a staging cache current and to report player
 * staging. The cache is invalidated after every reset and every activation. Before each
 * activation, the prefix records the active sequence and, for vehicles in VAB-stage burn mode, the
 * engines the next row lights. It then raises an event for each decoupler in that row before the
 * original method runs. The postfix reports the engines to StagingDetector only if the active
 * sequence changed.
 */
using System.Collections.Generic;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>
/// Captures player staging: any engine lit by the newly active sequence is classified as a staging
/// start by <see cref="StagingDetector" />. Timing is recorded from the raw activation callback,
/// not from the start ignition: SRB starts can be silent.
/// </summary>
internal static class SequenceListPatches
{
    // SequenceList caches which parts fire in each sequence (ResetCaches clears it). Our decoupler
    // prefix peeks at that cache: asking the part to recompute it from inside the prefix re-enters
    // its internal iteration and corrupts its enumerator ("Collection was modified" listing
    // SequenceList.ForceCalculateNextDecouplers).
    [HarmonyPatch(typeof(SequenceList), nameof(SequenceList.ResetCaches), [])]
    internal static class ResetCachesPatch
    {
        private static void Postfix() => StagingHelpers.InvalidateSequenceCache();
    }

    internal readonly record struct PlayerStaging(int ActiveSequence, List<EngineController> Engines);

    [HarmonyPatch(typeof(SequenceList), nameof(SequenceList.ActivateNextSequence), [typeof(Vehicle)])]
    internal static class ActivateNextSequencePatch
    {
        /// <summary>
        /// Harmony hands __state from this prefix to the postfix, so the sequence number and engine
        /// list captured here are what the postfix compares against after activation.
        /// </summary>
        private static void Prefix(SequenceList __instance, Vehicle? vehicle, out PlayerStaging __state)
        {
            // Only VAB-staging rockets feed this path; orbiters and sandbox
            // starts fire engines through UI groups, not sequence staging.
            __state = new PlayerStaging(__instance.ActiveSequence,
                vehicle != null && vehicle.FlightComputer.BurnMode == FlightComputerBurnMode.VabStage
                    ? StagingHelpers.EnginesLitByNextRow(__instance)
                    : null);

            // Before the separation children spawn, so listeners can keep them:
            // ActivateNextSequence is when the decoupler pops (engine children
            // arrive one update later; the level handler yanks the dying side).
            if (vehicle == null) return;
            Sequence? row = StagingHooks.NextRowToFire(__instance);
            // No decoupler event is raised when there is no next row, or when that row is the
            // sequence already active.
            if (row == null || row.Number == __state.ActiveSequence) return;

            ReadOnlySpan<Part> rowParts = row.Parts;
            for (int p = rowParts.Length - 1; p >= 0; p--)
                foreach (ISequenced m in SequencedModules.InSequence(rowParts[p], row.Number))
                    if (m is Decoupler decoupler)
                        StagingHooks.RaiseDecouplerActivating(vehicle, decoupler);
        }

        /// <summary>
        /// Runs after the original method, so the cache is invalidated on every activation, even
        /// when the sequence did not advance.
        /// </summary>
        private static void Postfix(SequenceList __instance, Vehicle? vehicle, PlayerStaging __state)
        {
            // ActivateNextSequence appends to _reachableSequencesByVehicle without
            // resetting it, so the cache must be invalidated here.
            StagingHelpers.InvalidateSequenceCache();

            // Only record a staging event when the sequence actually advanced.
            if (__state.Engines != null && vehicle != null &&
                __instance.ActiveSequence != __state.ActiveSequence)
            {
                StagingDetector.OnPlayerStaged(vehicle, __state.Engines);
            }
        }
    }
}
