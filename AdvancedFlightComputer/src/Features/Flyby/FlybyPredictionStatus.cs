/*
 * Five failure outcomes of a flyby prediction, plus Available, the only success value.
 */
namespace AdvancedFlightComputer.Features.Flyby;

/// <summary>Outcome of a flyby prediction.</summary>
internal enum FlybyPredictionStatus
{
    NoDeparture,
    NoCoveringPatch,
    PropagationFailed,
    NoEncounter,
    InvalidPeriapsis,
    Available,
}
