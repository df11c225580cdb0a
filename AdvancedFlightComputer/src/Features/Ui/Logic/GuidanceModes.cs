/*
 * Holds the phase labels each guidance mode reports and lays out a short, width-fitted step chain
 * around the current phase for the panel. It also keeps a registry of mode descriptors that
 * decides which mode is live. For the chain, a phase list and the current label go through
 * PhaseIndex to LiveChain. LiveChain tries three layouts with AddChainSteps and measures each with
 * ChainWidth and JoinBefore, and PhaseChain flattens the result into one string. The registry
 * state is the _modes list plus a cached stop-order sort; Register and ResetToBuiltIns must clear
 * that cache, because ByStopOrder and Live read it.
 */
using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// One box of a drawn chain: its text, where it sits relative to NOW, and who performs it (the
/// flight computer unless stated).
/// </summary>
internal readonly record struct LiveStep(
    string Text,
    StepPlace Place,
    StepWho Who = StepWho.Afc);

/// <summary>
/// All members are static, so the registry below is one list shared by every caller in the process.
/// </summary>
internal static class GuidanceModes
{
    /// <summary>
    /// WaitStep and DeorbitBurnStep are the only labels WhoDoes credits to the stock game, so
    /// changing their text changes which boxes draw as stock-owned.
    /// </summary>
    public const string WaitStep = "WAIT";
    public const string DeorbitBurnStep = "DEORBIT BURN";
    /// <summary>
    /// DeorbitStepOf folds the three braking-coast stages into this single label.
    /// </summary>
    private const string CoastStep = "COAST";
    /// <summary>
    /// Doubles as the unavailable reason of the gravity-turn descriptor, whose live test is always
    /// false.
    /// </summary>
    public const string GravityTurnUnavailable = "NEEDS GRAVITY TURN";
    public const string TouchdownStep = "TOUCHDOWN";

    // The phase vocabulary — each controller's own labels. The chip walker
    // and every consumer match against exactly these.
    public static readonly string[] AscentPhases =
        {"ARMED", "PLANNING", "VERTICAL", "GRAVITY TURN", "SOLVED CLIMB",
            "UPFG", "COAST", "TERMINAL", "CUTOFF"};

    /// <summary>The ascent vocab the LIVE guidance commands — for the swap
    /// menus and the saved profile, which offer only what can really fly.</summary>
    public static IReadOnlyList<string> AscentPhasesFor(bool planFlies) =>
        planFlies ? PlanClimbPhases : PitchClimbPhases;

    /// <summary>
    /// Order matters: LiveChain shows neighbours by index, so the box before "UPFG" here is "SOLVED
    /// CLIMB", not "GRAVITY TURN" as in the full vocabulary.
    /// </summary>
    private static readonly string[] PlanClimbPhases =
        {"ARMED", "PLANNING", "SOLVED CLIMB", "UPFG", "COAST", "TERMINAL", "CUTOFF"};

    /// <summary>
    /// The pitch-program climb: it has VERTICAL and GRAVITY TURN and lacks PLANNING and SOLVED
    /// CLIMB.
    /// </summary>
    private static readonly string[] PitchClimbPhases =
        {"ARMED", "VERTICAL", "GRAVITY TURN", "UPFG", "COAST", "TERMINAL", "CUTOFF"};

    /// <summary>
    /// The boostback descriptor's vocabulary; "ENDED" is the last index, so on that phase there is
    /// no Next box.
    /// </summary>
    public static readonly string[] BoostbackPhases =
        {"SETTLE", "SLEW", "BURN", "GLIDE", "ENDED"};

    /// <summary>The same burn, while a retro-burn waits in the chain — the
    /// ENDED chip then says what comes next and stops reading as the end.</summary>
    public static IReadOnlyList<string> BoostbackPhasesFor(bool entryFollows) =>
        entryFollows ? BoostbackToEntryPhases : BoostbackPhases;

    /// <summary>
    /// The same length as BoostbackPhases with the last label swapped, so a live "ENDED" is not
    /// found here and LiveChain shows NOW's box alone.
    /// </summary>
    private static readonly string[] BoostbackToEntryPhases =
        {"SETTLE", "SLEW", "BURN", "GLIDE", "RETRO BURN"};

