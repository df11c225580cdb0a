using System;
using System.Linq;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;
using static System.MathF;

namespace AdvancedFlightComputer.Features.Ui.Console;

/// <summary>
/// AFC's own console: one window over the running craft with its pages — LAUNCH, ORBIT, TRANSFER,
/// LAND, RCS, STAGING and TUNE — and a compact strip while the window is closed. It builds from KSA's
/// ConsoleStyle, so the chrome matches the stock consoles. The window hides while the stock transfer
/// planner holds the dock.
/// </summary>
internal static class AfcConsole
{
    internal const string KeyPage = "console_page";
    internal const string KeyWide = "console_wide";

    // The retired BOOSTER tab stored its step under this key; it is read once to resolve the legacy
    // page and removed on every save. The Land tab's way has its own key.
    private const string KeyLegacyBoosterStep = "console_recover_step";
    internal const string KeyLandWay = "console_land_way";

    internal const string KeyTuneSet = "console_tune_set";
    internal const string KeyTuneLanding = "console_tune_landing";
    internal const string KeyTuneDiagnostics = "console_tune_diagnostics";
    internal const string KeyOpenAtStart = "console_open_at_start";
    internal const string KeyExpertOpen = "console_expert_open";

    /// <summary>Has the pilot seen the first-open card. The card appears once per profile.</summary>
    internal const string KeyFirstOpenSeen = "console_first_open_seen";

    internal static bool Enabled;

    internal static bool IsOpen;
    internal static bool Wide;

    /// <summary>
    /// Pilot toggle for the engine/ship drawer. Not saved; cleared on subject switch and reset.
    /// </summary>
    internal static bool DrawerOpen;

    internal static ConsolePage Page = ConsolePage.Launch;
    internal static LandWay LandWay = LandWay.FromOrbit;
    internal static TuneSet TuneSet = TuneSet.Ascent;
    internal static TuneLanding TuneLanding = TuneLanding.Approach;
    internal static TuneDiagnostics TuneDiagnostics = TuneDiagnostics.Ascent;

    internal static readonly ConsoleFrame Frame = new ConsoleFrame();

    /// <summary>Whether the pilot chose a page this flight; if not, opening picks one for her.</summary>
    private static bool _pageUsedThisFlight;
    private static bool _flightStarted;
    private static bool _firstOpenNotice;

    /// <summary>Re-apply the window's size on the next frame.</summary>
    private static bool _applySize;

    /// <summary>The first-open card shows only while the planner key routes to this console.</summary>
    private static bool ShowFirstOpenNotice => _firstOpenNotice && PlannerRoute.Active;

    /// <summary>Whether the window draws now: open, and not displaced by the stock planner.</summary>
    internal static bool IsShown => IsOpen && !StockHoldsDock;

    /// <summary>
    /// Opens the window, optionally on a given tab. A stock planner holding the dock is closed first.
    /// Without a page, the first open of a flight picks the page that fits the craft.
    /// </summary>
    internal static void Open(ConsolePage? page = null)
    {
        if (!Enabled) return;

        if (StockHoldsDock) TransferPlanner.ShowPlanWindow = false;

        var alreadyOpen = IsOpen;

        IsOpen = true;

        if (page.HasValue) SetPage(page.Value);
        else if (!_pageUsedThisFlight) Page = FirstPage();

        if (!alreadyOpen)
        {
            _shrinkFrames = STABLE_FRAMES;

            // The first-open card, judged where the window opens.
            if (!Core.UiConfig.GetBool(KeyFirstOpenSeen, false))
                _firstOpenNotice = true;
        }
    }

    /// <summary>
    /// Opens the window on a running page. On LAND, the way the craft is flying becomes the shown way.
    /// </summary>
    internal static void OpenRunning(ConsolePage? page)
    {
        Open(page);
        CraftActivity activity = Frame.Activity;
        if (page.GetValueOrDefault() == ConsolePage.Land && FlightView.FlyingWay(in activity) is { } way) LandWay = way;
    }

    /// <summary>Closes the window for this flight.</summary>
    internal static void Close()
    {
        IsOpen = false;
        TakeOverAsk.Clear(); // the ask was a moment, and the last one still asking is no longer wanted
    }

    internal static void SetPage(ConsolePage page)
    {
        Page = page;
        _pageUsedThisFlight = true;
        SavePreferences();
    }

    /// <summary>
    /// Focus the ORBIT page on one of its tools from outside the window.
    /// </summary>
    internal static void OpenOrbitTool(string toolKey, KSA.Vehicle vehicle)
    {
        Open(ConsolePage.Orbit);
        OrbitPage.SyncFromKey(toolKey);
        OrbitToolsPanel.Select(toolKey, vehicle, true);
    }

    /// <summary>
    /// Moves the window to a cue target: the drawer, a legacy page key, a page, or a page with a
    /// parameter (a land way, or an orbit tool on the craft in control).
    /// </summary>
    internal static void Navigate(string cueTarget)
    {
        if (cueTarget == "DRAWER") { Open(); DrawerOpen = true; return; }
        if (!ConsolePages.TryParseCue(cueTarget, out ConsolePage cuePage, out string cueParam)) return;
        DrawerOpen = false;
        int pageSep = cueTarget.IndexOf('/');
        if (ConsolePages.ResolveLegacy(pageSep >= 0 ? cueTarget[..pageSep] : cueTarget, cueParam, out ConsolePage page, out LandWay? way))
        {
            if (way is { } w) LandWay = w;
            Open(page);
            return;
        }

        if (cuePage == ConsolePage.Land && cueParam.Length > 0)
            LandWay = ConsolePages.EnumFromKey(cueParam, LandWay);

        // A cue aimed at an orbit tool opens its page on that tool for the craft in control.
        if (cuePage == ConsolePage.Orbit &&
            OrbitToolCatalog.KeyOfCue(cueParam) is { } toolKey && Frame.Subject is { } cueSubject)
        {
            OpenOrbitTool(toolKey, cueSubject);
            return;
        }

        Open(cuePage);
    }

    /// <summary>
    /// The toggle every planner-key press shares: close, open on the running page, open in the editor,
    /// or plain open.
    /// </summary>
    private static void ApplyToggle(bool editor)
    {
        bool stockOpen = !IsOpen && Frame.StripWanted;
        ConsoleToggle step = RouteDecision.Toggle(IsOpen, stockOpen, editor);
        switch (step)
        {
            case ConsoleToggle.Close:
                Close();
                break;
            case ConsoleToggle.OpenRunningPage:
                OpenRunning(ConsolePages.PageOf(Frame.Stop.Target, Frame.TransferPasses, Frame.Activity.RegisteredModeLive) ?? Page);
                break;
            case ConsoleToggle.OpenEditor:
                Open(ConsolePages.WorksInEditor(Page) ? Page : ConsolePage.Staging);
                break;
            default:
                Open();
                break;
        }
    }

    /// <summary>
    /// The page a pilot first sees this flight, judged from where the craft is, whether it is in orbit,
    /// whether it has engines and whether it targets another body.
    /// </summary>
    private static ConsolePage FirstPage()
    {
        KSA.Vehicle vehicle = Frame.Subject;
        Frame.ReadSituation();
        bool grounded = Frame.Situation.Where == CraftSituation.Ground;
        bool inOrbit = false, hasEngines = false, targetsBody = false;

        if (vehicle != null)
        {
            try
            {
                inOrbit = !grounded && vehicle.Orbit.Periapsis > ((IRadius)vehicle.Parent).MeanRadius;
                hasEngines = vehicle.Parts?.Modules.Get<EngineController>().Length > 0;

                // A targeted body other than the one the craft circles.
                targetsBody = vehicle.Target is Celestial body && body != vehicle.Parent;
            }
            catch (Exception ex)
            {
                LogHelper.WarnOnce("afc-first-page:" + ex.GetType().Name, $"[AFC] First page check failed: {ex.Message}");
            }
        }

        FlightFacts facts = new(Program.IsEditorOpen, Frame.Stop.Target, grounded, hasEngines, inOrbit, targetsBody,
            Frame.TransferPasses, Frame.Activity.RegisteredModeLive, Frame.Situation.Where);
        return FlightContext.FirstPage(in facts);
    }

