/*
 * Classifies the craft's flight situation, with a coarser seed phase alongside it; both default to
 * Unknown, their zero value.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum CraftSituation
{
    Unknown,
    Ground,
    Orbit,
    CoastingUp,
    FallingAir,
    FallingNoAir,
    Escaping,
}
