/*
 * None is the zero value, so an unset owner reads as no subsystem driving the engine.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>Which subsystem is driving the engine this frame.</summary>
internal enum Owner
{
    None,
    Player,
    Afc,
    Stock,
    AfcPlansStockFlies,
    Settings,
    StockThenAfc,
}
