/*
 * Draws an extra line after the stock burn editor's content, reporting how the planned burn will
 * be flown, plus a button that opens the AFC burn page. The Harmony postfix calls DrawHelperLine,
 * which looks up the vehicle's RCS execution record, finds options matching the burn's time and
 * delta-v, and resolves the execution mode from them. Small helpers also answer whether estimates
 * exist for a loaded burn, toggle a burn's mode and turn a mode into a label.
 */
using System;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using HarmonyLib;
using KSA;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.RcsTranslation;

// Helper line drawn under the stock burn editor window's content.
internal static class RcsBurnUi
{
    internal static void DrawHelperLine(Burn burn, Vehicle vehicle)
    {
        // KSA skips the RCS widgets entirely for a parent-departure burn.
        if (burn.ParentDepartureBurn)
            return;
        // No thrusters, no line.
        if (vehicle.Parts.Modules.Get<ThrusterController>().Length == 0)
            return;
        double burnSec = burn.Time.Seconds();
        double burnDv = burn.DeltaVVlf.Length();
        RcsExecution exec;
        // The return value is not used; exec is read only through null checks from here on.
        RcsExecRegistry.TryGet(vehicle.Id, out exec);
        RcsBurnOptions options = exec?.FindOptions(burnSec, burnDv);
        // A burn counts as flying only while the execution is active, and either it is the same
        // Burn object or its options match the active burn's time and delta-v; the active delta-v
        // falls back to this burn's when unknown.
        bool flying = exec != null && exec.IsActive &&
                      (ReferenceEquals(exec.ActiveBurn, burn) ||
                       (options != null && options.Matches(exec.ActiveBurnTimeSec!.Value,
                               exec.ActiveBurnDvMs ?? burnDv)));
        RcsExecutionMode mode = RcsExecutor.ResolveMode(vehicle, options);
        ImGui.Separator();
        // The order sets priority: a faulted execution shows STOPPED even if it would also count
        // as flying, and an Rcs mode is reported only when nothing is flying.
        string line = exec?.Faulted == true ? "RCS STOPPED, SEE AFC > BURNS"
            : flying ? "AFC FLIES THIS BURN WITH RCS"
            : mode == RcsExecutionMode.Rcs ? "AFC RCS ON STOCK AUTO"
            : "STOCK AUTO, THE ENGINE";
        ConsoleWidgets.Readout("BURN WITH", line);
        if (ConsoleWidgets.Button("OPEN AFC", "AfcRcsHelperOpen", default(float2)))
            RcsPage.OpenFor(burn);
        if (ImGui.IsItemHovered())
            ConsoleUi.Tooltip("RCS options, estimates and the stop are on the BURNS page of the AFC console.");
    }

    /// <summary>
    /// True only when an execution exists with valid estimates and the loaded target identifies
    /// this same burn.
    /// </summary>
    internal static bool HasEstimatesFor(Burn burn, BurnTarget loaded, RcsExecution? exec) =>
        exec is { Estimates.Valid: true } &&
        StockBurnIdentity.IsLoaded(loaded, burn);

    /// <summary>
    /// Only Rcs and Default alternate: Rcs becomes Default, and any other mode, Engine included,
    /// becomes Rcs.
    /// </summary>
    internal static void CycleMode(RcsBurnOptions options) =>
        options.Mode = options.Mode == RcsExecutionMode.Rcs ? RcsExecutionMode.Default : RcsExecutionMode.Rcs;

    /// <summary>
    /// Modes without a listed label fall back to the enum member's name.
    /// </summary>
    internal static string ModeLabel(RcsExecutionMode mode) =>
        mode switch
        {
            RcsExecutionMode.Default => "ENGINE ELSE RCS",
            RcsExecutionMode.Engine => "ENGINE",
            RcsExecutionMode.Rcs => PageText.FlyWithLabels[1],
            _ => mode.ToString()
        };
}

[HarmonyPatch(typeof(Burn), nameof(Burn.DrawBurnEditorWindowContent),
    [typeof(Vehicle), typeof(FlightComputer), typeof(bool), typeof(bool)])]
internal static class RcsBurnWindowUi
{
    private static void Postfix(Burn __instance, Vehicle vehicle)
    {
        try
        {
            RcsBurnUi.DrawHelperLine(__instance, vehicle);
        }
        catch (Exception ex)
        {
            // The key holds only the exception type's name, so each kind of failure is logged
            // once, not every frame.
            LogHelper.WarnOnce("rcs-burn-window:" + ex.GetType().Name,
                $"[AFC] RcsBurnWindowUi failed for vehicle='{vehicle.Id}': {ex}");
        }
    }
}
