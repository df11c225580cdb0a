/*
 * Checks which keyframe animations KsaLandingLegs treats as landing legs and how KsaParachutes
 * arms chutes, on a small craft that Craft builds. Each theory case changes one property of the
 * leg part, such as its name, tag, action, extension or chute. It then checks that Count, the
 * stowed count and a first DeployAll agree. A second DeployAll must find nothing left.
 */
using AdvancedFlightComputer.Features.Guidance;
using KSA;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>Which animations count as landing legs, and which chutes are armed.</summary>
public class LandingHardwareTests
{
    /// <summary>
    /// Builds a probe root with one attached part that carries the animation, and optionally a
    /// chute. It returns the animation too, so its TimeGoal can be read after deploying.
    /// </summary>
    private static (Vehicle Vehicle, KeyframeAnimationModule Anim) Craft(string partId, string animId, bool deployAction = true,
        bool extension = false, bool chute = false, bool tagged = false)
    {
        var root = new Part("probe", 50);
        var part = new Part(partId, 20) { Template = new PartTemplate(partId) { EditorTags = tagged ? [new EditorTag("Landing")] : [] } };
        root.Attach(part);
        // The 1.5 length here is the TimeGoal a deployed leg must reach.
        var anim = part.Add(new KeyframeAnimationModule(animId, 1.5f, deployAction) { Extension = extension ? new object() : null });
        if (chute) part.Add(new Parachute());
        return (new Vehicle("V", new Celestial("B", 1e20, 1e5, 0), new PartTree(root)), anim);
    }

    [Theory]
    [InlineData("strut", "LandingLeg", true, false, false, false, true)]     // named by its animation
    [InlineData("landingleg-small", "anim", true, false, false, false, true)] // named by its part, any case
    [InlineData("strut", "anim", true, false, false, true, true)]            // the Landing tag
    [InlineData("strut", "anim", true, false, false, false, false)]          // neither
    [InlineData("strut", "LandingLeg", false, false, false, false, false)]   // no Deploy/Retract action
    [InlineData("strut", "LandingLeg", true, true, false, false, false)]     // driven by an extension
    [InlineData("strut", "LandingLeg", true, false, true, false, false)]     // a chute's cover
    public void LegsAreTheDeployAnimationsOfLegParts_AndDeployOnce(string partId, string animId, bool action, bool extension,
        bool chute, bool tagged, bool leg)
    {
        var (vehicle, anim) = Craft(partId, animId, action, extension, chute, tagged);
        Assert.Equal(leg ? 1 : 0, KsaLandingLegs.Count(vehicle, out int stowed));
        Assert.Equal(leg ? 1 : 0, stowed);
        Assert.Equal(leg ? 1 : 0, KsaLandingLegs.DeployAll(vehicle));
        // Deploying again returns zero, so a leg is counted only while it is still stowed.
        Assert.Equal(0, KsaLandingLegs.DeployAll(vehicle));
        Assert.Equal(leg ? 1.5f : 0f, anim.TimeGoal);
    }

    [Fact]
    public void ChutesArmOnceFromTheirFittedState()
    {
        var (vehicle, _) = Craft("chute", "cover", chute: true);
        // This adds a second chute, fitted with IsEnabled false, on the root. With two chutes
        // aboard, Count and the first ArmAll each report one.
        var off = vehicle.Parts.Root.Add(new Parachute { IsEnabled = false });
        Assert.Equal(1, KsaParachutes.Count(vehicle));
        Assert.Equal(1, KsaParachutes.ArmAll(vehicle));
        Assert.Equal(0, KsaParachutes.ArmAll(vehicle));
        Assert.Equal(ChuteState.Deployed, off.State);
        // Arming a chute does not count as an open chute.
        Assert.False(KsaParachutes.AnyOpen(vehicle));
    }
}
