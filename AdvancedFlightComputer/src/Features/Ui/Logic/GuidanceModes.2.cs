using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One guidance mode, as a row in <see cref="GuidanceModes._modes" />: its page, label, stop order,
/// liveness test, stop target and phase walk, and the texts its menus show.</summary>
internal sealed record GuidanceModeDescriptor(
    GuidanceModeId Id,
    ConsolePage Page,
    string MethodLabel,
    int StopOrder,
    Func<CraftActivity, bool> IsLive,
    Func<CraftActivity, StopTarget> Stop,
    IReadOnlyList<string> Phases,
    bool Available = true,
    string UnavailableReason = "",
    string CommitVerb = "",
    string StopLabel = "",
    string StopOutcome = "",
    string StopDetail = "",
    string ModeName = "")
{
}

/// <summary>The guidance modes this mod flies with, and the step chains the readout draws from their
/// phase walks.</summary>
internal static class GuidanceModes
{
    /// <summary>The built-in modes, in <see cref="GuidanceModeDescriptor.StopOrder" />.</summary>
    private static List<GuidanceModeDescriptor> BuiltIns() => new()
    {
        new(GuidanceModeId.SixDofHere, ConsolePage.Land, "TOUCHDOWN", 10,
            a => a.SixDofEngaged && !a.LandingMachineLive, _ => StopTarget.SixDof, SixDofPhases),
        new(GuidanceModeId.Hover, ConsolePage.Land, "HOVER", 20,
            a => a.HoverLive, _ => StopTarget.Hover, HoverPhases),
        new(GuidanceModeId.GfoldHere, ConsolePage.Land, "G-FOLD", 30,
            a => a.LandingMachineLive, _ => StopTarget.Landing, GfoldPhases),
        new(GuidanceModeId.DeorbitLand, ConsolePage.Land, "DEORBIT + LAND", 40,
            a => a.DescentLive, _ => StopTarget.Landing, DeorbitPhases),
        new(GuidanceModeId.Boostback, ConsolePage.Land, "BOOSTBACK", 50,
            a => a.BoostbackLive, _ => StopTarget.Boostback, BoostbackPhases),
        new(GuidanceModeId.AscentUpfg, ConsolePage.Launch, "CAT-S / UPFG", 60,
            a => a.AscentRunning || a.LaunchArmed || a.ConvexLaunchPending,
            a => a.AscentRunning ? StopTarget.Ascent : StopTarget.LaunchArmed, AscentPhases),
        // The legacy descriptor holds the stand-down case only.
        new(GuidanceModeId.AscentGravityTurn, ConsolePage.Launch, "GRAVITY TURN", 70,
            _ => false, _ => StopTarget.Ascent, Array.Empty<string>(), false, GravityTurnUnavailable),
    };

    /// <summary>Descriptors sorted by <see cref="GuidanceModeDescriptor.StopOrder" />, cached until the set
    /// changes.</summary>
    private static GuidanceModeDescriptor[] _byStopOrder;

    public static GuidanceModeDescriptor[] ByStopOrder
    {
        get
        {
            if (_byStopOrder != null) return _byStopOrder;
            var sorted = _modes.ToArray();
            Array.Sort(sorted, (x, y) => x.StopOrder.CompareTo(y.StopOrder));
            _byStopOrder = sorted;
            return sorted;
        }
    }

    public static GuidanceModeDescriptor Of(GuidanceModeId id)
    {
        foreach (var mode in _modes)
            if (mode.Id == id) return mode;
        return null;
    }

    /// <summary>Install a descriptor, replacing any with its id. Sets <see cref="_byStopOrder" /> null so
    /// <see cref="ByStopOrder" /> recomposes on next read.</summary>
    public static void Register(GuidanceModeDescriptor mode)
    {
        _modes.RemoveAll(m => m.Id == mode.Id);
        _modes.Add(mode);
        _byStopOrder = null;
    }

    public static GuidanceModeDescriptor Registered(
        GuidanceModeId id, ConsolePage page, string methodLabel, int stopOrder,
        IReadOnlyList<string> phases, string commitVerb, string stopLabel, string stopOutcome,
        string stopDetail, string modeName = "") =>
        new(id, page, methodLabel, stopOrder,
            a => a.RegisteredModeLive == id, _ => StopTarget.Registered, phases)
        {
            Available = true, CommitVerb = commitVerb, StopLabel = stopLabel,
            StopOutcome = stopOutcome, StopDetail = stopDetail, ModeName = modeName,
        };

    /// <summary>Restore the built-in rows, dropping any registered one.</summary>
    public static void ResetToBuiltIns()
    {
        _modes.Clear();
        _modes.AddRange(BuiltIns());
        _byStopOrder = null;
    }

    /// <summary>The mode flying right now, walked in stop order, or null.</summary>
    public static GuidanceModeDescriptor Live(in CraftActivity a)
    {
        foreach (var mode in ByStopOrder)
            if (mode.IsLive(a)) return mode;
        return null;
    }

