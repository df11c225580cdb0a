/*
 * Declares a single method that maps a navigation snapshot, passed by read-only reference, to a
 * raw torque demand vector.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// The seam between a torque law and the stock gimbal stage: the law as a pure function of the
/// navigation snapshot, its result not yet clamped to the available torque.
/// </summary>
public interface IGimbalTorqueLaw
{
    double3 DemandAt(in FlightComputerNavigation nav);
}
