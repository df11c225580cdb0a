/*
 * Checks the AFC menu and the stock burn-mode handover. The first test registers sections out of
 * order, one replaced and one throwing, and a stop item. Two frames then show the drawing order,
 * that the stop item works and that the broken section is logged once. The theory holds a stock
 * auto-burn in manual and checks when GiveBackAuto returns it. The last test checks that ScreenLog
 * drives console message fading and that unloading turns fading back on.
 */
using AdvancedFlightComputer.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Core;

[Collection(GameHostCollection.Name)]
public class MenuAndStockTests
{
    [Fact]
    public void SectionsDrawInOrderAndAFailingOneLeavesTheRest()
    {
        using var host = new GameHost();
        AfcMenu.Register(20, "second", () => ImGui.Text("section 20"));
        // Registering the same order and name again replaces the earlier section, so "old section
        // 10" is never drawn.
        AfcMenu.Register(10, "first", () => ImGui.Text("old section 10"));
        AfcMenu.Register(10, "first", () => ImGui.Text("section 10"));
        AfcMenu.Register(15, "broken", () => throw new InvalidOperationException("broken section"));
        bool cancelled = false;
        AfcMenu.StopItem = () => ("STOP BURN", "Stops the burn.", () => cancelled = true, true);

        var lines = host.Frame("AFC (FLYING)").Select(l => l.Trim()).ToList();
        // The first frame opens the menu and the second presses the stop item.
        lines = host.Frame("STOP BURN").Select(l => l.Trim()).ToList();

        Assert.True(cancelled);
        Assert.Contains(lines, l => l.StartsWith("[menu] AFC (FLYING)"));
        int stop = lines.IndexOf("[item] STOP BURN  <- pressed");
        int first = lines.IndexOf("section 10");
        int second = lines.IndexOf("section 20");
        int guidance = lines.FindIndex(l => l.StartsWith("[item] [x] GUIDANCE ENABLED"));
        // The stop item comes first, then sections by ascending order, then the guidance toggle.
        Assert.True(stop >= 0 && stop < first && first < second && second < guidance, string.Join("\n", lines));
        Assert.DoesNotContain("old section 10", lines);
        // The throwing section is logged exactly once while the sections around it still draw.
        Assert.Single(Brutal.Logging.DefaultCategory.Log.Entries, e => e.Contains("section 'broken' failed"));
    }

    [Theory]
    [InlineData("hands back", true)]
    [InlineData("not held in manual", false)]
    [InlineData("another burn loaded", false)]
    [InlineData("no propellant", false)]
    [InlineData("no propellant, stop accepted", true)]
    public void HeldAutoBurnIsHandedBack(string setup, bool handed)
    {
        using var host = new GameHost(loadMod: false);
        host.Orbit(200_000);
        var vehicle = host.Vehicle;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        var fc = vehicle.FlightComputer;
        fc.AddBurn(new Burn(vehicle, Universe.GetElapsedTime() + 60, new double3(30, 0, 0)));
        fc.BurnMode = FlightComputerBurnMode.AutoBurn;
        var held = fc.Burn;
        Assert.True(StockBurnMode.HoldManual(vehicle));
        // Holding succeeds only once; a second hold on the same burn returns false.
        Assert.False(StockBurnMode.HoldManual(vehicle));
        // Alerts are cleared so only those raised by GiveBackAuto are checked.
        TimedAlert.Shown.Clear();
        switch (setup)
        {
            case "not held in manual":
                fc.BurnMode = FlightComputerBurnMode.None;
                break;
            case "another burn loaded":
                fc.RemoveBurn(held!.Burn);
                fc.AddBurn(new Burn(vehicle, Universe.GetElapsedTime() + 90, new double3(30, 0, 0)));
                break;
            case "no propellant":
            case "no propellant, stop accepted":
                foreach (var tank in vehicle.Parts.Tanks.Modules.ToArray()) vehicle.Parts.SetPropellant(tank, 0);
                break;
        }

        var before = fc.BurnMode;
        // Only the "accepted" case lets the hand-back take the stop back.
        bool result = StockBurnMode.GiveBackAuto(vehicle, held, takesStopBack: setup.EndsWith("accepted"));

        Assert.Equal(handed, result);
        // When the burn is not handed back, the mode stays as it was before the call.
        Assert.Equal(handed ? FlightComputerBurnMode.AutoBurn : before, fc.BurnMode);
        // Only the propellant case without the stop taken back shows the auto-burn warning.
        Assert.Equal(setup == "no propellant" ? ["WARNING: Auto burn stopped."] : [], TimedAlert.Shown);
    }

    [Fact]
    public void ScreenLogPreferenceDrivesConsoleFadingAndUnloadRestoresIt()
    {
        using var host = new GameHost();
        var console = Program.ConsoleWindow!;
        ScreenLog.Set(false);
        Assert.False(console.MessageFading);
        ScreenLog.Set(true);
        Assert.True(console.MessageFading);
        ScreenLog.Set(false);
        host.Unload();
        // Unloading turns fading back on even though the last setting was off.
        Assert.True(console.MessageFading);
    }
}
