using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Console;

/// <summary>The console's pieces that are in the build, through the mod as the entry class loads it.</summary>
[Collection(GameHostCollection.Name)]
public class ConsolePiecesTests
{
    private static string UiToml(GameHost host) => Path.Combine(host.Documents, "mods", "AdvancedFlightComputer", "ui.toml");

    [Theory]
    [InlineData(null, false)]     // never chosen: the log lines stay off screen, so the fading is turned off
    [InlineData("true", true)]    // the pilot shows them: the game's fading is left alone
    public void ScreenLogIsSetAtLoadAndRestoredAtUnload(string? shown, bool fadingWhileLoaded)
    {
        using var host = new GameHost(loadMod: false);
        Program.ConsoleWindow!.EnableMessageFading();
        if (shown != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UiToml(host))!);
            File.WriteAllText(UiToml(host), $"{ScreenLog.Key} = {shown}\n");
        }

        host.Load();
        Assert.Equal(fadingWhileLoaded, Program.ConsoleWindow.MessageFading);
        host.Unload();
        Assert.True(Program.ConsoleWindow.MessageFading);
    }

    [Fact]
    public void TheFirstOpenNoticeNamesThePlannerKey()
    {
        using var host = new GameHost();
        AfcConsole.Open();
        string key = Input.GetAssignmentString(InputAction.TransferPlanner);
        Assert.Contains(host.Frame(), l => l.Trim() == key + " opens AFC, not the stock planner. Set under TUNE > PREFERENCES.");
    }

    [Fact]
    public void PlannerRouteChoiceIsSavedInUiTomlAndReadBack()
    {
        using var host = new GameHost();
        PlannerRoute.LoadPreference();
        Assert.True(PlannerRoute.Active); // the key opens AFC until the pilot says otherwise

        PlannerRoute.SetRouting(false);
        UiConfig.Flush();
        Assert.Contains($"{PlannerRoute.KeyRoute} = false", File.ReadAllText(UiToml(host)));

        PlannerRoute.Reset();
        UiConfig.Load();
        PlannerRoute.LoadPreference();
        Assert.False(PlannerRoute.Active);
        Assert.False(PlannerRoute.RoutingPreference);
        PlannerRoute.Reset();
    }

    public enum Opened { ByKey, ByKeyWithoutCraft, OnPurpose }

    [Theory]
    [InlineData(true, Opened.ByKey, false, true)]              // routed: the stock window closes, the console toggles
    [InlineData(true, Opened.ByKeyWithoutCraft, false, false)] // routed, but no craft and no editor: nothing to open
    [InlineData(true, Opened.OnPurpose, true, false)]          // TRANSFER > STOCK PLANNER: the stock window stays
    [InlineData(false, Opened.ByKey, true, false)]             // route off: the stock window is adopted as linked
    public void PlannerKeyOpensTheConsoleOrTheStockPlanner(bool route, Opened how, bool stockStays, bool toggles)
    {
        using var host = new GameHost(loadMod: false);
        var stop = AfcMenu.StopItem;
        AfcMenu.StopItem = () => null; // the console's menu section is there
        try
        {
            PlannerRoute.Reset();
            PlannerRoute.SetRouting(route);
            if (how == Opened.ByKeyWithoutCraft) Program.ControlledVehicle = null;
            if (how == Opened.OnPurpose) PlannerRoute.OpenStockPlanner();
            else TransferPlanner.ShowPlanWindow = true;

            PlannerRoute.FrameCheck();
            Assert.Equal(stockStays, TransferPlanner.ShowPlanWindow);
            Assert.Equal(stockStays, PlannerRoute.StockLinkActive);
            Assert.Equal(toggles, PlannerRoute.ConsumeToggle(out bool editor));
            Assert.False(editor);
            Assert.False(PlannerRoute.ConsumeToggle(out _)); // a press toggles once

            // Closing the stock window ends its link; with the route on, the next open is routed again.
            TransferPlanner.ShowPlanWindow = false;
            PlannerRoute.FrameCheck();
            Assert.False(PlannerRoute.StockLinkActive);
        }
        finally
        {
            AfcMenu.StopItem = stop;
            TransferPlanner.ShowPlanWindow = false;
            PlannerRoute.Reset();
        }
    }

    [Fact]
    public void MissingAfcMenuTurnsTheRouteOnOnceForTheSession()
    {
        using var host = new GameHost(loadMod: false);
        PlannerRoute.Reset();
        PlannerRoute.SetRouting(false);
        AfcMenu.StopItem = null; // no console menu section: the key is the only way in
        PlannerRoute.FrameCheck();
        Assert.True(PlannerRoute.Active);
        Assert.False(PlannerRoute.RoutingPreference);

        PlannerRoute.Active = false; // a console that keeps failing hands the key back
        PlannerRoute.FrameCheck();
        Assert.False(PlannerRoute.Active);
        PlannerRoute.Reset();
    }

    [Fact]
    public void MessagesKeepOneEntryPerEventAndToastWarningsOnlyOffConsole()
    {
        ConsoleMessages.Reset();
        TimedAlert.Shown.Clear();
        var cutoff5 = new StatusLine(Severity.Warning, "CUTOFF IN 5s", "", "");
        var cutoff4 = new StatusLine(Severity.Warning, "CUTOFF IN 4s", "", "");
        var info = new StatusLine(Severity.Info, "COASTING", "", "");

        ConsoleMessages.Observe([cutoff5, info], "AFC-1", consoleShown: false);
        ConsoleMessages.Observe([cutoff5, info], "AFC-1", consoleShown: false); // still showing: no new event
        Assert.Equal(2, ConsoleMessages.Entries.Count);
        Assert.Equal(["AFC-1: CUTOFF IN 5s"], TimedAlert.Shown); // info is never toasted

        // Only the figures changed: the same event moves to the top instead of sitting beside itself,
        // and its toast waits out the cooldown.
        ConsoleMessages.Observe([cutoff4], "AFC-1", consoleShown: false);
        Assert.Equal(2, ConsoleMessages.Entries.Count);
        Assert.Equal("CUTOFF IN 4s", ConsoleMessages.Entries[0].Text);
        Assert.Single(TimedAlert.Shown);

        // The console on screen shows its own line: another craft's error is recorded, not toasted.
        ConsoleMessages.Observe([new StatusLine(Severity.Error, "ENGINE OUT", "", "")], "AFC-2", consoleShown: true);
        Assert.Equal("ENGINE OUT", ConsoleMessages.Entries[0].Text);
        Assert.Single(TimedAlert.Shown);

        for (int i = 0; i < 20; i++) ConsoleMessages.RecordAlert($"ALERT {new string('x', i)}", "AFC-1", warning: false);
        Assert.Equal(16, ConsoleMessages.Entries.Count); // the oldest fall off
        ConsoleMessages.Reset();
    }

    public enum Below { Nothing, BurnPanel, PilotHeight }

    [Theory]
    [InlineData(Below.Nothing, 300f, 972f)]      // the floor (rows) up to the screen's bottom
    [InlineData(Below.BurnPanel, 300f, 392f)]    // stops a gap above a panel docked below the window
    [InlineData(Below.PilotHeight, 450f, 450f)]  // the pilot's own height fixes it
    public void ConsoleHeightRangeStopsAtWhatIsBelow(Below below, float min, float max)
    {
        using var host = new GameHost();
        GaugeCanvas.AllCanvases.Clear();
        if (below == Below.BurnPanel) GaugeCanvas.AllCanvases.Add(new GaugeCanvas("BurnControl", new float2(0f, 500f), new float2(1920f, 200f)));
        if (below == Below.PilotHeight) UiConfig.Set("afc_console_test.h", 450f);
        try
        {
            var layout = new ConsoleLayout(new float2(100f, 100f), new float2(500f, 400f), default, default, default, default, default, default);
            (float floor, float limit) = Dock.HeightRange("afc_console_test", in layout, 300f);
            Assert.Equal(min, floor);
            Assert.Equal(max, limit);
        }
        finally
        {
            GaugeCanvas.AllCanvases.Clear();
            UiConfig.Remove("afc_console_test.h");
        }
    }

    [Theory]
    [InlineData("", true)]               // may be pressed: the press hands back the commit's act
    [InlineData("NO ENGINE", false)]     // refused: the button greys and a press does nothing
    public void FooterCommitButtonHandsBackItsActOnlyWhenItMayBePressed(string refusal, bool acts)
    {
        using var host = new GameHost(loadMod: false);
        ConsoleFooter.Reset();
        int pressed = 0;
        var commit = new CommitSpec("CIRCULARIZE", "AFC", refusal, "ON PLAN", false, "", false, () => pressed++, Owner.Afc);

        ImGuiHost.NewFrame();
        ImGuiHost.Press("CIRCULARIZE");
        Action? act = ConsoleFooter.DrawCommit(commit);
        act?.Invoke();

        Assert.Equal(acts ? 1 : 0, pressed);
        Assert.Contains(ImGuiHost.Lines, l => l.Contains("[button] CIRCULARIZE") && l.Contains("(disabled)") != acts);
    }

    [Fact]
    public void FooterStatusWithoutAButtonRidesInTheStockFooter()
    {
        using var host = new GameHost(loadMod: false);
        ConsoleFooter.Reset();
        ImGuiHost.NewFrame();
        Assert.Null(ConsoleFooter.DrawCommit(CommitSpec.StatusOnly("COASTING TO APOAPSIS")));
        Assert.Contains(ImGuiHost.Lines, l => l.Trim() == "[footer] COASTING TO APOAPSIS");
    }
}
