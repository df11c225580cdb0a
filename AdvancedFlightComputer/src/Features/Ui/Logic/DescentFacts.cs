/*
 * Derives stop checks from descent readings: thrust over weight gives a net deceleration, which
 * turns a speed into a stopping distance compared with the altitude left. The "Now" checks need
 * both the live sink and the planned descent flagged.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// What the end of the descent is: the vessel's and the body's numbers as they were read, and the stopping
/// estimates derived from them. <see cref="Known"/> tells whether the vessel's own reads are present.
/// </summary>
internal readonly record struct DescentFacts(
    bool Known,
    double ThrustN,
    double VacuumN,
    double WeightN,
    double GravityMs2,
    double AmbientPa,
    double Floor,
    double CraftFloor,
    double TwrAtFloor,
    double TwrAtCraftMin,
    double NeedTiltDeg,
    double TiltLimitDeg,
    double DescentMs,
    double AltToGoM,
    bool NoSteering = false,

    // NaN when not read.
    double SinkMs = double.NaN,
    double HeightM = double.NaN
)
{
    /// <summary>The TWR at this altitude, above one is the precondition of any stop.</summary>
    public double TwrMax => WeightN > 0 ? ThrustN / WeightN : 0;

    /// <summary>
    /// NaN reads fail both comparisons, so an unread sink or height never counts as sinking.
    /// </summary>
    public bool Sinking => SinkMs > 1.0 && HeightM > 1.0;
    public double SinkStopM => StopFrom(SinkMs);

    public bool Descending => AltToGoM > 1.0 && DescentMs > 1.0;

    public double StopM => StopFrom(DescentMs);

    /// <summary>
    /// Returns v²/(2a); e.g. 10 m/s against 4.905 m/s² gives about 10.2 m, and below 0.01 m/s² the
    /// stop is infinite.
    /// </summary>
    private double StopFrom(double speedMs)
    {
        // Net deceleration is thrust beyond weight; e.g. TWR 1.5 at 9.81 m/s² gives 4.905 m/s².
        double decel = (TwrMax - 1.0) * GravityMs2;
        return decel > 0.01 ? speedMs * speedMs / (2.0 * decel) : double.PositiveInfinity;
    }

    /// <summary>TWR that would stop in exactly the remaining altitude, against gravity alone.</summary>
    public double TwrNeeded => AltToGoM > 0 && GravityMs2 > 0
        ? 1.0 + DescentMs * DescentMs / (2.0 * AltToGoM * GravityMs2)
        : double.PositiveInfinity;

    public bool CannotStop => Descending && StopM >= AltToGoM;
    /// <summary>
    /// Marginal stops still fit, but use over 80 percent of the altitude left.
    /// </summary>
    public bool Marginal => Descending && !CannotStop && StopM > 0.8 * AltToGoM;

    public bool CannotStopNow => Sinking && CannotStop;
    public bool MarginalNow => Sinking && Marginal;
    public bool OverPowered => Known && NeedTiltDeg >= TiltLimitDeg;

    /// <summary>The throttle floor at the tilt limit, for naming it when the engine rides down on it.</summary>
    public double FeasibleFloor => ThrustN > 0
        ? Math.Cos(TiltLimitDeg * Math.PI / 180.0) * WeightN / ThrustN
        : 0.0;
}
