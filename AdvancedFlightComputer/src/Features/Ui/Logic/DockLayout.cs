using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The console's docked frame, gathered as plain numbers so the
/// placement and the painted edge can never disagree about where a panel is.</summary>
internal static class DockLayout
{
    public const float NarrowWidth = 520f;
    public const float WideWidth = 920f;
    public const float MinWidth = 460f;

    public const float MaxNarrowWidth = 520f;
    public const float TopMargin = 50f;
    public const float RightMargin = 40f;
    public const float HeightMargin = 90f;
    public const float StockMarginRight = 440f;
    public const float StripGap = 8f;
    /// <summary>The old left-pane width, held when nothing else fits beside the
    /// stock strip.</summary>
    public const float OldNarrowWidth = 460f;
    public const float MinHeight = 200f;
    public const float FirstHeight = 600f;
    public const float LimitHeight = 1050f;
    /// <summary>The taller cap on the pane by the overview drawer; past it the
    /// drawer's own scroll takes over.</summary>
    public const float DrawerMaxHeight = 360f;
    public const float PanelGap = 8f;
    public const float ScreenGap = 8f;

    /// <summary>The smallest picture still worth drawing; below it the pane
    /// scrolls instead.</summary>
    public const float MinPictureHeight = 150f;

    /// <summary>The empty-state wash's height, so the panel fits and no
    /// scrollbar appears when the view has nothing to draw.</summary>
    public const float EmptyPictureHeight = 72f;

    /// <summary>The loosest a tab strip lets its gap stretch.</summary>
    public const float MinTabPadding = 2f;
    public const float MaxTabPadding = 12f;

    /// <summary>The right pane's width, before scaling.</summary>
    public const float RightPaneWidth = 367f;

    /// <summary>The floor to give the left pane before the right pane takes its
    /// share.</summary>
    public const float LeastLeftPane = 380f;

    /// <summary>Room beyond the two panes' content for the frame that frames
    /// them: side gaps and both panes' own padding.</summary>
    public const float PaneFrameRoom = 80f;

    /// <summary>Between one card's face and the other across the window's
    /// edge.</summary>
    public const float CardGap = 8f;

    /// <summary>The largest share of the content width a picture may ever
    /// take.</summary>
    private const float MostPictureShare = 0.62f;

    /// <summary>How much taller one row of the fixed strip may poke above the
    /// picture it frames, in pixels; only float rounding's slack.</summary>
    public const float TabRowTolerance = 0.5f;

    /// <summary>The console window's rectangle: anchored to the screen's right
    /// edge, below the top margin. Width is the preferred width for the page,
    /// capped by the viewport less the pane frame's room; the height is the
    /// first height, kept between the floor and the viewport less its margin.</summary>
    public static DockRect Console(
        float vpX,
        float vpY,
        float vpW,
        float vpH,
        float scale,
        bool wide
    )
    {
        float preferWidth = (wide ? WideWidth : NarrowWidth) * scale;
        float prefW = Math.Min(preferWidth, Math.Max(MinWidth * scale * 0.5f, vpW - PaneFrameRoom * scale));
        float height = Math.Max(MinHeight * scale, Math.Min(FirstHeight * scale, vpH - HeightMargin * scale));
        float vpRight = vpX + vpW;
        float left = vpRight - RightMargin * scale - prefW;
        float top = vpY + TopMargin * scale;
        left = Math.Max(vpX, left);
        return new DockRect(left, top, prefW, height);
    }

    /// <summary>The width limits a page sizes between, before the caller picks
    /// one: the window's own floor always wins the viewport.</summary>
    public static (float Min, float Max) WidthLimits(float scale, bool wide, float vpW)
    {
        float narrowCap = Math.Max(MinWidth * scale, vpW - 32f);
        float cap = wide ? 827f : 460f;
        return (Math.Min(cap * scale, narrowCap), narrowCap);
    }