    /// <summary>
    /// The full live deorbit vocabulary. DeorbitStepsFor builds the shorter, folded method chain
    /// from it.
    /// </summary>
    public static readonly string[] DeorbitPhases =
    {
        "PLANNING", "DEORBIT COAST", "NODE PENDING", "DEORBIT BURN",
        "BRAKING PLAN", "COAST", "COAST TO BRAKING", "BRAKE READY",
        "BRAKING BURN", "G-FOLD", "HOVER", "DONE",
    };

    /// <summary>
    /// The deorbit method chain, ordered and complete: planning, the stock
    /// wait and deorbit burn while a stock burn stands, coast, the braking
    /// burn, and the chosen finishing method.
    /// </summary>
    public static IReadOnlyList<string> DeorbitStepsFor(
        bool stockBurn, string method, bool hoverFlies)
    {
        // Capacity 7 is the longest possible chain: PLANNING, WAIT, DEORBIT BURN, COAST, BRAKING
        // BURN, the method, HOVER.
        var stages = new List<string>(7) { "PLANNING" };
        // Example: stockBurn false, method "G-FOLD", hoverFlies true gives PLANNING, COAST,
        // BRAKING BURN, G-FOLD, HOVER.
        if (stockBurn) stages.AddRange(new[] { WaitStep, DeorbitBurnStep });
        stages.AddRange(new[] { CoastStep, "BRAKING BURN", method });
        // Under G-FOLD with hover flying, the chain ends on HOVER.
        if (hoverFlies && method == "G-FOLD") stages.Add("HOVER");
        // A new list is built on every call, so callers may keep or change it.
        return stages;
    }

    /// <summary>
    /// A live deorbit cycle folded into the method chain. The burn stage a
    /// stock node owns waits or the player calls it — one step naming the
    /// ACTION; every other phase is its own step. ("PLANNING" is the plan vocab's
    /// own word: guidance planning the descent, not a stock-node step.)
    /// </summary>
    public static string DeorbitStepOf(string phaseLabel, bool burnWaits) => phaseLabel switch
    {
        "DEORBIT COAST" or "NODE PENDING" => "PLANNING",
        DeorbitBurnStep  when burnWaits => WaitStep,
        DeorbitBurnStep                 => DeorbitBurnStep,
        // ONE coast step for every deorbit coast stage. The deorbit card still
        // says which stage it is; the chip names the method.
        "BRAKING PLAN" or "COAST TO BRAKING" or "BRAKE READY" => CoastStep,
        _ => phaseLabel,
    };

    /// <summary>
    /// The retro-burn / arrival chain. G-FOLD's finish renders as "HOVER" or
    /// "LANDING BURN" by what it was set to chase this flight; coasting to the
    /// landing burn takes its own chip, rendered only while it happens.
    /// </summary>
    public static IReadOnlyList<string> GfoldPhasesFor(
        bool hoverFlies, bool coastNow = false) => coastNow
            ? GfoldCoastPhases
            : (hoverFlies ? GfoldPhases : GfoldNoHoverPhases);
    /// <summary>
    /// Used by the G-FOLD descriptor; GfoldPhasesFor returns it only when hover flies and no coast
    /// is happening.
    /// </summary>
    public static readonly string[] GfoldPhases = { "G-FOLD", "HOVER", "DONE" };
    private static readonly string[] GfoldNoHoverPhases =
        { "G-FOLD", "LANDING BURN", "DONE" };
    /// <summary>
    /// The only four-entry arrival chain; coastNow picks it whatever hoverFlies says.
    /// </summary>
    private static readonly string[] GfoldCoastPhases =
        { "G-FOLD", "COAST TO LANDING BURN", "LANDING BURN", "DONE" };

    /// <summary>
    /// The RCS orientation hold's own chain: waiting for a request, aligning
    /// when it turns first, then firing.
    /// </summary>
    private static readonly string[] RcsAlignPhases =
        { "WAITING", "ALIGNING", "FIRING" };
    /// <summary>
    /// Without the yaw align the hold goes straight from WAITING to FIRING.
    /// </summary>
    private static readonly string[] RcsHoldPhases = { "WAITING", "FIRING" };

    public static readonly string[] SixDofPhases = { "START", "PLANNING", "TOUCHDOWN" };
    public static readonly string[] HoverPhases = { "HOVER", "DONE" };

    /// <summary>The RCS hold's phase vocabulary for its yaw mode — slew in a
    /// level yaw, or the heading field's align step heading on.</summary>
    public static IReadOnlyList<string> RcsPhasesFor(bool aligns) =>
        aligns ? RcsAlignPhases : RcsHoldPhases;

    // ===================== the step chain =====================

