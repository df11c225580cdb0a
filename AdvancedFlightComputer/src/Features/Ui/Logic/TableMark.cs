
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// A small symbol with a colour, beside a cell whose value it qualifies.
/// </summary>
internal readonly record struct TableMark(int Row, int Column, TableInk Ink);

/// <summary>
/// One cell painted as a block of colour rather than as words, with an optional second colour.
/// </summary>
internal readonly record struct CellSwatch(int Row, int Column, Rgb8 Hue, Rgb8? Second = null);
