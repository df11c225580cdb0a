/*
 * The 6-DoF guidance driver: one touchdown plan of the 6-DoF solver for one vehicle, the source a
 * 6-DoF solve job is started from and the guidance it produces (Ksa6DofSolveResult).
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The 6-DoF guidance driver of one vehicle's touchdown.</summary>
public sealed class Ksa6DofGuidance
{
}
