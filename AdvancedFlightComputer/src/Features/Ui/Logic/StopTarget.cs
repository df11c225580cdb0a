/*
 * Names what a stop request targets; None is the zero value and so the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum StopTarget
{
    None,
    SixDof,
    Landing,
    Hover,
    Boostback,
    Ascent,
    LaunchArmed,
    Rcs,
    MultiPass,
    StockAuto,
    Registered,
}
