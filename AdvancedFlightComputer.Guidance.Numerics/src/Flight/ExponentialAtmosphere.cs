/*
 * Implements the atmosphere as one exponential decay from the given sea-level density and
 * pressure, using a shared scale height, and cuts it to zero at a top altitude fixed in the
 * constructor. Altitudes below zero are held at sea-level values in both the plain and the Dual
 * overloads, and the Dual forms carry the chain-rule derivative that ScaleHeightAt reads. The
 * sound speed is fixed once as sqrt(γP₀/ρ₀). The density inverse is solved in closed form instead
 * of by the base class's bisection.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// The exponential atmosphere: density and pressure fall together as
/// <c>ρ(h) = ρ₀ exp(-h/H)</c> with one scale height. The sound speed is constant
/// across the column, so the Mach number of a speed does not depend on altitude.
/// </summary>
public sealed class ExponentialAtmosphere : AtmosphereModel
{
    private readonly double _seaLevelDensity, _seaLevelPressure;
    private readonly double _topAltitude, _speedOfSound;

    public override double SeaLevelDensity => _seaLevelDensity;
    public override double SeaLevelPressure => _seaLevelPressure;
    /// <summary>
    /// Within this class, Gamma only feeds the sound speed.
    /// </summary>
    public double ScaleHeight { get; }
    public double Gamma { get; }
    public override double TopAltitude => _topAltitude;
    public override double SpeedOfSound => _speedOfSound;

    /// <summary>The standard exponential Earth atmosphere, 1.225 kg/m³ / 101325 Pa, H = 8 km.</summary>
    public static ExponentialAtmosphere Earth => new(1.225, 101325.0, 8000.0);

    /// <summary>
    /// Each argument must be finite and positive; the !(x &gt; 0) form rejects NaN as well.
    /// </summary>
    public ExponentialAtmosphere(double seaLevelDensity, double seaLevelPressure,
        double scaleHeight, double gamma = 1.4)
    {
        if (!(seaLevelDensity > 0) || !double.IsFinite(seaLevelDensity))
            throw new ArgumentOutOfRangeException(nameof(seaLevelDensity), seaLevelDensity,
                "Sea-level density must be finite and positive.");
        if (!(seaLevelPressure > 0) || !double.IsFinite(seaLevelPressure))
            throw new ArgumentOutOfRangeException(nameof(seaLevelPressure), seaLevelPressure,
                "Sea-level pressure must be finite and positive.");
        if (!(scaleHeight > 0) || !double.IsFinite(scaleHeight))
            throw new ArgumentOutOfRangeException(nameof(scaleHeight), scaleHeight,
                "Scale height must be finite and positive.");
        if (!(gamma > 0) || !double.IsFinite(gamma))
            throw new ArgumentOutOfRangeException(nameof(gamma), gamma, "Gamma must be finite and positive.");
        _seaLevelDensity = seaLevelDensity;
        _seaLevelPressure = seaLevelPressure;
        ScaleHeight = scaleHeight;
        // For Earth, the density floor sets the top: 8000·ln(1.225/1e-9) ≈ 167.4 km, against about
        // 165.9 km from the pressure floor. Taking the larger of the two means the column ends
        // only when both have dropped below their floors.
        Gamma = gamma;
        // The top of the column is where both the density and the pressure have
        // fallen below their floors.
        _topAltitude = Math.Max(-scaleHeight * Math.Log(MinDensity / seaLevelDensity),
            -scaleHeight * Math.Log(MinPressure / seaLevelPressure));
        // For Earth this gives sqrt(1.4·101325/1.225) ≈ 340.3 m/s at every altitude.
        _speedOfSound = Math.Sqrt(gamma * seaLevelPressure / seaLevelDensity);
    }

    /// <summary>
    /// Negative altitudes are clamped to zero, so the value there is the sea-level density. At the
    /// top the density steps from about MinDensity to exactly zero.
    /// </summary>
    public override double Density(double altitude) =>
        altitude >= _topAltitude ? 0
        : _seaLevelDensity * Math.Exp(-Math.Max(altitude, 0.0) / ScaleHeight);

    /// <summary>
    /// Pressure uses the same scale height, so P/ρ stays constant through the column, which is what
    /// makes a single sound speed consistent.
    /// </summary>
    public override double Pressure(double altitude) =>
        altitude >= _topAltitude ? 0
        : _seaLevelPressure * Math.Exp(-Math.Max(altitude, 0.0) / ScaleHeight);

    public override Dual Density(Dual altitude)
    {
        // Above the top, both value and slope are zero, which ScaleHeightAt turns into infinity.
        if (altitude.V >= _topAltitude) return new Dual(0.0, 0.0);
        // At or below sea level the exponential is capped at sea level, so the
        // derivative there is zero rather than the positive exponential tail.
        if (altitude.V <= 0) return new Dual(_seaLevelDensity, 0.0);
        // The exponent's derivative is −h′/H, and Exp carries it forward, so the result is ρ′ =
        // −ρ·h′/H.
        Dual e = Dual.Exp(new Dual(-altitude.V / ScaleHeight, -altitude.D / ScaleHeight));
        return _seaLevelDensity * e;
    }

    public override Dual Pressure(Dual altitude)
    {
        if (altitude.V >= _topAltitude) return new Dual(0.0, 0.0);
        // This matches the Density overload: held flat at and below sea level, with zero slope.
        if (altitude.V <= 0) return new Dual(_seaLevelPressure, 0.0);
        Dual e = Dual.Exp(new Dual(-altitude.V / ScaleHeight, -altitude.D / ScaleHeight));
        return _seaLevelPressure * e;
    }

    /// <summary>
    /// This inverts ρ₀·exp(−h/H) exactly. For Earth, a density of 1.225/e gives 8000·ln(e) = 8000
    /// m.
    /// </summary>
    public override double AltitudeAtDensity(double density)
    {
        if (!(density < _seaLevelDensity)) return 0;       // NaN lands here on both counts
        // Zero and negative densities have no altitude inside the column, so they map to the top.
        if (!(density > 0)) return _topAltitude;
        // Capped rather than allowed to run past the column: an altitude past it
        // would only give a density the model carries as zero.
        return Math.Min(ScaleHeight * Math.Log(_seaLevelDensity / density), _topAltitude);
    }

    /// <summary>
    /// ScaleHeight and TopAltitude are stored in metres and shown in kilometres.
    /// </summary>
    public override string ToString() =>
        $"rho0={SeaLevelDensity:G4} kg/m^3, P0={SeaLevelPressure:G6} Pa, " +
        $"H={ScaleHeight / 1000.0:F2} km, top={TopAltitude / 1000.0:F1} km, " +
        $"a={SpeedOfSound:F1} m/s";
}
