/*
 * Finds a vehicle's landing legs among its keyframe-animation modules, reports how many there are
 * and how many are still stowed, commands them all to deploy and gives the longest stroke time.
 * IsLeg is the shared filter every other method applies first. DeployCommanded reads only the
 * commanded goal, so a leg counts as deployed as soon as it is commanded, even while it is still
 * moving.
 */
namespace AdvancedFlightComputer.Features.Guidance;

// The stock landing legs are keyframe-animation modules (the interior craft editor's Deploy/Retract
// action), not game actions: there is no action holder to fire. `TimeGoal` is the commanded state,
// so deploying sets it to the animation's full duration and retracting back to zero. No animation
// state is ticked by hand; the game's vehicle processor advances the models.
internal static class KsaLandingLegs {
    // A leg carries the built-in Landing tag or has a template id containing 'LandingLeg'.
    private static readonly KSA.EditorTag LandingTag = new("Landing");

    // A TimeGoal at the full duration, within this tolerance, counts as commanded deployed.
    private const float DeployedToleranceS = 0.001f;

    /// <summary>
    /// Rejects animations without the Deploy/Retract action, animations with an Extension, and
    /// animations with no positive Duration before looking at the part at all.
    /// </summary>
    public static bool IsLeg(KSA.KeyframeAnimationModule anim) {
        if (anim == null || !anim.ShowDeployRetract || anim.Extension != null || anim.Shared == null || anim.Shared.Duration <= 0) {
            return false;
        }
        var part = anim.Parent;
        var hierarchyRoot = part?.FullPart;
        // A part carrying a parachute may have the same Deploy/Retract keyframe animation as a leg.
        // Recovery chutes open through their own arm path, so they are never treated as legs.
        if (hierarchyRoot == null || hierarchyRoot.SubtreeModules.Get<KSA.Parachute>().Length > 0) {
            return false;
        }
        // Either the animated part or its full part may carry the tag or the name. NamesLeg
        // ignores case, so "landingleg" in an id also matches.
        return Tagged(part) || Tagged(hierarchyRoot) || NamesLeg(anim.TemplateId) || NamesLeg(hierarchyRoot.Template?.Id);
    }

    /// <summary>
    /// Example: with a Duration of 2.0 s, any TimeGoal of at least 1.999 counts as commanded
    /// deployed.
    /// </summary>
    public static bool DeployCommanded(KSA.KeyframeAnimationModule anim) =>
        anim.TimeGoal >= anim.Shared.Duration - DeployedToleranceS;

    public static int Count(KSA.Vehicle? vehicle) => Count(vehicle, out _);

    /// <summary>
    /// Returns the number of legs, and stowed counts those not yet commanded deployed. Both are 0
    /// when the vehicle or its parts are null.
    /// </summary>
    public static int Count(KSA.Vehicle? vehicle, out int stowed) {
        stowed = 0;
        var parts = vehicle?.Parts;
        if (parts == null) {
            return 0;
        }
        var count = 0;
        foreach (var anim in parts.Modules.Get<KSA.KeyframeAnimationModule>()) {
            if (!IsLeg(anim)) {
                continue;
            }
            count++;
            if (!DeployCommanded(anim)) {
                stowed++;
            }
        }
        return count;
    }

    public static int DeployAll(KSA.Vehicle? vehicle) {
        var parts = vehicle?.Parts;
        if (parts == null) {
            return 0;
        }
        var count = 0;
        foreach (var anim in parts.Modules.Get<KSA.KeyframeAnimationModule>()) {
            // Legs already commanded are skipped, so the return value counts only newly commanded
            // legs, and a second call returns 0.
            if (!IsLeg(anim) || DeployCommanded(anim)) {
                continue;
            }
            anim.TimeGoal = anim.Shared.Duration;
            count++;
        }
        return count;
    }

    // How long the slowest leg needs to reach the commanded position, so a
    // caller can wait out the stroke before building a touchdown model on the fully deployed attitude.
    public static double DeploySeconds(KSA.Vehicle? vehicle) {
        var parts = vehicle?.Parts;
        if (parts == null) {
            return 0;
        }
        var seconds = 0d;
        foreach (var anim in parts.Modules.Get<KSA.KeyframeAnimationModule>()) {
            if (IsLeg(anim)) {
                // Takes the largest full Duration, not the time left from each leg's current
                // position. The result is 0 when the vehicle has no legs.
                seconds = Math.Max(seconds, anim.Shared.Duration);
            }
        }
        return seconds;
    }

    private static bool Tagged(KSA.Part? part) => part?.Template != null && part.Template.HasEditorTag(LandingTag);

    private static bool NamesLeg(string? id) => id != null && id.Contains("LandingLeg", StringComparison.OrdinalIgnoreCase);
}
