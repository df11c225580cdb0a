/*
 * Lists the toggle keys for auto-staging; Enabled is the only key.
 */
namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Toggle keys of the auto-staging feature.</summary>
public enum AfcAutoStageToggle
{
    Enabled,
}
