/*
 * Tests how a split-burn run, a MultiPassExecution held in MultiPassRegistry and moved on by
 * MultiPassController.Tick, hands off to the pages that started it. Each test begins from OnOrbit,
 * which clears static stores that outlive a GameHost. Each test sets shared static UI state
 * (OrbitToolsPanel.ShowOrbitPreview, OrbitToolForm, MultiPassUI, TransferSession) and puts it back
 * in a finally block or before asserting, so a failing test cannot leak it into the next one in
 * the collection.
 */
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.MultiPass;

/// <summary>
/// The run's joins to the pages that started it: a tool's run ends by dropping MANEUVER's orbit
/// preview; a transfer's run hands each queued pass to the TRANSFER session and ends it; a
/// running split's burn bars on MANEUVER are the passes it has left.
/// </summary>
[Collection(GameHostCollection.Name)]
public class MultiPassJoinTests
{
    /// <summary>
    /// Builds a 200 km orbit with the upper stage active, then empties the vehicle's registry
    /// entry, the queued burn updates and every transfer session.
    /// </summary>
    private static GameHost OnOrbit()
    {
        var host = new GameHost();
        host.Orbit(200_000);
        host.Upper.SetIsActive(host.Vehicle, true);
        MultiPassRegistry.Remove(host.Vehicle.Id);
        InputEvents.BurnUpdateBuffer.Clear();
        TransferSession.CancelAll();
        return host;
    }

    [Fact]
    public void AToolRunThatHasFlownEveryPassDropsTheOrbitPreview()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        OrbitToolsPanel.ShowOrbitPreview = true;
        // PassIndex 2 of PassCountTotal 2 stands for a run whose passes have all been flown, so
        // the Tick below finishes it; the goal radius is the body radius plus 1500 km.
        MultiPassRegistry.Add(new MultiPassExecution
        {
            VehicleId = vehicle.Id, Intent = new ApseIntent(true, GameHost.Radius + 1_500_000), PassCountTotal = 2, PassIndex = 2,
        });

        // The finally removes the run even if Tick throws, so later tests never see it.
        try { MultiPassController.Tick(vehicle); }
        finally { MultiPassRegistry.Remove(vehicle.Id); }

        // The flag is read and then reset before the assert, so the shared static is restored even
        // when the assert fails.
        bool shown = OrbitToolsPanel.ShowOrbitPreview;
        OrbitToolsPanel.ShowOrbitPreview = false;
        Assert.False(shown);
    }

    [Fact]
    public void ATransferRunHandsEachPassToTheSessionAndEndsIt()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        double rt = GameHost.Radius + 1_000_000;
        // A small moon on a circular orbit 1000 km up, starting on +Y and moving toward −X at the
        // circular speed sqrt(mu/r).
        var moon = new Celestial("Pebble", 1e15, 10_000, 0, host.Body);
        moon.SetOrbit(Orbit.CreateFromStateCci(host.Body, Universe.GetElapsedTime(), new double3(0, rt, 0),
            new double3(-Math.Sqrt(host.Body.Mu / rt), 0, 0)));
        TransferSession.SetSource(vehicle);
        OrbitToolsPanel.ShowOrbitPreview = true;
        // At PassIndex 1 of 2, the first Tick queues pass one, which must then be the session's
        // TransferBurn.
        var run = new MultiPassExecution { VehicleId = vehicle.Id, Intent = new HohmannTransferIntent(moon), PassCountTotal = 2, PassIndex = 1 };
        MultiPassRegistry.Add(run);
        try
        {
            MultiPassController.Tick(vehicle);
            Burn pass = Assert.IsType<Burn>(run.CurrentBurn);
            Assert.Same(pass, TransferSession.TransferBurn);

            // Moving to index 2 with no current burn stands for the last pass having flown; the
            // next Tick ends the run and clears the session's burn.
            run.PassIndex = 2;
            run.AssignCurrentBurn(null);
            MultiPassController.Tick(vehicle);

            Assert.False(MultiPassRegistry.Has(vehicle.Id));
            Assert.Null(TransferSession.TransferBurn);
            // a transfer's run leaves MANEUVER's preview alone
            Assert.True(OrbitToolsPanel.ShowOrbitPreview);
        }
        finally
        {
            TransferSession.CancelAll(); MultiPassRegistry.Remove(vehicle.Id); InputEvents.BurnUpdateBuffer.Clear();
            OrbitToolsPanel.ShowOrbitPreview = false;
        }
    }

    [Fact]
    public void ARunningSplitsBurnBarsOnManeuverAreThePassesItHasLeft()
    {
        using var host = OnOrbit();
        Vehicle vehicle = host.Vehicle;
        OrbitToolForm.Reset();
        OrbitToolForm.TargetAltitude = 1_500_000;
        MultiPassUI.Reset();
        MultiPassUI.PassCount = 3;
        try
        {
            AfcConsole.OpenOrbitTool(OrbitToolCatalog.KeySetApoapsis, vehicle);
            host.Frame(); // the page previews the three passes
            MultiPassController.Start(vehicle, OrbitToolCatalog.KeySetApoapsis);
            Assert.True(MultiPassRegistry.TryGet(vehicle.Id, out var run));
            // Flies under stock auto-burn for up to an hour of game time, until the run has
            // reached index 1 with a node queued: the first pass is flown and the second is
            // waiting.
            host.FlyStockAuto(3600, fineStep: 0.02, done: () => run.PassIndex == 1 && run.CurrentBurn is not null);
            Burn second = run.CurrentBurn!;

            host.Frame();

            // After one more frame, ImGuiHost.Lines holds the drawn text. The line after "PASS 2"
            // starts with the waiting node's Δv to one decimal in invariant culture, for example
            // "123.4 m/s". A three-pass split shows no "PASS 4".
            var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
            int bar = lines.IndexOf("PASS 2");
            Assert.True(bar >= 0, string.Join("\n", lines));
            Assert.StartsWith(second.DeltaVVlf.Length().ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m/s", lines[bar + 1]);
            Assert.Contains("PASS 3", lines);
            Assert.DoesNotContain("PASS 4", lines);
        }
        finally
        {
            MultiPassController.Cancel(vehicle);
            InputEvents.BurnUpdateBuffer.Clear();
            MultiPassUI.Reset();
            OrbitToolForm.Reset();
        }
    }
}
