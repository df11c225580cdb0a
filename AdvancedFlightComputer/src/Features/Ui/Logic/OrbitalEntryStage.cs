/*
 * Lists orbital entry stages from Requested to Bellyflop; Requested is the zero value and so the
 * default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum OrbitalEntryStage
{
    Requested,
    Sweeping,
    Entry,
    Holding,
    Bellyflop,
}
