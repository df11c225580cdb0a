namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The decisions on whether stock's console window and keys are routed to the console tab.
/// </summary>
internal static class RouteDecision
{
    /// <summary>Route only a true value that is not already current, with no stock link pending,
    /// while the console is active.</summary>
    public static RouteAction Decide(bool value, bool current, bool stockLinkPending, bool active)
    {
        if (!value) return RouteAction.Pass;
        if (current) return RouteAction.Pass;
        if (stockLinkPending) return RouteAction.Pass;
        if (!active) return RouteAction.Pass;
        return RouteAction.Route;
    }

    /// <summary>
    /// Whether a toggle-key press reaches the console tab: only while active, and only in the
    /// editor or with a controlled vehicle.
    /// </summary>
    public static bool RoutesKey(bool active, bool editor, bool hasControlledVehicle)
        => active && (editor || hasControlledVehicle);

    /// <summary>
    /// Whether the per-frame check routes stock's open window to the tab: stock's window is open,
    /// no stock link is active, and the console is active.
    /// </summary>
    public static bool FrameCheckRoutes(bool stockOpen, bool stockLinkActive, bool active)
        => stockOpen && !stockLinkActive && active;

    /// <summary>
    /// Whether the per-frame check adopts stock's open window: stock's window is open, no stock
    /// link is active, and the console is not active.
    /// </summary>
    public static bool FrameCheckAdopts(bool stockOpen, bool stockLinkActive, bool active)
        => stockOpen && !stockLinkActive && !active;

    /// <summary>
    /// What the console toggle does this press: an open console closes first; otherwise the
    /// editor opens the editing page, a shown strip opens the running page, and anything else
    /// opens the console.
    /// </summary>
    public static ConsoleToggle Toggle(bool consoleOpen, bool stripShown, bool editor)
    {
        if (consoleOpen) return ConsoleToggle.Close;
        if (editor) return ConsoleToggle.OpenEditor;
        if (stripShown) return ConsoleToggle.OpenRunningPage;
        return ConsoleToggle.Open;
    }
}
