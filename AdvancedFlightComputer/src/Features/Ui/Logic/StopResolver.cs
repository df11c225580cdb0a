/*
 * Picks the one piece of work a STOP press would end from a live activity snapshot, then words it
 * three ways: a button label, a short upper-case outcome fragment and a full engine sentence.
 * Resolve takes the first live registered mode in stop order. Only when none is live does it fall
 * back to RCS, then the pass queue, then stock auto. The wording methods take the resolved target
 * and the same activity, so a caller should resolve and describe from one snapshot to keep label
 * and sentence in step. For Registered, the words come first from the activity, then from the
 * registry descriptor, then from a generic fallback.
 */

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Which AFC work a STOP ends - the order is not a style choice, it IS the command: a landing
/// carries the FULL boostback under it, so boostback first would cut the return burn under an
/// active landing. Registry-driven (<see cref="GuidanceModes.ByStopOrder"/>): a new mode without
/// a stop target fails the catalog test. The stock fallbacks keep their temporary-work order -
/// RCS and the multi-pass queue are temporary work, STOCK AUTO is the residual claim. Re-evaluated each call (no memory) so STOP names what would
/// end RIGHT NOW even if the craft moved on since the board drew. Acts on live truth, never the
/// page being viewed. Pure: engine/EC truth in, target out.
/// </summary>
internal static class StopResolver
{
    /// <summary>The shared release outcome line: every AFC mode ends and the engine is cut so STOCK AUTO can return.</summary>
    public const string ReleaseOutcome = "Ends every AFC mode and cuts the engine. STOCK AUTO returns.";

    /// <summary>
    /// What RELEASE means when nothing runs: clears the locks and the latched target only, every
    /// actuator keeps what it has. The no-mode commit is ungated, so without this line the CONSOLE
    /// key could label an engine shutdown an idle console would not do.
    /// </summary>
    public const string ReleaseIdleOutcome = "RELEASE clears the guidance state only. The engine is unchanged.";

    /// <summary>
    /// The first live descriptor wins, so registry order alone decides priority, and the stock
    /// checks run only when no registered mode is live. Example: no guidance live, with RcsFlying
    /// and MultiPassActive both true, gives Rcs and never MultiPass. With every flag false the
    /// result is None.
    /// </summary>
    public static StopTarget Resolve(in CraftActivity a)
    {
        foreach (GuidanceModeDescriptor d in GuidanceModes.ByStopOrder)
        {
            if (d.IsLive(a))
            {
                return d.Stop(a);
            }
        }

        if (a.RcsFlying)
        {
            return StopTarget.Rcs;
        }

        if (a.MultiPassActive)
        {
            return StopTarget.MultiPass;
        }

        if (a.StockAutoOnNode)
        {
            return StopTarget.StockAuto;
        }

        return StopTarget.None;
    }

    /// <summary>True for the per-mode stops (a hold index must be repaired for those).</summary>
    public static bool IsGuidance(StopTarget target)
    {
        // Rcs, MultiPass, StockAuto and None return false, and so does any StopTarget value not
        // listed here.
        return target is StopTarget.SixDof or StopTarget.Landing or StopTarget.Hover
            or StopTarget.Boostback or StopTarget.Ascent or StopTarget.LaunchArmed or StopTarget.Registered;
    }

    /// <summary>The registered mode a <see cref="StopTarget.Registered"/> resolution points at, read live from the activity (never latched). Null when resolution would not say Registered.</summary>
    private static GuidanceModeDescriptor RegisteredMode(in CraftActivity a)
    {
        // When RegisteredModeLive is null no lookup happens and null is returned. Callers read it
        // through ?. so a missing mode leads to their fallback text.
        return a.RegisteredModeLive is { } live ? GuidanceModes.Of(live) : null;
    }