    /// <summary>The join between two step boxes: ASCII so it draws the
    /// same whichever font is pushed.</summary>
    public const string StepArrow = " > ";

    /// <summary>
    /// The collapsed end of a step chain: the steps past the kept ones are
    /// marked, never erased.
    /// </summary>
    public const string DroppedMark = "..";

    /// <summary>
    /// Lay out the chain around the step where the craft is NOW: one step
    /// back and one ahead, then only the one ahead, then NOW alone — the
    /// first that fits <paramref name="room"/>. pilotNow marks NOW as the
    /// player's own step.
    /// </summary>
    public static List<LiveStep> LiveChain(
        IReadOnlyList<string> phases, string current,
        Func<string, float> measure, float room,
        bool pilotNow = false, float chipRoom = 0f)
    {
        // The brackets go only on NOW's box text, while PhaseIndex reads the unbracketed current;
        // pilotNow overrides the owner WhoDoes would give.
        var now = new LiveStep(
            "[ " + current + " ]", StepPlace.Now, pilotNow ? StepWho.Pilot : WhoDoes(current));
        // Capacity 5 covers the widest layout: dropped mark, done, NOW, next, dropped mark.
        var steps = new List<LiveStep>(5) { now };
        // An empty vocabulary skips the search and is treated as "not found".
        int i = phases.Count == 0 ? -1 : PhaseIndex(phases, current);
        if (i < 0) return steps;      // no vocab or not in it: NOW's chip alone
        // The three layouts are tried from widest to narrowest: both neighbours, then only the
        // next one, then NOW alone.
        foreach ((bool prox, bool far) in new[]
        {
            (true, true),
            (false, true),
            (false, false),
        })
        {
            // Each attempt rebuilds the list from nothing, and the list left after the loop is the
            // one returned.
            steps.Clear();
            AddChainSteps(steps, phases, i, now, withBefore: prox, withAfter: far);
            // If no layout fits, the loop ends on the NOW-only layout, which is returned anyway
            // with its dropped marks.
            if (ChainWidth(steps, measure, chipRoom) <= room) break;
        }
        return steps;
    }

    private static void AddChainSteps(
        List<LiveStep> steps, IReadOnlyList<string> phases, int index,
        LiveStep now, bool withBefore, bool withAfter)
    {
        // Neighbours are clamped at the ends: at index 0 there is no Done box, and on the last
        // phase there is no Next box.
        bool before = withBefore && index > 0;
        bool after = withAfter && index + 1 < phases.Count;
        // Any number of hidden phases collapses into one ".." mark. Example: index 3 with the one
        // before kept leaves 2 hidden, which gives a single leading mark.
        int droppedBefore = index - (before ? 1 : 0);
        // Example: 5 phases, index 3, next kept gives 5-3-1-1 = 0, so there is no trailing mark
        // because the next box is the last phase.
        int droppedAfter = phases.Count - index - 1 - (after ? 1 : 0);
        if (droppedBefore > 0) steps.Add(
            new LiveStep(DroppedMark, StepPlace.Dropped, StepWho.Afc));
        if (before) steps.Add(
            new LiveStep(phases[index - 1], StepPlace.Done, WhoDoes(phases[index - 1])));
        steps.Add(now);
        if (after) steps.Add(
            new LiveStep(phases[index + 1], StepPlace.Next, WhoDoes(phases[index + 1])));
        if (droppedAfter > 0) steps.Add(
            new LiveStep(DroppedMark, StepPlace.Dropped, StepWho.Afc));
    }

    /// <summary>
    /// Only an exact WAIT or DEORBIT BURN counts as stock; NOW's bracketed text never matches here,
    /// which is why LiveChain passes the plain current label.
    /// </summary>
    private static StepWho WhoDoes(string step) =>
        step is WaitStep or DeorbitBurnStep ? StepWho.Stock : StepWho.Afc;

    /// <summary>
    /// Contains, not equality, so NOW's bracketed "[ DEORBIT BURN ]" box also gets the extra chip
    /// room.
    /// </summary>
    public static bool HasStockChip(in LiveStep step) =>
        step.Text.Contains(DeorbitBurnStep, StringComparison.Ordinal);

