using System.Globalization;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Tests.Core;
using KSA;

namespace AdvancedFlightComputer.Tests.Attitude;

[Collection(GameHostCollection.Name)]
public class HandFlyingTests
{
    // The PILOT buttons through the gauge: AFC on, then the share. A held pitch key ramps the
    // model pitch rate at that share of the fallback 1 deg/s² (no measured spare), 0.1 s a frame.
    // The log writes a row every 0.25 s: ticks 1, 4, 7 and 10, the last after nine steps of
    // ramp, so it reads share × 0.9 deg/s.
    [Theory]
    [InlineData(AfcPilot.Rate30, 0.3)]
    [InlineData(AfcPilot.Rate50, 0.5)]
    [InlineData(AfcPilot.Rate80, 0.8)]
    public void HeldPitchKeyCommandsTheSharedRate(AfcPilot setting, double share)
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        host.Vehicle.ToggleEnum(AfcPilot.Afc);
        host.Vehicle.ToggleEnum(setting);
        Assert.True(VehicleAutopilotState.For(host.Vehicle).HandFlyAfc);
        host.Vehicle.ManualInputs!.ThrusterCommandFlags = ThrusterMapFlags.PitchUp;
        for (int i = 0; i < 11; i++) host.Frame();
        // Stock does not see the held key between ticks.
        Assert.Equal(ThrusterMapFlags.None, host.Vehicle.ManualInputs.ThrusterCommandFlags);

        host.Vehicle.ToggleEnum(AfcPilot.Stock); // stands down: the log is written out
        var log = Directory.GetFiles(Path.Combine(host.Documents, "navbox-logs"), "*-hand-flying.csv").Single();
        var last = File.ReadLines(log).Last(l => !l.StartsWith('#') && !l.StartsWith("t,"));
        var cells = last.Split(',');
        // cmdX (column 8) is the pitch rate about the model x axis, deg/s; cmdY, cmdZ stay at rest.
        Assert.Equal(share * 0.9, double.Parse(cells[8], CultureInfo.InvariantCulture), 3);
        Assert.Equal(0, double.Parse(cells[9], CultureInfo.InvariantCulture), 6);
        Assert.Equal(1, double.Parse(cells[2], CultureInfo.InvariantCulture));
        Assert.False(VehicleAutopilotState.For(host.Vehicle).HandFlyAfc);
    }

    // In the air hand flying steers on the fins too: the held pitch key moves them.
    [Fact]
    public void HeldPitchKeyInTheAirMovesTheFins()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        craft.Fly(300);
        Universe.CurrentSystem!.All.Add(craft.Vehicle);
        Program.ControlledVehicle = craft.Vehicle;
        craft.Vehicle.Throttle = 0f;
        craft.Vehicle.ToggleEnum(AfcPilot.Afc);
        craft.Vehicle.ManualInputs!.ThrusterCommandFlags = ThrusterMapFlags.PitchUp;
        for (int i = 0; i < 5; i++) host.Frame();

        Assert.NotEqual(0, AttitudeController.Last(craft.Vehicle).SurfacesNm.Length());
        Assert.Contains(craft.Vehicle.Parts.Modules.Get<AeroSurface>().ToArray(), s => s.IsControl && s.DeflectionDeg != 0);
        craft.Vehicle.ToggleEnum(AfcPilot.Stock);
    }
}