    public static string Label(StopTarget target, in CraftActivity a)
    {
        // Only Registered consults the activity: the descriptor's StopLabel wins when non-empty,
        // otherwise the table below gives "STOP GUIDANCE".
        return target == StopTarget.Registered
            ? NonEmpty(RegisteredMode(a)?.StopLabel, Label(target))
            : Label(target);
    }

    /// <summary>A registered text when present, otherwise the given fallback.</summary>
    private static string NonEmpty(string text, string fallback)
    {
        return string.IsNullOrEmpty(text) ? fallback : text;
    }

    public static string Label(StopTarget target)
    {
        // None and any unlisted value map to the empty string, while every other value needs an
        // entry here because BuiltInLabels is built from this table.
        return target switch
        {
            StopTarget.SixDof => "STOP TOUCHDOWN",
            StopTarget.Landing => "STOP LANDING",
            StopTarget.Hover => "STOP HOVER",
            StopTarget.Boostback => "STOP BOOSTBACK",
            StopTarget.Ascent => "STOP ASCENT",
            StopTarget.LaunchArmed => "STOP LAUNCH",
            StopTarget.Rcs => "STOP RCS BURN",
            StopTarget.MultiPass => "STOP PASSES",
            StopTarget.StockAuto => "STOP STOCK AUTO",
            StopTarget.Registered => "STOP GUIDANCE",
            _ => "",
        };
    }

    /// <summary>
    /// The draw's one outcome sentence, derived from the same <see cref="StopPreview"/> the
    /// action carries - the button label, the bottom command line and the secondary row
    /// describe ONE outcome and must never drift apart (pure, unit-tested against
    /// <see cref="OutcomeLine"/>).
    /// </summary>
    public static string OutcomeShort(StopTarget target, in CraftActivity a)
    {
        // Returns a fragment without the prefix; OutcomeLine adds "ON STOP:", and a case that
        // returns empty yields an empty line there too.
        switch (target)
        {
            case StopTarget.LaunchArmed:
                return "NO LAUNCH. ENGINE UNCHANGED.";
            case StopTarget.SixDof:
            case StopTarget.Boostback:
            case StopTarget.Ascent:
                // ControlAcquired is tested first: a loop that never held the engine leaves it
                // unchanged whatever EngineOff says. With control held, an engine already off
                // reads OFF rather than CUT.
                return !a.ControlAcquired ? "ENGINE UNCHANGED"
                    : a.EngineOff ? "ENGINE OFF" : "ENGINE CUT";
            case StopTarget.Landing:
                // Tested before the stock-auto branch, so when LandingAirborne and
                // LandingStockAuto are both true the kept-engine wording wins. EngineOutcome uses
                // the same order, so both texts describe one case.
                if (a.LandingAirborne)
                {
                    return EngineKept(a);
                }

                if (a.LandingStockAuto)
                {
                    return a.EngineOff ? "ENGINE OFF, BURN DELETED" : "ENGINE CUT, BURN DELETED";
                }

                return a.ControlAcquired ? (a.EngineOff ? "ENGINE OFF" : "ENGINE CUT") : "ENGINE UNCHANGED";
            case StopTarget.Hover:
                return EngineKept(a);
            case StopTarget.Rcs:
                return "RCS STOPS. ENGINE UNCHANGED.";
            case StopTarget.MultiPass:
                // The engine clause appears only when stock auto is on a node, which matches the
                // MultiPass sentence in EngineOutcome that cuts the engine in the same case.
                return a.StockAutoOnNode ? "DELETES REMAINING PASSES. ENGINE OFF." : "DELETES REMAINING PASSES";
            case StopTarget.StockAuto:
                return a.LandingStockAuto
                    ? "LANDING ENDS TOO. BURN STAYS."
                    : "ENGINE OFF. BURN STAYS.";
            case StopTarget.Registered:
                // Fallback chain with three levels: the activity's live outcome, then the
                // descriptor's StopOutcome, then "MODE ENDS". An empty string counts as absent at
                // each level.
                return NonEmpty(a.RegisteredStopOutcome, NonEmpty(RegisteredMode(a)?.StopOutcome, "MODE ENDS"));
            default:
                return "";
        }
    }

