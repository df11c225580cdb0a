using AdvancedFlightComputer.Features.Guidance;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Attitude;

public class TvcTests
{
    [Fact]
    public void GimbalsRealiseATorqueWithinTheirTravelAndStopAtTheirDisk()
    {
        var craft = new AttitudeCraft();
        // A pitch torque well inside the gimbals' reach is met, and commanded.
        var small = new double3(0, 20_000, 0);
        TvcAllocationResult met = KsaGimbalControl.Command(craft.Vehicle, small);
        Assert.True((met.AchievedTorque - small).Length() < 0.02 * small.Length());
        Assert.All(craft.Gimbals, g => Assert.True(g.Command.X != 0 || g.Command.Y != 0));
        // Far past its reach, each command ends on its unit disk and the torque points the asked way, no further than the rated maximum.
        var large = new double3(0, 1e8, 0);
        TvcAllocationResult capped = KsaGimbalControl.Command(craft.Vehicle, large);
        Assert.All(craft.Gimbals, g => Assert.InRange(Math.Sqrt(g.Command.X * g.Command.X + g.Command.Y * g.Command.Y), 0.999, 1.0001));
        Assert.InRange(capped.AchievedTorque.Y, 0.9 * capped.MaxTorque.Y, 1.05 * capped.MaxTorque.Y);
        Assert.True(capped.SaturationScale < 0.01);
        KsaGimbalControl.Disengage(craft.Vehicle);
        Assert.All(craft.Gimbals, g => Assert.Equal(0f, g.Command.X));
    }

    [Fact]
    public void AnOffsetEngineLeavesALateralTorqueThatTheOtherGimbalCanHold()
    {
        var craft = new AttitudeCraft();
        // Only engine 0 (at +1 m in Y) burns: its thrust along +X turns the craft about Z.
        (double lateral, double held) = KsaThrustMoment.LateralAgainstGimbals(craft.Vehicle, new[] { craft.Engines[0] });
        Assert.Equal(100_000 * 1.0, lateral, 0);
        Assert.True(held > 0 && double.IsFinite(held));
        // Both engines: the torques cancel and nothing needs holding.
        (double none, double free) = KsaThrustMoment.LateralAgainstGimbals(craft.Vehicle, craft.Engines);
        Assert.Equal(0, none);
        Assert.Equal(double.PositiveInfinity, free);
    }

    [Theory]
    [InlineData(0.5)]
    [InlineData(Math.PI)]
    public void AxisAngleOfARotationAboutZ(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        So3AxisAngle.FromBasisColumns(c, s, 0, -s, c, 0, 0, 0, 1, out double ex, out double ey, out double ez);
        Assert.Equal(0, ex, 9);
        Assert.Equal(0, ey, 9);
        Assert.Equal(angle, Math.Abs(ez), 9);
    }
}
