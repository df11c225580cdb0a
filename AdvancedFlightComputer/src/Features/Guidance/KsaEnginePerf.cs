/*
 * What the game's rocket models say about an engine's thrust, read for the guidance planners.
 */
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Engine performance facts read from the game's rocket modules.</summary>
internal static class KsaEnginePerf
{
    /// <summary>
    /// True when the rocket's thrust follows the throttle: a liquid engine whose minimum throttle
    /// lies below full. A solid motor, or an engine pinned at full throttle, burns at its rate
    /// whatever the throttle asks.
    /// </summary>
    internal static bool FollowsThrottle(Rocket rocket) =>
        rocket is not SolidRocket && rocket.MinimumThrottle < 1f;
}
