/*
 * The AUTOSTAGE switch of one craft as the console draws it, and the note that says AFC stages the
 * craft itself while its guidance flies it with AFC MAY USE ENGINES on.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AutoStage;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>
    /// Draws the craft's AUTOSTAGE switch under <paramref name="label"/>, with
    /// <paramref name="help"/> as its card. Under it goes <paramref name="dormant"/> when not empty,
    /// else the guidance note (<see cref="AutoStageGuidanceNote"/>).
    /// </summary>
    internal static void DrawAutoStageRow(Vehicle? vehicle, bool anyGuidanceLive, string label, string dormant,
        bool stockChip, string help)
    {
        if (vehicle is null) return;

        bool armed = StagingDetector.IsArmed(vehicle);
        if (ConsoleUi.CheckboxRow(label, "AfcAutoStage", ref armed, help, stockChip))
            StagingDetector.Arm(vehicle, armed);

        string note = dormant.Length > 0 ? dormant : AutoStageGuidanceNote(vehicle, anyGuidanceLive);
        if (note.Length > 0) ConsoleUi.MutedWrapped(note);
    }

    /// <summary>
    /// The note for a craft that AFC's guidance holds with AFC MAY USE ENGINES on (AFC lights,
    /// throttles and stages its engines then); "" otherwise.
    /// </summary>
    internal static string AutoStageGuidanceNote(Vehicle? vehicle, bool anyGuidanceLive)
    {
        if (vehicle is null || !anyGuidanceLive) return "";
        if (VehicleControlOwnership.HolderOf(vehicle) != ControlClaimant.Guidance) return "";
        return VehicleAutopilotState.For(vehicle).AutoStage
            ? "AFC stages this craft while its guidance flies it."
            : "";
    }
}
