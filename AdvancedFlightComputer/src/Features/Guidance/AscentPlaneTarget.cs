/*
 * The plane an ascent aims for when it chases no target: inclination, node and apsides, with the
 * label the settings show as their owner. Moved here from CatchAim.cs, which stays out of the build
 * until its catch types are built.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// A positional record, so it is immutable and compares by value across all five members. Angles
/// are in degrees and the apsides in kilometres.
/// </summary>
public sealed record AscentPlaneTarget(
  double IncDeg,
  double LanDeg,
  double PeKm,
  double ApKm,
  string Label
);
