/*
 * Holds the ORBITAL ENTRY machine's fixed wording and registers it through Descriptor. Descriptor
 * passes GuidanceModes.Registered the Steps and Next method groups, so the chain and the following
 * machine are worked out from each PathFacts. Steps and Next read the same facts: the landing way,
 * whether the craft can land, Flip and Chutes. StopText maps each stage to its stop confirmation.
 * Requested and Sweeping get their own texts, BELLYFLOP gets its own detail, and every other stage
 * reads ATTITUDE FREE. No stage's stop touches the engine.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The ORBITAL ENTRY page-engagement machine's own meaning, floated away from the widget layer for direct tests: page name, commit verb and hint, the stop contract per stage, and the registration the chase offers.</summary>
internal static class OrbitalEntryGuidance
{
    /// <summary>The method chain and TOUCHDOWN's seat name for this machine.</summary>
    public const string MethodLabel = "ORBITAL ENTRY";

    /// <summary>The verb the land chase's committed headline carries for this machine.</summary>
    public const string CommitVerb = "ORBITAL ENTRY";

    /// <summary>The stop button and banner name.</summary>
    public const string StopLabel = "STOP ORBITAL ENTRY";

    /// <summary>Slot in the stop-state sequence offer, after the machines it can follow.</summary>
    public const int StopOrder = 35;

    /// <summary>Phase names, in order.</summary>
    public static readonly string[] Phases = ["SWEEP", "ENTRY", "HOLD", "BELLYFLOP"];

    /// <summary>What the page does, in full sentences.</summary>
    public const string CommitHint
        = "Measures the craft belly first, then flies the entry to the hand-over at HAND-OVER MACH, banking to hold "
          + "the planned drag and turning towards the site with roll reversals. With BELLYFLOP on, bellyflop falls "
          + "onto the site from there. Starts from orbit or from the air, with the engine off. Engaged already past "
          + "the hand-over (a fall in the low air), it skips the entry and starts at BELLYFLOP, holding the attitude "
          + "it has until bellyflop's first plan.";

    /// <summary>The inert state one-liner's no-air sentence.</summary>
    public const string NoAirText = "NO AIR ON THIS BODY. ORBITAL ENTRY NEEDS AN ATMOSPHERE.";

    /// <summary>The machine's registration: page, names, phases, stop wording, chain steps and the machine that follows.</summary>
    public static GuidanceModeDescriptor Descriptor()
        => GuidanceModes.Registered(GuidanceModeId.OrbitalEntry,
                                    ConsolePage.Land,
                                    MethodLabel,
                                    StopOrder,
                                    Phases,
                                    CommitVerb,
                                    StopLabel,
                                    "ENGINE UNCHANGED",
                                    "Ends orbital entry guidance. AFC stops steering. The engine is not touched.",
                                    CommitVerb,
                                    Steps,
                                    Next);

    /// <summary>The chain steps this machine flies for the path's facts.</summary>
    private static ChainStep[] Steps(PathFacts f)
    {
        // The FromHere and Glide ways skip the entry itself, so their chain is BELLYFLOP alone.
        // This check comes before CanLand, so even a craft that cannot land shows that single step
        // there. For these ways Next returns Bellyflop when the craft can land and null when it
        // cannot.
        if (f.Way is LandWay.FromHere or LandWay.Glide)
        {
            return [new ChainStep("BELLYFLOP")];
        }

        // The remaining ways start from orbit or the air. When the craft cannot land, the entry
        // step is followed by a fallback ending instead of a landing, and Next returns null.
        if (!f.CanLand)
        {
            // Chutes matters only here. With chutes the entry ends in PARACHUTES; without them
            // HOLD and then YOU FLY follow the entry.
            return f.Chutes
                       ? [new ChainStep(CommitVerb), new ChainStep("PARACHUTES")]
                       : [new ChainStep(CommitVerb), new ChainStep("HOLD"), new ChainStep("YOU FLY", false, false, true)];
        }

        // A craft that can land gets a BELLYFLOP step after the entry only with Flip, and then
        // Next returns Bellyflop. Without Flip the chain is the entry alone, and Next returns
        // FlipLandingHere to follow it.
        return f.Flip
                   ? [new ChainStep(CommitVerb), new ChainStep("BELLYFLOP")]
                   : [new ChainStep(CommitVerb)];
    }

    /// <summary>The machine that follows: none when the craft cannot land, BELLYFLOP with flip or from here or a glide, the flip landing otherwise.</summary>
    private static GuidanceModeId? Next(PathFacts f)
        => !f.CanLand
               ? null
               : f.Flip || f.Way is LandWay.FromHere or LandWay.Glide
                   ? GuidanceModeId.Bellyflop
                   : GuidanceModeId.FlipLandingHere;

    /// <summary>The stop confirmation for the machine's stage: engine facts only, never an observed propellant level.</summary>
    public static (string State, string Detail) StopText(OrbitalEntryStage stage) => stage switch
                                                                                    {
                                                                                        OrbitalEntryStage.Requested
                                                                                            => ("NOTHING STARTED",
                                                                                                "Cancels the "
                                                                                                + CommitVerb
                                                                                                + " request before "
                                                                                                + "it starts."),
                                                                                        OrbitalEntryStage.Sweeping
                                                                                            => ("NOTHING FLOWN YET",
                                                                                                "Ends orbital entry "
                                                                                                + "guidance while it "
                                                                                                + "measures the craft. "
                                                                                                + "AFC stops steering."),
                                                                                        OrbitalEntryStage.Bellyflop
                                                                                            => ("ATTITUDE FREE",
                                                                                                "Ends BELLYFLOP. AFC "
                                                                                                + "stops steering and "
                                                                                                + "the craft falls as "
                                                                                                + "it is."),
                                                                                        _
                                                                                            => ("ATTITUDE FREE",
                                                                                                "Ends orbital entry "
                                                                                                + "guidance. AFC stops "
                                                                                                + "steering. The "
                                                                                                + "engine is not "
                                                                                                + "touched.") };
}
