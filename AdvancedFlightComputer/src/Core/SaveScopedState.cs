/*
 * Clears each feature module's per-save state in a fixed sequence when a save or world closes.
 * Planning caches go first, then UI, RCS and staging state, and finally transfer sessions and the
 * console's world state. Every step calls the module that owns the state, so that module decides
 * what is dropped.
 */
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.Flyby;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTorque;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Console;

namespace AdvancedFlightComputer.Core;

/// <summary>Resets state that belongs to a closed save or world.</summary>
/// <remarks>
/// Modules own their state and policy; this class supplies only the ordering.
/// </remarks>
internal static class SaveScopedState
{
    public static void ResetAll()
    {
        PlannedBurnPhases.Reset();
        MultiPassPreviewCache.Reset();
        HohmannMultiPassPlanner.ResetShiftCache();
        MultiPassUI.Reset();
        HohmannMultiPassUI.Reset();
        HohmannFlybyUI.Reset();
        FlybyCourse.Reset();
        OrbitToolsPanel.Reset();
        OrbitToolForm.Reset();
        RcsExecutor.ResetUiCache();
        RcsCommandChannel.Reset();
        KsaRcsTorqueControl.Reset();
        StagingDetector.Reset();
        TransferSession.CancelAll();
        AfcConsole.ResetWorldState();
    }
}
