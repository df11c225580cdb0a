/*
 * Names the line and marker shapes a swatch can take; Line is the zero value and so the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Canvas;

internal enum SwatchKind
{
    Line, Thick, Dashed, LongDash, Dotted, Cross, Filled, Frame, Diamond, Ring, Tick, Beam,
}
