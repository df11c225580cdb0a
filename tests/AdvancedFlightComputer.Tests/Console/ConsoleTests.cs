/*
 * Exercises the AFC console through the GameHost harness: each Frame call takes the label of a
 * control to press and returns the drawn lines, which the tests then search. The tests cover
 * opening each page from the menu, the staging delay labels, the menu's stop item for each kind of
 * running activity, the targets window, and the failure band left by a mode that does not start.
 */
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Tests.Core;
using AdvancedFlightComputer.Tests.Hub;
using AdvancedFlightComputer.Tests.MultiPass;
using AdvancedFlightComputer.Tests.Rcs;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using Brutal.Logging;
using KSA;

namespace AdvancedFlightComputer.Tests.Console;

/// <summary>The AFC console as the entry class joins it: opened from the AFC menu, drawn each frame.</summary>
[Collection(GameHostCollection.Name)]
public class ConsoleTests
{
    [Theory]
    [InlineData("LAUNCH", nameof(ConsolePage.Launch))]
    [InlineData("MANEUVER", nameof(ConsolePage.Orbit))]
    [InlineData("TRANSFER", nameof(ConsolePage.Transfer))]
    [InlineData("BURNS", nameof(ConsolePage.Rcs))]
    [InlineData("LAND", nameof(ConsolePage.Land))]
    [InlineData("STAGING", nameof(ConsolePage.Staging))]
    [InlineData("TUNE", nameof(ConsolePage.Tune))]
    public void EachMenuItemOpensItsPageWhichDrawsWithoutFailing(string item, string page)
    {
        // The craft is put in orbit first so that every page has a flight state to draw.
        using var host = new GameHost();
        host.Orbit(200_000);
        // The log is cleared so that the check below sees only entries written while these pages
        // drew.
        DefaultCategory.Log.Clear();
        // The first frame opens the AFC menu, the second picks the item, and the third draws the
        // page.
        host.Frame("AFC");
        host.Frame(item);
        host.Frame();
        Assert.True(AfcConsole.IsOpen);
        Assert.Equal(page, AfcConsole.Page.ToString());
        Assert.DoesNotContain(DefaultCategory.Log.Entries, e => e.Contains("failed", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void AStagingDelayAfterTheFirstBoxKeepsItsWordWhenALaterBoxShowsOneToo()
    {
        using var host = new GameHost();
        // A third row, a decoupler alone, so that the second box's delay has a later one beside it.
        var mount = new Part("mount", 20);
        mount.Add(new Decoupler());
        host.Vehicle.Parts.AddSequence(host.Vehicle.Parts.Root.Attach(mount));
        host.Frame("AFC");
        host.Frame("STAGING");
        host.Frame("AfcFoldHowstaging");
        host.Frame("AfcDelayDecoupler1=1.5");
        host.Frame("AfcDelayDecoupler2=0.5");
        Assert.Contains(host.Frame(), l => l.Trim() == "DECOUPLER +1.5 s");
    }

    [Fact]
    public void TheMenusStopItemStopsTheAscentTheFooterStarted()
    {
        using var host = new GameHost();
        AdvancedFlightComputer.Features.Guidance.VehicleAutopilotState.For(host.Vehicle).FlyConvexAscent = false;
        host.Frame("AFC");
        host.Frame("OPEN AFC");
        host.Frame("AFC");
        host.Frame("AfcFooterCommit");
        host.Frame();
        // A throttle above zero shows that the footer commit started the ascent.
        Assert.True(host.Vehicle.Throttle > 0);
        // While AFC flies, the menu is headed AFC (FLYING); its first item stops what flies.
        Assert.Contains(host.Frame("AFC (FLYING)"), l => l.Contains("STOP ASCENT (AFC-1)"));

        host.Frame("STOP ASCENT (AFC-1)");
        host.Frame();
        Assert.False(AdvancedFlightComputer.Features.Guidance.Upfg.AscentUpfgController.Flies(host.Vehicle));
        Assert.DoesNotContain(host.Frame(), l => l.Contains("STOP ASCENT (AFC-1)"));
    }

    [Theory]
    [InlineData("STOP RCS BURN", "AFC (FLYING)")]
    [InlineData("STOP PASSES", "AFC (FLYING)")]
    [InlineData("STOP STOCK AUTO", "AFC")]
    public void TheMenusStopItemStopsAnRcsBurnASplitRunOrTheStockAutoBurn(string stop, string menu)
    {
        // Split passes need the orbiting host built by MultiPassTests.OnOrbit. The RCS case
        // switches control to a craft built by RcsTranslationTests.Craft.
        using var host = stop == "STOP PASSES" ? MultiPassTests.OnOrbit() : new GameHost();
        Vehicle vehicle = host.Vehicle;
        if (stop == "STOP RCS BURN")
            Program.ControlledVehicle = vehicle = RcsTranslationTests.Craft(host, "rcs-menu");
        else if (stop == "STOP STOCK AUTO")
            host.Orbit(200_000);
        if (stop == "STOP PASSES")
            MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
        else
        {
            // A planned burn in Auto mode gives the RCS and stock cases an activity to stop. For
            // the stock auto burn the menu keeps the plain AFC heading.
            RcsTranslationTests.Plan(vehicle, 600, 10.0);
            vehicle.SetEnum(FlightComputerBurnMode.Auto);
        }
        // Stop items carry the vehicle's id in parentheses.
        string item = $"{stop} ({vehicle.Id})";
        host.Frame();
        Assert.Contains(host.Frame(menu), l => l.Contains(item));

        host.Frame(item);
        host.Frame();
        // Once the item is pressed, the resolver finds nothing left to stop.
        Assert.Equal(StopTarget.None, StopResolver.Resolve(GuidanceWindow.ReadMode(vehicle).Activity));
        Assert.DoesNotContain(host.Frame(), l => l.Contains(item));
    }

    [Fact]
    public void TheTargetsWindowListsTheShippedPadAndSetAimsTheLandingSiteAtIt()
    {
        using var host = new GameHost(loadMod: false);
        // The sites file is copied before Load so that the mod reads it as it loads.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "AfcLandingSites.toml"), Path.Combine(host.Documents, "AfcLandingSites.toml"));
        host.Load();
        host.Orbit(100_000);
        var state = AdvancedFlightComputer.Features.Guidance.VehicleAutopilotState.For(host.Vehicle);
        // Starting from latitude 10 makes the SET press visible as a move to (0, 0).
        state.SiteLatDeg = 10;
        host.Frame("AFC");
        host.Frame("TARGETS");
        host.Frame("AFC");
        var lines = host.Frame().Select(l => l.Trim()).ToList();
        Assert.Contains("Homeworld Pad", lines);

        host.Frame("SET");
        Assert.Equal((0.0, 0.0), (state.SiteLatDeg, state.SiteLonDeg));
    }

    [Fact]
    public void AModeThatFailsToStartShowsTheFailureBandUntilItsOkIsPressed()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        new FakeMode(GuidanceModeId.OrbitalEntry, "ORBITAL ENTRY") { Throws = true };
        host.Frame("AFC");
        host.Frame("OPEN AFC");
        host.Frame("AFC");
        // CommitMode reports false when the mode fails to start.
        Assert.False(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false));

        var lines = host.Frame();
        Assert.Contains(lines, l => l.Contains("ORBITAL ENTRY STOPPED: ERROR"));
        // Pressing the OK control clears the band on the next frame.
        host.Frame("AfcFailureOk");
        Assert.DoesNotContain(host.Frame(), l => l.Contains("ORBITAL ENTRY STOPPED: ERROR"));
    }
}
