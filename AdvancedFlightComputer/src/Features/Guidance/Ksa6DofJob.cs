using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// The network's only frame operations. A job crosses the link carrying its own frame and velocity
/// so the remote read is provably internally consistent; the law never transforms a reading.
/// </summary>
public enum Ksa6DofJob { InitCold, Update, StepCold, Rebuild, Track, Probe, IgnitionSearch }
