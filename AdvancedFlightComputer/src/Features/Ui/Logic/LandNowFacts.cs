using AdvancedFlightComputer.Features.Guidance;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Everything the landing line can tell the player about the way and its reason, in one type: the intended way,
/// which solver was chosen, whether the deorbit and the G-FOLD branch fly, and how the descent at the end stands.
/// </summary>
internal readonly record struct LandNowFacts(
    LandWay Way,
    LandSolver Chosen,
    bool HasAir,
    bool DeorbitFlies,
    bool GfoldFlies,
    DescentFacts Descent = default,
    string Body = "");
