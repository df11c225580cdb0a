/*
 * Warn is the zero value, so a row whose ink source is never set reads as Warn rather than a
 * neutral ink.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>What sets a row's ink.</summary>
internal enum TableInk
{
    Warn,
    Danger,
    WarnDim,
    DangerDim,
    Stock,
    Afc,
    WarnOnBand,
    DangerOnBand,
    Method,
    MethodDim,

    // The roles the burn list and the landing method table mark their cells with.
    Engine,
    Rcs,
    Selected,
    Warning,
    Caution,
    Ice,
    Dim,
    Off,
    Taken,
    Void,
}
