/*
 * Builds a two-row craft whose core pairs a liquid engine of minimum throttle 0.4 with a solid
 * motor and whose upper liquid engine holds at least 0.7, then checks what
 * StageThrottleLimits.BuildForConvex makes of it. The test expects two stages: the core carries
 * minimum 0.4 with solids and is not throttleable, and the upper carries 0.7 without solids and is
 * throttleable. It also checks that the parts map ties the upper stage to its engine alone, and
 * that Read returns null once the build has finished.
 */
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Ascent;

[Collection(GameHostCollection.Name)]
public sealed class StageThrottleLimitsTests
{
    // A two-row craft: a solid-assisted core (liquid minimum 0.4 beside a solid motor), then an
    // upper stage whose liquid engine holds at least 0.7.
    private static Vehicle Craft(Celestial body)
    {
        var probe = new Part("probe", 50);
        var upperTank = new Part("upper-tank", 200);
        var upperFuel = upperTank.Add(new Tank(1_500));
        var upperEngine = new Part("upper-engine", 100);
        upperEngine.Add(new EngineController(new Rocket(50_000, 3_200, new RocketCore(upperFuel)) { MinimumThrottle = 0.7f }));
        var decoupler = new Part("decoupler", 30);
        decoupler.Add(new Decoupler());
        var coreTank = new Part("core-tank", 500);
        var coreFuel = coreTank.Add(new Tank(6_000));
        var coreEngine = new Part("core-engine", 300);
        coreEngine.Add(new EngineController(
            new Rocket(200_000, 2_800, new RocketCore(coreFuel)) { MinimumThrottle = 0.4f },
            new SolidRocket(80_000, 2_400, new SolidMotor(coreFuel))));
        // The chain runs top to bottom, so the decoupler sits between the upper engine and the
        // core tank.
        probe.Attach(upperTank).Attach(upperEngine).Attach(decoupler).Attach(coreTank, internalAttach: false).Attach(coreEngine);
        var tree = new PartTree(probe);
        // The first sequence lights the core; the second fires the decoupler with the upper
        // engine.
        tree.AddSequence(coreEngine);
        tree.AddSequence(decoupler, upperEngine);
        var vehicle = new Vehicle("AFC-T", body, tree);
        vehicle.PlaceLanded(new double3(GameHost.Radius, 0, 0));
        return vehicle;
    }

    [Fact]
    public void EachDrainPhaseCarriesItsMinimumThrottleOnceTheEntryClassPatched()
    {
        using var host = new GameHost();
        var vehicle = Craft(host.Body);
        var parts = new Dictionary<UpfgStage, HashSet<Part>>();

        // The build fills the dictionary, keyed by stage, which the last assertion reads.
        var upfg = StageThrottleLimits.BuildForConvex(vehicle, 101_325f, [101_325, 0], parts);

        Assert.Equal(2, upfg.Stages.Count);
        var core = upfg.Stages[0].DrainThrottle!.Value;
        var upper = upfg.Stages[1].DrainThrottle!.Value;
        Assert.Equal(0.4, core.Minimum, 6);
        Assert.True(core.HasSolids);
        Assert.False(upfg.Stages[0].Throttleable);
        Assert.Equal(0.7, upper.Minimum, 6);
        Assert.False(upper.HasSolids);
        Assert.True(upfg.Stages[1].Throttleable);
        Assert.Equal(["upper-engine"], parts[upfg.Stages[1]].Select(p => p.Id));
        // Outside the build's window nothing is read.
        Assert.Null(StageThrottleLimits.Read((List<SequencePhaseInfo>)vehicle.Parts.PerformanceSequences.Phases, 0));
    }
}
