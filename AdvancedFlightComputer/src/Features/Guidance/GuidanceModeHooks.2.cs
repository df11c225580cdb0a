using System;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// One guidance method's code hooks for the panel.
///
/// <para>A field left out keeps the default shown below: no setup card, no diagnostics,
/// no live readout, no stop text.</para>
/// </summary>
internal sealed record GuidanceModeHooks(
    GuidanceModeId Id,
    Func<VehicleAutopilotState, bool> IsLive,
    Func<VehicleAutopilotState, string> PhaseLabel,
    Action<KSA.Vehicle, KSA.Orbit, KSA.IParentBody> Commit,
    Action<KSA.Vehicle> Stop,
    AscentMethodUi AscentSetup = null,
    ModeDiagnostics Diagnostics = null,
    Func<KSA.Vehicle, VehicleAutopilotState, ModeLiveReadout> Readout = null,
    Func<VehicleAutopilotState, (string Label, string Value)> StopText = null);
