/*
 * Names the cause recorded when a landing target resolves to a source, so callers and displays can
 * tell the triggers apart.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>Why <see cref="AdvancedFlightComputer.Features.Guidance.LandingGuidanceController.SetTarget" /> resolved to a source.</summary>
internal enum HandoverReason
{
    /// <summary>
    /// None is the zero default and means no handover reason applies.
    /// </summary>
    None,
    /// <summary>The geometric catch window is about to close or the retreat forecast turned away.</summary>
    TurnAway,
    /// <summary>Never-committed mode saw the computer light; the controller owns ignition again.</summary>
    Ignition,
    /// <summary>Remaining ground range at current forward speed fell to the tail, terrain included.</summary>
    Impact,
    /// <summary>The controlled geometry finishes the catch but with insufficient horizontal recovery margin.</summary>
    CatchMargin,
    /// <summary>The ignition deadline (ignition less the controller's lead) came first.</summary>
    BeforeIgnition,
    /// <summary>The mode-end deadline (mode end less the impact lead) came first.</summary>
    BeforeImpact,
}
