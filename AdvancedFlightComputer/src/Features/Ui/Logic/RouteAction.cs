/*
 * Chooses between Pass and Route; Pass is the zero value and so the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum RouteAction
{
    Pass,
    Route,
}
