/*
 * Choices of reference for a flyby periapsis height: surface, body centre or atmosphere.
 */
namespace AdvancedFlightComputer.Features.Flyby;

/// <summary>What a flyby periapsis height is measured from.</summary>
internal enum FlybyReference
{
    Surface,
    Center,
    Atmosphere,
}
