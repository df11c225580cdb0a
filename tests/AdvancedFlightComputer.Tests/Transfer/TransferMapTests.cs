using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Flyby;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Transfer;

/// <summary>
/// The TRANSFER page as the console draws it on the HostRun world, with a moon on a circular
/// 12 000 km orbit: its destination combo, its picture and move row, and the lines the map
/// pre-render patch hands the game's views.
/// </summary>
[Collection(GameHostCollection.Name)]
public class TransferMapTests
{
    private const double Altitude = 200_000;

    private static void Clear()
    {
        TransferSession.CancelAll();
        HohmannFlybyUI.Reset();
        AfcConsole.Close();
    }

    [Fact]
    public void TheMapPreRenderHandsTheSelectedTransfersPlanToTheViewsWhileThePageShows()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = TransferTests.AddMoon(host);
        try
        {
            Assert.True(Patch_CelestialSystem_OnPreRender.Applied);
            TransferTests.Solve(host, moon);
            AfcConsole.Open(ConsolePage.Transfer);
            host.Frame();
            Assert.Contains(MapView.Lines, l => l.StartsWith("[line] AFC-1 patch") && l.Contains("TargetEncounter Moonlet"));

            // Off the page the selected transfer is not drawn.
            AfcConsole.Close();
            host.Frame();
            Assert.DoesNotContain(MapView.Lines, l => l.StartsWith("[line]"));
        }
        finally { Clear(); }
    }

    [Fact]
    public void TheTransferPageDrawsItsDestinationComboAndAfterASolveThePorkchopAndMoveRow()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = TransferTests.AddMoon(host);
        try
        {
            TransferSession.CancelAll();
            AfcConsole.Open(ConsolePage.Transfer);
            var before = host.Frame();
            // The default destination is written back to the session and shown in the combo.
            Assert.Same(moon, TransferSession.Destination);
            Assert.Contains(before, l => l.Contains("DESTINATION"));
            Assert.DoesNotContain(before, l => l.Contains("MOVE PICK"));

            // SEARCH's flight times: a time typed half-way stays in its row, and a minimum typed
            // past the maximum takes the maximum up with it.
            host.Frame("AfcFoldTransferSearch");
            host.Frame("AfcTofMin=2h 3x");
            Assert.Contains(host.Frame(), l => l.Trim() == "[input] AfcTofMin = 2h 3x");
            host.Frame("AfcTofMin=30d");
            Assert.Equal(30 * 86400 + 60, TransferSession.MaxTofSec);

            TransferTests.Solve(host, moon);
            var after = host.Frame();
            Assert.Contains(after, l => l.Contains("PORKCHOP"));
            Assert.Contains(after, l => l.Contains("DEPARTURE DV"));
            Assert.Contains(after, l => l.Contains("MOVE PICK"));
        }
        finally { Clear(); }
    }

    [Theory]
    [InlineData("v", 1, 0)]
    [InlineData("^", -1, 0)]
    [InlineData(">", 0, 1)]
    [InlineData("<", 0, -1)]
    public void TheMoveRowStepsThePickOnePorkchopCell(string press, int rows, int columns)
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = TransferTests.AddMoon(host);
        try
        {
            TransferTests.Solve(host, moon);
            AfcConsole.Open(ConsolePage.Transfer);
            host.Frame();
            // Start from a cell inside the grid, so a step either way stays on it.
            var start = new int2(146, 146);
            TransferSession.Select(start);
            Assert.Equal(start, TransferSession.Selected);
            host.Frame(press);
            Assert.Contains(press, ImGuiHost.Pressed);
            Assert.Equal(new int2(start.X + rows * PorkchopRaster.Block, start.Y + columns * PorkchopRaster.Block), TransferSession.Selected);
        }
        finally { Clear(); }
    }

    [Fact]
    public void ARequestedFlybyReplacesTheCentreAimedLineWithItsPreview()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = TransferTests.AddMoon(host);
        try
        {
            TransferTests.Solve(host, moon);
            HohmannFlybyUI.Enabled = true;
            HohmannFlybyUI.PeriapsisAltitudeM = 300_000;
            AfcConsole.Open(ConsolePage.Transfer);
            host.Frame();
            Assert.True(HohmannFlybyUI.ReplacesCenterAimedPreview());
            Assert.True(HohmannFlybyUI.ShouldRenderPreview(out var owner));
            Assert.Same(host.Vehicle, owner);
            // The preview's periapsis at the moon is near the one asked for.
            Assert.InRange(HohmannFlybyUI.PredictedPeriapsisRadius, moon.MeanRadius + 150_000, moon.MeanRadius + 450_000);
            // One plan is drawn, the preview: its conic at the moon passes at the asked height, not through the centre.
            var lines = MapView.Lines.Where(l => l.StartsWith("[line]")).ToList();
            Assert.Single(lines, l => l.Contains(" patch 0:"));
            var atMoon = Assert.Single(lines, l => l.Contains(": Moonlet pe "));
            var km = double.Parse(atMoon.Split(": Moonlet pe ")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(km, 150, 450);
        }
        finally { Clear(); }
    }

    [Fact]
    public void TheManeuverPreviewDrawsTheOrbitAfterTheBurnOnceShownInTheWorld()
    {
        using var host = new GameHost();
        double mu = host.Body.Mu, rp = GameHost.Radius + 200_000, ra = GameHost.Radius + 400_000;
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(rp, 0, 0),
            new double3(0, Math.Sqrt(2 * mu * ra / (rp * (rp + ra))), 0));
        OrbitToolForm.Reset();
        MultiPassUI.Reset(); // one burn, no passes
        try
        {
            AfcConsole.OpenOrbitTool(OrbitToolCatalog.KeyCircularizeApoapsis, host.Vehicle);
            host.Frame();
            Assert.DoesNotContain(MapView.Lines, l => l.StartsWith("[line]"));

            // SHOW IN WORLD, the picture head's switch: the coast and the circular orbit at 400 km after the burn.
            host.Frame("AfcOrbitPicSw0");
            Assert.True(OrbitToolsPanel.ShowOrbitPreview);
            Assert.Contains("[line] AFC-1 patch 0: Homeworld pe 200 km ap 400 km", MapView.Lines);
            Assert.Contains("[line] AFC-1 patch 1: Homeworld pe 400 km ap 400 km", MapView.Lines);
        }
        finally { OrbitToolsPanel.ShowOrbitPreview = false; MultiPassUI.Reset(); Clear(); }
    }

    [Theory]
    [InlineData("", "", "Moon-A")]             // neither: the first on the list
    [InlineData("Moon-C", "", "Moon-C")]       // the craft's target
    [InlineData("Moon-B", "Moon-C", "Moon-C")] // the body the craft's plan already goes to, over a target listed before it
    [InlineData("Moon-C", "Moon-A", "Moon-A")] // ... and over a target listed after it
    public void TheDefaultDestinationIsWhereThePlanGoesElseTheTargetElseTheFirst(string target, string planned, string expected)
    {
        using var host = new GameHost(loadMod: false);
        host.Orbit(Altitude);
        var moons = new[] { TransferTests.AddMoon(host, id: "Moon-A", radius: 9_000_000), TransferTests.AddMoon(host, id: "Moon-B", radius: 12_000_000), TransferTests.AddMoon(host, id: "Moon-C", radius: 15_000_000) };
        host.Vehicle.Target = moons.FirstOrDefault(m => m.Id == target);
        if (planned.Length > 0)
        {
            var patch = host.Vehicle.FlightPlan.Patches[0];
            patch.EndTransition = PatchTransition.TargetEncounter;
            patch.EncounterBody = moons.First(m => m.Id == planned);
        }
        var list = moons.Select(m => new TransferObject(m)).ToList();
        Assert.Equal(expected, Features.Ui.Console.Pages.TransferPage.DefaultDestination(host.Vehicle, list).GetKey());
    }
}
