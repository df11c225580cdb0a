using System;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// One guidance mode's diagnostic application: its identity and the way it draws its body.
/// </summary>
internal sealed record ModeDiagnostics(GuidanceModeId Id, string Label, Action<Vehicle, float> Draw);
