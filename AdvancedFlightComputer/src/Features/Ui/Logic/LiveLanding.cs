/*
 * Names which landing guidance is live, with None as the zero value when none is.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum LiveLanding
{
    None,
    Boostback,
    Entry,
    Touchdown,
    Gfold,
    Hover,
}
