/*
 * Picks which launch window row is shown, with None as the zero value and default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum LaunchWindowRow
{
    None,
    NodeChoice,
    Countdown,
    NoCrossing,
}
