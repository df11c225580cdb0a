/*
 * Chooses the ascent guidance, CatsUpfg or a gravity turn; CatsUpfg is the zero value and so the
 * default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum AscentChoice
{
    CatsUpfg,
    GravityTurn,
}
