/*
 * Chooses whether circularization happens at apoapsis or periapsis; Apoapsis is the zero value and
 * so the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum CircularizeAt
{
    Apoapsis,
    Periapsis,
}
