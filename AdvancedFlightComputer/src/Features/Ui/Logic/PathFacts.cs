using AdvancedFlightComputer.Features.Guidance;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The facts the path line needs before it is asked. None of them are derived here, every value is handed in.
/// </summary>
internal readonly record struct PathFacts(
    LandWay Way,
    bool HasAir,
    bool CanLand = true,
    bool Chutes = false,
    bool Flip = true,
    bool HoverFlies = true,
    CraftSituation Where = CraftSituation.Unknown,
    bool BelowBrakingStart = false,
    bool GfoldFlies = false,
    bool BrakingOnly = false);
