using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Scvx;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>What one commit button shows, with why it is off.</summary>
/// <param name="Verb">What the press will do.</param>
/// <param name="Enabled">Whether the press will do something.</param>
/// <param name="Reason">Why not, when it is off, or the status of the guidance already flying.</param>
/// <param name="NeedsTakeOver">True when the press ends other running guidance and must be confirmed.</param>
/// <param name="Live">Whether that guidance is flying right now.</param>
/// <param name="Detail">A longer explanation shown under the button, for example the limit behind <c>LANDING SETTING OUT OF RANGE</c>.</param>
/// <param name="Fit">Whether and how the verb can be flown in the current situation.</param>
/// <param name="PressEnds">True when the press can only end what is flying rather than start this mode.</param>
internal readonly record struct CommitView(
    string Verb,
    bool Enabled,
    string Reason,
    bool NeedsTakeOver,
    bool Live,
    string Detail = "",
    VerbFit Fit = default,
    bool PressEnds = false)
{
    /// <summary>What the button says: the take-over form of <see cref="Verb"/> when the press needs confirming, otherwise <see cref="Verb"/>.</summary>
    public string ButtonLabel => NeedsTakeOver ? PlanVerbs.TakeOver(Verb) : Verb;

    /// <summary>The button is lit when the verb is enabled, fits and needs no take-over.</summary>
    public bool Lit => Enabled && Fit.Fits && !NeedsTakeOver;

    /// <summary>The press can only end what is flying, and that needs confirming.</summary>
    public bool EndsOnly => PressEnds && NeedsTakeOver;
}

/// <summary>
/// The commit buttons: what each one becomes, with why it is off.
/// The verb is what the press will do: "ARM"/"LAUNCH", "SOLVE + ARM"/"SOLVE + LAUNCH" before a plan is solved, the backup launch,
/// or the mode's own verb; a registered mode uses its CommitVerb or MethodLabel.
/// A press that would end other running guidance needs a take-over confirmation.
/// </summary>
internal static class CommitResolver
{
    /// <summary>Reason text for a gravity turn launch that cannot be used.</summary>
    public const string GravityTurnUnavailable = "NEEDS GRAVITY TURN";

    /// <summary>The reason a landing is off while a guidance switch it needs is off; <see cref="LandingSwitchesOffDetail"/> explains.</summary>
    public const string LandingSwitchesOffReason = "NEEDS AFC MAY STEER + MAY USE ENGINES";

    /// <summary>The reason a deorbit landing is off; <see cref="CommitGates.DeorbitRefusal"/> names the limit.</summary>
    public const string DeorbitSettingsReason = "LANDING SETTING OUT OF RANGE";

    /// <summary>The status while a landing runs with the stock autopilot flying the deorbit burn.</summary>
    public const string StockDeorbitStatus = "STOCK AUTO: DEORBIT BURN";

    /// <summary>The launch verb when the backup launch method is chosen.</summary>
    public const string BackupLaunchVerb = "LAUNCH (BACKUP)";

    /// <summary>The verb of the powered descent from here.</summary>
    public const string GfoldVerb = "G-FOLD";

