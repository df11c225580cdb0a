/*
 * Four passing sides for a flyby: inner, outer, north and south.
 */
namespace AdvancedFlightComputer.Features.Flyby;

/// <summary>Which side of the body the flyby passes.</summary>
internal enum FlybySide
{
    Inner,
    Outer,
    North,
    South,
}
