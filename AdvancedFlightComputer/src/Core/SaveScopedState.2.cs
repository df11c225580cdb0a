/*
 * Clears every static cache, interface session field and per-vehicle controller state that AFC
 * keeps across frames, in a single parameterless call. The calls run in a fixed order: derived
 * planner caches first, then user input held by the feature panels, then RCS and staging state;
 * after that any pending transfer is cancelled and the console drops its ID table and vehicle
 * references. Each line calls that feature's own reset, so state is cleared here only once its
 * call has been added.
 */
namespace AdvancedFlightComputer.Core;

/// <summary>
/// The one place that knows how to clear all AFC session state when the player
/// switches save files. Without this, the static planner caches, Hohmann UI
/// state, MultiPass result pointers, manoeuvre session and staging detector
/// carry across from the previous save.
///
/// If you add a new static cache or per-session field anywhere in AFC, add a
/// Reset() for it here and call it from ResetAll() below.
/// </summary>
internal static class SaveScopedState
{
    public static void ResetAll()
    {
        // Per-frame re-derivation caches
        AdvancedFlightComputer.Features.MultiPass.MultiPassPreviewCache.Reset();
        AdvancedFlightComputer.Features.MultiPass.HohmannMultiPassPlanner.ResetShiftCache();

        // Per-session user input and session state on the feature UIs
        AdvancedFlightComputer.Features.MultiPass.MultiPassUI.Reset();
        AdvancedFlightComputer.Features.MultiPass.HohmannMultiPassUI.Reset();
        AdvancedFlightComputer.Features.Flyby.HohmannFlybyUI.Reset();
        AdvancedFlightComputer.Features.ManeuverTools.OrbitToolsPanel.Reset();
        AdvancedFlightComputer.Features.ManeuverTools.OrbitToolForm.Reset();

        // Per-vehicle controller and staging state
        AdvancedFlightComputer.Features.RcsTranslation.RcsExecutor.ResetUiCache();
        AdvancedFlightComputer.Features.RcsTranslation.RcsCommandChannel.Reset();
        AdvancedFlightComputer.Features.AutoStage.StagingDetector.Reset();

        // Cancel any pending transfer so nothing from it runs in the next world.
        AdvancedFlightComputer.Features.Transfer.TransferSession.CancelAll();

        // Reset the AFC console (ID table, vehicle refs)
        Features.Ui.Console.AfcConsole.ResetWorldState();
    }
}
