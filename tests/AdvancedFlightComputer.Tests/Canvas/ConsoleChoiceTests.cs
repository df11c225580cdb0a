/*
 * Calls the console's choice row, tabs and table directly after queueing a press by label with
 * ImGuiHost.Press, then checks the returned index and the drawn lines. ImGuiHost.Reset clears the
 * recorded state first, so presses and lines from earlier tests do not leak in. A return of -1
 * means no selection was made.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;

namespace AdvancedFlightComputer.Tests.Canvas;

/// <summary>The console's choosing controls, pressed through the UI stand-in's queue.</summary>
[Collection(GameHostCollection.Name)]
public class ConsoleChoiceTests
{
    /// <summary>
    /// The two segment labels; segment 0 is the current one in every call.
    /// </summary>
    private static readonly string[] Select = ["MIN DV", "MIN ARRIVAL"];

    [Theory]
    [InlineData("MIN ARRIVAL", false, -1, 1)]   // the other segment
    [InlineData("MIN DV", false, -1, -1)]       // the current one counts only when asked
    [InlineData("MIN DV", true, -1, 0)]
    [InlineData("MIN ARRIVAL", false, 1, -1)]   // a disabled segment cannot be picked
    public void ChoiceRowReturnsThePressedSegment(string press, bool activeClicks, int disabledAt, int expected)
    {
        ImGuiHost.Reset();
        ImGuiHost.Press(press);
        // Turns disabledAt into per-segment flags, where -1 disables neither segment.
        bool[] disabled = [disabledAt == 0, disabledAt == 1];

        // A press on the current segment counts only when activeClicks is set, and a press on a
        // disabled segment returns -1, yet its label is still drawn.
        int picked = ConsoleUi.ChoiceRow("SELECT", "AfcTestSelect", Select, 0, disabled,
            PageText.TransferSelectCards, "", "", activeClicks, [ColorRules.Afc, ColorRules.Good]);

        Assert.Equal(expected, picked);
        Assert.Contains(ImGuiHost.Lines, l => l.Trim() == "MIN ARRIVAL");
    }

    [Fact]
    public void PlaceTabsReturnTheTabPressedAndShowTheirCounts()
    {
        ImGuiHost.Reset();
        ImGuiHost.Press("PREFS");
        string[] tabs = ["ASCENT", "LANDING", "PREFS"];

        // Tab 2 is pressed; of the counts given, only the 3 is drawn, while the 0 and the -1 add
        // no line.
        int picked = ConsoleUi.PlaceTabs("", "AfcTestTabs", tabs, 0, ["", "", ""], -1, 2,
            [false, true, false], [3, 0, -1]);

        Assert.Equal(2, picked);
        var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.Equal(["ASCENT", "3", "LANDING", "PREFS"], lines);
    }

    [Fact]
    public void ChoiceTableReturnsTheRowPressedByItsFirstCell()
    {
        ImGuiHost.Reset();
        // Row 1 is picked by pressing "2", the text of its first cell.
        ImGuiHost.Press("2");
        string[][] cells = [["NEXT", "12 m/s", "ENGINE (LP)"], ["2", "40 m/s", "RCS"]];

        int picked = ConsoleUi.ChoiceTable("AfcTestTable", ["#", "DV", "BY"], cells, 0, ["", ""],
            marks: [new TableMark(0, 2, TableInk.Method)]);

        Assert.Equal(1, picked);
        // The method mark sets the trailing "(LP)" apart from the cell's text.
        Assert.Contains(ImGuiHost.Lines, l => l.Trim() == "(LP)");
    }
}
