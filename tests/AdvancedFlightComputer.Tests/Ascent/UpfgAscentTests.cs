using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Ascent;

[Collection(GameHostCollection.Name)]
public sealed class UpfgAscentTests
{
    [Fact]
    public void PadToCircularOrbitStartsVerticalTurnsOverAndCutsOffAtTheTarget()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.PeKm = 200;
        state.ApKm = 200;
        state.IncDeg = 0;
        // The stock hold points the craft: the stand-in turns no craft by torque.
        state.AscentOwnAttitude = false;
        GuidanceWindow.BeginConsoleFrame(host.Vehicle);
        AscentUpfgController.Commit(host.Vehicle);
        Assert.Equal("LAUNCH FLOWN BY AFC", GuidanceWindow.LaunchFlownByNote(host.Vehicle));

        var commands = new List<AscentCommand>();
        for (int i = 0; i < 3000 && AscentUpfgController.Flies(host.Vehicle); i++)
        {
            Program.RunFrame(0.5);
            if (AscentUpfgController.Last(host.Vehicle) is { } c) commands.Add(c);
        }

        Assert.False(AscentUpfgController.Flies(host.Vehicle));
        Assert.Equal("VERTICAL", commands[0].Phase);
        Assert.True(commands[0].PitchDeg > 89.9);
        var upfg = commands.Where(c => c.Phase == "UPFG").ToList();
        Assert.NotEmpty(upfg);
        Assert.True(upfg[^1].PitchDeg < upfg[0].PitchDeg - 30, $"pitch {upfg[0].PitchDeg:F1} -> {upfg[^1].PitchDeg:F1}");
        Assert.Equal("CUTOFF", commands[^1].Phase);
        Assert.Equal(0f, host.Vehicle.Throttle);

        double r = host.Vehicle.PositionCci.Length();
        double v = host.Vehicle.VelocityCci.Length();
        double mu = host.Body.Mu;
        double target = GameHost.Radius + 200_000;
        double energy = 0.5 * v * v - mu / r;
        Assert.InRange(energy / (-0.5 * mu / target), 0.98, 1.02);
        Assert.InRange(r, target - 5_000, target + 5_000);
        // Horizontal at cutoff, within a degree and a half.
        double3 up = host.Vehicle.PositionCci / r;
        Assert.InRange(Math.Asin(double3.Dot(host.Vehicle.VelocityCci, up) / v) * 180 / Math.PI, -1.5, 1.5);

        // The head's end of the ascent: it ended at cutoff, and the page's launch note is gone.
        var orbit = host.Vehicle.Orbit!;
        GuidanceWindow.NoteAscentEnded(new SituationFacts(CraftSituation.Orbit, host.Body.Id,
            (orbit.Periapsis - GameHost.Radius) / 1000, (orbit.Apoapsis - GameHost.Radius) / 1000));
        Assert.True(GuidanceWindow.AscentCutoffDone);
        Assert.Equal("", GuidanceWindow.LaunchFlownByNote(host.Vehicle));
        GuidanceWindow.ForgetFlownAscent();
        Assert.False(GuidanceWindow.AscentCutoffDone);
    }

    [Fact]
    public void LiftOffArmsAutoStageAndItsEngineDelayHoldsTheUpperEngine()
    {
        using var host = new GameHost();
        var vehicle = host.Vehicle;
        var state = VehicleAutopilotState.For(vehicle);
        state.AscentOwnAttitude = false;
        vehicle.Parts.SetPropellant(vehicle.Parts.Tanks.Modules.ToArray().Single(t => t.Parent.Id == "booster-tank"), 1_000); // 10 s of burn
        StagingConfig.SetSequenceEngineOverride(vehicle, 1, 2f);
        try
        {
            AscentUpfgController.Commit(vehicle);
            double? dropped = null, lit = null;
            for (int i = 0; i < 150 && lit == null; i++)
            {
                Program.RunFrame(0.1);
                double now = Universe.GetElapsedSeconds();
                if (dropped == null && !ReferenceEquals(host.Booster.Parent.Tree, vehicle.Parts)) dropped = now;
                if (host.Upper.IsActive) lit = now;
            }

            Assert.True(StagingDetector.IsArmed(vehicle));
            Assert.NotNull(dropped);
            Assert.Equal(2.0, lit!.Value - dropped!.Value, 0.15);
            Assert.True(AscentUpfgController.Flies(vehicle));
        }
        finally
        {
            StagingConfig.ClearSequenceEngineOverride(vehicle, 1);
        }
    }

    [Fact]
    public void GLimitCapsTheAscentsAcceleration()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.AscentOwnAttitude = false;
        state.GLimitEnabled = true;
        state.GLimitG = 1.5;
        AscentUpfgController.Commit(host.Vehicle);
        double most = 0;
        for (int i = 0; i < 200 && AscentUpfgController.Flies(host.Vehicle); i++)
        {
            Program.RunFrame(0.5);
            double thrust = host.Vehicle.LitRockets().Sum(x => x.Thrust) * host.Vehicle.Throttle;
            most = Math.Max(most, thrust / host.Vehicle.TotalMass / 9.80665);
        }
        Assert.InRange(most, 1.3, 1.51);
    }

    [Fact]
    public void ForceRollHoldsTheRollAngleOnceTheCraftTurns()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.AscentOwnAttitude = false;
        state.ForceRoll = true;
        state.ForceRollDeg = 90;
        AscentUpfgController.Commit(host.Vehicle);
        for (int i = 0; i < 60; i++) Program.RunFrame(0.5);
        Assert.Equal("UPFG", AscentUpfgController.Last(host.Vehicle)!.Value.Phase);

        var attitude = host.Vehicle.Attitude;
        double3 up = double3.Normalize(host.Vehicle.PositionCci);
        double3 x = Double3Ex.Transform(double3.UnitX, attitude);
        double3 leansUp = double3.Normalize(up - double3.Dot(up, x) * x);
        Assert.Equal(1.0, double3.Dot(Double3Ex.Transform(double3.UnitY, attitude), leansUp), 3);
    }

    [Theory]
    [InlineData(0.0, false, 90.0)]   // equatorial, eastward
    [InlineData(30.0, false, 60.0)]  // ascending: north of east
    [InlineData(30.0, true, 120.0)]  // descending: south of east
    public void TargetPlaneHeadsAlongTheInclination(double incDeg, bool descending, double headingDeg)
    {
        using var host = new GameHost(loadMod: false);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.IncDeg = incDeg;
        state.LaunchDescending = descending;
        var target = AscentUpfgController.TargetOf(host.Vehicle, state);
        double3 r = host.Vehicle.PositionCci;
        double3 along = double3.Cross(double3.Normalize(r), target.Iy);
        var (_, heading) = AscentUpfgController.PitchHeading(r, along);
        Assert.Equal(headingDeg, heading, 3);
    }
}