    /// <summary>
    /// Example: EngineOff false and EnginePercent 62.4 gives "ENGINE 62 %", because F0 rounds to a
    /// whole percent. With no percent reading the text is "ENGINE UNCHANGED".
    /// </summary>
    private static string EngineKept(in CraftActivity a)
    {
        if (a.EngineOff)
        {
            return "ENGINE OFF";
        }

        return a.EnginePercent is { } percent
            ? string.Create(Fmt.Inv, $"ENGINE {percent:F0} %")
            : "ENGINE UNCHANGED";
    }

    /// <summary>The same keep/engine text as a plain sentence (the OUTCOME line style).</summary>
    private static string EngineKeptSentence(in CraftActivity a)
    {
        // Example: a running engine at 62.4 % gives "ENGINE 62 %. MANUAL", and an engine that is
        // off gives the fixed falling-craft sentence.
        return !a.EngineOff
            ? EngineKept(a) + ". MANUAL"
            : "ENGINE OFF. MANUAL. CRAFT FALLS.";
    }

    /// <summary>The held-loop engine words, "ENGINE UNCHANGED." when the loop never held it.</summary>
    private static string EngineHeld(in CraftActivity a)
    {
        // Checks in the same order as the held-loop case of OutcomeShort and ends with a period,
        // so callers can append a further sentence.
        return !a.ControlAcquired ? "ENGINE UNCHANGED." : a.EngineOff ? "ENGINE OFF." : "ENGINE CUT.";
    }

    /// <summary>The one-line outcome sentence - <see cref="Label"/>'s missing "what happens".</summary>
    public static string OutcomeLine(StopTarget target, in CraftActivity a)
    {
        // Example: Rcs gives "ON STOP: RCS STOPS. ENGINE UNCHANGED.", and None gives "" because
        // OnStop passes an empty outcome through as empty.
        return OnStop(OutcomeShort(target, a));
    }

    /// <summary>
    /// The one prefix for every on-STOP sentence. The application wrote <c>"ends " + outcome</c>
    /// where <c>ends</c> reads from the draw's own prose - changing <see cref="OutcomeShort"/>
    /// to a noun phrase would have stranded the separator. Composing here keeps the outcome a
    /// value and the grammar in code. A leading word stays lower case to continue the sentence
    /// (<c>"landing ends too"</c>); an all-caps fragment (<c>"ENGINE CUT."</c>) makes the
    /// sentence start ("ON STOP: ENGINE CUT.").
    /// </summary>
    public static string OnStop(string outcome)
    {
        if (outcome.Length == 0)
        {
            return "";
        }

        // Only an upper-case first letter followed by a lower-case second counts as a leading
        // word. "Landing ends too" becomes "ON STOP: landing ends too", while "ENGINE CUT." and
        // single characters pass unchanged.
        bool leadingWord = outcome.Length > 1 && char.IsUpper(outcome[0]) && char.IsLower(outcome[1]);
        return "ON STOP: " + (leadingWord ? char.ToLowerInvariant(outcome[0]) + outcome[1..] : outcome);
    }

