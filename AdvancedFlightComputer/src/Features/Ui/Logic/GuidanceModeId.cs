/*
 * Numbers each guidance mode explicitly from 0 to 9, so each mode keeps its integer value even if
 * members are reordered.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum GuidanceModeId
{
    AscentUpfg = 0,
    AscentGravityTurn = 1,
    Boostback = 2,
    DeorbitLand = 3,
    GfoldHere = 4,
    SixDofHere = 5,
    Hover = 6,
    EntryHere = 7,
    OrbitalEntry = 8,

    /// <summary>A mode another part registers under its own id; the commit and stop read its descriptor.</summary>
    Registered = 9,

    /// <summary>The gravity turn launch, as the LAUNCH page names it.</summary>
    GravityTurn = AscentGravityTurn,

    /// <summary>The closed-loop climb to the target orbit, as the LAUNCH page names it.</summary>
    ClimbToTarget = AscentUpfg,

    /// <summary>The engine-off glide to the landing burn (RETRO BURN).</summary>
    Glide = EntryHere,

    /// <summary>The belly-first braking entry, which starts at BELLYFLOP once past the hand-over.</summary>
    Braking = OrbitalEntry,

    /// <summary>What follows a bellyflop: the touchdown at the site.</summary>
    Bellyflop = SixDofHere,

    /// <summary>What follows an entry without a bellyflop: the flip and the touchdown from here.</summary>
    FlipLandingHere = SixDofHere,
}
