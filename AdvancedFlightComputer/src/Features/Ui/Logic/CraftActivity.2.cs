using AdvancedFlightComputer.Features.Guidance;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// What the craft is actually doing, as one snapshot a caller can read without
/// rebuilding the gathering. Two readers need exactly this: the control surface,
/// which opens a pane on the craft's own activity, and the cut after it, which
/// lets the abort key down into the modes while one is flying. Both read the
/// same handful of answers here, so the two cannot disagree.
internal readonly record struct CraftActivity
{
    /// The ascent math is running.
    public bool AscentRunning { get; init; }

    /// A launch is armed and waiting on its threshold.
    public bool LaunchArmed { get; init; }

    /// A convex or pinned landing is waiting to commit its burn.
    public bool ConvexLaunchPending { get; init; }

    /// A boostback burn is live.
    public bool BoostbackLive { get; init; }

    /// The descent predictor is live, or stock auto is flying.
    public bool DescentLive { get; init; }

    /// A landing machine is running: gravity turn, a multi-pass, or free.
    public bool LandingMachineLive { get; init; }

    /// The terminal burn is actually firing, not merely predicted.
    public bool TerminalBurnActive { get; init; }

    /// A centre pass is holding.
    public bool HoverLive { get; init; }

    /// ADCS is holding an engagement direction.
    public bool SixDofEngaged { get; init; }

    /// The airborne half of the landing flies, holding or recovering.
    public bool LandingAirborne { get; init; }

    /// The flight computer holds control, and something stands under it.
    public bool ControlAcquired { get; init; }

    /// The computer holds control with nothing standing behind it: the mode is
    /// gone and the vehicle would coast.
    public bool HoldsNoControl { get; init; }

    /// No engine is producing.
    public bool EngineOff { get; init; }

    /// Engine output. Null when telemetry has no reading.
    public double? EnginePercent { get; init; }

    /// Stock auto-pilot on the node, or armed within reach of it.
    public bool LandingStockAuto { get; init; }

    /// A multi-pass descent is in flight.
    public bool MultiPassActive { get; init; }

    public bool RcsFlying { get; init; }

    public bool StockAutoOnNode { get; init; }

    public bool ReleaseWouldAct { get; init; }

    public GuidanceModeId? RegisteredModeLive { get; init; }

    public string? RegisteredStopOutcome { get; init; }

    public string? RegisteredStopDetail { get; init; }

    /// The deorbit corridor and nothing else: descent predicting, and neither a
    /// machine nor a hover in use. This is the state the manual-countdown
    /// timeout is reserved for, and the one it must leave alone.
    public bool DeorbitChainLive => DescentLive && !LandingMachineLive && !HoverLive;

    /// The landing flies something: a boostback, a descent, a hover, ADCS, or a
    /// registered guidance mode.
    public bool LandingFlies =>
        BoostbackLive || DescentLive || HoverLive || SixDofEngaged ||
        RegisteredModeLive is not null;

    /// Anything flying from a registered mode. Control steering runs on top of
    /// these rather than alongside, so it folds the same way.
    public bool AnyGuidanceLive =>
        AscentRunning || LaunchArmed || ConvexLaunchPending ||
        BoostbackLive || DescentLive || SixDofEngaged ||
        RegisteredModeLive is not null;

    /// Guidance is live while the computer holds control with nothing behind it.
    public bool PilotHolds => AnyGuidanceLive && HoldsNoControl;

    /// The whole answer to "is there anything to give the controls back from":
    /// any guidance, a multi-pass descent, or RCS flying. The last two are
    /// deliberately not in AnyGuidanceLive.
    public bool AnyLive => AnyGuidanceLive || MultiPassActive || RcsFlying;
}