    /// <summary>What a chain will occupy: each box (plus
    /// <paramref name="chipRoom"/> for a stock chip) and each join drawn
    /// before it.</summary>
    private static float ChainWidth(
        List<LiveStep> steps, Func<string, float> measure, float chipRoom)
    {
        // Adds each box's width, plus chipRoom for stock boxes, plus the join drawn before every
        // box after the first.
        float w = 0f;
        for (int s = 0; s < steps.Count; s++)
        {
            // Example: boxes 40, 60 and 40 wide with a 12-wide arrow and chipRoom 0 give 40 +
            // (60+12) + (40+12) = 164.
            w += measure(steps[s].Text) + (HasStockChip(steps[s]) ? chipRoom : 0f);
            // JoinBefore reads steps[s-1], so it is only called from the second box on.
            if (s > 0) w += measure(JoinBefore(steps, s));
        }
        return w;
    }

    /// <summary>
    /// What is drawn BETWEEN two boxes: the forward arrow normally;
    /// a space when either side is <see cref="StepPlace.Dropped"/>.
    /// </summary>
    public static string JoinBefore(
        IReadOnlyList<LiveStep> steps, int i) =>
        steps[i].Place != StepPlace.Dropped
        && steps[i - 1].Place != StepPlace.Dropped ? StepArrow : " ";

    /// <summary>A single-line method chain, ordered and complete — for
    /// readouts that need a plain string (copyable debug panels). Same
    /// vocab and collapse rules as <see cref="LiveChain"/>;
    /// <paramref name="measure"/> answers how wide a string draws and
    /// <paramref name="room"/> is the width to fit.</summary>
    public static string PhaseChain(
        IReadOnlyList<string> phases, string current,
        Func<string, float> measure, float room)
    {
        // pilotNow is false and chipRoom stays 0, so stock boxes get no extra width in this
        // plain-text layout.
        IReadOnlyList<LiveStep> steps = LiveChain(phases, current, measure, room, false);
        string line = "";
        for (int s = 0; s < steps.Count; s++)
            line += (s > 0 ? JoinBefore(steps, s) : "") + steps[s].Text;
        return line;
    }

