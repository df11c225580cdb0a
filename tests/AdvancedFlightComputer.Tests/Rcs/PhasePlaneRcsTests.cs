using AdvancedFlightComputer.Features.RcsTorque;

namespace AdvancedFlightComputer.Tests.Rcs;

/// <summary>The RCS phase-plane rate law: when an axis fires, which way, and its latch.</summary>
public class PhasePlaneRcsTests
{
    private static readonly PhasePlaneRcs.Axis Axis = new(0.1, 0.001, 0.0, 0.01, 0.05, 0.1);

    [Theory]
    [InlineData(0.5, 0.0, -1)]   // far off one way at rest: fires back toward zero
    [InlineData(-0.5, 0.0, 1)]   // and the other way
    [InlineData(0.0, 0.0, 0)]    // on target at rest: coasts
    [InlineData(double.NaN, 0.0, 0)] // bad input: nothing fires
    public void FiresTowardTheTargetOnlyOutsideTheSwitchLines(double angle, double rate, int sign)
    {
        var state = PhasePlaneRcs.State.Inside;
        double change = PhasePlaneRcs.Step(in Axis, angle, rate, ref state);
        Assert.Equal(sign, Math.Sign(change));
        if (sign != 0) Assert.True(Math.Abs(change) >= Axis.RateBitRadS);
    }

    [Fact]
    public void LatchedFiringLastsUntilTheRateReachesTheTargetLine()
    {
        var state = PhasePlaneRcs.State.Inside;
        PhasePlaneRcs.Step(in Axis, 0.5, 0.0, ref state);
        Assert.Equal(PhasePlaneRcs.State.Above, state);
        // Turning back but still slower than the target line: keeps firing.
        double change = PhasePlaneRcs.Step(in Axis, 0.5, -0.001, ref state, out double raw);
        Assert.Equal(PhasePlaneRcs.State.Above, state);
        Assert.True(change < 0 && raw < 0);
        // Just past the target line: the latch lets go.
        double target = PhasePlaneRcs.TargetLine(0.5, Axis.Turnaround, Axis.RateBitRadS, Axis.AuthorityRadS2, Axis.Band, Axis.RateLimit);
        Assert.Equal(0, PhasePlaneRcs.Step(in Axis, 0.5, target - 1e-4, ref state));
        Assert.Equal(PhasePlaneRcs.State.Inside, state);
    }
}
