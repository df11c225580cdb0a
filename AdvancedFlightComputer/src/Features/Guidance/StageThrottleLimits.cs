/*
 * Records per-phase engine limits from the stock drain simulation by injecting a call after each
 * phase is appended. BuildForConvex opens a thread-local capture and recomputes the performance
 * sequences so the patched simulation fills it. It then builds the vehicle before closing the
 * capture, so Read returns records only inside that window. Without ApplyPatch, Read always yields
 * null.
 */
using System.Reflection;
using System.Reflection.Emit;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Captures KSA's ordered drain events so independently drained rocket-core sequence entries share one convex throttle limit.
/// </summary>
[HarmonyPatch]
internal static class StageThrottleLimits
{
    internal readonly record struct Phase(double Minimum, bool FollowsThrottle, bool HasSolids);

    /// <summary>
    /// Keyed by list reference, since List uses reference equality; thread-static so builds on
    /// different threads keep separate captures.
    /// </summary>
    [ThreadStatic] private static Dictionary<List<SequencePhaseInfo>, List<Phase>>? _capture;

    internal static UpfgVehicle BuildForConvex(Vehicle vehicle, float pressure, double[] grid,
        Dictionary<UpfgStage, HashSet<Part>> stageParts)
    {
        // Saving and restoring the previous capture keeps an outer build's records intact if
        // builds nest.
        var saved = _capture;
        _capture = [];
        try
        {
            vehicle.Parts.PerformanceSequences.RecomputeForFlight(pressure);
            return KsaVehicleAdapter.Build(vehicle, pressure, grid, stageParts);
        }
        finally
        {
            _capture = saved;
        }
    }

    /// <summary>
    /// Null when no build is active, the list was never recorded, or the index is past the recorded
    /// phases.
    /// </summary>
    internal static Phase? Read(List<SequencePhaseInfo> phases, int index) =>
        _capture != null && _capture.TryGetValue(phases, out var read) && index < read.Count ? read[index] : null;

    internal static void ApplyPatch(Harmony harmony)
    {
        // The patch and RecordPhase use all three reflection handles, so if any is missing nothing
        // is patched and Read always returns null.
        if (GameReflection.SequencePerformanceList_RunDrainSimulation == null ||
            GameReflection.SequencePerformanceList_activeCores == null ||
            GameReflection.SequencePerformanceList_activeCoreCount == null)
        {
            Log.Warning("[AFC] Convex ascent uses part-level throttle limits because stock drain metadata is unavailable.");
            return;
        }

        harmony.CreateClassProcessor(typeof(StageThrottleLimits)).Patch();
    }

    private static MethodBase TargetMethod() => GameReflection.SequencePerformanceList_RunDrainSimulation!;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var add = AccessTools.DeclaredMethod(typeof(List<SequencePhaseInfo>), nameof(List<SequencePhaseInfo>.Add));
        var anchor = code.FindIndex(current => current.Calls(add));
        // The injection needs exactly one List.Add call as its anchor; none or several leave the
        // method unchanged.
        if (anchor < 0 || code.FindLastIndex(current => current.Calls(add)) != anchor)
        {
            Log.Warning("[AFC] Convex ascent uses part-level throttle limits because the stock drain phase anchor changed.");
            return code;
        }

        // Inserted right after Add, it passes the instance and the phase list argument to
        // RecordPhase, so each record matches the phase just appended.
        code.InsertRange(anchor + 1,
        [
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(typeof(StageThrottleLimits), nameof(RecordPhase)))
        ]);
        return code;
    }

    private static void RecordPhase(SequencePerformanceList performance, List<SequencePhaseInfo> phases)
    {
        if (_capture == null) return;
        var activeCores =
            (List<CoreDrainState>)GameReflection.SequencePerformanceList_activeCores!.GetValue(performance)!;
        var activeCoreCount = (int)GameReflection.SequencePerformanceList_activeCoreCount!.GetValue(performance)!;

        // Captures are kept per phase list in KSA's entry-local order.
        double minimum = 0;
        bool followsThrottle = true;
        bool hasSolids = false;
        // Only the first activeCoreCount entries are read. Example: active liquid cores with
        // minimums 0.4 and 0.6 plus a solid give minimum 0.6 and hasSolids true; with no active
        // liquid cores the minimum stays 0 and followsThrottle stays true.
        for (var index = 0; index < activeCoreCount; ++index)
        {
            var state = activeCores[index];
            if (!state.Active || state.Core.Rocket is not { } rocket) continue;
            if (rocket is SolidRocket)
            {
                hasSolids = true;
                continue;
            }

            minimum = Math.Max(minimum, rocket.MinimumThrottle);
            followsThrottle &= KsaEnginePerf.FollowsThrottle(rocket);
        }

        // A one-entry list marks a new simulation run, so its record restarts; later phases
        // append, keeping record index equal to phase index.
        if (phases.Count == 1 || !_capture.TryGetValue(phases, out var read))
            _capture[phases] = read = [];
        read.Add(new Phase(minimum, followsThrottle, hasSolids));
    }
}
