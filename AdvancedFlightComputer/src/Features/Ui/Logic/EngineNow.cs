/*
 * Says whether the engine is Off, On or left to StockAuto; Off is the zero value and so the
 * default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum EngineNow
{
    Off,
    On,
    StockAuto,
}
