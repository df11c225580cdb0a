/*
 * Names why pointing may be limited, with None as the zero value for no warning.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum PointingWarning
{
    None,
    RcsOff,
    NoRcs,
    CannotTurn,
    StallBand,
    ShortBurn,
}
