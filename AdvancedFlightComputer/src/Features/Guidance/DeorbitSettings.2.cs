/*
 * Holds a deorbit target and its approach parameters as one immutable value, with a single check
 * guidance can run before using them.
 */
namespace AdvancedFlightComputer.Features.Guidance
{
    internal readonly record struct DeorbitSettings(
        double Latitude,
        double Longitude,
        double BrakingAltitude,
        double GateAltitude,
        double GateUprange,
        double SinkRate,
        double DownrangeFactor,
        double? ArrivalDescentDeg = null)
    {
        /// <summary>
        /// Every value must be finite, latitude within ±90, longitude within ±180, braking above a
        /// positive gate altitude, sink rate positive and downrange factor at least 1. A null
        /// descent angle passes; otherwise it must be 0 to 30.
        /// </summary>
        internal bool IsValid =>
            double.IsFinite(Latitude) && Math.Abs(Latitude) <= 90d &&
            double.IsFinite(Longitude) && Math.Abs(Longitude) <= 180d &&
            double.IsFinite(BrakingAltitude) && BrakingAltitude > GateAltitude &&
            double.IsFinite(GateAltitude) && GateAltitude > 0d &&
            double.IsFinite(GateUprange) && GateUprange >= 0d &&
            double.IsFinite(SinkRate) && SinkRate > 0d &&
            double.IsFinite(DownrangeFactor) && DownrangeFactor >= 1d &&
            (!ArrivalDescentDeg.HasValue || (double.IsFinite(ArrivalDescentDeg.Value) && ArrivalDescentDeg.Value >= 0d && ArrivalDescentDeg.Value <= 30d));
    }
}
