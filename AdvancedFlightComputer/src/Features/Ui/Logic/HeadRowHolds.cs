/*
 * Names what the console's head row can hold: the situation, a failure or a message.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum HeadRowHolds
{
    Situation,
    Failure,
    Message,
}
