/*
 * An exponential atmosphere with one scale height for both density and pressure. The constructor
 * checks its inputs and derives the cutoff altitude and the sea-level speed of sound once. The
 * scalar and Dual evaluations share the same cutoff and the same clamp at sea level.
 * AltitudeAtDensity inverts the density law in closed form instead of using the base class's
 * bisection.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// ρ(h) = ρ₀·exp(−max(h,0)/H) and p(h) = p₀·exp(−max(h,0)/H), with a hard
/// cutoff at the altitude where both ρ and p have dropped below the model's
/// floors. Below sea level the profile stays flat at its sea-level values.
/// </summary>
public sealed class ExponentialAtmosphere : AtmosphereModel
{
    private readonly double _seaLevelDensity, _seaLevelPressure, _topAltitude, _speedOfSound;

    public double ScaleHeight { get; }
    public double Gamma { get; }
    public override double SeaLevelDensity => _seaLevelDensity;
    public override double SeaLevelPressure => _seaLevelPressure;
    public override double TopAltitude => _topAltitude;
    public override double SpeedOfSound => _speedOfSound;

    /// <summary>Standard Earth (ρ₀ = 1.225 kg/m³, p₀ = 101325 Pa, H = 8000 m).</summary>
    public static ExponentialAtmosphere Earth => new(1.225, 101325.0, 8000.0);

    public ExponentialAtmosphere(double seaLevelDensity, double seaLevelPressure,
                                 double scaleHeight, double gamma = 1.4)
    {
        // Written as !(x > 0) so that NaN is rejected along with zero and negative values.
        if (!(seaLevelDensity > 0.0) || !double.IsFinite(seaLevelDensity))
            throw new System.ArgumentOutOfRangeException(nameof(seaLevelDensity), seaLevelDensity, "Sea-level density must be finite and positive.");
        if (!(seaLevelPressure > 0.0) || !double.IsFinite(seaLevelPressure))
            throw new System.ArgumentOutOfRangeException(nameof(seaLevelPressure), seaLevelPressure, "Sea-level pressure must be finite and positive.");
        if (!(scaleHeight > 0.0) || !double.IsFinite(scaleHeight))
            throw new System.ArgumentOutOfRangeException(nameof(scaleHeight), scaleHeight, "Scale height must be finite and positive.");
        if (!(gamma > 0.0) || !double.IsFinite(gamma))
            throw new System.ArgumentOutOfRangeException(nameof(gamma), gamma, "Gamma must be finite and positive.");

        _seaLevelDensity = seaLevelDensity;
        _seaLevelPressure = seaLevelPressure;
        ScaleHeight = scaleHeight;
        Gamma = gamma;
        // Top is where the slower-falling of ρ and p reaches its floor. For Earth, density gives
        // 8000·ln(1.225/1e-9) ≈ 167.4 km and pressure gives ≈ 165.9 km, so the density figure is
        // used.
        _topAltitude = System.Math.Max(
            -scaleHeight * System.Math.Log(MinDensity / seaLevelDensity),
            -scaleHeight * System.Math.Log(MinPressure / seaLevelPressure));
        // a = √(γp₀/ρ₀). For Earth this is √(1.4·101325/1.225) ≈ 340.3 m/s.
        _speedOfSound = System.Math.Sqrt(gamma * seaLevelPressure / seaLevelDensity);
    }

    public override double Density(double altitude)
        => altitude >= _topAltitude ? 0.0
                                    : _seaLevelDensity * System.Math.Exp(-System.Math.Max(altitude, 0.0) / ScaleHeight);

    public override double Pressure(double altitude)
        => altitude >= _topAltitude ? 0.0
                                    : _seaLevelPressure * System.Math.Exp(-System.Math.Max(altitude, 0.0) / ScaleHeight);

    public override Dual Density(Dual altitude)
    {
        // A zero value makes DragCoastSystem and PoweredBurnSystem return early and skip drag. The
        // zero derivative keeps the cutoff a hard step.
        if (altitude.V >= _topAltitude) return new Dual(0.0, 0.0);
        // The slope is also zero here, including at exactly h = 0. That is why SeaLevelScaleHeight
        // samples just above zero.
        if (altitude.V <= 0.0) return new Dual(_seaLevelDensity, 0.0); // the max(h,0) clamp: flat below sea level
        // The derivative part carries −h′/H into Exp, so the result's derivative is ρ·(−h′/H).
        Dual e = Dual.Exp(new Dual(-altitude.V / ScaleHeight, -altitude.D / ScaleHeight));
        return (Dual)_seaLevelDensity * e;
    }

    public override Dual Pressure(Dual altitude)
    {
        if (altitude.V >= _topAltitude) return new Dual(0.0, 0.0);
        if (altitude.V <= 0.0) return new Dual(_seaLevelPressure, 0.0);
        Dual e = Dual.Exp(new Dual(-altitude.V / ScaleHeight, -altitude.D / ScaleHeight));
        return (Dual)_seaLevelPressure * e;
    }

    /// <summary>Exact below the top: altitude = H·ln(ρ₀/ρ), same unclamped
    /// branch Density evaluates.</summary>
    public override double AltitudeAtDensity(double density)
    {
        if (!(density < _seaLevelDensity)) return 0.0;
        // Zero, negative or NaN density has no finite inverse, so the top is returned.
        if (!(density > 0.0)) return _topAltitude;
        // For ρ = ρ₀·e⁻⁸ this gives 8H = 64 km on Earth, which is ImpactPredictor's fine-step
        // threshold.
        return System.Math.Min(ScaleHeight * System.Math.Log(_seaLevelDensity / density), _topAltitude);
    }

    public override string ToString()
        => $"rho0={SeaLevelDensity:G4} kg/m^3, P0={SeaLevelPressure:G6} Pa, " +
           $"H={ScaleHeight / 1000.0:F2} km, top={TopAltitude / 1000.0:F1} km, " +
           $"a={SpeedOfSound:F1} m/s";
}
