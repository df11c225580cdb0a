using AdvancedFlightComputer.Features.Burns;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Maneuver;

[Collection(GameHostCollection.Name)]
public class BurnPointingTests
{
    /// <summary>
    /// The next node's pointing check: a gimbal that steers needs only a burn long enough for it to
    /// settle; without one, RCS must be on and strong enough to start a turn.
    /// </summary>
    [Theory]
    [InlineData(true, true, 0.0f, 0.2, nameof(PointingWarning.ShortBurn))]
    [InlineData(true, true, 0.0f, 200.0, nameof(PointingWarning.None))]
    [InlineData(false, false, 1.0f, 200.0, nameof(PointingWarning.RcsOff))]
    [InlineData(false, true, 1.0f, 200.0, nameof(PointingWarning.None))]
    [InlineData(false, true, 0.0f, 200.0, nameof(PointingWarning.CannotTurn))]
    [InlineData(false, true, 0.00001f, 200.0, nameof(PointingWarning.StallBand))]
    public void NextNodeIsCheckedForHowTheCraftPoints(bool gimbal, bool rcsOn, float rcsAuthority, double dv, string warning)
    {
        using var host = new GameHost(loadMod: false);
        var vehicle = host.Vehicle;
        host.Orbit(300_000);
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        var fc = vehicle.FlightComputer;
        // switched off, RCS steers no axis
        var steer = gimbal ? AttitudeControlSystem.ThrustVectorControl : rcsOn ? AttitudeControlSystem.Rcs : AttitudeControlSystem.None;
        fc.ActiveControlSystem = (AttitudeControlSystem.None, steer, steer);
        fc.RCSMode = rcsOn ? RcsMode.On : RcsMode.Off;
        fc.RateBit = new float3(0.002f, 0.002f, 0.002f);
        fc.RcsTorqueAuthority = new float3(rcsAuthority, rcsAuthority, rcsAuthority);
        fc.TvcTorqueAuthorityMax = new float3(1f, 1f, 1f);
        fc.TvcNaturalFrequency = new float3(2f, 2f, 2f);
        var burn = MultiPassCommitter.QueueAddBurn(vehicle, new UniverseTime(600), new double3(dv, 0, 0), null)!;
        burn.PlannedThrottle = 1f;
        host.Frame();

        var expected = Enum.Parse<PointingWarning>(warning);
        PointingCheck check = BurnPointing.CheckNextNode(vehicle);

        Assert.Equal(expected, check.Warning);
        if (expected == PointingWarning.ShortBurn)
        {
            // the rocket equation at the booster's 100 kg/s: a fraction of a second, against the
            // gimbal's settle-limited minimum of several seconds
            double seconds = vehicle.TotalMass * (1 - Math.Exp(-dv / 2_500)) / 100;
            Assert.Equal(seconds, check.BurnSeconds, 6);
            Assert.True(check.MinimumSeconds > 1.0);
        }
    }
}
