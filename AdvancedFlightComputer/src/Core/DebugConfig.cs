/*
 * Static switches for debug surfaces. Each bool starts false, so every surface stays off unless it
 * is set before its service is built.
 */
namespace AdvancedFlightComputer.Core;

/// <summary>
/// Launch-time mutable defaults for the debug surfaces. AFC reads them once when its services are
/// built; changing a value later, intentionally or by accident, has no effect until that service is
/// rebuilt for the next load.
/// </summary>
internal static class DebugConfig
{
    public static bool HyperbolicTargets;
    public static bool ManeuverTools;
    public static bool MultiPass;
    public static bool RcsTranslation;
    public static bool Flyby;
    public static bool AutoStage;
    public static bool AutoRemove;
    public static bool Guidance;
    /// <summary>Always-visible info-bar timing readout: average milliseconds per tick<c> / tick rate</c>.</summary>
    public static bool Performance;
}