    /// <summary>True when the wider window has more clear room to the right of
    /// its narrow frame than to its left.</summary>
    public static bool WideGrowsRight(
        float narrowLeft,
        float narrowRight,
        float workLeft,
        float workRight
    ) => workRight - narrowRight > (narrowLeft - workLeft);

    /// <summary>The wider window's own left edge beside its narrower frame,
    /// clamped so it never hangs off either edge of the work area. When
    /// <seealso cref="WideGrowsRight"/> holds, the left edge stays; otherwise
    /// the right edge stays anchored and only the left edge changes.</summary>
    public static float WideLeft(
        float narrowRight,
        float narrowWidth,
        float wideWidth,
        float workLeft,
        float workRight
    )
    {
        float narrowLeft = narrowRight - narrowWidth;
        float left = WideGrowsRight(narrowLeft, narrowRight, workLeft, workRight)
            ? narrowLeft
            : narrowRight - wideWidth;
        return Math.Clamp(left, workLeft, Math.Max(workLeft, workRight - wideWidth));
    }

    /// <summary>The right edge to keep when the window goes back from wide to
    /// narrow.</summary>
    public static float NarrowRight(
        float wideLeft,
        float wideWidth,
        float narrowWidth,
        bool growsRight
    ) => growsRight ? wideLeft + narrowWidth : wideLeft + wideWidth;

    /// <summary>The strip's controls, placed relative to the narrow frame so
    /// they stay where they were when the window widens.</summary>
    public static (float Leading, float Column) TabRowPlace(
        float contentWidth,
        float windowLeft,
        float windowWidth,
        float narrowLeft,
        float narrowWidth
    )
    {
        float spare = Math.Max(0f, windowWidth - narrowWidth);
        return (
            Math.Max(0f, contentWidth - spare),
            // Never shifted left of the window's own left content edge.
            Math.Clamp(narrowLeft - windowLeft, 0f, spare)
        );
    }

    /// <summary>True when the wide window's width limit leaves room for the
    /// side panes, worked off the viewport's own width.</summary>
    public static bool WideHasPanes(float scale, float vpW)
    {
        var limits = WidthLimits(scale, wide: true, vpW);
        return limits.Max >= 827f * scale;
    }

    public static PaneSplit SplitPanes(float span, float lane, float scale)
    {
        float panel = RightPaneWidth * scale;
        float left = Math.Max(0f, span - panel - lane);
        return new PaneSplit(left, panel + lane, Math.Max(0f, left - lane), panel);
    }

    /// <summary>The page that wants the wide window: the RCS page only while
    /// burns are listed, the tuning page never, any other page while it
    /// works.</summary>
    public static bool PageTakesWide(ConsolePage page, bool pageWorks, bool burnsListed) =>
        page switch
        {
            ConsolePage.Rcs => pageWorks && burnsListed,
            ConsolePage.Tune => false,
            _ => pageWorks,
        };

    /// <summary>The panes' shape: the side pair needs the wide window and its
    /// content's width, and while flying it belongs to the plan in its own
    /// tab and to nothing else.</summary>
    public static PaneMode PanesFor(bool wide, bool panesFit, bool flying, bool planOpen) =>
        (wide && panesFit) && !(flying && !planOpen) ? PaneMode.Two : PaneMode.Full;

    /// <summary>The narrowest a method card keeps its row whole: the label
    /// column, both names, four buttons and seven gaps.</summary>
    public static float MoveRowWidth(
        float labelColumn,
        float firstName,
        float secondName,
        float button,
        float gap
    ) => labelColumn + firstName + secondName + (button * 4f) + (gap * 7f);

    /// <summary>One for one as the picture's share falls short, and never past
    /// the share's own cap.</summary>
    public static float NextPictureGrowth(
        float growth,
        float underPicture,
        float contentWidth,
        float scale
    )
    {
        float natural = System.Math.Max(0f, contentWidth * MostPictureShare - NaturalPictureHeight(contentWidth, scale));
        return Math.Clamp(growth + underPicture, 0f, natural);
    }

