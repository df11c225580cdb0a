/*
 * The GNC switches of one craft, drawn in the console's drawer: AFC MAY STEER and AFC MAY USE
 * ENGINES. Turning AFC MAY STEER off while AFC guidance holds the craft ends that guidance.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>
    /// Draws the craft's GNC switches; <paramref name="note"/> (when not empty) is shown under them.
    /// </summary>
    internal static void DrawCraftSwitches(Vehicle? vehicle, bool anyGuidanceLive, string note)
    {
        if (vehicle is null) return;
        VehicleAutopilotState state = VehicleAutopilotState.For(vehicle);
        BoolSpec steerSpec = GuidanceSettingSpecs.Engage;
        BoolSpec enginesSpec = GuidanceSettingSpecs.AutoStage;

        bool steer = state.Engage;
        if (ConsoleUi.CheckboxRow(steerSpec.Label, "AfcCraftEngage", ref steer, steerSpec.Help))
        {
            state.Engage = steer;
            // "Off ends a mode that holds it."
            if (!steer && anyGuidanceLive && VehicleControlOwnership.HolderOf(vehicle) == ControlClaimant.Guidance)
                ReleaseGuidance(vehicle);
        }

        bool engines = state.AutoStage;
        if (ConsoleUi.CheckboxRow(enginesSpec.Label, "AfcCraftAutoStage", ref engines, enginesSpec.Help))
            state.AutoStage = engines;

        if (note.Length > 0) ConsoleUi.MutedWrapped(note);
    }
}
