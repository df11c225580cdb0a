/*
 * Shared checks of the deorbit planners: a burn is only planned from numbers that are all finite.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Checks shared by the deorbit and entry planners.</summary>
internal static class DeorbitPlanner
{
    /// <summary>True when every component of the vector is finite; a NaN or infinite delta-v is never planned.</summary>
    internal static bool Finite(double3 value) => double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);
}
