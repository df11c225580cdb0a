using System.Collections.Generic;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance
{
    /// <summary>
    /// A guidance mode's diagnostics: the mode it belongs to, the label it is
    /// shown under, and the drawing of its panel for a vehicle.
    /// </summary>
    internal sealed record ModeDiagnostics(
            GuidanceModeId Id,
            string Label,
            System.Action<Vehicle, float> Draw);

    /// <summary>Where the active scheme puts its answer right now: a number of
    /// seconds with its label, the numbers shown in the head, and the word the
    /// plan shows. <paramref name="Waiting"/> says the scheme is running but has
    /// nothing to show yet.</summary>
    internal readonly record struct ModeLiveReadout(
        double Seconds,
        string SecondsLabel,
        IReadOnlyList<HeadValue> Numbers,
        bool Waiting,
        PlanWord Word = default,
        bool HeightShown = false,
        bool ImpactShown = false);

}
