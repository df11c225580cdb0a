/*
 * Names who owns the primary attitude command in a frame. None is the zero default, meaning no
 * claim.
 */
namespace AdvancedFlightComputer.Core;

/// <summary>Owner of the primary commanded attitude this frame.</summary>
internal enum ControlClaimant
{
    /// <summary>Neither RCS translation nor the guidance law claims the primary attitude.</summary>
    None,
    RcsTranslation,
    Guidance,
    /// <summary>Stock <c>DoAutopilotControl</c> owns the command this step: authority off with no claimant.</summary>
    HandFlying,
}
