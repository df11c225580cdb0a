/*
 * Answers two ground questions for a direction fixed to the parent body: the height a descending
 * vehicle will meet, and whether that spot is open water. Both read terrain only when the body is
 * a Celestial. SeaLevel maps a missing or non-finite ocean to negative infinity, so the sea drops
 * out of a max or a comparison.
 */
using KSA.Rendering.Water.Data;

namespace AdvancedFlightComputer.Features.Guidance;

// The ground under a body-fixed direction for touchdown prediction: the celestial's terrain
// height, raised to sea level where the body has an ocean.
internal static class KsaSurfaceHeight {
    // A non-finite terrain height reads as zero.
    internal static double At(KSA.IParentBody parent, Brutal.Numerics.double3 dirCcf) {
        // A parent that is not a Celestial gives a terrain height of 0.
        var terrain = (parent as KSA.Celestial)?.GetTerrainHeightFromDirCcf(dirCcf) ?? 0d;
        if (!double.IsFinite(terrain)) {
            terrain = 0d;
        }
        // With no ocean, the max returns the terrain unchanged. With terrain at -50 and sea level
        // at 0, the result is 0.
        return Math.Max(terrain, SeaLevel(parent));
    }

    // The ocean reference level, or -inf where the body has no ocean or the level is not finite.
    internal static double SeaLevel(KSA.IParentBody parent) {
        if (parent?.GetOceanReference() is not OceanReference sea) {
            return double.NegativeInfinity;
        }
        var level = sea.Level;
        return double.IsFinite(level) ? level : double.NegativeInfinity;
    }

    // Whether the target direction is open ocean: there is a sea and the terrain sits below it.
    internal static bool IsWater(KSA.IParentBody parent, Brutal.Numerics.double3 dirCcf) {
        var sea = SeaLevel(parent);
        // No finite sea level means no water.
        if (!double.IsFinite(sea)) {
            return false;
        }
        // Unlike At, an unreadable terrain height gives NaN here, so that direction is not counted
        // as water.
        var terrain = (parent as KSA.Celestial)?.GetTerrainHeightFromDirCcf(dirCcf) ?? double.NaN;
        return double.IsFinite(terrain) && terrain < sea;
    }
}