    /// <summary>What commits to the selected mode here.</summary>
    public static CommitView Resolve(GuidanceModeId mode, in CraftActivity a, in CommitGates g)
    {
        var (verb, reason, live) = mode switch
        {
            GuidanceModeId.AscentUpfg => (LaunchVerb(g), a.AscentRunning
                ? "AFC: ASCENT" : a.LaunchArmed ? "LAUNCH ARMED" : a.ConvexLaunchPending ? "PLANNING ASCENT" : "",
                a.AscentRunning || a.LaunchArmed || a.ConvexLaunchPending),
            GuidanceModeId.AscentGravityTurn when g.GravityTurnRefusal.Length > 0 => ("LAUNCH", g.GravityTurnRefusal, false),
            GuidanceModeId.Boostback => ("BOOSTBACK", a.BoostbackLive ? "AFC: BOOSTBACK" : "", a.BoostbackLive),
            GuidanceModeId.DeorbitLand => ("DEORBIT + LAND", g.LandingSwitchesOff ? LandingSwitchesOffReason
                : g.DeorbitRefusal.Length > 0 ? DeorbitSettingsReason
                : a.DescentLive ? a.LandingStockAuto ? StockDeorbitStatus : "AFC: LANDING" : "",
                !g.LandingSwitchesOff && g.DeorbitRefusal.Length == 0 && a.DescentLive),
            GuidanceModeId.GfoldHere => (GfoldVerb, a.LandingMachineLive ? "AFC: POWERED DESCENT" : "", a.LandingMachineLive),
            GuidanceModeId.SixDofHere => ("TOUCHDOWN", a.SixDofEngaged ? "AFC: TOUCHDOWN" : "", a.SixDofEngaged),
            GuidanceModeId.Hover => ("HOVER", a.HoverLive ? "AFC: HOVER" : g.HoverTwrBelowOne ? "NO HOVER: TWR BELOW 1" : "", a.HoverLive),
            _ => RegisteredView(mode, a),
        };
        string detail = reason == LandingSwitchesOffReason ? LandingSwitchesOffDetail
            : reason == DeorbitSettingsReason ? g.DeorbitRefusal : "";
        bool enabled = reason.Length == 0;

        // What is flying now, and whether this press would end it rather than start its own mode.
        StopTarget running = StopResolver.Resolve(in a);
        bool hoverProblem = mode == GuidanceModeId.Hover && g.HoverProblem.Length > 0;

        // A press ends only when it is enabled and its mode cannot start here: a hover with a problem, or G-FOLD on a body with air.
        bool pressEnds = enabled && (hoverProblem || (mode == GuidanceModeId.GfoldHere && g.HasAir));
        bool needsTakeOver = enabled && !hoverProblem
            && ((StopResolver.IsGuidance(running) && !SameMode(mode, running, a))
                || ReplacesLandingWay(mode, a));

        // How well the verb fits: while an ascent or a deorbit chain flies, the fit comes from what that guidance can hand over to.
        VerbFit fit = !enabled ? VerbFit.Yes
            : a.AscentRunning && mode is GuidanceModeId.DeorbitLand or GuidanceModeId.GfoldHere or GuidanceModeId.Hover or GuidanceModeId.Boostback or GuidanceModeId.SixDofHere or GuidanceModeId.Registered
                ? pressEnds && needsTakeOver ? SituationVerbs.AscentFliesEndsFit : SituationVerbs.AscentFliesLandFit
                : a.DeorbitChainLive && mode is GuidanceModeId.Boostback or GuidanceModeId.DeorbitLand or GuidanceModeId.GfoldHere or GuidanceModeId.Hover
                    ? SituationVerbs.DeorbitFliesFitFor(mode, g)
                    : SituationVerbs.For(mode, g);
        if (enabled && fit.Fits && g.PageFact.Length > 0)
        {
            fit = new VerbFit(g.PageFact, g.PageFactNext, null, g.PageFactCalm, g.PageFactSolver, "", false, false);
        }

        // Why the press can only end what is flying.
        string enginesNote = !pressEnds ? ""
            : hoverProblem ? g.HoverProblem : "G-FOLD needs an airless body.";

        // The note becomes the detail unless the fit text already starts with it.
        if (enginesNote.Length > 0 && !fit.Text.StartsWith(enginesNote, StringComparison.Ordinal))
        {
            detail = enginesNote;
        }

        return new CommitView(verb, enabled, reason, needsTakeOver, live && !enabled, detail, fit, pressEnds);
    }

    /// <summary>A registered mode's view: its CommitVerb (or MethodLabel) as the verb, its unavailable reason when it is not available, and its running status when it is the live registered mode.</summary>
    static (string Verb, string Reason, bool Live) RegisteredView(GuidanceModeId mode, in CraftActivity a)
    {
        var descriptor = GuidanceModes.Of(mode);
        if (descriptor is null)
        {
            return ("", "UNKNOWN MODE", false);
        }

        string verb = descriptor.CommitVerb.Length > 0 ? descriptor.CommitVerb : descriptor.MethodLabel;
        if (!descriptor.Available)
        {
            string why = descriptor.UnavailableReason.Length > 0 ? descriptor.UnavailableReason : "NOT AVAILABLE";
            return (verb, why, false);
        }

        bool live = a.RegisteredModeLive is { } flying && flying == mode;
        string reason = live ? "AFC: " + (descriptor.ModeName.Length > 0 ? descriptor.ModeName : descriptor.MethodLabel) : "";
        return (verb, reason, live);
    }

