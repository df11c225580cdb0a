namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>What to do when a mode that must be in control has no usable plan.</summary>
internal enum NoPlanAction
{
    /// <summary>Feature off, disposed, inactive site, or a controller that owns its own plan.</summary>
    None,
    /// <summary>Active commitment: destroy the countdown and lift if the airbrakes have them.</summary>
    WaveOff,
    /// <summary>Uncommitted: hand the vehicle back and say so.</summary>
    ForceHandover,
}