    /// <summary>A card's place beside the window: on the side with more clear
    /// room, hanging up from the row's bottom in the lower half of the work
    /// area and down from its top otherwise. Returns null only when neither
    /// side holds the card width at all.</summary>
    public static CardPlace? CardBeside(
        float windowLeft,
        float windowRight,
        float workLeft,
        float workRight,
        float workMiddleY,
        float rowY,
        float rowH,
        float cardWidth,
        float gap
    )
    {
        float spareLeft = windowLeft - gap - workLeft;
        float spareRight = workRight - windowRight - gap;
        if (Math.Max(spareLeft, spareRight) < cardWidth)
        {
            return null;
        }
        bool left = spareLeft >= spareRight;
        bool lower = rowY > workMiddleY;
        return new CardPlace(
            X: left ? windowLeft - gap : windowRight + gap,
            Y: lower ? rowY + rowH : rowY,
            PivotX: left ? 1f : 0f,
            PivotY: lower ? 1f : 0f
        );
    }

    /// <summary>Left edge of the stock right-side strip.</summary>
    public static float StockLeft(float vpX, float vpW, float scale) =>
        vpX + vpW - StockMarginRight * scale;

    /// <summary>A strip placed left of the stock strip with a gap, never off
    /// the viewport's left edge.</summary>
    public static DockRect StripBesideStock(
        float vpX,
        float vpW,
        float scale,
        float top,
        float width,
        float height
    )
    {
        float stockLeft = StockLeft(vpX, vpW, scale);
        float right = stockLeft - StripGap * scale;
        float left = right - width;
        left = Math.Max(vpX, left);
        return new DockRect(left, top, width, height);
    }

    /// <summary>The window height's range for a manual frame: from the floor
    /// to the top of the first panel below the window (or the grid's own limit
    /// when there is none), and never jutting below the screen.</summary>
    public static (float Min, float Max) HeightRange(
        float top,
        float left,
        float right,
        float vpBottom,
        float scale,
        System.ReadOnlySpan<DockRect> panels,
        float pilotMax,
        float rows = 0f
    )
    {
        float floor = MinHeight * scale;
        float room = Math.Max(floor, vpBottom - top - 8f * scale);
        // A finite pilot maximum fixes the height outright.
        if (float.IsFinite(pilotMax))
        {
            float limit = Math.Clamp(pilotMax, floor, room);
            return (limit, limit);
        }
        float max = float.PositiveInfinity;
        foreach (DockRect panel in panels)
        {
            if (left < panel.Right && right > panel.X && top < panel.Y)
            {
                // Stop a gap above any panel that overlaps horizontally and
                // starts below the window's top.
                max = Math.Min(max, panel.Y - 8f * scale - top);
            }
        }
        if (float.IsPositiveInfinity(max))
        {
            max = LimitHeight * scale;
        }
        float want = Math.Min(Math.Max(floor, rows), room);
        return (want, Math.Clamp(max, want, room));
    }

    public static (float Min, float Max) FlyingHeightRange(
        float limit,
        float top,
        float left,
        float right,
        float scale,
        DockRect? burnPanel,
        float rows = 0f
    )
    {
        float floor = Math.Min(Math.Max(MinHeight * scale, rows), limit);
        if (burnPanel.HasValue)
        {
            DockRect burn = burnPanel.Value;
            // Stop a gap above the burn panel when it lies below the window.
            if (left < burn.Right && right > burn.X && top < burn.Y)
            {
                limit = Math.Clamp(burn.Y - 8f * scale - top, floor, limit);
            }
        }
        return (floor, limit);
    }

    /// <summary>The next frame's height for a panel: the content height
    /// clamped between floor and limit, taken when nothing was measured yet,
    /// when shrinking is allowed or when it is not lower than the current
    /// height; otherwise the current height, clamped the same way.</summary>
    public static float FollowHeight(float current, float content, float floor, float limit, bool mayShrink)
    {
        float want = Math.Clamp(content, floor, Math.Max(floor, limit));
        if (float.IsNaN(current) || mayShrink || want >= current)
        {
            return want;
        }
        return Math.Clamp(current, floor, Math.Max(floor, limit));
    }

