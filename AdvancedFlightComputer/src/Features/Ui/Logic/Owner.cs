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

    /// <summary>Stock, by the name of the stock autopilot.</summary>
    StockAuto = Stock,

    /// <summary>AfcPlansStockFlies, by its FLOWN BY words (AFC PLANS + STOCK AUTO).</summary>
    AfcPlansStockAuto = AfcPlansStockFlies,
}
