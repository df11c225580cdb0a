/*
 * Picks the ink for an impact readout: plain, good or bad, with Plain as the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum ImpactInk
{
    Plain,
    Good,
    Bad,
}
