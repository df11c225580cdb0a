using AdvancedFlightComputer.Features.RcsTorque;

namespace AdvancedFlightComputer.Tests.Rcs;

/// <summary>The pulser's plain duties: valve end times from duty balances over the pulser's grid.</summary>
public class RcsPulseSchedulerTests
{
    [Fact]
    public void ThePairedValvesOfOneCommandOpenOnTheSamePass()
    {
        // Two jets that hold a yaw together at 0.41 and 0.39 duty (a touch of roll asked), minimum pulse 0.04 s:
        // the one whose balance falls just short of the minimum opens with its pair, not a pass later on its own.
        double[] duty = [0.41, 0.39], min = [0.04, 0.04], end = new double[2], owed = new double[2], inForce = new double[2], on = new double[2];
        for (int pass = 0; pass < 10; pass++)
        {
            double now = 0.1 * pass;
            RcsPulseScheduler.Elapse(now - 0.1, now, end, 1, 2, on, 0, inForce, owed);
            RcsPulseScheduler.PlanDuty(now, 0.1, duty, min, end, owed, inForce, 0.1);
            Assert.Equal(end[0] > now, end[1] > now);
        }
        Assert.InRange(on[1] / on[0], 0.9, 1.0);
    }
}
