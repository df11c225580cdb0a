/*
 * Checks the staging delay rules against files and decouplers. Per-craft overrides are read from a
 * TOML file keyed by craft id, take precedence over part defaults, and are written back without
 * disturbing other crafts' sections. JettisonAnalysis is asked which part a decoupler would drop.
 */
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Tests.Core;
using KSA;

namespace AdvancedFlightComputer.Tests.AutoStage;

/// <summary>The delay rules and what a decoupler drops.</summary>
[Collection(GameHostCollection.Name)]
public class StagingRulesTests
{
    [Fact]
    public void CraftDelaysOverrideThePartDefaultAndSaveBesideOtherCrafts()
    {
        using var host = new GameHost();
        string file = Path.Combine(host.Documents, "mods", "AdvancedFlightComputer", "autostage-crafts.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The file holds another craft's section, a valid engine line for craft-B, a line with no
        // key or value, and a decoupler key that is not a number; only "engine.1 = 4" should take
        // effect for craft-B.
        File.WriteAllText(file, "[\"other\"]\nengine.4 = 9\n\n[\"craft-B\"]\nengine.1 = 4\nnot a line\ndecoupler.x = 1\n");
        var vehicle = new Vehicle("craft-B", host.Body, host.Vehicle.Parts);
        StagingConfig.EngineDefaults["engine"] = 1.5f;
        try
        {
            StagingConfig.LoadVehicleOverrides(vehicle.Id);
            Assert.Equal(4.0, StagingConfig.GetSequenceEngineDelay(vehicle, 1), 6);
            // GetSequenceEngineDelay returns the 4 s override, while ComputeSequenceEngineDelay
            // ignores overrides and gives the 1.5 s part default.
            Assert.Equal(1.5, StagingConfig.ComputeSequenceEngineDelay(vehicle, 1), 6);
            Assert.False(StagingConfig.HasSequenceDecouplerOverride(vehicle, 1));

            StagingConfig.SetSequenceDecouplerOverride(vehicle, 1, -2f); // no delay before the trigger
            StagingConfig.ClearSequenceEngineOverride(vehicle, 1);
            // After the flush the other craft's line is still in the file, the cleared engine
            // override is gone, and the negative decoupler delay is stored as 0.
            StagingConfig.FlushPendingSaves();

            Assert.Equal(0.0, StagingConfig.GetSequenceDecouplerDelay(vehicle, 1), 6);
            Assert.Equal(1.5, StagingConfig.GetSequenceEngineDelay(vehicle, 1), 6);
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("engine.4 = 9", lines);
            Assert.Contains("decoupler.1 = 0", lines);
            Assert.DoesNotContain("engine.1 = 4", lines);
        }
        finally
        {
            // Clears the override and flushes again so the shared file and the static defaults do
            // not carry over into other tests.
            StagingConfig.ClearSequenceDecouplerOverride(vehicle, 1);
            StagingConfig.FlushPendingSaves();
            StagingConfig.EngineDefaults.Clear();
        }
    }

    [Theory]
    [InlineData("holds a part", "child")]
    [InlineData("holds nothing", "self")]
    [InlineData("fired", null)]
    public void DecouplerDropsTheSideAwayFromTheRoot(string setup, string? dropped)
    {
        var root = new Part("root", 10);
        var decouplerPart = root.Attach(new Part("decoupler", 5));
        var decoupler = decouplerPart.Add(new Decoupler());
        var child = setup == "holds nothing" ? null : decouplerPart.Attach(new Part("child", 5));
        var vehicle = new Vehicle("v", new Celestial("b", 1e20, 1e5, 0), new PartTree(root));
        if (setup == "fired") decoupler.SetIsActive(vehicle, true);

        // A decoupler holding a child drops that child, one holding nothing drops its own part,
        // and one that has already fired predicts nothing, while its child has already left the
        // vehicle's tree.
        Part? expected = dropped switch { "child" => child, "self" => decouplerPart, _ => null };
        Assert.Same(expected, JettisonAnalysis.PredictedJettisonRoot(decoupler));
        if (setup == "fired") Assert.NotSame(vehicle.Parts, child!.Tree);
    }
}
