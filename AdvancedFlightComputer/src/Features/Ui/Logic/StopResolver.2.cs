using System;
using System.Linq;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>Which mode the stop buttons hit, label and describe.</summary>
internal static class StopResolver
{
    /// <summary>RELEASE's outcome while some guidance runs or control is held.</summary>
    public const string ReleaseOutcome =
        "Ends every AFC mode and cuts the engine. STOCK AUTO returns.";

    /// <summary>RELEASE's outcome on an idle craft.</summary>
    public const string ReleaseIdleOutcome = "RELEASE clears the guidance state only. The engine is unchanged.";

    /// <summary>
    /// The single stop target precedence for every stop surface: the guidance modes in the catalog's
    /// stop order first, then RCS, multi-pass and stock auto.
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

        return a.StockAutoOnNode ? StopTarget.StockAuto : StopTarget.None;
    }

    /// <summary>Whether the guidance layer owns the craft RIGHT NOW.</summary>
    public static bool IsGuidance(StopTarget target)
        => target is StopTarget.SixDof or StopTarget.Landing or StopTarget.Hover or StopTarget.Boostback
            or StopTarget.Ascent or StopTarget.LaunchArmed or StopTarget.Registered;

    /// <summary>The registered mode's descriptor currently live, or null when none.</summary>
    private static GuidanceModeDescriptor? RegisteredMode(in CraftActivity a)
        => a.RegisteredModeLive is { } id ? GuidanceModes.Of(id) : null;

    /// <summary>The button's caption, shown whole.</summary>
    public static string Label(StopTarget target, in CraftActivity a) =>
        target == StopTarget.Registered
            ? NonEmpty(RegisteredMode(in a)?.StopLabel, Label(target))
            : Label(target);

    private static string NonEmpty(string? text, string fallback)
        => string.IsNullOrEmpty(text) ? fallback : text;

    /// <summary>The built-in caption of each stop target.</summary>
    public static string Label(StopTarget target) => target switch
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

    /// <summary>The short confirmation on the stop chip: what the stop does to the engine and the
    /// plan.</summary>
    public static string OutcomeShort(StopTarget target, in CraftActivity a) => target switch
    {
        StopTarget.LaunchArmed => "NO LAUNCH. ENGINE UNCHANGED.",
        StopTarget.SixDof or StopTarget.Boostback or StopTarget.Ascent
            => !a.ControlAcquired ? "ENGINE UNCHANGED" : a.EngineOff ? "ENGINE OFF" : "ENGINE CUT",

        StopTarget.Landing => a.LandingAirborne ? EngineKept(in a)
            : a.LandingStockAuto
                ? a.EngineOff ? "ENGINE OFF, BURN DELETED" : "ENGINE CUT, BURN DELETED"
                : a.ControlAcquired ? a.EngineOff ? "ENGINE OFF" : "ENGINE CUT" : "ENGINE UNCHANGED",
        StopTarget.Hover => EngineKept(in a),

        StopTarget.Rcs => "RCS STOPS. ENGINE UNCHANGED.",
        StopTarget.MultiPass => a.StockAutoOnNode ? "DELETES REMAINING PASSES. ENGINE OFF." : "DELETES REMAINING PASSES",
        StopTarget.StockAuto => a.LandingStockAuto ? "LANDING ENDS TOO. BURN STAYS." : "ENGINE OFF. BURN STAYS.",
        StopTarget.Registered
            => NonEmpty(a.RegisteredStopOutcome, NonEmpty(RegisteredMode(in a)?.StopOutcome, "MODE ENDS")),
        _ => "",
    };

    /// <summary>The engine reads exactly as kept: a number that is not known is not shown.</summary>
    private static string EngineKept(in CraftActivity a) => a.EngineOff
        ? "ENGINE OFF"
        : a.EnginePercent is { } throttle
            ? string.Create(Fmt.Inv, $"ENGINE {throttle:F0} %") : "ENGINE UNCHANGED";

    /// <summary>Mid-sentence form of <see cref="EngineKept"/>, for the outcome note's LAST sentence.</summary>
    private static string EngineKeptSentence(in CraftActivity a)
        => !a.EngineOff ? EngineKept(in a) + ". MANUAL" : "ENGINE OFF. MANUAL. CRAFT FALLS.";

    private static string EngineHeld(in CraftActivity a)
        => !a.ControlAcquired ? "ENGINE UNCHANGED." : !a.EngineOff ? "ENGINE CUT." : "ENGINE OFF.";

    /// <summary>The single outcome line every confirmation and action line speaks:
    /// <see cref="OnStop"/> around <see cref="OutcomeShort"/>.</summary>
    public static string OutcomeLine(StopTarget target, in CraftActivity a)
        => OnStop(OutcomeShort(target, in a));

    /// <summary>Puts "ON STOP: " ahead of an outcome, lowering its first letter when the outcome is
    /// written as a sentence (a capital followed by a small letter). Empty outcome returns empty.</summary>
    public static string OnStop(string outcome)
    {
        if (outcome.Length == 0)
        {
            return "";
        }

        var visiblyUpper = outcome.Length > 1 && char.IsUpper(outcome[0]) && char.IsLower(outcome[1]);
        return "ON STOP: " + (visiblyUpper
            ? char.ToLowerInvariant(outcome[0]) + outcome[1..]
            : outcome);
    }

    /// <summary>The fuller consequence for the engine readout.</summary>
    public static string EngineOutcome(StopTarget target, in CraftActivity a) => target switch
    {
        StopTarget.LaunchArmed => "Cancels the launch before liftoff. The engine is unchanged.",
        StopTarget.Ascent => EngineHeld(in a) + " MANUAL.",
        StopTarget.Boostback => EngineHeld(in a) + (a.ControlAcquired ? " AFC stops steering." : " MANUAL."),
        StopTarget.SixDof => EngineHeld(in a) + (a.ControlAcquired ? " MANUAL. CRAFT FALLS." : " MANUAL."),

        StopTarget.Landing => a.LandingAirborne ? EngineKeptSentence(in a) : a.LandingStockAuto
            ? (a.EngineOff ? "ENGINE OFF." : "ENGINE CUT.") + " AFC removes the burn it created, unless edited."
            : a.ControlAcquired ? EngineHeld(in a) + " MANUAL." : "Engine unchanged. AFC does not hold the craft yet.",
        StopTarget.Hover => EngineKeptSentence(in a),

        StopTarget.Rcs => "RCS stops. STOCK AUTO does not return. The engine is unchanged.",
        StopTarget.MultiPass => a.StockAutoOnNode
            ? "Removes the queued and later passes, ends their STOCK AUTO burn and cuts the engine. Flown burns stay."
            : "Removes the queued and later passes. Flown burns stay.",
        StopTarget.StockAuto => a.LandingStockAuto
            ? "Returns STOCK AUTO to MANUAL, ends the burn and cuts the engine. The landing ends, the burn stays in the plan."
            : "Returns STOCK AUTO to MANUAL, ends the burn and cuts the engine. The burn stays in the plan.",

        StopTarget.Registered => NonEmpty(a.RegisteredStopDetail, NonEmpty(RegisteredMode(in a)?.StopDetail, "Ends the active mode.")),
        _ => "No active mode.",
    };

    /// <summary>What RELEASE does given instantaneous craft flags: the idle line when no guidance is
    /// live and no control is held, the full release line otherwise.</summary>
    public static string ReleaseOutcomeFor(in CraftActivity a)
    {
        if (!a.AnyGuidanceLive && !a.ControlAcquired)
        {
            return ReleaseIdleOutcome;
        }

        return ReleaseOutcome;
    }

    /// <summary>Whether pressing RELEASE would change nothing: no guidance live, no control held and
    /// nothing else for the release to act on.</summary>
    public static bool NothingToRelease(in CraftActivity a)
        => !a.AnyGuidanceLive && !a.ControlAcquired && !a.ReleaseWouldAct;

    /// <summary>Built-in stop button captions in <see cref="StopTarget"/> order (<see cref="StopTarget.None"/>
    /// is excluded).</summary>
    public static readonly string[] BuiltInLabels =
        Enum.GetValues<StopTarget>().Skip(1).Select(Label).ToArray();
}