    /// <summary>The picture's own height at a content width's natural
    /// proportion, never below the picture floor.</summary>
    public static float NaturalPictureHeight(float contentWidth, float scale, float aspect = 0.4357798f) =>
        Math.Max(MinPictureHeight * scale, contentWidth * aspect);

    /// <summary>The natural picture height less how far it has given way, and
    /// never below the picture floor.</summary>
    public static float PictureHeight(float contentWidth, float shrink, float scale) =>
        Math.Max(
            MinPictureHeight * scale,
            NaturalPictureHeight(contentWidth, scale) - Math.Max(0f, shrink)
        );

    /// <summary>One for one as the tallest controls steal the share the natural
    /// picture was given, and never past the picture's own floor.</summary>
    public static float NextPictureShrink(float shrink, float overflow, float contentWidth, float scale)
    {
        float cap = Math.Max(0f, NaturalPictureHeight(contentWidth, scale) - MinPictureHeight * scale);
        return Math.Clamp(shrink + overflow, 0f, cap);
    }

    /// <summary>The padding each tab carries so a fixed-width strip fills its
    /// full width, clamped so small text stays tappable and large text packs
    /// close.</summary>
    public static float TabPadding(float width, float textWidth, int tabs, float dividerWidth, float scale) =>
        tabs <= 0 ? 0f : Math.Clamp(
            (width - textWidth - dividerWidth) / (tabs * 2f),
            MinTabPadding * scale,
            MaxTabPadding * scale
        );

    /// <summary>The gaps a strip of tabs leaves: two paddings per tab and the
    /// spacing between consecutive tabs.</summary>
    public static int TabGaps(int tabs) => (tabs * 2) + Math.Max(0, tabs - 1);

    /// <summary>A tab strip's own gap: pad when it fits within
    /// <paramref name="room"/>; otherwise the room's even share, unless that
    /// falls below <paramref name="least"/>, when pad is kept.</summary>
    public static float TabPad(float textWidth, int tabs, float room, float pad, float least)
    {
        int gaps = TabGaps(tabs);
        if (gaps == 0 || textWidth + (pad * gaps) <= room)
        {
            return pad;
        }
        float shared = (room - textWidth) / gaps;
        return shared >= least ? shared : pad;
    }

    /// <summary>A strip of tabs each given an equal share when every padded
    /// width fits within it; otherwise each keeps its padded width plus an even
    /// part of the spare, or, when the row is too narrow, a share in proportion
    /// to its padded width. An empty strip keeps no widths.</summary>
    public static void SegmentWidths(
        ReadOnlySpan<float> textWidths,
        float width,
        float padding,
        Span<float> widths
    )
    {
        int count = textWidths.Length;
        if (count == 0)
        {
            return;
        }
        float share = width / count;
        float total = 0f;
        bool fits = true;
        for (int i = 0; i < count; i++)
        {
            float natural = textWidths[i] + (padding * 2f);
            total += natural;
            fits &= natural <= share;
        }
        for (int i = 0; i < count; i++)
        {
            float natural = textWidths[i] + (padding * 2f);
            widths[i] = fits
                ? share
                : total <= width
                ? natural + ((width - total) / count)
                : total > 0f ? width * natural / total : share;
        }
    }

    /// <summary>A table's columns: where the longest texts fit, each column
    /// gets its own longest text plus an equal share of the spare; a narrower
    /// room is divided in proportion to the longest texts, or evenly when
    /// there are none.</summary>
    public static void TableColumns(ReadOnlySpan<float> longest, float room, Span<float> widths)
    {
        int count = longest.Length;
        if (count == 0)
        {
            return;
        }
        float needed = 0f;
        for (int i = 0; i < count; i++)
        {
            needed += longest[i];
        }
        float spare = room - needed;
        for (int i = 0; i < count; i++)
        {
            widths[i] = spare >= 0f
                ? longest[i] + (spare / count)
                : needed > 0f ? room * longest[i] / needed : room / count;
        }
    }
}

