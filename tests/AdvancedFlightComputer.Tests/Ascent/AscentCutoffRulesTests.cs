using AdvancedFlightComputer.Features.Guidance.Upfg;

namespace AdvancedFlightComputer.Tests.Ascent;

public sealed class AscentCutoffRulesTests
{
    private const double Mu = 9.81e12, Radius = 1e6, R = Radius + 200_000;

    [Theory]
    [InlineData(0.0, 0.8, false, 2850.0, 20.0, 0.0, true)]      // no burn time left: cut
    [InlineData(10.0, double.NaN, false, 2850.0, 20.0, 0.0, false)] // no base throttle: idle, no cut
    [InlineData(2.0, 1.0, true, 2860.0, 20.0, 0.0, true)]      // target energy reached in the gate: cut
    [InlineData(2.0, 1.0, true, 2850.0, 200.0, 0.4605223, false)] // one step would overshoot: scaled
    [InlineData(0.05, 0.8, false, 2850.0, 20.0, 0.4, false)]   // under one step left: its share
    [InlineData(10.0, 0.05, false, 2850.0, 20.0, 0.1, false)]  // far out: the base, raised to the floor
    public void TerminalThrottleFollowsTheBurnLeftAndTheTargetEnergy(double remaining, double baseThrottle, bool hasOrbit,
        double speed, double accel, double throttle, bool cut)
    {
        double got = AscentTerminalCutoff.Evaluate(remaining, 0.1, 0.1, baseThrottle, hasOrbit, Mu, Radius, 200, 200,
            R, speed, speed, accel, out bool cutNow);

        Assert.Equal(cut, cutNow);
        Assert.Equal(throttle, got, 3);
    }

    [Theory]
    [InlineData(200.0, 200.0, 5000.0, true)]   // unbound already
    [InlineData(200.0, 200.0, 2850.0, false)]  // bound, short of the overrun energy
    [InlineData(-990.0, -990.0, 3800.0, true)] // a target deep in the well, overrun by the craft
    public void EscapeGuardCutsOnlyAnUnboundOrOverrunCraft(double peKm, double apKm, double speed, bool expected)
    {
        Assert.Equal(expected, AscentEscapeGuard.ShouldCutForEscape(Radius, peKm, apKm, Mu, R, speed * speed, out _, out _));
    }
}
