using System;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// What one ascent method is to the window, wherever it happens to be running: the switcher's label, whether
/// it can be picked, its one-line plan, its player card, its working numbers and its tuning. Filled in by the
/// slice that owns the method; the window holds a list of these and never names one of them.
/// </summary>
internal sealed record AscentMethodUi(
    GuidanceWindow.AscentMethod Id,
    GuidanceModeId ModeId,
    Action<Vehicle, Orbit, KSA.IParentBody, double, float> DrawPlayer,
    Func<float, FoldPart[]> ExpertParts,
    Action DrawTuning,
    Func<string> PhaseLabel)
{
    /// <summary>The switcher shows the mode's own label.</summary>
    public string Label => GuidanceModes.Of(ModeId)?.MethodLabel ?? ModeId.ToString().ToUpperInvariant();

    /// <summary>Whether the statecraft says this mode can run now; a method that cannot is still listed, dimmed with why.</summary>
    public bool IsAvailable => GuidanceModes.Of(ModeId)?.Available ?? false;

    public string UnavailableReason => GuidanceModes.Of(ModeId)?.UnavailableReason ?? "NEEDS GRAVITY TURN";
}