/// <summary>A command's band facts: the line it speaks, the engine state, the
/// craft it was sent to, and the time to impact when known.</summary>
internal readonly record struct BandFacts(
    string What,
    EngineNow Engine,
    string Who,
    double ImpactSeconds = double.NaN
);

/// <summary>The held failure strip's line, from the same gathered facts its
/// width is sized off, so the measured and drawn strings cannot disagree: each
/// command's own line names what, the resulting engine state, and who the
/// command went to. The clock's digits sit after "IMPACT T-".</summary>
internal static class FailureBand
{
    public static string Text(in BandFacts f)
    {
        string engine = EngineWords(f.Engine);
        string clock =
            double.IsFinite(f.ImpactSeconds) && f.ImpactSeconds > 0d
                ? $" IMPACT T-{Fmt.Time(f.ImpactSeconds)}"
                : "";
        string who = FlownBy.Sentence(f.Who);
        return $"{f.What}. {engine}. {who}.{clock}";
    }

    /// <summary>The line in one command's own row: the full line where that
    /// fits the room, then the same line without the engine state, then with
    /// the command's short name; when even that overflows, only the short name
    /// and the clock.</summary>
    public static string RowLine(in BandFacts f, System.Func<string, float> measure, float room)
    {
        string full = Text(f);
        if (measure(full) <= room)
        {
            return full;
        }
        string clock =
            double.IsFinite(f.ImpactSeconds) && f.ImpactSeconds > 0d
                ? $" IMPACT T-{Fmt.Time(f.ImpactSeconds)}"
                : "";
        string who = " " + FlownBy.Sentence(f.Who) + ".";
        string noClock = f.What + "." + who + clock;
        if (measure(noClock) <= room)
        {
            return noClock;
        }
        string what = ShortWhat(f.What);
        string compact = what + "." + who + clock;
        return measure(compact) <= room ? compact : what + "." + clock;
    }

    /// <summary>True while the held band owns the strip's lower row: while
    /// busy, while a failure waits, or while an answered failure still has a
    /// known impact to show.</summary>
    public static bool StripStays(bool busy, bool failureWaits, bool failureAnswered, in SituationFacts f) =>
        busy || failureWaits || (failureAnswered && SituationText.ImpactKnown(f));

    /// <summary>The G-FOLD impact clock's own label.</summary>
    public static string ToImpact(double seconds) => "IMPACT T-" + Fmt.Time(seconds);

    public static string ShortWhat(string what) =>
        what.StartsWith("G-FOLD", System.StringComparison.Ordinal) ? "G-FOLD FAILED" : what;

    public static string EngineWords(EngineNow engine) =>
        engine switch
        {
            EngineNow.On => "ENGINE ON",
            EngineNow.StockAuto => "ENGINE: STOCK AUTO",
            _ => "ENGINE OFF",
        };
}

/// <summary>What the console last reported for a craft's failed command: what
/// failed, its detail, its line, and the attempt's serial.</summary>
internal readonly record struct CraftFailure(
    string What,
    string Detail,
    string Line = "",
    int Serial = 0
);

internal sealed class FailureAcks
{
    private readonly System.Collections.Generic.Dictionary<
        string,
        System.Collections.Generic.HashSet<(string What, int Serial)>
    > _acknowledged = new(System.StringComparer.Ordinal);

    /// <summary>Forget acknowledges for a craft's failures that are no longer
    /// current, so a retried attempt's new failure still lands.</summary>
    public void Update(
        string craftId,
        System.Collections.Generic.IReadOnlyList<CraftFailure> current
    )
    {
        if (!_acknowledged.TryGetValue(craftId, out var acked))
        {
            return;
        }
        acked.RemoveWhere(id =>
        {
            for (int i = 0; i < current.Count; i++)
            {
                if (current[i].What == id.What && current[i].Serial == id.Serial)
                {
                    return false;
                }
            }
            return true;
        });
        if (acked.Count == 0)
        {
            _acknowledged.Remove(craftId);
        }
    }

