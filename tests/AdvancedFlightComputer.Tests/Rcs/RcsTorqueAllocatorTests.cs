using AdvancedFlightComputer.Features.RcsTorque;

namespace AdvancedFlightComputer.Tests.Rcs;

/// <summary>The torque allocator's LP: the demanded torque at the least flow, shortfall when it cannot be met.</summary>
public class RcsTorqueAllocatorTests
{
    // Disk 0: +1 N·m at 0.1 kg/s; disk 1: -1 N·m at 0.1 kg/s; disk 2: +2 N·m at 0.5 kg/s (dearer per N·m).
    private static RcsTorqueAllocator Disks()
    {
        var a = new RcsTorqueAllocator(3);
        a.Torque[0] = 1; a.Flow[0] = 0.1;
        a.Torque[3] = -1; a.Flow[1] = 0.1;
        a.Torque[6] = 2; a.Flow[2] = 0.5;
        return a;
    }

    [Theory]
    [InlineData(1.0, 1.0, 0.0, 0.0, 0.0)]   // the cheap disk alone
    [InlineData(1.5, 1.0, 0.0, 0.25, 0.0)]  // the cheap disk full, the dear one tops up
    [InlineData(-0.5, 0.0, 0.5, 0.0, 0.0)]  // the other way
    [InlineData(10.0, 1.0, 0.0, 1.0, 7.0)]  // more than all of them: the rest is shortfall
    public void DemandMetAtLeastFlow(double demand, double d0, double d1, double d2, double shortfall)
    {
        var a = Disks();
        double[] duty = new double[3];
        RcsTorqueAllocator.Result r = a.Allocate(demand, 0, 0, ReadOnlySpan<double>.Empty, duty);
        Assert.True(r.Solved);
        Assert.Equal(d0, duty[0], 1e-6);
        Assert.Equal(d1, duty[1], 1e-6);
        Assert.Equal(d2, duty[2], 1e-6);
        Assert.Equal(shortfall, r.ShortfallNm, 1e-6);
    }
}
