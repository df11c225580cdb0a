/*
 * Bundles one guidance mode's callbacks: a live check and phase label read from autopilot state,
 * commit and stop actions on the vehicle, plus optional ascent setup, diagnostics, live readout
 * and stop text.
 */
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal sealed record GuidanceModeHooks(
    GuidanceModeId Id,
    Func<VehicleAutopilotState, bool> IsLive,
    Func<VehicleAutopilotState, string> PhaseLabel,
    Action<Vehicle, Orbit, IParentBody> Commit,
    Action<Vehicle> Stop,
    AscentMethodUi? AscentSetup = null,
    ModeDiagnostics? Diagnostics = null,
    Func<Vehicle, VehicleAutopilotState, ModeLiveReadout>? Readout = null,
    Func<VehicleAutopilotState, (string Primary, string? Secondary)>? StopText = null);
