/*
 * Lists five impact statuses; Impact is first, so it is the default.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

public enum ImpactStatus
{
    Impact,
    NoImpactWithinHorizon,
    StepLimit,
    StartedBelowSurface,
    Invalid,
}