    internal static void LoadPreferences()
    {
        // The pilot's choices live in the consolidated settings file (Core/UiConfig).
        UiConfig.SetDefault(KeyPage, ConsolePages.Key(ConsolePage.Launch));
        UiConfig.SetDefault(KeyWide, false);
        UiConfig.SetDefault(KeyOpenAtStart, false);
        UiConfig.SetDefault(KeyExpertOpen, false);
        UiConfig.SetDefault("hover_numpad", false); // hover numpad
        UiConfig.SetDefault("show_diagnostics", false); // diagnostics tiers
        PlannerRoute.LoadPreference(); // the replace/coexist choice: respected before chrome first draws
        Wide = UiConfig.GetBool(KeyWide, false);

        // Reads the retired pages' keys too, so a pilot lands on the page that replaced the one she left.
        string retired = UiConfig.GetString(KeyPage, "");
        LandWay = ConsolePages.EnumFromKey(UiConfig.GetString(KeyLandWay, ""), LandWay.FromOrbit);
        if (ConsolePages.ResolveLegacy(retired, UiConfig.GetString(KeyLegacyBoosterStep, "BEFORELAUNCH"),
                out ConsolePage legacyPage, out LandWay? legacyWay))
        {
            Page = legacyPage;
            if (legacyWay is { } moved) LandWay = moved;
        }
        else
        {
            Page = ConsolePages.PageFromKey(retired, ConsolePage.Launch);
        }

        TuneSet = ConsolePages.EnumFromKey(UiConfig.GetString(KeyTuneSet, ""), TuneSet.Ascent);
        TuneLanding = ConsolePages.EnumFromKey(UiConfig.GetString(KeyTuneLanding, ""), TuneLanding.Approach);
        TuneDiagnostics = ConsolePages.EnumFromKey(UiConfig.GetString(KeyTuneDiagnostics, ""), TuneDiagnostics.Ascent);
    }

    internal static void SavePreferences()
    {
        UiConfig.Set(KeyPage, ConsolePages.Key(Page));
        UiConfig.Set(KeyWide, Wide);
        UiConfig.Remove(KeyLegacyBoosterStep); // the retired BOOSTER tab's key
        UiConfig.Set(KeyLandWay, ConsolePages.EnumKey(LandWay));
        UiConfig.Set(KeyTuneSet, ConsolePages.EnumKey(TuneSet));
        UiConfig.Set(KeyTuneLanding, ConsolePages.EnumKey(TuneLanding));
        UiConfig.Set(KeyTuneDiagnostics, ConsolePages.EnumKey(TuneDiagnostics));
    }

    /// <summary>Switch the window between its narrow and wide editions. The pilot's choice, so it is
    /// remembered.</summary>
    internal static void SetWide(bool wide)
    {
        if (Wide == wide) return;

        Wide = wide;
        _applySize = true;
        SavePreferences();
    }

    /// <summary>
    /// Forget this window's remembered place and size, so its next draw falls back to the default
    /// placement for the current display — the recovery for a window stranded off screen.
    /// </summary>
    internal static void ResetWindowPlace()
    {
        Dock.ForgetPlacement(WindowKey);
        _applySize = true;
    }

    /// <summary>The card closes and does not return at a later open.</summary>
    internal static void DismissFirstOpenNotice()
    {
        _firstOpenNotice = false;
        UiConfig.Set(KeyFirstOpenSeen, true);
    }

    /// <summary>
    /// Clears only state that is meaningful for the craft now in the world. Settings, window size and
    /// preferred open tab are pilot choices and survive a switch or load.
    /// </summary>
    internal static void ResetWorldState()
    {
        _subjectId = null;
        _pageUsedThisFlight = false;
        _flightStarted = false;
        DrawerOpen = false;
        TakeOverAsk.Clear();
        ConsoleUi.ForgetFold("FlightPlan");
        Frame.Clear();
        ConsoleHead.Reset();
        ConsoleFooter.Reset();
        ConsoleMessages.Reset();
        HeadDrawer.Reset();
        GuidanceWindow.ResetWorldRequests();
        RcsPage.Reset(); // toggle pulses are earned, never replayed
    }

    /// <summary>Full session state owned here (not the pages' private pilot controls).</summary>
    internal static void Reset()
    {
        ResetWorldState();
        IsOpen = false;
        Wide = false;
        _firstOpenNotice = false;
        _applySize = false;
        ResetFollowing();
        ConsoleUi.ResetRows();
        _drawFaults = 0;
        Page = ConsolePage.Launch;
        LandWay = LandWay.FromOrbit;
        TuneSet = TuneSet.Ascent;
        TuneLanding = TuneLanding.Approach;
        TuneDiagnostics = TuneDiagnostics.Ascent;
        OrbitPage.Reset();
        StagingPage.Reset();
        TunePage.Reset();
        TransferPage.Reset();
        GuidanceWindow.ResetConsoleState();
        AfcAlerts.History = null;
    }

    internal static void Unload()
    {
        Enabled = false;
        PlannerRoute.Reset();
        TransferSession.CancelAll();
        UiConfig.Flush();
    }

    public static void Draw(IGameViewport viewport)
    {
        if (!Enabled) return;

        // Once per frame: the planner key's presses and the editor's open/close edges come from here.
        try { PlannerRoute.FrameCheck(); }
        catch (Exception ex) { LogHelper.WarnOnce("afc-route-check:" + ex.GetType().Name, $"[AFC] Planner key frame check failed: {ex}"); }

        BuildFrame();

        if (PlannerRoute.ConsumeToggle(out bool editor)) ApplyToggle(editor);

        TickWork();

        if (Frame.Editor)
        {
            SetPageFlags(false);
            if (IsOpen && !StockHoldsDock) DrawWindowGuarded();
            return;
        }

        // In flight nothing draws without a controlled vehicle.
        if (Program.ControlledVehicle == null)
        {
            SetPageFlags(false);
            return;
        }

        if (!_flightStarted)
        {
            _flightStarted = true;
            if (Core.UiConfig.GetBool(KeyOpenAtStart, false)) Open();
        }

        bool pagesShown = IsOpen && !StockHoldsDock;
        SetPageFlags(pagesShown);
        if (pagesShown) DrawWindowGuarded();
        else if (Frame.StripWanted) DrawStripGuarded(StockHoldsDock);
        DrawFailureBandGuarded();
        DrawAfterWindows(viewport);
    }

    /// <summary>
    /// Whether the stock transfer planner holds the dock: linked to the planner key and showing.
    /// </summary>
    internal static bool StockHoldsDock => PlannerRoute.StockLinkActive && TransferPlanner.ShowPlanWindow;

