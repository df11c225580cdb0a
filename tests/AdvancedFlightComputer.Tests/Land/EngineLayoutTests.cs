/*
 * Builds one three-engine lander and checks how LandingEngineLayout grades each chosen subset of
 * its engines and what full thrust it sums for that subset.
 */
using AdvancedFlightComputer.Features.Guidance;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>LandingEngineLayout: engines placed across the thrust axis, and the verdict on a set of them.</summary>
public class EngineLayoutTests
{
    // A centre engine and two side engines 2 m off the axis, 10 kN each, all at the craft's tail.
    private static LandingEngineLayout Layout(double dryKg, float minThrottle)
    {
        var body = new Part("body", 500);
        var engines = new Dictionary<string, EngineController>();
        foreach (var (key, y) in new[] { ("C", 0.0), ("L", -2.0), ("R", 2.0) })
        {
            var part = new Part("engine-" + key, 50);
            body.Attach(part);
            // All three engines sit 3 m back along x and differ only in y, so only their sideways
            // offsets decide balance: C alone or L with R centres the thrust, and L alone leaves
            // it 2 m off.
            part.PositionParentAsmb = new double3(-3, y, 0);
            engines[key] = part.Add(new EngineController(new Rocket(10_000, 3_000) { MinimumThrottle = minThrottle }));
        }
        var vehicle = new Vehicle("LANDER", new Celestial("Rock", 1e20, 100_000, 0), new PartTree(body));
        // The engine map is keyed by the same names the test cases pick from; the last four
        // arguments are passed through as given.
        return LandingEngineLayout.Build(vehicle, engines, 0, 1.62, dryKg, double.NaN);
    }

    /// <summary>
    /// Each case changes one thing from the baseline of C, 1000 kg and 0.1 minimum throttle: the
    /// engine set, the dry mass or the minimum throttle.
    /// </summary>
    [Theory]
    [InlineData(new[] { "C" }, 1000.0, 0.1f, "Balanced")]
    [InlineData(new[] { "L", "R" }, 2000.0, 0.1f, "Balanced")]
    [InlineData(new[] { "L" }, 1000.0, 0.1f, "OffAxis")]
    [InlineData(new[] { "C" }, 5000.0, 0.1f, "WeakAtFull")]
    [InlineData(new[] { "C" }, 1000.0, 1f, "Unthrottled")]
    [InlineData(new[] { "C" }, 1e6, 0.1f, "NoHover")]
    [InlineData(new string[0], 1000.0, 0.1f, "NoHover")]
    public void Stats_GradesTheSet(string[] keys, double dryKg, float minThrottle, string verdict)
    {
        var layout = Layout(dryKg, minThrottle);
        // The layout has one dot per engine whatever subset is graded.
        Assert.Equal(3, layout.Dots.Length);
        Assert.All(layout.Dots, d => Assert.True(d.AftPlane));
        var stats = layout.Stats(keys);
        Assert.Equal(Enum.Parse<LandingEngineVerdict>(verdict), stats.Verdict);
        // Worked: L and R give 2 × 10 000 = 20 000 N, and the empty set gives 0.
        Assert.Equal(keys.Length * 10_000, stats.ThrustMaxN, 3);
    }
}
