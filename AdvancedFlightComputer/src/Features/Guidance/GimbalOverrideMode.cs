namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>TVC thrust/gimbal allocation above the decoupled guidance law.</summary>
public enum GimbalOverrideMode
{
    /// <summary>No allocation: AFC leaves the gimbals (and throttle) where they are.</summary>
    Off = 0,
    /// <summary>Per-engine angle from moment arms, thrust held by pairing: no solve, lateral bias accepted.</summary>
    Direct = 1,
    /// <summary>Least-squares moment angle plus tilted-axis thrust axis: no bias (debug).</summary>
    Lsq = 3,
}
