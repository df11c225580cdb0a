/*
 * Numbers each guidance mode explicitly from 0 to 8, so each mode keeps its integer value even if
 * members are reordered.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum GuidanceModeId
{
    AscentUpfg = 0,
    AscentGravityTurn = 1,
    Boostback = 2,
    DeorbitLand = 3,
    GfoldHere = 4,
    SixDofHere = 5,
    Hover = 6,
    EntryHere = 7,
    OrbitalEntry = 8,
}
