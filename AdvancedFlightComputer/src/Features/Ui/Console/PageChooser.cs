/*
 * The console's page chooser: one tab per page (STAGING and TUNE set apart by a divider), each with
 * its card and its note on the situation, the running page marked with a dot, and the pages that do
 * not work in the editor locked there.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console;

internal static class PageChooser
{
    /// <summary>The row of tabs.</summary>
    internal static float TabsHeight => ConsoleStyle.FrameHeightPx;

    /// <summary>The chooser's height: the tabs, with the band under them while stationary or the rule while flying.</summary>
    internal static float HeightFor(bool band) => TabsHeight + (band ? PageBand.Height : ConsoleStyle.WindowBorderThicknessPx);

    /// <summary>Draws the tabs; a tab picked (and not locked) becomes the console's page.</summary>
    internal static void Draw(ConsoleFrame f, bool band)
    {
        ConsolePage[] pages = ConsolePages.All;
        var labels = new string[pages.Length];
        var tips = new string[pages.Length];
        var locks = new bool[pages.Length];
        var facts = new TabFacts(f.Situation.Where,
            BurnPlanned: f.Subject?.FlightComputer.BurnPlan.BurnCount > 0,
            AutoStageArmed: f.Subject != null && StagingDetector.IsArmed(f.Subject),
            Editor: f.Editor);

        int index = -1, running = -1, divider = 0;
        ConsolePage? runningPage = ConsolePages.PageOf(f.Stop.Target, f.TransferPasses, f.Activity.RegisteredModeLive);
        for (int i = 0; i < pages.Length; i++)
        {
            labels[i] = ConsolePages.Label(pages[i]);
            tips[i] = PageText.TabCard(pages[i], in facts);
            locks[i] = f.Editor && !ConsolePages.WorksInEditor(pages[i]);
            if (pages[i] == AfcConsole.Page) index = i;
            if (pages[i] == runningPage) running = i;
            if (pages[i] == ConsolePage.Staging) divider = i;
        }

        int picked = ConsoleUi.PlaceTabs("", "AfcPageChooser", labels, index, tips, running, divider, locks);
        if (picked >= 0 && picked != index && !locks[picked])
        {
            AfcConsole.SetPage(pages[picked]);
        }
    }

    /// <summary>Why a page does not draw here: in the editor, only some pages work.</summary>
    internal static string Unavailable(ConsoleFrame f, ConsolePage page) =>
        f.Editor && !ConsolePages.WorksInEditor(page) ? PageText.FlightOnlyInEditor : "";
}
