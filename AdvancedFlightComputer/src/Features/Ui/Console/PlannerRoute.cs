/*
 * Routes the stock transfer planner's key to the AFC console. The key (and View > Transfer Planner)
 * opens the stock planner window; while the route is on, the once-a-frame check closes that window
 * again and hands the press to the console as a toggle. The pilot's choice is saved in ui.toml; a
 * console that keeps failing to draw turns the route off for the session only.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console;

internal static class PlannerRoute
{
    /// <summary>The ui.toml key of the pilot's choice: does the planner key open AFC.</summary>
    internal const string KeyRoute = "console_planner_route";

    /// <summary>Whether the planner key opens the console now (this session).</summary>
    internal static bool Active { get; set; }

    /// <summary>The pilot's saved choice; <see cref="Active"/> may differ for this session.</summary>
    internal static bool RoutingPreference { get; private set; } = true;

    /// <summary>
    /// The stock planner window is linked to its key: opened through the key with the route off, or
    /// on purpose through <see cref="OpenStockPlanner"/>. The link lasts while the window shows.
    /// </summary>
    internal static bool StockLinkActive { get; private set; }

    /// <summary>The console's AFC menu section is not there, so the key is the only way to the console.</summary>
    internal static bool MenuMissing => AfcMenu.StopItem == null;

    private static bool _toggle;
    private static bool _toggleEditor;
    private static bool _forcedForMenu;

    /// <summary>Reads the pilot's choice; the route starts as she left it.</summary>
    internal static void LoadPreference()
    {
        UiConfig.SetDefault(KeyRoute, true);
        RoutingPreference = UiConfig.GetBool(KeyRoute, true);
        Active = RoutingPreference;
    }

    /// <summary>The pilot's choice: saved, and in force at once.</summary>
    internal static void SetRouting(bool on)
    {
        RoutingPreference = on;
        Active = on;
        UiConfig.Set(KeyRoute, on);
    }

    /// <summary>
    /// Once a frame: a stock planner window that opened while the route is on is closed and its press
    /// becomes the console's toggle; one that opened with the route off is adopted as linked. A
    /// missing AFC menu turns the route on for the session, once.
    /// </summary>
    internal static void FrameCheck()
    {
        if (!Active && MenuMissing && !_forcedForMenu)
        {
            _forcedForMenu = true;
            Active = true;
        }

        bool stockOpen = TransferPlanner.ShowPlanWindow;
        if (!stockOpen)
        {
            StockLinkActive = false;
            return;
        }

        bool editor = Program.IsEditorOpen;
        if (RouteDecision.FrameCheckRoutes(stockOpen, StockLinkActive, Active))
        {
            TransferPlanner.ShowPlanWindow = false;
            if (RouteDecision.RoutesKey(Active, editor, Program.ControlledVehicle != null))
            {
                _toggle = true;
                _toggleEditor = editor;
            }
        }
        else if (RouteDecision.FrameCheckAdopts(stockOpen, StockLinkActive, Active))
        {
            StockLinkActive = true;
        }
    }

    /// <summary>A routed press, once: true with whether the editor was open when it came.</summary>
    internal static bool ConsumeToggle(out bool editor)
    {
        editor = _toggleEditor;
        if (!_toggle) return false;
        _toggle = false;
        return true;
    }

    /// <summary>Opens the stock planner on purpose (TRANSFER > STOCK PLANNER); the route lets it stay.</summary>
    internal static void OpenStockPlanner()
    {
        StockLinkActive = true;
        TransferPlanner.ShowPlanWindow = true;
    }

    /// <summary>Forgets the session: the stock planner keeps its key until the choice is read again.</summary>
    internal static void Reset()
    {
        Active = false;
        StockLinkActive = false;
        _toggle = false;
        _toggleEditor = false;
        _forcedForMenu = false;
    }
}
