/*
 * Lists the outcomes a coast-to-impact projection can report.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

public enum ImpactStatus
{
    Impact = 0,
    NoImpactWithinHorizon = 1,
    StepLimit = 2,
    StartedBelowSurface = 3,
    Invalid = 4,
}