    public bool IsAcknowledged(string craftId, string what, int serial) =>
        what.Length > 0
        && _acknowledged.TryGetValue(craftId, out var acked)
        && acked.Contains((what, serial));

    public void Acknowledge(string craftId, string what, int serial)
    {
        if (what.Length == 0)
        {
            return;
        }
        if (!_acknowledged.TryGetValue(craftId, out var acked))
        {
            _acknowledged[craftId] = acked = new System.Collections.Generic.HashSet<(
                string,
                int
            )>();
        }
        acked.Add((what, serial));
    }

    /// <summary>Forget every craft's acknowledges: the window closed, so a
    /// dismissal of a UI-local warning must not outlive it to silence a later
    /// reopening's message for the same craft and failure.</summary>
    public void Clear() => _acknowledged.Clear();
}

internal sealed class PlanJump
{
    public const double RiseSeconds = 3d;
    public const double ShowSeconds = 6d;

    private double _lastToGo = double.NaN;
    private double _until = double.NegativeInfinity;

    /// <summary>Observes the plan's time to go; reports whether a jump of more
    /// than three seconds upward should be marked, for six seconds after it.</summary>
    public bool Update(double toGoSeconds, double nowSeconds)
    {
        if (double.IsFinite(toGoSeconds))
        {
            if (double.IsFinite(_lastToGo) && toGoSeconds > _lastToGo + RiseSeconds)
            {
                _until = nowSeconds + ShowSeconds;
            }
            _lastToGo = toGoSeconds;
        }
        return nowSeconds < _until;
    }
}

internal static class FlightView
{
    public static bool ModeFlies(GuidanceModeId mode, in CraftActivity a) =>
        mode switch
        {
            GuidanceModeId.AscentUpfg => a.AscentRunning || a.LaunchArmed || a.ConvexLaunchPending,
            GuidanceModeId.Boostback => a.BoostbackLive,
            GuidanceModeId.DeorbitLand => a.DescentLive,
            GuidanceModeId.GfoldHere => a.LandingMachineLive,
            GuidanceModeId.SixDofHere => a.SixDofEngaged,
            GuidanceModeId.Hover => a.HoverLive,
            _ => a.RegisteredModeLive == mode,
        };

    public const string PlanFoldId = "FlightPlan";
    public const string PlanName = "PLAN";
    public const string PassesPlanLine = "LOCKED: PASSES QUEUED. EDITS APPLY AT NEXT PLAN.";

    public static bool PageFlies(
        ConsolePage page,
        LandWay way,
        LandSolver solver,
        AscentChoice ascent,
        in CraftActivity a,
        bool transferPasses
    ) =>
        page switch
        {
            ConsolePage.Orbit => a.MultiPassActive && !transferPasses,
            ConsolePage.Transfer => a.MultiPassActive && transferPasses,
            ConsolePage.Rcs => a.RcsFlying || a.StockAutoOnNode,
            _ => ConsolePages.ModeIdFor(page, way, solver, ascent) is { } mode
                && ModeFlies(mode, in a),
        };

    public static bool PickHolds(LandWay way, in CraftActivity a) => FlyingWay(a) == way;

    /// <summary>The way whose run is actually flying: the landing solvers
    /// outrank hover, hover outranks a deorbit descent, and a deorbit descent
    /// outranks a boostback.</summary>
    public static LandWay? FlyingWay(in CraftActivity a)
    {
        if (a.SixDofEngaged || a.LandingMachineLive || a.RegisteredModeLive == GuidanceModeId.EntryHere)
        {
            return LandWay.FromHere;
        }
        if (a.HoverLive)
        {
            return LandWay.Hover;
        }
        if (a.DescentLive)
        {
            return LandWay.FromOrbit;
        }
        return a.BoostbackLive ? LandWay.Boostback : null;
    }

