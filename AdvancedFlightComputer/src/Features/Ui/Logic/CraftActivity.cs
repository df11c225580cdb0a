/*
 * Holds one snapshot of which flight programs are active, as init-only flags plus engine readback
 * and the registered mode, and derives summary answers from those flags on every read. Because the
 * derived properties are computed rather than stored, they cannot drift from the flags they
 * summarise. Being a record struct, two snapshots compare field by field. For example,
 * AscentRunning plus HoldsNoControl makes both PilotHolds and AnyLive true.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// What is computing on the craft right now — the consolidated answer the
/// window builds once per frame from its controllers, so observers can poll
/// the craft without stitching it together from scattered controller reads.
/// Every part below is already computed elsewhere; this adds no rule, only a
/// total over them. "Computing" deliberately includes the multi-pass
/// re-evaluations and the RCS controllers: none of them command the main
/// engines, but each of them is also what the pilot means by "what is the
/// computer doing".
/// </summary>
internal readonly record struct CraftActivity
{
    // Ascent owns: rolling to azimuth, gravity turn, staging.
    public bool AscentRunning { get; init; }
    /// <summary>
    /// LaunchArmed and ConvexLaunchPending count toward AnyGuidanceLive, and through it AnyLive,
    /// but not toward LandingFlies.
    /// </summary>
    public bool LaunchArmed { get; init; }
    public bool ConvexLaunchPending { get; init; }

    // Descent owns: the boostback steer, the chain, the landing.
    public bool BoostbackLive { get; init; }
    /// <summary>
    /// BoostbackPending counts exactly like BoostbackLive in both LandingFlies and AnyGuidanceLive,
    /// so a boostback that is waiting to start already reads as live guidance.
    /// </summary>
    public bool BoostbackPending { get; init; }
    /// <summary>
    /// DescentLive alone yields DeorbitChainLive only while LandingMachineLive and HoverLive are
    /// both false. If either of them is set, the chain reads as over, even though DescentLive still
    /// feeds LandingFlies.
    /// </summary>
    public bool DescentLive { get; init; }
    public bool LandingMachineLive { get; init; }
    /// <summary>
    /// TerminalBurnActive, like LandingAirborne, feeds none of the derived properties. It is
    /// carried for observers to read directly.
    /// </summary>
    public bool TerminalBurnActive { get; init; }
    /// <summary>
    /// HoverLive enters LandingFlies and suppresses DeorbitChainLive, but it is not part of
    /// AnyGuidanceLive.
    /// </summary>
    public bool HoverLive { get; init; }
    /// <summary>
    /// SixDofEngaged counts in both LandingFlies and AnyGuidanceLive, independently of the descent
    /// flags.
    /// </summary>
    public bool SixDofEngaged { get; init; }
    public bool LandingAirborne { get; init; }

    // Whether anything has control of the craft at all.
    public bool ControlAcquired { get; init; }

    // Whether the live guidance holds no control of the craft.
    public bool HoldsNoControl { get; init; }

    // Engine readback, so "Off" and the throttle are grounded rather than
    // reconstructed.
    public bool EngineOff { get; init; }
    /// <summary>
    /// EnginePercent is nullable and feeds no derived property here.
    /// </summary>
    public double? EnginePercent { get; init; }

    // The landing is flown by stock auto rather than by our own controller.
    public bool LandingStockAuto { get; init; }

    // Multi-pass controllers re-evaluating.
    public bool MultiPassActive { get; init; }

    // RCS controllers flying the craft.
    public bool RcsFlying { get; init; }

    // The raw stock-auto observation, whether or not our autopilot is up.
    public bool StockAutoOnNode { get; init; }

    // Whether pressing L right now would act — false exactly when nothing of
    // ours would be torn down.
    public bool ReleaseWouldAct { get; init; }

    // The guidance mode registered against the craft's current segment, if
    // any.
    public GuidanceModeId? RegisteredModeLive { get; init; }

    // The stop outcome for the registered mode, once it is known.
    public string? RegisteredStopOutcome { get; init; }

    // The registered mode's stop clause.
    public string? RegisteredStopDetail { get; init; }

    // The chain proper: the descent guidance riding the loop without its own
    // terminal, i.e. phases that still hand off.
    public bool DeorbitChainLive =>
        DescentLive && !LandingMachineLive && !HoverLive;

    // Any part of the boostback, descent, hover or terminal engagement is
    // flying, or a mode is registered for the craft.
    public bool LandingFlies =>
        BoostbackLive || BoostbackPending || DescentLive || HoverLive
        || SixDofEngaged
        || RegisteredModeLive is not null;

    // Any mode drives commands: ascent, boostback, descent, the terminal
    // 6-DOF engagement, or a mode registered for the craft.
    public bool AnyGuidanceLive =>
        AscentRunning || LaunchArmed || ConvexLaunchPending
        || BoostbackLive || BoostbackPending || DescentLive
        || SixDofEngaged
        || RegisteredModeLive is not null;

    // A guidance mode is live but holds no control of the craft, so the
    // pilot still holds it.
    public bool PilotHolds =>
        AnyGuidanceLive && HoldsNoControl;

    // Anything at all is doing flight software's work over the craft — what
    // the window shows "OFF" against.
    public bool AnyLive =>
        AnyGuidanceLive || MultiPassActive || RcsFlying;
}