    private static void BuildFrame()
    {
        Frame.Clear();
        Frame.Editor = Program.IsEditorOpen;

        if (Frame.Editor)
        {
            RefreshOtherCraft();
            return;
        }

        KSA.Vehicle controlled = Program.ControlledVehicle;
        Frame.Eva = controlled is KittenEva;

        KSA.Vehicle subject = controlled is not KittenEva && controlled?.Orbit?.Parent != null
            ? controlled
            : null;
        // Follow the craft in control.
        Frame.Subject = subject;
        Frame.GuidanceOn = SharedVehicleHooks.GuidanceEnabled && GuidanceWindow.ModActive;
        if (subject?.Id != _subjectId)
        {
            _subjectId = subject?.Id;
            TakeOverAsk.Clear(); // the ask was for one craft; if it got no verdict there is none to deliver now
            ConsoleUi.ForgetFold("FlightPlan"); // and the arrival choice was hers alone
            GuidanceWindow.OnSubjectChanged();
            ConsoleHead.OnSubjectChanged(subject);
            if (subject != null && OrbitToolsPanel.Enabled) OrbitToolsPanel.OnSubjectChanged(subject);
            if (subject != null) TransferSession.SetSource(subject);
        }
        if (subject == null) { RefreshOtherCraft(); return; }

        if (Frame.GuidanceOn) GuidanceWindow.BeginConsoleFrame(subject);
        Frame.Mode = GuidanceWindow.ReadMode(subject);
        CraftActivity activity = Frame.Mode.Activity;
        Frame.Stop = ConsoleFrame.StopFor(subject, in activity);

        if (Frame.Idle) ConsoleUi.ForgetFold("FlightPlan");
        Frame.ReadSituation();
        Frame.TransferPasses = Frame.Activity.MultiPassActive
            && MultiPassRegistry.TryGet(subject.Id, out MultiPassExecution pass)
            && !OrbitToolCatalog.IsTool(pass.Intent.TypeKey); // a tool never flies a pass
        HeadDrawer.Refresh(subject, false);
        ConsoleHead.BuildLines(Frame);

        // The followed craft changed its landing way: the LAND page follows it.
        LandWay? followedWay = GuidanceWindow.ConsumeFollowedLandWay();
        if (followedWay is { } followed && followed != LandWay) { LandWay = followed; SavePreferences(); }

        // Messages are told whether the head is on screen (window or strip).
        bool headerExpanded = (IsOpen && !StockHoldsDock) || Frame.StripWanted;
        ConsoleMessages.Observe(Frame.Lines, subject.Id, headerExpanded);
    }

    /// <summary>
    /// With no craft to follow, the head shows the stop of the single other loaded craft, if any.
    /// </summary>
    private static void RefreshOtherCraft()
    {
        try
        {
            HeadDrawer.Refresh(null, false);
            if (HeadDrawer.TryGetSingleOtherStop(out KSA.Vehicle other, out StopSpec stop))
            {
                Frame.OtherStop = stop with { Detail = $"ON {other.Id}: {stop.Detail}" };
                Frame.OtherStopCraft = other.Id;
            }
        }
        catch (Exception ex) { LogHelper.WarnOnce("afc-other-craft:" + ex.GetType().Name, $"[AFC] Other craft scan failed: {ex}"); }
    }

    /// <summary>
    /// Per-frame work that runs whether or not the window draws: the transfer calculation and the
    /// hover numpad.
    /// </summary>
    private static void TickWork()
    {
        try { TransferSession.Tick(); }
        catch (Exception ex) { LogHelper.WarnOnce("afc-transfer-tick:" + ex.GetType().Name, $"[AFC] Transfer calculation tick failed: {ex}"); }

        if (Frame.Subject == null || !Frame.GuidanceOn) return;

        try { GuidanceWindow.PollHoverNumpad(); } // works even with the window closed — numpad drives HOVER
        catch (Exception ex) { LogHelper.WarnOnce("afc-numpad:" + ex.GetType().Name, $"[AFC] Hover numpad failed: {ex.Message}"); }
    }

    private static void SetPageFlags(bool pagesShown)
    {
        bool pageOpen = pagesShown && Frame.Subject != null;
        GuidanceWindow.GuidanceUiVisible =
            pageOpen && Page is ConsolePage.Launch or ConsolePage.Land or ConsolePage.Orbit
                or ConsolePage.Transfer or ConsolePage.Rcs or ConsolePage.Staging or ConsolePage.Tune;
        GuidanceWindow.PageShownProbe = Frame.Subject == null ? null : PageProbe;
        OrbitToolsPanel.PreviewVisible = pageOpen && Page == ConsolePage.Orbit && OrbitToolsPanel.Enabled;
        OrbitToolsPanel.PlanKept = pageOpen && Page == ConsolePage.Tune && OrbitToolsPanel.Enabled
            && TunePage.FlightPlanShown(Frame);
        OrbitToolsPanel.Tick();
        TransferSession.PageVisible = pageOpen && Page == ConsolePage.Transfer;
        _pagesShown = pageOpen;
    }

    private static bool _pagesShown;
    private static readonly Func<GuidanceWindow.GuidancePage, bool> PageProbe = IsGuidancePageShown;

    private static bool IsGuidancePageShown(GuidanceWindow.GuidancePage page)
    {
        if (!_pagesShown) return false;
        return page switch
        {
            GuidanceWindow.GuidancePage.Ascent => Page == ConsolePage.Launch,
            GuidanceWindow.GuidancePage.Boostback => (Page == ConsolePage.Land && LandWay == LandWay.Boostback)
                || (Page == ConsolePage.Tune && TuneSet == TuneSet.Diag
                    && TuneDiagnostics is TuneDiagnostics.Boost or TuneDiagnostics.Recovery),
            GuidanceWindow.GuidancePage.Deorbit => Page == ConsolePage.Land && LandWay == LandWay.FromOrbit,
            GuidanceWindow.GuidancePage.Land => Page == ConsolePage.Land && LandWay == LandWay.FromHere,
            GuidanceWindow.GuidancePage.Hover => Page == ConsolePage.Land && LandWay == LandWay.Hover,
            _ => false,
        };
    }