    /// <summary>True when the tab strip's own footer belongs at the pane's
    /// rest: some mode on screen is driving the engine, and the player has
    /// not collapsed the footer away.</summary>
    public static bool FooterGoes(bool flies, bool footerHeld) => flies && !footerHeld;

    /// <summary>How long after a craft's last sample its stopped path keeps
    /// showing: fifteen minutes.</summary>
    public const double StoppedPathKeepSeconds = 900d;

    public static bool StoppedPathShows(CraftSituation where, double secondsSinceLastSample) =>
        (where == CraftSituation.Ground || SituationText.IsFalling(where))
        && secondsSinceLastSample < StoppedPathKeepSeconds;

    /// <summary>True when a site change is read by the flying way: never while
    /// a deorbit is locked, never for hover, for the landing from here only
    /// while its machine runs, and always otherwise.</summary>
    public static bool ReadsNewSite(LandWay way, in CraftActivity a, bool deorbitLocked) =>
        !deorbitLocked && way switch
        {
            LandWay.FromHere => a.LandingMachineLive,
            LandWay.Hover => false,
            _ => true,
        };

    /// <summary>The top strip's plan button: PLAN while no page plans, PLAN:
    /// and the flying page's own reads once one does, so what steers is named
    /// by the strip's button, never only by its color.</summary>
    public static string PlanLabel(string reads) =>
        reads.Length > 0 ? "PLAN: " + reads : PlanName;

    /// <summary>The climb page's own reads: the target orbit and inclination,
    /// and the auto-warp choice while a launch is armed.</summary>
    public static string LaunchReads(double peKm, double apKm, double incDeg, bool armed, bool autoWarp)
    {
        string reads = Fmt.Orbit(peKm, apKm) + ", " + Fmt.Deg(incDeg);
        return !armed ? reads : reads + ", AUTO WARP " + (autoWarp ? "ON" : "OFF");
    }

    /// <summary>The landing page's own reads: the hover way's limits, the site
    /// while it is not locked, or the lock itself.</summary>
    public static string LandReads(LandWay way, bool siteLocked, double latDeg, double lonDeg) =>
        way == LandWay.Hover
            ? "Mode, site, hover limits"
            : !siteLocked
            ? string.Create(Fmt.Inv, $"SITE {latDeg:F3}, {lonDeg:F3}")
            : "SITE LOCKED";

    /// <summary>The climb page's own footer: what the running climb reads live
    /// and what waits for the next launch, or, before the climb, whether the
    /// armed launch reads the form or the plan is still solving.</summary>
    public static string LaunchPlanLine(bool running, bool armed)
    {
        if (!running)
        {
            return armed
                ? "The armed launch reads this form at the window."
                : "LOCKED: PLAN SOLVING.";
        }
        return "Climb reads PE, AP, INC, PLANE and G-LIMIT in LIMITS live. TARGET, CLIMB and MAX Q apply at the next launch.";
    }

    /// <summary>The landing page's own footer per way and solver: what each
    /// reads live, or the lock while a deorbit holds the site.</summary>
    public static string LandPlanLine(LandWay way, LandSolver solver, bool siteLocked, bool hoverFlies = true)
    {
        if (way == LandWay.Hover)
        {
            return "Hover reads its limits in GNC. The rest applies at the next landing.";
        }
        if (siteLocked)
        {
            return "LOCKED: SITE, APPROACH, METHOD (DEORBIT ACTIVE). STOP TO EDIT.";
        }
        if (way == LandWay.Boostback)
        {
            return "Boostback reads SITE and HANDOVER live.";
        }
        return solver switch
        {
            LandSolver.Entry => "Entry reads SITE and HANDOVER live.",
            LandSolver.Touchdown => "Touchdown reads SITE live.",
            _ => hoverFlies
                ? "G-FOLD reads SITE and the hover handover live."
                : "G-FOLD reads SITE live.",
        };
    }
}
