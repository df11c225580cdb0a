/*
 * Names three ways an RCS translation can be executed; Default is the zero value, so an unset
 * field reads as Default.
 */
namespace AdvancedFlightComputer.Features.RcsTranslation;

internal enum RcsExecutionMode
{
    Default,
    Engine,
    Rcs,
}
