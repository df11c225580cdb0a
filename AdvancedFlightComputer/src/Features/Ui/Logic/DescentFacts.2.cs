using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// What the throttle gate needs to know about a descent: what the craft can produce, what it
/// weighs, the floor and tilt figures taken for it, and how fast and how far it still has to go.
/// From these it tells whether the craft can stop within the height left, only just can, or
/// cannot.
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
    bool NoGimbal = false,
    double SinkMs = double.NaN,
    double HeightM = double.NaN)
{
    /// <summary>The thrust as a multiple of the craft's weight, or zero when there is no weight.</summary>
    public double TwrMax => WeightN > 0 ? ThrustN / WeightN : 0;

    /// <summary>Whether a sink of more than 1 m/s is measured with more than 1 m of height left; an unmeasured (NaN) sink or height never counts.</summary>
    public bool Sinking => SinkMs > 1 && HeightM > 1;

    /// <summary>How far the thrust this craft has can take away a sink of <see cref="SinkMs"/>, or infinite when it cannot come to a stop at all.</summary>
    public double SinkStopM => StopFrom(SinkMs);

    /// <summary>Whether a descent is being flown at all: more than a metre left to go at more than a metre per second.</summary>
    public bool Descending => AltToGoM > 1 && DescentMs > 1;

    /// <summary>How far the thrust this craft has can stop it from where it is, or infinite when it cannot stop at all.</summary>
    public double StopM => StopFrom(DescentMs);

    private double StopFrom(double speedMs)
    {
        var accelMax = (TwrMax - 1) * GravityMs2;
        return accelMax > 0.01 ? speedMs * speedMs / (2 * accelMax) : double.PositiveInfinity;
    }

    /// <summary>The thrust-to-weight that stops this descent inside what is left of it.</summary>
    public double TwrNeeded =>
        AltToGoM > 0 && GravityMs2 > 0
            ? 1 + DescentMs * DescentMs / (2 * AltToGoM * GravityMs2)
            : double.PositiveInfinity;

    /// <summary>Descending, and the distance needed to stop reaches or passes the height left.</summary>
    public bool CannotStop => Descending && StopM >= AltToGoM;

    /// <summary>Inside reach, but more than four fifths of what there is left: the stop is flown and the ground is what decides it.</summary>
    public bool Marginal => Descending && !CannotStop && StopM > 0.8 * AltToGoM;

    /// <summary><see cref="CannotStop"/> while a sink is measured.</summary>
    public bool CannotStopNow => Sinking && CannotStop;

    /// <summary><see cref="Marginal"/> while a sink is measured.</summary>
    public bool MarginalNow => Sinking && Marginal;

    /// <summary>The capture needs at least as much tilt as its own limit allows.</summary>
    public bool OverPowered => Known && NeedTiltDeg >= TiltLimitDeg;

    /// <summary>
    /// The weight over the thrust, scaled by the cosine of the tilt limit, or zero when there is
    /// no thrust.
    /// </summary>
    public double FeasibleFloor => ThrustN > 0 ? Math.Cos(TiltLimitDeg * Math.PI / 180) * WeightN / ThrustN : 0;
}
