/*
 * Holds the RETRO BURN machine's fixed wording and registers it through Descriptor, which passes
 * GuidanceModes.Registered two delegates over the path facts. With air, the chain is the single
 * RETRO BURN step and SixDofHere follows. Without air, the chain shows NO PLAN, ENGINE OFF and
 * then IMPACT, and no machine follows. StopText picks the stop confirmation from the stage and
 * from whether control was acquired, and it reports engine facts only.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The RETRO BURN page-engagement machine's own meaning, floated away from the widget layer for direct tests: page name, commit verb and hint, the stop contract per stage, and the fallback registration's declared wording.</summary>
internal static class EntryGuidance
{
    /// <summary>The method chain and TOUCHDOWN's seat name for this machine.</summary>
    public const string MethodLabel = "RETRO BURN";

    /// <summary>The verb the land chase's committed headline carries for this machine.</summary>
    public const string CommitVerb = "RETRO BURN";

    /// <summary>The stop button and banner name.</summary>
    public const string StopLabel = "STOP RETRO BURN";

    /// <summary>Slot in the stop-state sequence offer, after the machines it can follow.</summary>
    public const int StopOrder = 15;

    /// <summary>Phase names, in order.</summary>
    public static readonly string[] Phases = ["START", "GLIDE", "LANDING BURN", "TOUCHDOWN"];

    /// <summary>
    /// Private, so it reaches other code only through Descriptor, as the fallback outcome passed to
    /// Registered.
    /// </summary>
    private const string FallbackOutcome = "ENGINE LIT IN BURN, ELSE CUT";

    /// <summary>
    /// The fallback detail's two cases match StopText's answers for the burn and the glide once
    /// control is held.
    /// </summary>
    private const string FallbackDetail
        = "Ends RETRO BURN. In the landing burn the engine stays lit. In the glide it is cut.";

    /// <summary>What the page does, in full sentences.</summary>
    public const string CommitHint
        = "Flies the glide with the engine off and lights it at the planned ignition. TOUCHDOWN flies the last seconds of the burn once its standby plan is ready. A lit engine goes off at start. Without air it gets no plan and holds the engine off.";

    /// <summary>The inert state one-liner's no-air sentence.</summary>
    public const string NoAirText = "NO AIR: NO PLAN, ENGINE OFF. STOP, THEN USE TOUCHDOWN.";

    /// <summary>The machine's registration: page, names, phases, stop wording, chain steps and the machine that follows.</summary>
    public static GuidanceModeDescriptor Descriptor()
        => GuidanceModes.Registered(GuidanceModeId.EntryHere,
                                    ConsolePage.Land,
                                    MethodLabel,
                                    StopOrder,
                                    Phases,
                                    CommitVerb,
                                    StopLabel,
                                    FallbackOutcome,
                                    FallbackDetail,
                                    CommitVerb,
                                    f => f.HasAir
                                             ? [new ChainStep(CommitVerb)]
                                             : [
                                                   new ChainStep("NO PLAN, ENGINE OFF", false, false, true),
                                                   new ChainStep("IMPACT", false, true),
                                               ],
                                    f => f.HasAir ? GuidanceModeId.SixDofHere : null);

    /// <summary>The stop confirmation for the machine's stage: engine facts only, never an observed propellant level.</summary>
    public static (string State, string Detail) StopText(EntryStage stage, bool controlAcquired)
    {
        // Requested is checked before control, so a request that never started reads NOTHING
        // STARTED whatever controlAcquired says.
        if (stage == EntryStage.Requested)
        {
            return ("NOTHING STARTED, ENGINE UNCHANGED",
                    "Cancels the RETRO BURN request before it starts. The engine is not touched.");
        }

        // Past the request but without control, the stage does not matter: nothing was steered, so
        // the engine is reported as untouched.
        if (!controlAcquired)
        {
            return ("ENGINE UNCHANGED",
                    "Ends RETRO BURN. It holds no control yet. The engine is not touched.");
        }

        // With control held, only the Burn stage reports a lit engine. Every other stage, the
        // glide among them, reports the engine off.
        return stage switch
               {
                   EntryStage.Burn => ("ENGINE LIT", "Engine stays lit at the last throttle. AFC stops steering."),
                   // Stopping the steering never cuts a lit engine's throttle, and a glide at zero throttle is off.
                   _ => ("ENGINE OFF", "Engine stays off. AFC stops steering."),
               };
    }
}
