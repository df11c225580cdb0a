/*
 * Lists the goal kinds a finite burn can target, from keeping the same orbit to changing the
 * period.
 */
namespace AdvancedFlightComputer.Core;

/// <summary>What a finite burn is meant to achieve.</summary>
internal enum FiniteBurnGoalKind
{
    SameOrbit,
    Circular,
    Plane,
    Transfer,
    Apsis,
    Period,
}