    /// <summary>True while any live mode belongs to <paramref name="page" />.</summary>
    public static bool AnyLiveOn(ConsolePage page, in CraftActivity a)
    {
        foreach (var mode in _modes)
            if (mode.Page == page && mode.IsLive(a)) return true;
        return false;
    }

    public const string StepArrow = " > ";
    public const string DroppedMark = "..";

    /// <summary>The ascent readout's phase walk.</summary>
    public static readonly string[] AscentPhases =
    {
        "ARMED", "PLANNING", "VERTICAL", "GRAVITY TURN", "SOLVED CLIMB", "UPFG", "TERMINAL", "CUTOFF"
    };

    /// <summary>The descent readout's phase walk.</summary>
    public static readonly string[] DeorbitPhases =
    {
        // The phase walk, in flight order.
        "PLANNING", "DEORBIT COAST", "NODE PENDING", "DEORBIT BURN", "BRAKING PLAN",
        "COAST", "COAST TO BRAKING", "BRAKE READY", "BRAKING BURN", "G-FOLD", "HOVER", "DONE"
    };

    /// <summary>The G-FOLD walk when the hover follows.</summary>
    public static readonly string[] GfoldPhases = { "G-FOLD", "HOVER", "DONE" };

    /// <summary>The G-FOLD walk when a landing burn follows instead of the hover.</summary>
    private static readonly string[] GfoldNoHoverPhases = { "G-FOLD", "LANDING BURN", "DONE" };

    /// <summary>The G-FOLD walk while it coasts to the landing burn.</summary>
    private static readonly string[] GfoldCoastPhases =
        { "G-FOLD", "COAST TO LANDING BURN", "LANDING BURN", "DONE" };

    private static readonly string[] RcsAlignPhases = { "WAITING", "ALIGNING", "FIRING" };

    private static readonly string[] RcsHoldPhases = { "WAITING", "FIRING" };

    /// <summary>The 6-DoF touchdown walk.</summary>
    public static readonly string[] SixDofPhases = { "START", "PLANNING", "TOUCHDOWN" };

    /// <summary>The hover walk.</summary>
    public static readonly string[] HoverPhases = { "HOVER", "DONE" };

    /// <summary>The ascent walk for a run: the planned climb or the pitch climb.</summary>
    public static IReadOnlyList<string> AscentPhasesFor(bool planFlies) =>
        planFlies ? PlanClimbPhases : PitchClimbPhases;

    /// <summary>The boostback walk for a run: ending in ENTRY when the entry follows, in ENDED when it
    /// does not.</summary>
    public static IReadOnlyList<string> BoostbackPhasesFor(bool entryFollows) =>
        entryFollows ? BoostbackToEntryPhases : BoostbackPhases;

    /// <summary>The boostback walk that hands over to the entry.</summary>
    private static readonly string[] BoostbackToEntryPhases =
        { "SETTLE", "SLEW", "BURN", "GLIDE", "ENTRY" };

    public static readonly string[] BoostbackPhases =
        { "SETTLE", "SLEW", "BURN", "GLIDE", "ENDED" };

    /// <summary>The planned climb: the solve comes before the guided leg.</summary>
    private static readonly string[] PlanClimbPhases =
        { "ARMED", "PLANNING", "SOLVED CLIMB", "UPFG", "TERMINAL", "CUTOFF" };

    /// <summary>The pitch climb: vertical rise and gravity turn before the guided leg.</summary>
    private static readonly string[] PitchClimbPhases =
        { "ARMED", "VERTICAL", "GRAVITY TURN", "UPFG", "TERMINAL", "CUTOFF" };

    /// <summary>The descent's steps for a run: PLANNING, then WAIT and DEORBIT BURN when stock fires the
    /// burn, then COAST, the braking burn and the landing method, with HOVER after G-FOLD when it
    /// flies.</summary>
    public static IReadOnlyList<string> DeorbitStepsFor(bool stockBurn, string method, bool hoverFlies)
    {
        var steps = new List<string>(7) { "PLANNING" };
        if (stockBurn) steps.AddRange(new[] { WaitStep, DeorbitBurnStep });
        steps.AddRange(new[] { CoastStep, "BRAKING BURN", method });
        if (hoverFlies && method == "G-FOLD") steps.Add("HOVER");
        return steps;
    }

    /// <summary>Map a descent phase onto the walk's step name: DEORBIT COAST and NODE PENDING read as
    /// PLANNING, the deorbit burn as WAIT while it waits, and the braking lead-in as COAST.</summary>
    public static string DeorbitStepOf(string phaseLabel, bool burnWaits) =>
        phaseLabel switch
        {
            "DEORBIT COAST" or "NODE PENDING" => "PLANNING",
            "DEORBIT BURN" when burnWaits => WaitStep,
            "BRAKING PLAN" or "COAST TO BRAKING" or "BRAKE READY" => CoastStep,
            _ => phaseLabel,
        };

