/*
 * Grades a slope as Fits, TipsOver or CannotStand, with Unknown as the zero value and default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum SlopeVerdict
{
    Unknown,
    Fits,
    TipsOver,
    CannotStand,
}