    private static void DrawWindowGuarded()
    {
        try { DrawWindow(); _drawFaults = 0; }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("afc-console:" + ex.GetType().Name, $"[AFC] AFC console draw failed: {ex}");
            // A window that throws every frame hands the planner key back to the stock transfer planner.
            if (++_drawFaults >= MAX_DRAW_FAULTS && PlannerRoute.Active)
            {
                PlannerRoute.Active = false;
                IsOpen = false;
                DefaultCategory.Log.Warning($"[AFC] The AFC console failed to draw {MAX_DRAW_FAULTS} times in a row, so the planner key opens the stock Transfer Planner again for this session.");
            }
        }
    }

    private static void DrawStripGuarded(bool besideStock)
    {
        try { DrawStrip(besideStock); }
        catch (Exception ex) { LogHelper.WarnOnce("afc-strip:" + ex.GetType().Name, $"[AFC] AFC strip draw failed: {ex}"); }
    }

    private static void DrawFailureBandGuarded()
    {
        try { FailureBandWindow.Draw(Frame); }
        catch (Exception ex) { LogHelper.WarnOnce("afc-failure-band:" + ex.GetType().Name, $"[AFC] AFC failure band draw failed: {ex}"); }
    }

    internal static void AcknowledgeFailure()
    {
        ConsoleHead.AcknowledgeFailure(Frame);
    }

    /// <summary>
    /// Map markers and overlays drawn after the windows: ORBIT tool previews, TRANSFER markers and the
    /// guidance overlay for the followed craft.
    /// </summary>
    private static void DrawAfterWindows(IGameViewport viewport)
    {
        if (OrbitToolsPanel.PreviewVisible)
        {
            try { OrbitToolsPanel.DrawAfterWindow(viewport); }
            catch (Exception ex) { LogHelper.WarnOnce("afc-orbit-after:" + ex.GetType().Name, $"[AFC] ORBIT map markers failed: {ex}"); }
        }
        try { TransferPage.DrawAfterWindow(viewport); }
        catch (Exception ex) { LogHelper.WarnOnce("afc-transfer-after:" + ex.GetType().Name, $"[AFC] TRANSFER map markers failed: {ex}"); }

        if (Frame.GuidanceOn && Frame.Subject != null)
        {
            try { GuidanceWindow.DrawTrailing(viewport, Frame.Subject); }
            catch (Exception ex) { LogHelper.WarnOnce("afc-guidance-trailing:" + ex.GetType().Name, $"[AFC] Guidance overlay draw failed for '{Frame.Subject.Id}': {ex}"); }
        }
    }

    private static float _height = float.NaN;
    private static float _pageContentH; // measured page content: the taller of the two columns
    private static float _drawerContentH; // measured drawer content height
    private static float _answerH; // drawn answer strip above the footer
    private static float _pictureShrink; // the picture's own bounded drain, see DockLayout.NextPictureShrink
    private static float _pictureGrowth; // ...and the back-fill add, see DockLayout.NextPictureGrowth
    private static float _picturePaneH; // the picture column's measured height
    private static float _inputsPaneH; // the inputs column's measured height
    private static bool _wideShown; // last frame's decision: whether the wide edition is drawn
    private static PaneMode _paneMode; // resolved in DrawFrame before the page body opens
    private static PaneSide _paneNow = PaneSide.Picture; // the column body currently open
    private static PaneSplit _split; // the two columns' widths for this frame
    private static float _paneX, _paneY, _paneH; // where both columns sit for this frame

    /// <summary>Whether the page is drawn in two columns this frame.</summary>
    internal static bool HasPanes => _paneMode == PaneMode.Two;

    /// <summary>Whether the display is wide enough for two columns.</summary>
    private static bool _panesFit;

    /// <summary>
    /// Moves the page into its inputs column. Returns false only when the wide edition fits two columns
    /// but the page is drawn in one, where the caller draws what it would have drawn anyway.
    /// </summary>
    internal static bool ShowPlanPane()
    {
        if (_wideShown && _panesFit && _paneMode == PaneMode.Full) return false;

        ShowPane(PaneSide.Inputs);
        return true;
    }

    /// <summary>Whether the inputs column was entered this frame.</summary>
    private static bool _inputsEntered;

    /// <summary>Whether the inputs column overflowed last frame, so its scroll bar shows.</summary>
    private static bool _inputsScroll;

    /// <summary>Scroll the inputs column to its top once when it is next entered.</summary>
    private static bool _inputsTopPending;

    /// <summary>Whether the page overflowed its region last frame.</summary>
    private static bool _pageScrolls;

    /// <summary>Whether the drawer content overflowed its region last frame.</summary>
    private static bool _drawerScrolls;

    /// <summary>Whether the footer was withheld last frame.</summary>
    private static bool _footerGone;

    /// <summary>Whether the pilot is holding the window's resize handle.</summary>
    private static bool _handleHeld;

    /// <summary>Scroll the page to its top on its next draw.</summary>
    private static bool _pageTopPending;

    private static int _shrinkFrames;
    private static int _shapeKey;
    private static int _pageTopKey;
    private static string _shapeSubject;

    /// <summary>The drawer sheet's shadow below its bottom edge.</summary>
    private const float SheetShadowPx = 14f;
    private const uint SheetShadowInk = 0xB0000000;

    private static void ResetFollowing()
    {
        _height = float.NaN;
        _pageContentH = 0f;
        _drawerContentH = 0f;
        _answerH = 0f;
        _pictureShrink = 0f;
        _pictureGrowth = 0f;
        _picturePaneH = 0f;
        _inputsPaneH = 0f;
        _wideShown = false;
        _paneMode = PaneMode.Full;
        _paneNow = PaneSide.Picture;
        _panesFit = false;
        _inputsEntered = false;
        _inputsScroll = false;
        _inputsTopPending = false;
        _pageScrolls = false;
        _drawerScrolls = false;
        _footerGone = false;
        _handleHeld = false;
        _pageTopPending = false;
        _shrinkFrames = 0;
        _shapeKey = 0;
        _pageTopKey = 0;
        _shapeSubject = null;
        ConsoleUi.ShapeChanged = false;
        Dock.Reset();
    }

    private static void FollowContent(float wanted, float pictureSide, float drawerWanted,
        float floor, float limit, float contentWidth, float scale, string verb, bool flying)
    {
        // Everything that changes the content's shape rather than its height.
        int shape = HashCode.Combine(Page, LandWay, TuneSet, TuneLanding, TuneDiagnostics, DrawerOpen, _wideShown,
            HashCode.Combine(ShowFirstOpenNotice, TakeOverAsk.Active, verb, ConsoleHead.Rows(Frame, false), flying));
        string shapeSubject = Frame.Subject?.Id;
        if (ConsoleUi.ShapeChanged || shape != _shapeKey || shapeSubject != _shapeSubject)
        {
            _shrinkFrames = STABLE_FRAMES;
            int page = HashCode.Combine<ConsolePage, LandWay, bool>(Page, LandWay, flying);
            _pageTopPending = page != _pageTopKey; // switching page tops that page once
            _pageTopKey = page;
            ConsoleUi.ShapeChanged = false;
            _shapeKey = shape;
            _shapeSubject = shapeSubject;
        }

        // A changed shape lets the window shrink for a few frames; flying it always may.
        bool shrinkNow = _shrinkFrames > 0 | flying;
        if (_shrinkFrames > 0) _shrinkFrames--;

        // The picture drains only while flying with the flight plan folded.
        if (!flying) _pictureShrink = 0f;
        else if (!ConsoleUi.FoldIsOpen("FlightPlan", false))
            _pictureShrink = DockLayout.NextPictureShrink(_pictureShrink, pictureSide - limit, contentWidth, scale);

        // The back-fill: with two columns on the ground, the picture grows toward the inputs column.
        _pictureGrowth = _paneMode == PaneMode.Two && !flying
            ? DockLayout.NextPictureGrowth(_pictureGrowth, _inputsPaneH - _picturePaneH, _split.LeftContent, scale)
            : 0f;

        // A held handle keeps the pilot's height.
        if (!_handleHeld) _height = DockLayout.FollowHeight(_height, MathF.Max(wanted, drawerWanted), floor, limit, shrinkNow);
    }

    private static string _subjectId;   // null = editor
    private static int _drawFaults;     // consecutive draw failures; see MAX_DRAW_FAULTS
    private const int MAX_DRAW_FAULTS = 30;

    private const string WindowId = "afc-console";
    private const string WindowTitle = "ADVANCED FLIGHT COMPUTER";
    private const string WindowSignature = "AFC";

    const string WindowKey = "console";               // the window's key for its remembered placement
    private const string StripId = "afc-strip";       // the closed-window strip's id
    private const int STABLE_FRAMES = 3;              // unchanged frames before the window hugs its content

    /// <summary>Optional hook told the id of each body as it opens.</summary>
    internal static System.Action<string> BodyProbe;

    /// <summary>Optional hook over the footer's commit; its action replaces the footer's when non-null.</summary>
    internal static System.Func<CommitSpec, System.Action> CommitProbe;

    private static void DrawWindow()
    {
        bool wideOn = WideOn(Page);
        if (wideOn != _wideShown)
        {
            // The width changes with the page's edition; re-apply the size.
            _wideShown = wideOn;
            _applySize = true;
        }

        // Dock.Place supplies the remembered placement and the size to ask for.
        float2 windowDemand = Dock.Place(WindowKey, _wideShown, _applySize, _height);
        _applySize = false;

        bool open = true;
        string tag = Frame.Subject?.Id ?? "";
        if (!ConsoleStyle.BeginWindow(WindowId.AsSpan(), WindowTitle.AsSpan(),
            WindowSignature.AsSpan(), ref open, windowDemand,
            ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse, ImGuiCond.Always, false))
            return;

        System.Action footerCommit = null;

        try
        {
            if (!open)
            {
                Close();
                float2 spacer = float2.Zero;
                ImGui.Dummy(ref spacer);
                return;
            }

            Dock.Constrain(_wideShown);
            Dock.Record(WindowKey, _wideShown);
            TrackResizeHandle(windowDemand.Y); // before any content: skipping the draw must not hide the hold

            // The window's own command cards ride its drawn edges.
            ConsoleUi.CardsBeside(ImGui.GetWindowPos().X, ImGui.GetWindowPos().X + ImGui.GetWindowSize().X);

            // Identity on the title bar's right.
            DrawTitleTools(tag);

            footerCommit = DrawFrame();
        }
        finally
        {
            ConsoleUi.CardsFree();
            ConsoleStyle.EndWindow();
        }

        // Outside the window frame.
        if (footerCommit != null)
        {
            ConsoleHead.DropCue(); // the footer verb's own cue stands for its action now
            footerCommit();
        }

        // A navigation a page asked for while drawing: consumed after the frame.
        string pendingNav = GuidanceWindow.PendingNavigation;
        if (pendingNav.Length > 0)
        {
            GuidanceWindow.PendingNavigation = "";
            Navigate(pendingNav);
        }
    }

    /// <summary>
    /// Whether a page is given the wide edition: the pilot's choice, on a page that takes it.
    /// </summary>
    private static bool WideOn(ConsolePage page) => Wide && PageTakesWide(page);

    private static bool PageTakesWide(ConsolePage page)
    {
        KSA.Vehicle subject = Frame.Subject;
        bool pageWorks = subject != null && (page is not (ConsolePage.Launch or ConsolePage.Land) || Frame.GuidanceOn);
        bool rcsNeed = page == ConsolePage.Rcs && subject != null
            && (BurnModeInput.NextNode(subject) != null
                || (SharedVehicleHooks.MultiPassEnabled && MultiPassRegistry.TryGet(subject.Id, out _)));
        return DockLayout.PageTakesWide(page, pageWorks, rcsNeed);
    }

    /// <summary>
    /// Notices the pilot dragging the window's size: the dragged height is kept while held, and on
    /// release the window returns to following its content.
    /// </summary>
    private static void TrackResizeHandle(float asked)
    {
        float now = ImGui.GetWindowSize().Y;
        if (MathF.Abs(now - asked) > 0.5f) { _handleHeld = true; _height = now; Dock.RecordMaximumHeight(WindowKey, now); }
        else if (_handleHeld && !ImGui.IsMouseDown(ImGuiMouseButton.Left))
        {
            _handleHeld = false;
            _shrinkFrames = STABLE_FRAMES;
        }
    }

    private static void DrawTitleTools(string tag)
    {
        ConsoleLayout layout = ConsoleStyle.CurrentLayout;
        float box = ConsoleStyle.CloseButtonSizePx;
        float gap = ConsoleStyle.TitlebarContextTagGapPx;
        float rightEnd = layout.TitlebarPos.X + layout.TitlebarSize.X
            - ConsoleStyle.TitlebarHorizontalPaddingPx - box - gap * 0.5f - box;
        DrawWideIcon(new float2(rightEnd, layout.TitlebarPos.Y + (layout.TitlebarSize.Y - box) * 0.5f), box);
        if (tag.Length > 0) DrawTitleTag(tag, in layout, rightEnd - gap, gap);
    }

    /// <summary>The wide arrows, drawn rather than typed: two arrow pairs in a framed box, apart while
    /// narrow and meeting while wide. Hovering shows the WIDE card; a click switches the edition on a
    /// page that takes it.</summary>
    private static void DrawWideIcon(float2 min, float box)
    {
        const float ARROW_HALF = 0.17f; // arrowhead depth from tip, × box
        const float ARROW_REST = 0.1f;  // arrow offset from centre at the near end, × box
        const float ARROW_WIDE = 0.3f;  // arrow offset from centre at the far end, × box

        bool inert = !PageTakesWide(Page); // a page without a wide edition: the button does nothing

        float2 boxSize = new(box, box);
        ImGui.SetCursorScreenPos(ref min);
        bool clicked = ImGui.InvisibleButton("##AfcWide", ref boxSize, ImGuiButtonFlags.None);
        ConsoleUi.NoteRow("AfcWide", min, boxSize);
        bool hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.None);

        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        float2 max = min + boxSize;
        draw.AddRect(ref min, ref max, ConsoleStyle.ApplyAlpha(!hovered || inert ? ConsoleStyle.FrameU32 : ConsoleStyle.TextMutedU32), ConsoleStyle.FrameRoundingPx, ImDrawFlags.None, ConsoleStyle.WindowBorderThicknessPx);

        uint stroke = !inert
            ? ConsoleStyle.ApplyAlpha(hovered ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextMutedU32)
            : ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32, 0.55f);
        float2 center = min + boxSize * 0.5f;
        float rest = box * ARROW_REST;
        float wide = box * ARROW_WIDE;
        float head = box * ARROW_HALF;
        float thick = ConsoleStyle.WindowBorderThicknessPx;

        foreach (float side in new[] { -1f, 1f })
        {
            float tip = center.X + side * (_wideShown ? rest : wide);
            float edge = center.X + side * (_wideShown ? wide : rest);
            float2 from = new(edge, center.Y - head);
            float2 to = new(tip, center.Y);
            draw.AddLine(ref from, ref to, stroke, thick);
            from = new float2(tip, center.Y);
            to = new float2(edge, center.Y + head);
            draw.AddLine(ref from, ref to, stroke, thick);
        }

        if (hovered)
        {
            ImGuiViewportPtr viewport = ImGui.GetMainViewport();
            ConsoleUi.Card("WIDE", PageText.WideCard(Wide,
                DockLayout.WideHasPanes(KSA.ImGuiHelper.InterfaceScale, viewport.Size.X), inert));
        }

        if (clicked && !inert) SetWide(!Wide);
    }

    /// <summary>
    /// The craft's name, right-aligned against the arrows' left edge in the signature font, after the
    /// window's title. Truncated with an ellipsis (whole in a tooltip) when it does not fit, and
    /// dropped when there is no room.
    /// </summary>
    private static void DrawTitleTag(string tag, in ConsoleLayout layout, float rightEnd, float gap)
    {
        ConsoleStyle.PushSignatureFont();
        float signatureW = ImGui.CalcTextSize(WindowSignature, false, -1f).X;
        ConsoleStyle.PopFont();

        ConsoleStyle.PushLabelFont();
        float titleW = ImGui.CalcTextSize(WindowTitle, false, -1f).X;
        float rowH = ImGui.GetFontSize();
        float titleY = MathF.Round(layout.TitlebarPos.Y
            + (layout.TitlebarSize.Y - rowH) * 0.5f + FontAscent());
        ConsoleStyle.PopFont();

        float left = layout.TitlebarPos.X + ConsoleStyle.TitlebarHorizontalPaddingPx
            + signatureW + ConsoleStyle.TitlebarSignatureGapPx + titleW + gap;
        float width = rightEnd - left;
        if (width <= 0f) return;

        ConsoleStyle.PushSignatureFont();
        string fitted = ConsoleUi.FitEllipsis(tag, width);
        float drawnW = ImGui.CalcTextSize(fitted, false, -1f).X;
        float2 tagMin = new(rightEnd - drawnW, titleY - MathF.Round(FontAscent()));
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        draw.AddText(ref tagMin, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), fitted);
        float2 tagMax = tagMin + new float2(drawnW, ImGui.GetFontSize());
        ConsoleStyle.PopFont();

        if (!string.Equals(fitted, tag, StringComparison.Ordinal)
            && ImGui.IsWindowHovered(ImGuiHoveredFlags.None)
            && ImGui.IsMouseHoveringRect(ref tagMin, ref tagMax, true))
            ConsoleUi.Tooltip(tag.AsSpan());
    }

    /// <summary>The current font's ascent, or zero without a baked font.</summary>
    private static float FontAscent()
    {
        ImFontBakedPtr f = ImGui.GetFontBaked();
        return f.IsNull() ? 0f : f.Ascent;
    }

    /// <summary>
    /// The body's horizontal content edges inside the window: x = left edge, width = the content width
    /// after the padding, scroll-bar reserve and border, and the scroll-bar reserve itself.
    /// </summary>
    private static (float x, float width, float vScroll) ContentEdges(in ConsoleLayout layout)
    {
        float pad = ConsoleStyle.TitlebarHorizontalPaddingPx;
        float edge = ImGui.GetStyle().ScrollbarSize + ConsoleStyle.ScrollbarGutterPx;
        float width = MathF.Max(0f, layout.BodySize.X - pad - edge - ConsoleStyle.WindowBorderThicknessPx);
        return (layout.BodyPos.X + pad, width, edge);
    }

    /// <summary>Whether the page in front is flying the craft this frame.</summary>
    private static bool PageFlies()
    {
        KSA.Vehicle subject = Frame.Subject;
        if (subject == null) return false;

        CraftActivity activity = Frame.Activity;
        if (Page is ConsolePage.Launch or ConsolePage.Land)
        {
            return Frame.GuidanceOn
                && (FlightView.PageFlies(Page, LandWay,
                        GuidanceWindow.LandSolverRoute, GuidanceWindow.CurrentAscentChoice(), in activity, Frame.TransferPasses)
                    || Page == ConsolePage.Land && FlightView.PickHolds(LandWay, in activity));
        }

        // The tool pages fly only the craft they were opened for.
        bool ownCraft = Page switch
        {
            ConsolePage.Orbit => OrbitToolsPanel.Enabled
                && (OrbitToolsPanel.Source == null || OrbitToolsPanel.Source == subject),
            ConsolePage.Transfer => TransferSession.Source == null || TransferSession.Source == subject,
            ConsolePage.Rcs => true,
            _ => false,
        };
        return ownCraft && FlightView.PageFlies(Page, LandWay, LandSolver.Entry, AscentChoice.CatsUpfg, in activity, Frame.TransferPasses);
    }

    /// <summary>
    /// Draws the window's body: the head, the page chooser, the page (in one or two columns), the answer
    /// strip, the drawer and the footer. Returns the footer's commit action, run after the window ends.
    /// </summary>
    private static System.Action DrawFrame()
    {
        ConsoleLayout full = ConsoleStyle.CurrentLayout;
        float pad = ConsoleStyle.ContentPaddingPx;
        float halfPad = pad * 0.5f;
        float scale = KSA.ImGuiHelper.InterfaceScale;
        float windowLeft = full.WindowPos.X;
        float windowRight = full.WindowPos.X + full.WindowSize.X;
        float border = ConsoleStyle.WindowBorderThicknessPx;

        CommitSpec commit = CommitSpec.None;
        bool answerDrawn = false;
        bool footerGone = false;
        bool flying = PageFlies();
        float pictureBasis = 0f;

        ConsoleStyle.PushWidgetStyle();

        try
        {
            (float contentX, float contentWidth, float vScroll) = ContentEdges(in full);
            float topY = full.BodyPos.Y + pad;

            float headH = ConsoleHead.Height(Frame, false, ShowFirstOpenNotice, contentWidth);
            Body("AfcConsoleHead", contentX, topY, contentWidth, headH,
                ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse,
                () => ConsoleHead.Draw(Frame, false, ShowFirstOpenNotice));
            topY += headH + halfPad;

            // The page chooser: a band under the tabs while stationary, a plain rule while flying.
            bool band = !flying;
            float chooserH = PageChooser.HeightFor(band);
            float drawerTop = topY + PageChooser.TabsHeight + border;
            if (band)
                PageBand.DrawStrip(ImGui.GetWindowDrawList(), windowLeft + border, windowRight - border, topY + PageChooser.TabsHeight, PageBand.Height);
            else
                PageBand.DrawRule(ImGui.GetWindowDrawList(), windowLeft + border, windowRight - border, topY + PageChooser.TabsHeight);
            Body("AfcConsoleChooser", contentX, topY, contentWidth, chooserH,
                ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse,
                () => PageChooser.Draw(Frame, band));
            topY += chooserH + halfPad;

            flying = PageFlies();

            // The page ends above last frame's answer strip, or at the window's bottom without a footer.
            float footerY = full.FooterPos.Y;
            float pageBottom = !_footerGone
                ? footerY - _answerH - halfPad
                : full.WindowPos.Y + full.WindowSize.Y - pad;
            float pageH = MathF.Max(0f, pageBottom - topY);

            _panesFit = DockLayout.WideHasPanes(scale, ImGui.GetMainViewport().Size.X);
            _paneMode = DockLayout.PanesFor(_wideShown && WideOn(Page), _panesFit, flying, ConsoleUi.FoldIsOpen("FlightPlan", false));
            _split = DockLayout.SplitPanes(contentWidth + vScroll, vScroll, scale);
            _paneNow = PaneSide.Picture;
            _paneX = contentX;
            _paneY = topY;
            _paneH = pageH;
            _inputsEntered = false;
            bool formBeside = _wideShown && _panesFit;
            ConsoleUi.PlanFormBeside = formBeside;
            pictureBasis = !flying && _paneMode != PaneMode.Full ? _split.LeftContent : contentWidth;

            Body("AfcConsolePage", contentX, topY,
                _paneMode != PaneMode.Full ? _split.LeftBody : contentWidth + vScroll, pageH,
                ImGuiWindowFlags.AlwaysVerticalScrollbar,
                () =>
                {
                    if (_pageTopPending)
                    {
                        _pageTopPending = false;
                        _inputsTopPending = _paneMode == PaneMode.Two;
                        ImGui.SetScrollY(0f);
                    }
                    commit = TakeOverAsk.Apply(DrawPage(flying, pictureBasis), DateTime.UtcNow);
                    FinishPanes();
                },
                !_pageScrolls || (DrawerOpen && !formBeside), true);
            ConsoleUi.CardsLeftEdge(windowLeft);

            // The footer shows only when the commit has something to say.
            footerGone = commit.SaysNothing
                || FlightView.FooterGoes(flying, commit.Outcome.Length > 0 || commit.HoldsFooter);
            ConsoleHead.PageVerbLit = !footerGone
                && (commit.Lit || commit.Secondary is { Lead: true, Quiet: false, Enabled: true });

            float answerW = ConsoleFooter.Width(in full);
            float answerH = !footerGone ? ConsoleFooter.AnswerHeight(commit, answerW) : 0f;
            if (answerH > 0f)
            {
                answerDrawn = true;
                float answerTop = footerY - answerH;
                ImDrawListPtr draw = ImGui.GetWindowDrawList();
                float2 fillMin = new(windowLeft, answerTop);
                float2 fillMax = new(windowRight, footerY);
                draw.AddRectFilled(ref fillMin, ref fillMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelRaisedU32), 0f, ImDrawFlags.None);
                float2 ruleMin = new(windowLeft, answerTop);
                float2 ruleMax = new(windowRight, answerTop);
                draw.AddLine(ref ruleMin, ref ruleMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), border);
                CommitSpec shown = commit;
                Body("AfcConsoleAnswer", full.FooterPos.X + ConsoleStyle.FooterHorizontalPaddingPx, answerTop, answerW, answerH,
                    ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse,
                    () => ConsoleFooter.DrawAnswer(shown));
            }
            _answerH = answerH;
            _footerGone = footerGone;

            // Everything the window needs besides the page content: chrome above and below it.
            float below = !footerGone ? halfPad + answerH + ConsoleStyle.FooterHeight : pad;
            float chrome = topY - full.WindowPos.Y + below;

            float drawerWanted = 0f;
            if (DrawerOpen)
            {
                if (formBeside) ConsoleUi.CardsLeftEdge(contentX + _split.LeftBody - halfPad);
                float drawerEnd = !formBeside
                    ? DrawDrawer(contentX, drawerTop, contentWidth + vScroll, pageBottom, windowLeft, windowRight)
                    : DrawDrawer(contentX + _split.LeftBody, drawerTop, _split.RightBody, pageBottom,
                        contentX + _split.LeftBody - halfPad, windowRight);
                drawerWanted = drawerEnd - full.WindowPos.Y + below;
                ConsoleUi.CardsLeftEdge(windowLeft);
            }

            (float floor, float limit) = Dock.HeightRange(WindowKey, in full, chrome + ConsoleStyle.FrameHeightPx);
            if (flying && !Dock.PilotHeight(WindowKey))
            {
                (floor, limit) = Dock.FlyingHeightRange(in full, limit,
                    !formBeside && ConsoleUi.FoldIsOpen("FlightPlan", false),
                    chrome + MathF.Min(_pageContentH, 150f * scale + ConsoleStyle.FrameHeightPx));
            }

            FollowContent(chrome + _pageContentH, chrome + _picturePaneH, drawerWanted, floor, limit,
                contentWidth, scale, commit.Verb, flying);
        }
        finally
        {
            ConsoleStyle.PopWidgetStyle();
        }

        if (footerGone)
        {
            ConsoleFooter.NoteNoFooter();
            return CommitProbe?.Invoke(commit);
        }

        System.Action footerCommit = null;
        ConsoleStyle.BeginFooter();
        try
        {
            if (answerDrawn)
            {
                // Blend the footer's top edge into the answer strip above it.
                float2 seamStart = full.FooterPos;
                float2 seamEnd = full.FooterPos + new float2(full.FooterSize.X, 0f);
                ImGui.GetWindowDrawList().AddLine(ref seamStart, ref seamEnd, ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelRaisedU32), border);
            }

            footerCommit = ConsoleFooter.DrawCommit(commit);
            if (CommitProbe != null) footerCommit = CommitProbe(commit) ?? footerCommit;
        }
        catch (Exception ex)
        {
            // One footer's failure must never tear down the frame.
            LogHelper.WarnOnce($"afc-console-footer:{Page}:{ex.GetType().Name}",
                $"[AFC] AFC console footer failed: {ex}");
        }
        finally
        {
            ConsoleStyle.EndFooter();
        }

        return footerCommit;
    }

    /// <summary>
    /// Draws the drawer as a sheet over the page, with a shadow below it; a click outside the sheet
    /// closes it. Returns where the drawer wants to end.
    /// </summary>
    private static float DrawDrawer(float x, float top, float w, float bottom, float windowLeft, float windowRight)
    {
        float scale = KSA.ImGuiHelper.InterfaceScale;
        float border = ConsoleStyle.WindowBorderThicknessPx;
        float wanted = MathF.Min(360f * scale, _drawerContentH > 0f ? _drawerContentH : 200f * scale);
        float height = MathF.Max(0f, MathF.Min(wanted, bottom - top));
        float2 sheetMin = new(windowLeft + border, top);
        float2 sheetMax = new(windowRight - border, top + height);
        float shadow = Math.Clamp(bottom - sheetMax.Y, 0f, SheetShadowPx * scale);

        Body("AfcConsoleSheet", sheetMin.X, top, sheetMax.X - sheetMin.X, height + shadow,
            ImGuiWindowFlags.NoNavFocus | ImGuiWindowFlags.NoNavInputs | ImGuiWindowFlags.NoMouseInputs
                | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse,
            () =>
            {
                ImDrawListPtr draw = ImGui.GetWindowDrawList();
                float2 clipMax = sheetMax + new float2(0f, shadow);
                draw.PushClipRect(ref sheetMin, ref clipMax, false);
                draw.AddRectFilled(ref sheetMin, ref sheetMax, ConsoleStyle.PanelRaisedU32, 0f, ImDrawFlags.None);
                if (shadow > 0f)
                {
                    float2 shadowMin = new(sheetMin.X, sheetMax.Y);
                    float2 shadowMax = new(sheetMax.X, sheetMax.Y + shadow);
                    draw.AddRectFilledMultiColor(ref shadowMin, ref shadowMax, SheetShadowInk, SheetShadowInk, 0u, 0u);
                }
                float2 lineMin = new(sheetMin.X, sheetMax.Y - border);
                float2 lineMax = new(sheetMax.X, sheetMax.Y - border);
                draw.AddLine(ref lineMin, ref lineMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), border);
                if (windowLeft > ConsoleStyle.CurrentLayout.WindowPos.X + 0.5f)
                {
                    // A sheet inset from the window's left edge draws its own left edge.
                    float2 edgeEnd = new(sheetMin.X, sheetMax.Y);
                    draw.AddLine(ref sheetMin, ref edgeEnd, ConsoleStyle.ApplyAlpha(ConsoleStyle.FrameU32), border);
                }
                draw.PopClipRect();
            });

        Body("AfcConsoleDrawer", x, top, w, height, ImGuiWindowFlags.AlwaysVerticalScrollbar,
            () =>
            {
                HeadDrawer.Draw(Frame);
                ConsoleUi.Gap();
                _drawerContentH = ImGui.GetCursorPosY();
                _drawerScrolls = ImGui.GetScrollMaxY() > 0.5f;
                ConsoleUi.ScrollEdges(ConsoleStyle.PanelRaisedU32);
            },
            !_drawerScrolls, true);

        if (ImGui.IsMouseClicked(ImGuiMouseButton.Left, false) && !ConsoleHead.MoreHovered
            && !ImGui.IsMouseHoveringRect(ref sheetMin, ref sheetMax, false))
            DrawerOpen = false;

        return top + wanted;
    }

    /// <summary>Measures both columns at the end of the page draw.</summary>
    private static void FinishPanes()
    {
        ShowPane(PaneSide.Picture);
        _picturePaneH = ImGui.GetCursorPosY();
        _pageScrolls = ImGui.GetScrollMaxY() > 0.5f;
        ConsoleUi.ScrollEdges(null);
        _inputsPaneH = 0f;
        if (_paneMode == PaneMode.Two)
        {
            ShowPane(PaneSide.Inputs);
            _inputsPaneH = ImGui.GetCursorPosY();
            _inputsScroll = ImGui.GetScrollMaxY() > 0.5f;
            ConsoleUi.ScrollEdges(null);
        }
        _pageContentH = MathF.Max(_picturePaneH, _inputsPaneH);
    }

    private static void Body(string id, float x, float y, float w, float h, ImGuiWindowFlags flags, System.Action draw,
        bool hideBar = false, bool rows = false)
    {
        EnterBody(id, x, y, w, h, flags, hideBar, rows);

        try
        {
            BodyProbe?.Invoke(id);
            draw();
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce($"{id}:{Page}:{ex.GetType().Name}", $"[AFC] {id} failed on {Page}: {ex}");
        }
        finally
        {
            LeaveBody(rows);
        }
    }

    private static void EnterBody(string id, float x, float y, float w, float h, ImGuiWindowFlags flags, bool hideBar, bool rows)
    {
        // Hide the scroll bar by making its colours transparent; the body still scrolls.
        if (hideBar)
        {
            ImGui.PushStyleColor(ImGuiCol.ScrollbarBg, ref ConsoleStyle.Transparent);
            ImGui.PushStyleColor(ImGuiCol.ScrollbarGrab, ref ConsoleStyle.Transparent);
            ImGui.PushStyleColor(ImGuiCol.ScrollbarGrabHovered, ref ConsoleStyle.Transparent);
            ImGui.PushStyleColor(ImGuiCol.ScrollbarGrabActive, ref ConsoleStyle.Transparent);
        }
        ConsoleStyle.BeginBody(id.AsSpan(), new float2(x, y), new float2(w, MathF.Max(1f, h)), flags);
        if (hideBar) ImGui.PopStyleColor(4);

        if (rows)
        {
            // Rows are paced by ConsoleUi.RowGapPx.
            float2 spacing = new(ImGui.GetStyle().ItemSpacing.X, ConsoleUi.RowGapPx);
            ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, ref spacing);
        }
    }

    private static void LeaveBody(bool rows)
    {
        // A page that opened a region and threw mid-page must not keep it open for the next body.
        GuidanceRegion.EndOpen();
        ConsoleUi.EndSection();
        TierScope.Reset(); // a page that threw mid-draw must not feed the next pane's tier gates
        if (rows) ImGui.PopStyleVar(1);
        ConsoleStyle.EndBody();
    }

    private static CommitSpec DrawPage(bool flying, float pictureBasis)
    {
        float pictureHeight = flying
            ? DockLayout.PictureHeight(pictureBasis, _pictureShrink, KSA.ImGuiHelper.InterfaceScale)
            : DockLayout.PictureHeight(pictureBasis, 0f, KSA.ImGuiHelper.InterfaceScale) + _pictureGrowth;
        PageContext ctx = new(Frame, pictureHeight, UiConfig.GetBool(KeyExpertOpen, false), flying);

        // While idle, a warning line states the engines left.
        string engineLeft = Frame.Idle
            ? SituationText.EngineLeftLine(in Frame.Situation, ConsoleFrame.EnginePercent(Frame.Subject))
            : "";
        ConsoleUi.NoteShape("AfcEngineLeft", engineLeft.Length > 0 ? 1 : 0);
        if (engineLeft.Length > 0) ConsoleUi.Warning(engineLeft.AsSpan());

        // Pages that do not work in the editor explain why instead of drawing.
        if (Frame.Editor && !ConsolePages.WorksInEditor(Page))
        {
            ConsoleUi.MutedWrapped(PageChooser.Unavailable(Frame, Page));
            return CommitSpec.None;
        }

        // Without a craft only TRANSFER, STAGING and TUNE draw.
        if (Frame.Subject == null && Page is not (ConsolePage.Transfer or ConsolePage.Staging or ConsolePage.Tune))
        {
            ConsoleUi.MutedWrapped(Frame.Eva
                ? "EVA: NO CRAFT. STAGING, TUNE AND STOCK PLANNER LINK WORK."
                : "NO CRAFT UNDER CONTROL");
            return CommitSpec.None;
        }

        switch (Page)
        {
            case ConsolePage.Launch: return LaunchPage.Draw(in ctx);
            case ConsolePage.Orbit: return OrbitPage.Draw(in ctx);
            case ConsolePage.Transfer: return TransferPage.Draw(in ctx);
            case ConsolePage.Land: return LandPage.Draw(in ctx);
            case ConsolePage.Rcs: return RcsPage.Draw(in ctx);
            case ConsolePage.Staging: return StagingPage.Draw(in ctx);
            case ConsolePage.Tune: return TunePage.Draw(in ctx);
        }
        return CommitSpec.None;
    }

    /// <summary>
    /// The closed window's strip: the head alone, in a fixed window at the remembered dock position or
    /// beside the stock planner.
    /// </summary>
    private static void DrawStrip(bool besideStock)
    {
        Dock.ForgetOldSizeOnce(WindowKey);
        float scale = KSA.ImGuiHelper.InterfaceScale;
        ImGuiViewportPtr viewport = ImGui.GetMainViewport();
        DockRect dock = DockLayout.Console(viewport.Pos.X, viewport.Pos.Y, viewport.Size.X, viewport.Size.Y, scale, false);
        float right = UiConfig.GetFloat("console.right", dock.Right);
        float y = UiConfig.GetFloat("console.y", dock.Y);
        float width = Math.Clamp(UiConfig.GetFloat("console.w", dock.W), 460f * scale, 520f * scale);

        ConsoleStyle.PushWidgetStyle();
        float headH = ConsoleHead.Height(Frame, true, false, width);
        ConsoleStyle.PopWidgetStyle();
        float pad = ConsoleStyle.ContentPaddingPx;
        float height = ConsoleStyle.TitlebarHeight + headH + pad * 2f;
        DockRect rect = besideStock
            ? DockLayout.StripBesideStock(viewport.Pos.X, viewport.Size.X, scale, y, width, height)
            : new DockRect(right - width, y, width, height);

        float2 pos = new(rect.X, rect.Y);
        float2? pivot = null;
        ImGui.SetNextWindowPos(ref pos, ImGuiCond.Always, ref pivot);
        string tag = Frame.Subject?.Id ?? "";
        if (!ConsoleStyle.BeginWindow(StripId.AsSpan(), WindowTitle.AsSpan(), WindowSignature.AsSpan(),
            new float2(rect.W, rect.H),
            ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse,
            ImGuiCond.Always, false))
            return;

        try
        {
            ConsoleLayout layout = ConsoleStyle.CurrentLayout;
            ConsoleUi.CardsBeside(layout.WindowPos.X, layout.WindowPos.X + layout.WindowSize.X);
            if (tag.Length > 0)
                DrawTitleTag(tag, in layout, layout.TitlebarPos.X + layout.TitlebarSize.X - ConsoleStyle.TitlebarHorizontalPaddingPx,
                    ConsoleStyle.TitlebarContextTagGapPx);

            ConsoleStyle.PushWidgetStyle();
            try
            {
                (float contentX, float contentWidth, _) = ContentEdges(in layout);
                ConsoleStyle.BeginBody("AfcStripHead".AsSpan(), new float2(contentX, layout.BodyPos.Y + pad),
                    new float2(contentWidth, headH), ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse);
                try
                {
                    ConsoleHead.Draw(Frame, true, false);
                }
                finally
                {
                    ConsoleStyle.EndBody();
                }
            }
            finally
            {
                ConsoleStyle.PopWidgetStyle();
            }
        }
        finally
        {
            ConsoleUi.CardsFree();
            ConsoleStyle.EndWindow();
        }
    }

    /// <summary>
    /// Switches the page body between its picture and inputs columns when the page is drawn in two.
    /// The inputs column is scrolled to its top once after a page change.
    /// </summary>
    internal static void ShowPane(PaneSide side)
    {
        if (_paneMode != PaneMode.Two || side == _paneNow) return;

        _paneNow = side;
        LeaveBody(rows: true);
        if (side == PaneSide.Picture)
        {
            ConsoleUi.CardsLeftEdge(ConsoleStyle.CurrentLayout.WindowPos.X);
            EnterBody("AfcConsolePage", _paneX, _paneY, _split.LeftBody, _paneH,
                ImGuiWindowFlags.AlwaysVerticalScrollbar, hideBar: false, rows: true);
        }
        else
        {
            // The pane's cards ride its own left border, not the window edge.
            ConsoleUi.CardsLeftEdge(_paneX + _split.LeftBody);
            EnterBody("AfcConsolePane", _paneX + _split.LeftBody, _paneY, _split.RightBody, _paneH,
                ImGuiWindowFlags.AlwaysVerticalScrollbar,
                hideBar: !_inputsScroll || DrawerOpen, rows: true);
            if (!_inputsEntered)
            {
                _inputsEntered = true;
                if (_inputsTopPending)
                {
                    _inputsTopPending = false;
                    ImGui.SetScrollY(0f);
                }
                BodyProbe?.Invoke("AfcConsolePane");
            }
        }
    }

    /// <summary>
    /// The tab row's width and left pad: the whole content width while narrow, and the narrow window's
    /// place within the wide one while wide.
    /// </summary>
    internal static (float width, float leftPad) TabRowPlace(float contentWidth)
    {
        if (!_wideShown) return (contentWidth, 0f);

        ConsoleLayout full = ConsoleStyle.CurrentLayout;
        var (narrowLeft, narrowWidth) = Dock.NarrowPlace(WindowKey);
        return DockLayout.TabRowPlace(contentWidth, full.WindowPos.X, full.WindowSize.X,
            narrowLeft, narrowWidth);
    }
}