    /// <summary>The G-FOLD walk for a run.</summary>
    public static IReadOnlyList<string> GfoldPhasesFor(bool hoverFlies, bool coastNow = false) =>
        coastNow ? GfoldCoastPhases : hoverFlies ? GfoldPhases : GfoldNoHoverPhases;

    /// <summary>The RCS walk for a run, with or without the alignment step.</summary>
    public static IReadOnlyList<string> RcsPhasesFor(bool aligns) =>
        aligns ? RcsAlignPhases : RcsHoldPhases;

    public const string WaitStep = "WAIT";
    public const string DeorbitBurnStep = "DEORBIT BURN";
    private const string CoastStep = "COAST";
    public const string GravityTurnUnavailable = "NEEDS GRAVITY TURN";

    /// <summary>The live command chain: the current step bracketed, with its neighbours and dropped marks as
    /// far as <paramref name="room" /> allows.</summary>
    public static List<LiveStep> LiveChain(IReadOnlyList<string> phases, string current,
        Func<string, float> measure, float room, bool pilotNow = false, float chipRoom = 0f)
    {
        // While the pilot is editing, the current step is the pilot's.
        var now = new LiveStep($"[ {current} ]", StepPlace.Now, pilotNow ? StepWho.Pilot : WhoDoes(current));
        var steps = new List<LiveStep>(5) { now };
        var index = phases.Count == 0 ? -1 : PhaseIndex(phases, current);
        if (index < 0) return steps;

        // width fit, richest first: drop the step before, then the step after, until the chain fits.
        foreach (var (before, after) in new[] { (true, true), (false, true), (false, false) })
        {
            steps.Clear();
            AddChainSteps(steps, phases, index, now, before, after);
            if (ChainWidth(steps, measure, chipRoom) <= room) break;
        }
        return steps;
    }

    /// <summary>True when the step carries the stock deorbit burn's chip.</summary>
    public static bool HasStockChip(in LiveStep step) =>
        step.Text.Contains(DeorbitBurnStep, StringComparison.Ordinal);

    private static float ChainWidth(List<LiveStep> steps, Func<string, float> measure, float chipRoom) =>
        steps.Select((s, i) => measure(s.Text) + (HasStockChip(s) ? chipRoom : 0)
                                               + (i > 0 ? measure(JoinBefore(steps, i)) : 0)).Sum();

    /// <summary>The chain's joiner between steps <paramref name="i" />-1 and <paramref name="i" />: a space
    /// next to a dropped mark, the arrow otherwise.</summary>
    public static string JoinBefore(IReadOnlyList<LiveStep> steps, int i) =>
        steps[i].Place == StepPlace.Dropped || steps[i - 1].Place == StepPlace.Dropped
            ? " " : StepArrow;

    /// <summary>The live chain as one line of text.</summary>
    /// <param name="room">pixels</param>
    public static string PhaseChain(IReadOnlyList<string> phases, string current,
        Func<string, float> measure, float room)
    {
        var steps = LiveChain(phases, current, measure, room);
        var s = "";
        for (var i = 0; i < steps.Count; i++)
            s += (i > 0 ? JoinBefore(steps, i) : "") + steps[i].Text;
        return s;
    }

    /// <summary>Index of the phase a readout label names, ignoring case and any suffix from &quot; (&quot;
    /// on; -1 when none matches.</summary>
    public static int PhaseIndex(IReadOnlyList<string> phases, string current)
    {
        var cut = current.IndexOf(" (", StringComparison.Ordinal);
        var name = cut > 0 ? current.AsSpan(0, cut) : current.AsSpan();
        for (var i = 0; i < phases.Count; i++)
            if (name.Equals(phases[i].AsSpan(), StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Splice the neighbour steps into the chain around the current step, marking the runs left
    /// out with <see cref="DroppedMark" />.</summary>
    private static void AddChainSteps(List<LiveStep> steps, IReadOnlyList<string> phases, int index,
        LiveStep now, bool withBefore, bool withAfter)
    {
        var before = withBefore && index > 0;
        var after = withAfter && index + 1 < phases.Count;
        var dropLead = index - (before ? 1 : 0);
        var dropTail = phases.Count - index - 1 - (after ? 1 : 0);
        if (dropLead > 0) steps.Add(new LiveStep(DroppedMark, StepPlace.Dropped));
        if (before) steps.Add(new LiveStep(phases[index - 1], StepPlace.Done,
            WhoDoes(phases[index - 1])));
        steps.Add(now);
        if (after) steps.Add(new LiveStep(phases[index + 1], StepPlace.Next, WhoDoes(phases[index + 1])));
        if (dropTail > 0) steps.Add(new LiveStep(DroppedMark, StepPlace.Dropped));
    }

    /// <summary>Who flies a step that named no pilot: WAIT and DEORBIT BURN are stock's — every other
    /// step is AFC's.</summary>
    private static StepWho WhoDoes(string step) =>
        step is WaitStep or DeorbitBurnStep ? StepWho.Stock : StepWho.Afc;

    private static readonly List<GuidanceModeDescriptor> _modes = BuiltIns();
}
