/*
 * Marks a step's place as done, now, next or dropped, and whether AFC, stock or pilot handles it.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum StepPlace
{
    Done,
    Now,
    Next,
    Dropped,
}

internal enum StepWho
{
    Afc,
    Stock,
    Pilot,
}
