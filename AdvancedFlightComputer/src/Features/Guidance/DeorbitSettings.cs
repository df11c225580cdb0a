/*
 * Defines deorbit guidance settings as an immutable record struct. Its single validity expression
 * must pass before the settings are used.
 */
using AdvancedFlightComputer.Guidance.Conic;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Settings for deorbit guidance.
/// </summary>
/// <param name="Latitude">Target latitude (deg)</param>
/// <param name="Longitude">Target longitude (deg)</param>
/// <param name="BrakingAltitude">Braking burn target average altitude above ground (metres)</param>
/// <param name="GateAltitude">Last-chance abort gate above ground (metres)</param>
/// <param name="GateUprange">Predicted abort position upstream of the touchdown along the arrival heading (metres)</param>
/// <param name="SinkRate">Sink-rate limit (metres/second)</param>
/// <param name="DownrangeFactor">How much to overshoot the ballistic descent to compensate spherical rotation; 1 means no compensation.</param>
/// <param name="ArrivalDescentDeg">Fixed gate-landmark descent below the target's local horizontal (degrees), steeper than
/// the arrival refinement's floor.</param>
/// <param name="EntryPeriapsis">The approach pass's declared periapsis (m).</param>
internal readonly record struct DeorbitSettings(double Latitude, double Longitude, double BrakingAltitude, double GateAltitude, double GateUprange, double SinkRate, double DownrangeFactor, double? ArrivalDescentDeg = null, double? EntryPeriapsis = null)
{
  /// <summary>
  /// Every numeric member must be finite, and each range check has to hold. A gate altitude of NaN
  /// already fails the braking comparison, because any comparison with NaN is false. Braking 5000
  /// with gate 1000 passes, while 1000 with 1000 fails. DownrangeFactor 1.0 passes, and a null
  /// ArrivalDescentDeg skips its 0–30 degree bound.
  /// </summary>
  internal bool IsValid => double.IsFinite(this.Latitude) && Math.Abs(this.Latitude) <= 90.0 && double.IsFinite(this.Longitude) && Math.Abs(this.Longitude) <= 180.0 && double.IsFinite(this.BrakingAltitude) && this.BrakingAltitude > this.GateAltitude && double.IsFinite(this.GateAltitude) && this.GateAltitude > 0.0 && double.IsFinite(this.GateUprange) && this.GateUprange >= 0.0 && double.IsFinite(this.SinkRate) && this.SinkRate > 0.0 && double.IsFinite(this.DownrangeFactor) && this.DownrangeFactor >= 1.0 && (!this.ArrivalDescentDeg.HasValue || (double.IsFinite(this.ArrivalDescentDeg.Value) && this.ArrivalDescentDeg.Value is >= 0.0 and <= 30.0));
}
