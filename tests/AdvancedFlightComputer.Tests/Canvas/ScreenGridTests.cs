using AdvancedFlightComputer.Features.Ui.Canvas;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Tests.Canvas;

public class ScreenGridTests
{
    // A 64 px grid over a 1920 x 1080 screen holding one rect on screen (100..150) and one far
    // off its top-left corner, which the grid keeps in its border cell.
    [Theory]
    [InlineData(140f, 140f, 20f, 20f, true)]     // overlaps across the cell border at 128
    [InlineData(150f, 100f, 10f, 10f, false)]    // only shares the right edge
    [InlineData(60f, 60f, 40f, 40f, false)]      // only touches the top-left corner
    [InlineData(-495f, -495f, 2f, 2f, true)]     // inside the off-screen rect
    [InlineData(-10f, -10f, 5f, 5f, false)]      // same border cell, no overlap
    [InlineData(1000f, 1000f, 10f, 10f, false)]
    [InlineData(2500f, 100f, 10f, 10f, false)]   // off the right edge, clamped into the last column
    public void OverlapIsFoundThroughTheCellsARectCovers(float x, float y, float w, float h, bool overlaps)
    {
        var grid = new ScreenGrid(64f);
        grid.Reset(new float2(0f, 0f), new float2(1920f, 1080f));
        grid.Insert(new ScreenRect(100f, 100f, 50f, 50f));
        grid.Insert(new ScreenRect(-500f, -500f, 10f, 10f));

        Assert.Equal(overlaps, grid.AnyOverlap(new ScreenRect(x, y, w, h)));
    }

    [Fact]
    public void ResetForgetsTheLastFramesRects()
    {
        var grid = new ScreenGrid(64f);
        grid.Reset(new float2(0f, 0f), new float2(640f, 480f));
        for (int i = 0; i < 300; i++) grid.Insert(new ScreenRect(i * 2f, 10f, 30f, 30f));
        Assert.True(grid.AnyOverlap(new ScreenRect(500f, 20f, 4f, 4f)));

        grid.Reset(new float2(0f, 0f), new float2(640f, 480f));

        Assert.False(grid.AnyOverlap(new ScreenRect(500f, 20f, 4f, 4f)));
    }
}