    /// <summary>What the launch button says: the backup verb when the backup is chosen;
    /// otherwise ARM with a target and LAUNCH without, prefixed with SOLVE + while
    /// a plan must be solved first.</summary>
    public static string LaunchVerb(in CommitGates g)
    {
        if (!g.BackupChosen)
        {
            if (!g.PlansFirst)
            {
                return g.HasTarget ? "ARM" : "LAUNCH";
            }

            // While a plan is missing, the press also solves it first.
            return g.HasTarget ? "SOLVE + ARM" : "SOLVE + LAUNCH";
        }

        return BackupLaunchVerb;
    }

    /// <summary>True when the launch verb arms rather than launches.</summary>
    public static bool LaunchVerbArms(string verb) => verb is "ARM" or "SOLVE + ARM";

    /// <summary>Whether the running guidance belongs to this mode, so the press does not need a take-over.</summary>
    static bool SameMode(GuidanceModeId mode, StopTarget running, in CraftActivity a) => mode switch
    {
        GuidanceModeId.AscentUpfg => running is StopTarget.Ascent or StopTarget.LaunchArmed,
        GuidanceModeId.Boostback => running == StopTarget.Boostback,
        GuidanceModeId.SixDofHere => running == StopTarget.SixDof,
        GuidanceModeId.DeorbitLand or GuidanceModeId.GfoldHere or GuidanceModeId.Hover => running is StopTarget.Landing or StopTarget.Hover,

        // A registered mode is the same only when it is the live registered mode.
        _ => running == StopTarget.Registered && a.RegisteredModeLive is { } flying && flying == mode,
    };

    /// <summary>Whether this mode's press replaces a landing already in progress: G-FOLD replaces a deorbit chain or a hover, HOVER replaces a deorbit chain.</summary>
    static bool ReplacesLandingWay(GuidanceModeId mode, in CraftActivity a) => mode switch
    {
        GuidanceModeId.GfoldHere => a.DeorbitChainLive || a.HoverLive,
        GuidanceModeId.Hover => a.DeorbitChainLive,
        _ => false,
    };


    /// <summary>The name of the running guidance, as used in confirmation messages; a registered mode uses its ModeName, or its MethodLabel followed by MODE.</summary>
    public static string ModeName(StopTarget running, GuidanceModeId? registered = null) => running switch
    {
        StopTarget.SixDof => "TOUCHDOWN",
        StopTarget.Landing => "LANDING",
        StopTarget.Hover => "HOVER",
        StopTarget.Boostback => "BOOSTBACK",
        StopTarget.Ascent => "ASCENT",
        StopTarget.LaunchArmed => "ARMED LAUNCH",
        StopTarget.Registered when registered is { } mode && GuidanceModes.Of(mode) is { } descriptor =>
            descriptor.ModeName.Length > 0 ? descriptor.ModeName : descriptor.MethodLabel + " MODE",
        _ => "ANOTHER MODE",
    };

    /// <summary>The confirmation asked before a press ends the running guidance.</summary>
    public static string TakeOverMessage(StopTarget running, string verb, GuidanceModeId? registered = null) =>
        verb + " ENDS " + PageText.InSentence(ModeName(running, registered)) + ". CONTINUE?";

    /// <summary>The confirmation asked before a press that can only end the running guidance.</summary>
    public static string EndsOnlyMessage(StopTarget running, GuidanceModeId? registered = null) =>
        "ONLY ENDS " + PageText.InSentence(ModeName(running, registered)) + ". CONTINUE?";

    /// <summary>
    /// The detail shown while a landing is off because <see cref="GuidanceSettingSpecs.Engage"/> or
    /// <see cref="GuidanceSettingSpecs.AutoStage"/> is off.
    /// </summary>
    public static readonly string LandingSwitchesOffDetail =
        $"LANDING NEEDS {GuidanceSettingSpecs.Engage.Label} + {GuidanceSettingSpecs.AutoStage.Label} ON. "
        + "BOTH IN GNC SWITCHES (MORE). HEAD SHOWS WHEN ONE IS OFF.";
}
