using System.Collections.Generic;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// What one method's panel line comes from. <paramref name="Seconds"/> is the time shown;
/// <paramref name="SecondsLabel"/> is what that time is called there;
/// <paramref name="Numbers"/> are the values shown with it.
/// <paramref name="Waiting"/> is set when the numbers are the last good ones, held rather
/// than dropped.
/// </summary>
internal readonly record struct ModeLiveReadout(
    double Seconds,
    string SecondsLabel,
    IReadOnlyList<HeadValue> Numbers,
    bool Waiting,
    PlanWord Word = default,
    bool HeightShown = false,
    bool ImpactShown = false);
