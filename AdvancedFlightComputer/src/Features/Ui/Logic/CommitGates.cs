/*
 * The facts a commit button is gated on besides the craft's activity: where the craft is, the body's
 * air, the target, the chosen launch and landing methods, the hover and site notes, and the page's own
 * fact that can stand in for the verb fit. The guidance window gathers them once per frame; the page may
 * replace the page fact before CommitResolver reads them.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>What the commit resolver and the situation verbs check a guidance mode against.</summary>
/// <param name="HasTarget">A target is set, so the launch arms for it rather than launching at once.</param>
/// <param name="LandingSwitchesOff">A guidance switch a landing needs is off.</param>
/// <param name="DeorbitRefusal">The landing setting out of range, or "" when the deorbit settings hold.</param>
/// <param name="GravityTurnRefusal">Why the gravity turn launch cannot be used, or "".</param>
/// <param name="BackupChosen">The backup launch method is chosen.</param>
/// <param name="PlansFirst">The launch must solve its plan before it can fly.</param>
/// <param name="GfoldChosen">G-FOLD is the chosen landing solver.</param>
/// <param name="Where">The craft's situation.</param>
/// <param name="HasAir">The body has an atmosphere.</param>
/// <param name="BelowBrakingStart">The craft is already below the deorbit's braking start.</param>
/// <param name="HoverTwrBelowOne">The engines cannot hold the craft's weight.</param>
/// <param name="HoverProblem">Why a hover cannot start here, or "".</param>
/// <param name="NoSiteNote">The line shown while no landing site is chosen, or "".</param>
/// <param name="FarSiteNote">The line shown while the site is out of reach from here, or "".</param>
/// <param name="PageFact">The page's own line in place of the verb fit, or "".</param>
/// <param name="PageFactNext">The page the page fact points to.</param>
/// <param name="PageFactSolver">The landing solver the page fact points to.</param>
/// <param name="PageFactCalm">The page fact is switchable without an announcement.</param>
/// <param name="NoStageHome">No stage of the craft can fly home.</param>
/// <param name="DeorbitOnly">The landing plan is a deorbit from a parking orbit only.</param>
internal record struct CommitGates(
    bool HasTarget,
    bool LandingSwitchesOff,
    string DeorbitRefusal,
    string GravityTurnRefusal,
    bool BackupChosen,
    bool PlansFirst,
    bool GfoldChosen,
    CraftSituation Where,
    bool HasAir,
    bool BelowBrakingStart,
    bool HoverTwrBelowOne,
    string HoverProblem,
    string NoSiteNote,
    string FarSiteNote,
    string PageFact,
    ConsolePage? PageFactNext,
    LandSolver? PageFactSolver,
    bool PageFactCalm,
    bool NoStageHome,
    bool DeorbitOnly);
