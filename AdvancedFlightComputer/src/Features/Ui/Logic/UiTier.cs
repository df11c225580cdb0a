/*
 * Lists UI tiers Player, Expert, Tuning and Diagnostics; Player is the zero value and so the
 * default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum UiTier
{
    Player,
    Expert,
    Tuning,
    Diagnostics,
}
