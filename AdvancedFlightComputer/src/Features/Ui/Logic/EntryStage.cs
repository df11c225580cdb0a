/*
 * Lists entry stages Requested, Glide and Burn; Requested is the zero value, so a fresh status
 * starts there.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum EntryStage
{
    Requested,
    Glide,
    Burn,
}
