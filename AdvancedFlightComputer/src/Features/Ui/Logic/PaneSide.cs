/*
 * Names a pane side, Picture or Inputs; Picture is the zero value and so the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum PaneSide
{
    Picture,
    Inputs,
}
