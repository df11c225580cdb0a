using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;
using StarMap.API;
using System.Linq;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

/// <summary>The console frame a page draws in, carried down the console as one value, with the
/// panes and the width in use reached from here.</summary>
internal readonly record struct PageContext(ConsoleFrame Frame, float PictureHeight, bool FoldsOpen,
    bool Flying = false)
{
    /// <summary>The vehicle the frame is about.</summary>
    public KSA.Vehicle Subject => Frame.Subject;
    /// <summary>The column the console keeps, in pixels.</summary>
    public float Width => ConsoleStyle.ContentAvailWidth();
    /// <summary>Shows the inputs pane.</summary>
    public void ToInputs() => AfcConsole.ShowPane(PaneSide.Inputs);
    /// <summary>Shows the picture pane.</summary>
    public void ToPicture() => AfcConsole.ShowPane(PaneSide.Picture);
    /// <summary>Asks the plan form to lead the page. True when that answer just changed.</summary>
    public bool ToPlanForm() => AfcConsole.ShowPlanPane();
    /// <summary>
    /// The PLAN section head, drawn only while the console has panes.
    /// </summary>
    public void PlanHead()
    {
        if (AfcConsole.HasPanes)
            ConsoleUi.SectionHead("PLAN");
    }
}
