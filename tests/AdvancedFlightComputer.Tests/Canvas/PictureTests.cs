using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Pictures;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Canvas;

/// <summary>The console's pictures: label placement and the orbit sketch, drawn into the UI stand-in.</summary>
[Collection(GameHostCollection.Name)]
public class PictureTests
{
    private const double Radius = 1_000_000;

    [Fact]
    public void ACurvesLastStretchIsKeptFreeOfLabelsWhenItsWalkIsCoarse()
    {
        ImGuiHost.Reset();
        var labels = new Labels();
        labels.Begin(ImGui.GetWindowDrawList(), new PicBox(0f, 0f, 1000f, 200f), 1f);
        // 997 points along y = 50, then a drop to y = 100 over the last three: the walk steps
        // four points at a time and ends on point 996, short of the drop.
        var points = new float2[1000];
        for (int i = 0; i < 997; i++) points[i] = new float2(i * 0.5f, 50f);
        points[997] = new float2(498f, 60f);
        points[998] = new float2(498f, 70f);
        points[999] = new float2(498f, 100f);
        labels.Curve(points);

        bool onTheDrop = labels.Spots("DROP", [new float2(490f, 75f)], new ImColor8(255, 255, 255));
        bool besideIt = labels.Spots("FREE", [new float2(520f, 75f)], new ImColor8(255, 255, 255));
        bool onTheLine = labels.Spots("LINE", [new float2(200f, 45f)], new ImColor8(255, 255, 255));

        Assert.False(onTheDrop);
        Assert.True(besideIt);
        Assert.False(onTheLine);
        Assert.DoesNotContain(ImGuiHost.Lines, l => l.Trim() is "DROP" or "LINE");
    }

    [Theory]
    [InlineData(200.0, 2_000.0, "AP 2000 km")]
    [InlineData(200.0, double.PositiveInfinity, "ESCAPE")]
    [InlineData(50.0, 200.0, "IN AIR")]             // periapsis under the 100 km air top
    [InlineData(-100.0, 200.0, "PE BELOW GROUND")]
    public void OrbitSketchNamesTheApsidesOfTheOrbitAfterAndTheOrbitNow(double peKm, double apKm, string shown)
    {
        ImGuiHost.Reset();
        var body = new Celestial("Homeworld", 9.81 * Radius * Radius / Celestial.G, Radius, 100_000);
        Orbit now = Circular(body, 200_000);
        Orbit after = Apsides(body, peKm * 1000, apKm * 1000);
        List<OrbitSketch.Track> tracks = [new(now, Palette.Flown.Solid), new(after, Palette.Plan.Solid, 2f)];
        var frame = new PictureFrame(new float2(0f, 0f), new float2(420f, 240f), ImGui.GetWindowDrawList(), 1f);
        var burn = after.StateVectors.PositionCci;

        OrbitSketch.Draw(in frame, now, now, tracks, burn, "", after, "",
            [new Picture.Swatch("NOW", Palette.Flown), new Picture.Swatch("AFTER BURN", Palette.Plan)], "BURN", false);

        var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.Contains(shown, lines);
        Assert.Contains("AP 200 km", lines);   // the orbit flown now, under the orbit after
        Assert.Contains("PE 200 km", lines);
        Assert.Contains("BURN", lines);
        Assert.Contains("AFTER BURN", lines);
    }

    private static Orbit Circular(Celestial body, double altitude)
    {
        double r = Radius + altitude;
        return Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(r, 0, 0),
            new double3(0, Math.Sqrt(body.Mu / r), 0));
    }

    // The burn point is the apsis at 200 km: its periapsis when the other apsis is higher, its
    // apoapsis when lower; an infinite apoapsis is a hyperbola leaving at twice the circular speed.
    private static Orbit Apsides(Celestial body, double peAltitude, double apAltitude)
    {
        double here = Radius + 200_000;
        double other = double.IsInfinity(apAltitude) ? double.PositiveInfinity
            : Radius + (peAltitude < 200_000 ? peAltitude : apAltitude);
        double speed = double.IsInfinity(other) ? 2 * Math.Sqrt(body.Mu / here)
            : Math.Sqrt(body.Mu * 2 * other / (here * (here + other)));
        return Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(here, 0, 0), new double3(0, speed, 0));
    }
}
