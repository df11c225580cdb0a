/*
 * Harmony postfixes add an RCS gauge panel to the burn canvas and an RCS helper line to the burn
 * editor window. Each is wrapped so that an exception is logged once per exception type instead of
 * breaking the host's drawing. RcsBurnPreview reuses the executor's live estimates for the first
 * executable burn when they match it; otherwise it computes estimates from a cached per-burn
 * BurnTarget and a probed vehicle snapshot. The two structs describe one RCS group's capability
 * and one group's share of a pulse.
 */
using System;
using AdvancedFlightComputer.Core;
using Brutal.ImGui;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using StarMap.API;

namespace AdvancedFlightComputer.Features.RcsTranslation;

[HarmonyPatch(typeof(BurnCanvasHost), nameof(BurnCanvasHost.Draw), typeof(KSA.GaugeCanvas), typeof(float2), typeof(float2))]
internal static class RcsBurnCanvasUi
{
    private static void Postfix(KSA.GaugeCanvas canvas, float2 canvasMinPixels, float2 canvasSizePixels)
    {
        // Draws the RCS gauge panel for the plan's active burn; departure-child burns and
        // detached canvases are skipped.
        KSA.Burn? canvasBurn = Program.ActiveBurn;
        if (canvasBurn == null || canvasBurn.ParentDepartureBurn)
            return;
        KSA.Vehicle vehicle = canvasBurn.Vehicle;
        if (canvas.Detached)
            return;
        FlightComputer fc = vehicle.FlightComputer;

        try
        {
            RcsGaugePanel.Draw(canvasBurn, vehicle, fc, canvasMinPixels, canvasSizePixels);
        }
        catch (Exception ex)
        {
            // The key includes the exception type, so each kind of failure is logged only once
            // instead of every frame.
            LogHelper.WarnOnce("rcs-burn-canvas:" + ex.GetType().Name,
                $"[AFC] RcsBurnCanvasUi failed for vehicle='{vehicle.Id}': {ex}");
        }
    }
}

internal static class RcsBurnPreview
{
    // Per-burn target cache for estimating a burn other than the one being executed,
    // kept across frames so each burn reuses its own BurnTarget.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KSA.Burn, BurnTarget> Targets = new();

    internal static bool TryGetEstimates(KSA.Burn burn, KSA.Vehicle vehicle,
        FlightComputer fc, RcsExecution exec,
        out RcsEstimates estimates, out bool currentVehicle)
    {
        // currentVehicle ends true when the burn is not the first executable one or the execution
        // has no estimates for it; only then are fresh estimates computed.
        currentVehicle = burn != fc.BurnPlan.FindFirstExecutableBurn()
                         || !RcsBurnUi.HasEstimatesFor(burn, fc.Burn, exec);

        if (!currentVehicle)
        {
            estimates = exec.Estimates;
            return true;
        }

        // The weak table keeps a target only while its burn is alive, and UpdateFromBurn refreshes
        // it on every call, so edits to the burn are picked up.
        BurnTarget target = Targets.GetValue(burn, _ => new BurnTarget());
        target.UpdateFromBurn(burn);
        var snapshot = RcsExecutor.ProbeCached(vehicle);
        estimates = RcsExecutor.ComputeEstimates(vehicle, target, in snapshot);
        // The return value reports the computed estimates' own Valid flag, whereas the reused path
        // always returns true.
        return estimates.Valid;
    }
}

[HarmonyPatch(typeof(KSA.Burn), nameof(KSA.Burn.DrawBurnEditorWindowContent), typeof(KSA.Vehicle), typeof(KSA.FlightComputer), typeof(bool), typeof(bool))]
internal static class RcsBurnWindowUi
{
    private static void Postfix(KSA.Burn __instance, KSA.Vehicle vehicle)
    {
        // Appends the RCS helper line to the burn editor window.
        try
        { RcsBurnUi.DrawHelperLine(__instance, vehicle); }
        catch (Exception ex)
        { LogHelper.WarnOnce("rcs-burn-window:" + ex.GetType().Name, $"[AFC] RcsBurnWindowUi failed for vehicle='{vehicle.Id}': {ex}"); }
    }
}

/// <summary>Forward-execution capability of one RCS group: its force, mass flow, minimum
/// impulses and net torque.</summary>
internal struct RcsAxisGroup
{
    public float ForceN;
    public float MassFlowKgS;
    public float MinImpulseNs;
    public float MinCorrectingImpulseNs;
    public float3 TorqueNm;

    /// <summary>
    /// NaN or infinite values fail the IsFinite checks, and a zero force or mass flow also makes
    /// the group unusable.
    /// </summary>
    public readonly bool IsUsable => float.IsFinite(ForceN) && ForceN > 0f
        && float.IsFinite(MassFlowKgS) && MassFlowKgS > 0f
        && float.IsFinite(MinCorrectingImpulseNs);

    /// <summary>ForceN/MassFlowKgS, the effective exhaust velocity; 0 without mass flow.</summary>
    public readonly float AxisVeMs => MassFlowKgS > 0f ? ForceN / MassFlowKgS : 0f;
}

/// <summary>One group's contribution to a single pulse's net force.</summary>
internal struct RcsPulseContribution : System.IComparable<RcsPulseContribution>
{
    public int GroupIndex;
    public float ForceN;
    public float MinimumPulseTimeSec;

    // Ascending GroupIndex, then ascending minimum pulse time.
    public int CompareTo(RcsPulseContribution other)
    {
        int groupCompare = GroupIndex.CompareTo(other.GroupIndex);
        // Sorting groups contributions by group first; for example, (1, 0.02) sorts before (1,
        // 0.05), and both sort before (2, 0.01).
        return groupCompare != 0 ? groupCompare : MinimumPulseTimeSec.CompareTo(other.MinimumPulseTimeSec);
    }
}
