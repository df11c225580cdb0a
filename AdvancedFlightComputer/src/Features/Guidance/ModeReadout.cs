using System.Collections.Generic;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// What the window shows about one guidance mode: the activity it runs in, its name and method, its phase, its
/// readiness tone, its remaining time, and the numbers or the phase plan.
/// </summary>
internal readonly record struct ModeReadout(
    CraftActivity Activity,
    string ModeName,
    string Method,
    string Phase,
    ModeTone Tone,
    double TgoSeconds,
    string TgoLabel,
    IReadOnlyList<HeadValue> Numbers,
    string NumbersCard = "",
    bool NumbersHoldOrbit = false,
    IReadOnlyList<string> PhaseList = null,
    PlanWord Word = default,
    bool HeightShown = false,
    bool ImpactShown = false,
    bool PhaseBesideName = false)
{
    public PlanWord Word { get; init; } = Word;

    public bool HeightShown { get; init; } = HeightShown;

    public bool ImpactShown { get; init; } = ImpactShown;

    public bool PhaseBesideName { get; init; } = PhaseBesideName;
}
