using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>The fall the console's head reads and the facts the LAND page picks a way from.</summary>
[Collection(GameHostCollection.Name)]
public class LandSliceTests
{
    [Theory]
    [InlineData(100, 0)]
    [InlineData(500, 30)]    // still climbing
    [InlineData(500, -40)]   // falling fast
    public void ImpactSeconds_IsWhenTheUnpoweredFallMeetsTheGround(double height, double climb)
    {
        using var host = new GameHost(loadMod: false);
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + height, 0, 0), new double3(climb, 0, 0));
        Assert.Equal(height, GuidanceWindow.GroundHeightM(host.Vehicle), 6);
        double predicted = GuidanceWindow.ImpactSeconds(host.Vehicle, guidanceOn: true);

        double flown = 0;
        while (host.Vehicle.Situation == VehicleSituation.Flying && flown < 120)
        {
            var now = Universe.GetElapsedTime();
            Universe.Simulate(new SimStep(now, now + 0.01));
            flown += 0.01;
        }
        Assert.InRange(flown, predicted - 0.05, predicted + 0.05);
        Assert.True(double.IsNaN(GuidanceWindow.ImpactSeconds(host.Vehicle, true)));
    }

    [Fact]
    public void ImpactSeconds_IsNoneOnAnOrbitThatStaysAboveTheGround()
    {
        using var host = new GameHost(loadMod: false);
        host.Orbit(200_000);
        Assert.True(double.IsNaN(GuidanceWindow.ImpactSeconds(host.Vehicle, guidanceOn: true)));
    }

    [Fact]
    public void BrakingStartAndAirlessEntry()
    {
        using var host = new GameHost(loadMod: false);
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 12_000, 0, 0), double3.Zero);
        Assert.False(GuidanceWindow.BelowBrakingStart(host.Vehicle));   // 11 km by default
        VehicleAutopilotState.For(host.Vehicle).BrakingAltitudeKm = 13;
        Assert.True(GuidanceWindow.BelowBrakingStart(host.Vehicle));
        Assert.False(GuidanceWindow.EntryBodyAirless(host.Vehicle));
        var moon = new Celestial("Moon", host.Body.Mass / 80, 200_000, 0);
        var lander = new Vehicle("L", moon, new PartTree(new Part("p", 10)));
        Assert.True(GuidanceWindow.EntryBodyAirless(lander));
    }
}
