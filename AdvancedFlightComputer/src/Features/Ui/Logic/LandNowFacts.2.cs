namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Everything the "Land now" panel needs to know about a descent, read in one pass.
///
/// Holding one value rather than re-reading at each call site is what makes the panel say the
/// same thing wherever it is shown.
///
/// The <see cref="DeorbitFlies"/> and <see cref="GfoldFlies"/> flags are kept beside the way
/// rather than derived from it.
/// </summary>
internal readonly record struct LandNowFacts(
    LandWay Way,
    LandSolver Chosen,
    bool HasAir,
    bool DeorbitFlies,
    bool GfoldFlies,
    DescentFacts Descent = default,
    string Body = "");