    /// <summary>
    /// The plain sentence naming EXACTLY what the engine does - shown under the held verb so
    /// CONSOLE and LAND give the same answer. "Cuts the engine - THROTTLE makes it adjustable
    /// again." was wrong in both actions (the release never cuts; MANUAL is the stock power
    /// level), and "Stops steering. Nothing was burning." in LAND falsely denied a live
    /// touchdown burst.
    /// </summary>
    public static string EngineOutcome(StopTarget target, in CraftActivity a)
    {
        // Sentence form of the same targets, with branch conditions matching OutcomeShort case by
        // case. None or any unknown value gives "No active mode." rather than empty.
        switch (target)
        {
            case StopTarget.LaunchArmed:
                return "Cancels the launch before liftoff. The engine is unchanged.";
            case StopTarget.Ascent:
                return EngineHeld(a) + " MANUAL.";
            case StopTarget.Boostback:
                // A boostback that holds control reports that steering stops. One that never held
                // control reads MANUAL like ascent.
                return EngineHeld(a)
                    + (a.ControlAcquired ? " AFC stops steering." : " MANUAL.");
            case StopTarget.SixDof:
                // The falling warning is added only when the touchdown loop held control. Without
                // control the sentence ends at MANUAL.
                return EngineHeld(a) + (a.ControlAcquired ? " MANUAL. CRAFT FALLS." : " MANUAL.");
            case StopTarget.Landing:
                if (a.LandingAirborne)
                {
                    return EngineKeptSentence(a);
                }

                if (a.LandingStockAuto)
                {
                    return (a.EngineOff ? "ENGINE OFF." : "ENGINE CUT.")
                        + " AFC removes the burn it created, unless edited.";
                }

                // Without control, Landing gives its own sentence rather than the generic held
                // wording, so the reader knows AFC never took the craft.
                return a.ControlAcquired
                    ? EngineHeld(a) + " MANUAL."
                    : "Engine unchanged. AFC does not hold the craft yet.";
            case StopTarget.Hover:
                return EngineKeptSentence(a);
            case StopTarget.Rcs:
                return "RCS stops. STOCK AUTO does not return. The engine is unchanged.";
            case StopTarget.MultiPass:
                return a.StockAutoOnNode
                    ? "Removes the queued and later passes, ends their STOCK AUTO burn and cuts the engine. Flown burns stay."
                    : "Removes the queued and later passes. Flown burns stay.";
            case StopTarget.StockAuto:
                return a.LandingStockAuto
                    ? "Returns STOCK AUTO to MANUAL, ends the burn and cuts the engine. The landing ends, the burn stays in the plan."
                    : "Returns STOCK AUTO to MANUAL, ends the burn and cuts the engine. The burn stays in the plan.";
            case StopTarget.Registered:
                // Same three-level fallback as the short outcome, ending at "Ends the active
                // mode.".
                return NonEmpty(a.RegisteredStopDetail, NonEmpty(RegisteredMode(a)?.StopDetail, "Ends the active mode."));
            default:
                return "No active mode.";
        }
    }

    /// <summary>
    /// What RELEASE ends right now - shared by the header and the CONSOLE idle row, because
    /// the actuators follow the mode: nothing acquired, nothing latched (an active STOCK AUTO
    /// target is not latched yet) and nothing flying (RCS burst, queued burns) means no mode
    /// ends. Governs only the CONSOLE release - the stock fallback rows (STOCK AUTO / RCS /
    /// PASSES) are never gated, and while any AFC mode holds its lock the commit (and so the
    /// pick) is what unlocks it to end.
    /// </summary>
    public static string ReleaseOutcomeFor(in CraftActivity a)
    {
        // The idle sentence is used only when no guidance is live and control is not acquired;
        // either flag alone selects the full release line. ReleaseWouldAct plays no part in the
        // wording.
        return !a.AnyGuidanceLive && !a.ControlAcquired
            ? ReleaseIdleOutcome
            : ReleaseOutcome;
    }

    public static bool NothingToRelease(in CraftActivity a)
    {
        // True only when all three flags are false. A state with ReleaseWouldAct true therefore
        // still counts as releasable even though ReleaseOutcomeFor gives it the idle sentence.
        return !a.AnyGuidanceLive && !a.ControlAcquired && !a.ReleaseWouldAct;
    }

    /// <summary>
    /// The release row's state labels in registry order - <see cref="ConsoleActions.Release"/>
    /// owns no words (tests pin this array against the registry, so a new stop mode cannot
    /// ship without its idle-row label).
    /// </summary>
    public static readonly string[] BuiltInLabels =
        [.. Enum.GetValues<StopTarget>().Skip(1).Select(Label)];
}