    /// <summary>Where <paramref name="current"/> sits in the vocab — the text
    /// before any "(detail)" suffix, exact match ignoring case — or -1.</summary>
    public static int PhaseIndex(
        IReadOnlyList<string> phases, string current)
    {
        // paren > 0 rather than >= 0, so a label that starts with " (" is matched whole. Example:
        // "UPFG (converging)" is read as "UPFG", which is index 5 in AscentPhases.
        int paren = current.IndexOf(" (", StringComparison.Ordinal);
        ReadOnlySpan<char> head = paren > 0
            ? current.AsSpan(0, paren) : current.AsSpan();
        // Returns the first match, ignoring case; a repeated label would always resolve to its
        // first position.
        for (int i = 0; i < phases.Count; i++)
            if (head.Equals(phases[i].AsSpan(), StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    // ===================== the method registry =====================

    private static GuidanceModeDescriptor[]? _byStopOrder;

    /// <summary>
    /// Filled from BuiltIns when the type is first used; Register and ResetToBuiltIns change it in
    /// place.
    /// </summary>
    private static readonly List<GuidanceModeDescriptor> _modes = BuiltIns();

    /// <summary>
    /// Builds new descriptors on each call. Stop orders run from 10 to 70 and Live takes the lowest
    /// one whose test holds, so 6-DOF outranks hover, which outranks G-FOLD. The gravity-turn entry
    /// is never live and cannot commit. The two entries with null Steps fall back to their method
    /// label in StepsOf.
    /// </summary>
    private static List<GuidanceModeDescriptor> BuiltIns() =>
        new()
        {
            new(GuidanceModeId.SixDofHere, ConsolePage.Land, TouchdownStep, 10,
                a => a.SixDofEngaged && !a.LandingMachineLive,
                _ => StopTarget.SixDof, SixDofPhases,
                true, "", "", "", "", "", "",
                _ => new[] { new ChainStep(TouchdownStep, false, false, false) },
                _ => null),
            new(GuidanceModeId.Hover, ConsolePage.Land, "HOVER", 20,
                a => a.HoverLive,
                _ => StopTarget.Hover, HoverPhases,
                true, "", "", "", "", "", "",
                _ => new[] { new ChainStep("HOVER", false, false, false) },
                _ => null),
            new(GuidanceModeId.GfoldHere, ConsolePage.Land, "G-FOLD", 30,
                a => a.LandingMachineLive,
                _ => StopTarget.Landing, GfoldPhases,
                true, "", "", "", "", "", "",
                _ => new[] { new ChainStep("G-FOLD", false, false, false) },
                f => f.HoverFlies ? GuidanceModeId.Hover : null),
            new(GuidanceModeId.DeorbitLand, ConsolePage.Land, "DEORBIT + LAND", 40,
                a => a.DescentLive,
                _ => StopTarget.Landing, DeorbitPhases,
                true, "", "", "", "", "", "",
                DeorbitSteps,
                f => f.HasAir ? GuidanceModeId.EntryHere
                    : f.GfoldFlies ? GuidanceModeId.GfoldHere
                    : GuidanceModeId.Hover),
            new(GuidanceModeId.Boostback, ConsolePage.Land,
                "BOOSTBACK", 50,
                a => a.BoostbackLive || a.BoostbackPending,
                _ => StopTarget.Boostback, BoostbackPhases,
                true, "", "", "", "", "", "",
                f => f.HasAir
                    ? new[]
                    {
                        new ChainStep("SETTLE", false, false, false),
                        new ChainStep("SLEW", false, false, false),
                        new ChainStep("BURN", false, false, false),
                        new ChainStep("GLIDE", false, false, false),
                    }
                    : new[]
                    {
                        new ChainStep("SETTLE", false, false, false),
                        new ChainStep("SLEW", false, false, false),
                        new ChainStep("BURN", false, false, false),
                        new ChainStep("FALL", false, false, false),
                        new ChainStep("IMPACT", false, true, false),
                    },
                f => f.HasAir ? GuidanceModeId.EntryHere : null),
            new(GuidanceModeId.AscentUpfg, ConsolePage.Launch, "CAT-S / UPFG", 60,
                a => a.AscentRunning || a.LaunchArmed || a.ConvexLaunchPending,
                a => a.AscentRunning ? StopTarget.Ascent : StopTarget.LaunchArmed,
                AscentPhases,
                true, "", "", "", "", "", "",
                null,
                _ => null),
            new(GuidanceModeId.AscentGravityTurn, ConsolePage.Launch,
                "GRAVITY TURN", 70,
                _ => false,
                _ => StopTarget.Ascent, Array.Empty<string>(),
                false, GravityTurnUnavailable, "", "", "", "", "",
                null,
                _ => null),
        };

    /// <summary>
    /// The checks are ordered, so HasAir wins over BrakingOnly, and BrakingOnly wins over the
    /// falling cases.
    /// </summary>
    private static ChainStep[] DeorbitSteps(PathFacts f)
    {
        if (f.HasAir)
            return new[] { new ChainStep(DeorbitBurnStep, true, false, false) };
        if (f.BrakingOnly)
            return new[] { new ChainStep("BRAKING BURN", false, false, false) };
        bool falling = SituationText.IsFalling(f.Where);
        // Already falling and below the braking start: no deorbit steps are left, so an empty
        // chain is returned.
        if (falling && f.BelowBrakingStart) return Array.Empty<ChainStep>();
        return new[]
        {
            new ChainStep(falling ? "BURN IF NEEDED" : DeorbitBurnStep,
                true, false, false),
            new ChainStep(CoastStep, false, false, false),
            new ChainStep("BRAKING BURN", false, false, false),
        };
    }

    /// <summary>
    /// Uses the descriptor's Steps delegate when it has one. Otherwise it returns one step named by
    /// MethodLabel, or by DefaultLabel when the label is empty or no descriptor exists. Example:
    /// AscentUpfg gives "CAT-S / UPFG".
    /// </summary>
    public static ChainStep[] StepsOf(GuidanceModeId id, in PathFacts f)
    {
        GuidanceModeDescriptor? d = Of(id);
        if (d?.Steps is { } s) return s(f);
        string? label = d?.MethodLabel;
        return new[] { new ChainStep(label is { Length: > 0 }
            ? label : DefaultLabel(id), false, false, false) };
    }

    /// <summary>
    /// A Next delegate that returns null still means "ends"; only a missing delegate falls back to
    /// DefaultNext, and an unknown id passes a null page, which counts as Land.
    /// </summary>
    public static GuidanceModeId? NextOf(GuidanceModeId id, in PathFacts f)
    {
        GuidanceModeDescriptor? d = Of(id);
        return d?.Next is { } n ? n(f)
            : DefaultNext(id, d?.Page);
    }

    /// <summary>Where a done mode goes when its descriptor names no next: a
    /// Land mode (or one with no page) hands over to the 6-DOF touchdown
    /// unless it is itself a finishing landing mode; anything else ends.</summary>
    public static GuidanceModeId? DefaultNext(
        GuidanceModeId id, ConsolePage? page = null) =>
        (page ?? ConsolePage.Land) == ConsolePage.Land
            && id is not (GuidanceModeId.GfoldHere
                or GuidanceModeId.Hover
                or GuidanceModeId.SixDofHere)
        ? GuidanceModeId.SixDofHere
        : null;

    /// <summary>
    /// Any id without a special case shows its enum name in upper case.
    /// </summary>
    private static string DefaultLabel(GuidanceModeId id) => id switch
    {
        GuidanceModeId.EntryHere => "RETRO BURN",
        GuidanceModeId.OrbitalEntry => "ORBITAL ENTRY",
        _ => id.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// Every registered descriptor ordered by its stop order — the order
    /// <see cref="Live"/> walks. Cached; <see cref="Register"/> clears it.
    /// </summary>
    public static GuidanceModeDescriptor[] ByStopOrder
    {
        get
        {
            // Reuses the sorted copy until Register or ResetToBuiltIns sets the cache to null.
            if (_byStopOrder != null) return _byStopOrder;
            GuidanceModeDescriptor[] sorted = _modes.ToArray();
            // Array.Sort is not stable, so equal StopOrder values leave the order between those
            // descriptors unfixed; distinct stop orders keep Live's choice deterministic.
            Array.Sort(sorted, (x, y) => x.StopOrder.CompareTo(y.StopOrder));
            _byStopOrder = sorted;
            return sorted;
        }
    }

    /// <summary>
    /// A linear search of the unsorted list; Register keeps at most one descriptor per id, so the
    /// first match is the only one.
    /// </summary>
    public static GuidanceModeDescriptor? Of(GuidanceModeId id)
    {
        foreach (GuidanceModeDescriptor d in _modes)
            if (d.Id == id) return d;
        return null;
    }

    /// <summary>Registers a guidance method. A mode with the same id is
    /// replaced, so a later load overrides an earlier one.</summary>
    public static void Register(GuidanceModeDescriptor mode)
    {
        // Removing before adding keeps one entry per id; the replacement goes to the end of
        // _modes, which only affects Of and AnyLiveOn scan order, not Live.
        _modes.RemoveAll(m => m.Id == mode.Id);
        _modes.Add(mode);
        // Drops the cached sort so the new or replaced mode's stop order takes effect on the next
        // ByStopOrder read.
        _byStopOrder = null;
    }

    /// <summary>Registers a mode that runs under its own <see cref="GuidanceModeId"/>.</summary>
    public static GuidanceModeDescriptor Registered(GuidanceModeId id, ConsolePage page,
        string methodLabel, int stopOrder, IReadOnlyList<string> phases,
        string commitVerb, string stopLabel, string stopOutcome,
        string stopDetail, string modeName = "",
        Func<PathFacts, ChainStep[]>? steps = null,
        Func<PathFacts, GuidanceModeId?>? next = null) =>
        new(id, page, methodLabel, stopOrder,
            a => a.RegisteredModeLive == id, _ => StopTarget.Registered,
            phases, Available: true, UnavailableReason: "",
            commitVerb, stopLabel, stopOutcome, stopDetail, modeName, steps, next);

    /// <summary>Restores the built-in registry.</summary>
    public static void ResetToBuiltIns()
    {
        // Clears and refills in place, so the field never points to a different list; the new
        // descriptors come from a fresh BuiltIns call.
        _modes.Clear();
        _modes.AddRange(BuiltIns());
        // Without clearing the cache, Live would keep walking descriptors that were removed.
        _byStopOrder = null;
    }

    /// <summary>The live mode: the first descriptor, in stop order, whose
    /// live test holds for <paramref name="a"/> — or null.</summary>
    public static GuidanceModeDescriptor? Live(in CraftActivity a)
    {
        // The first live descriptor in stop order wins, even when several are live at once.
        foreach (GuidanceModeDescriptor d in ByStopOrder)
        {
            if (d.IsLive(a))
                return d;
        }
        return null;
    }

    /// <summary>
    /// Whether a guidance run is live on <paramref name="page"/>, read off the
    /// registry rather than kept as a per-page boolean list.
    /// </summary>
    public static bool AnyLiveOn(ConsolePage page, in CraftActivity a)
    {
        // Walks the unsorted list, because order does not matter when any match answers yes.
        foreach (GuidanceModeDescriptor d in _modes)
        {
            if (d.Page == page && d.IsLive(a))
                return true;
        }
        return false;
    }
}
