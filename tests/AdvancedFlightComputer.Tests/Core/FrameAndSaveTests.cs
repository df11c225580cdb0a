/*
 * Checks FrameClock and the save observer. Each simulated step sets the current frame, and the
 * grid comes from the flight computer rate setting. Repeating a step keeps its frame object and
 * Reset clears it. Loading and saving fire the observer's events in a fixed order and update the
 * current save id.
 */
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Tests.Core;

[Collection(GameHostCollection.Name)]
public class FrameAndSaveTests
{
    [Fact]
    public void EachSimStepReachesFrameClockThroughTheEntry()
    {
        using var host = new GameHost();
        host.Frame();
        var frame = FrameClock.Current;
        Assert.NotNull(frame);
        // GameHost.Frame runs a 0.1 s frame, so that is the span.
        Assert.Equal(0.1, frame!.SpanS, 9);
        Assert.Equal(0.1, FrameClock.GridS, 9);
        Assert.Equal(frame.End, Universe.GetElapsedTime());
    }

    [Theory]
    [InlineData(20f, 0.05)]
    [InlineData(0f, 0.1)]
    [InlineData(-5f, 0.1)]
    [InlineData(float.NaN, 0.1)]
    [InlineData(float.PositiveInfinity, 0.1)]
    public void GridFollowsTheFlightComputerRate(float rate, double grid)
    {
        var settings = GameSettings.Current!;
        float old = settings.Simulation!.MaxFlightComputerRate;
        try
        {
            settings.Simulation.MaxFlightComputerRate = rate;
            FrameClock.Reset();
            FrameClock.Set(new SimStep(new UniverseTime(10), new UniverseTime(10.5)));
            Assert.Equal(grid, FrameClock.GridS, 12);
            // The span is the step's 10 s to 10.5 s whatever the grid.
            Assert.Equal(0.5, FrameClock.SpanS, 12);
        }
        finally
        {
            settings.Simulation.MaxFlightComputerRate = old;
            FrameClock.Reset();
        }
    }

    [Fact]
    public void SameStepKeepsItsFrameAndResetClearsIt()
    {
        FrameClock.Reset();
        // With no frame set the span is NaN and the next run falls back to the 0.1 s grid.
        Assert.True(double.IsNaN(FrameClock.SpanS));
        Assert.Equal(0.1, FrameClock.NextRunInS(new UniverseTime(3)));
        var step = new SimStep(new UniverseTime(1), new UniverseTime(1.25));
        FrameClock.Set(step);
        var first = FrameClock.Current;
        FrameClock.Set(step);
        // The same step must keep the same frame object; a new step builds a new one.
        Assert.Same(first, FrameClock.Current);
        FrameClock.Set(new SimStep(new UniverseTime(1.25), new UniverseTime(1.5)));
        Assert.NotSame(first, FrameClock.Current);
        FrameClock.Reset();
        Assert.Null(FrameClock.Current);
    }

    [Fact]
    public void LoadingAnotherSaveClosesTheWorldFirstAndSavingAsRenames()
    {
        using var host = new GameHost();
        var events = new List<string>();
        SaveLoadObserver.WorldClosing += () => events.Add("closing " + SaveLoadObserver.CurrentSaveId);
        SaveLoadObserver.Loaded += () => events.Add("loaded " + SaveLoadObserver.CurrentSaveId);
        SaveLoadObserver.Written += (o, n) => events.Add($"written {o}->{n}");
        string saves = Path.Combine(host.Documents, "saves");

        Universe.LoadFrom(new DirectoryInfo(Path.Combine(saves, "first")));
        host.Frame();
        Assert.NotNull(FrameClock.Current);
        // Loading another save must fire the closing event with the old id before the load, and
        // clear the current frame.
        Universe.LoadFrom(new DirectoryInfo(Path.Combine(saves, "second")));
        Assert.Null(FrameClock.Current);
        // Saving under a new name reports the old and new ids and makes the new one current.
        Universe.SaveTo(new DirectoryInfo(Path.Combine(saves, "third")));

        Assert.Equal(["loaded first", "closing first", "loaded second", "written second->third"], events);
        Assert.Equal("third", SaveLoadObserver.CurrentSaveId);
        Assert.Equal(Path.Combine(saves, "third"), SaveLoadObserver.CurrentSaveDirectory!.FullName);
    }
}
