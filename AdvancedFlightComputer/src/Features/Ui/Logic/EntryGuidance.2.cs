using AdvancedFlightComputer.Features.Ui.Guidance;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Texts for entry guidance on the LAND page.
/// </summary>
internal static class EntryGuidance
{
    /// <summary>Method button. It never changes — the method is one thing, only the signs next to it change.</summary>
    public const string MethodLabel = "ENTRY GUIDANCE";

    /// <summary>What starting does, on the ground.</summary>
    public const string CommitVerb = "ENTRY";

    /// <summary>Stop button.</summary>
    public const string StopLabel = "STOP ENTRY";

    /// <summary>Where it sits in the active list.</summary>
    public const int StopOrder = 15;

    const string FallbackOutcome = "ENGINE LIT IN BURN, ELSE CUT";

    const string FallbackDetail = "Ends entry guidance. In the landing burn the engine stays lit. In the glide it is cut.";

    /// <summary>What ENTRY GUIDANCE does, the one description the button shows.</summary>
    public const string CommitHint =
        "Flies the glide with the engine off and lights it at the planned ignition. With TOUCHDOWN FOR BURN END on, TOUCHDOWN flies the last seconds of the burn once its standby plan is ready. A lit engine goes off at start. Without air it gets no plan and holds the engine off.";

    /// <summary>Shown on the LAND tab when the craft has no air pressure over the pad.</summary>
    public const string NoAirText = "NO AIR: NO PLAN, ENGINE OFF. STOP, THEN USE TOUCHDOWN OR G-FOLD.";

    /// <summary>The registered entry guidance method, with <see cref="FallbackOutcome"/>/<see cref="FallbackDetail"/> as its fallback stop texts.</summary>
    public static GuidanceModeDescriptor Descriptor() =>
        GuidanceModes.Registered(
            GuidanceModeId.EntryHere, ConsolePage.Land, MethodLabel, StopOrder,
            Phases, CommitVerb, StopLabel,
            FallbackOutcome, FallbackDetail, MethodLabel);

    /// <summary>
    /// STOP ENTRY button text and detail for the current stage. The outcome line carries the state; the detail is why.
    /// </summary>
    public static (string Text, string Detail) StopText(EntryStage stage, bool controlAcquired)
    {
        if (stage == EntryStage.Requested) return ("NOTHING STARTED, ENGINE UNCHANGED", "Cancels the entry guidance request before it starts. The engine is not touched.");
        if (!controlAcquired) return ("ENGINE UNCHANGED", "Ends entry guidance. It holds no control yet. The engine is not touched.");
        if (stage != EntryStage.Burn) return ("ENGINE OFF", "Engine stays off. AFC stops steering.");
        return ("ENGINE LIT", "Engine stays lit at the last throttle. AFC stops steering.");
    }

    /// <summary>Phase names in order — START, GLIDE, LANDING BURN, TOUCHDOWN.</summary>
    public static readonly string[] Phases = ["START", "GLIDE", "LANDING BURN", "TOUCHDOWN"];
}
