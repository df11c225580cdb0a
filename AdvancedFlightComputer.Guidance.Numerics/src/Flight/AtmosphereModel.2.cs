namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// A radially symmetric density/pressure profile ρ(h), p(h) over a body.
/// Scalar entry points serve plain evaluation; the Dual entry points exist
/// so a derivative can propagate analytically through ρ(h). Implementations
/// must return exactly 0 at and above <see cref="TopAltitude"/> — a hard
/// cutoff, not a tail.
/// </summary>
public abstract class AtmosphereModel
{
    public abstract double SeaLevelDensity { get; }
    public abstract double SeaLevelPressure { get; }

    /// <summary>
    /// Altitude at and above which ρ = p ≡ 0 exactly.
    /// </summary>
    public abstract double TopAltitude { get; }

    /// <summary>Sea-level speed of sound (ideal gas), m/s.</summary>
    public abstract double SpeedOfSound { get; }

    public abstract double Density(double altitude);
    public abstract double Pressure(double altitude);

    public abstract Dual Density(Dual altitude);
    public abstract Dual Pressure(Dual altitude);

    public double Mach(double speed) => speed / SpeedOfSound;
    public Dual Mach(Dual speed) => speed / (Dual)SpeedOfSound;

    /// <summary>q = ½ρv².</summary>
    public double DynamicPressure(double altitude, double speed)
        => 0.5 * Density(altitude) * speed * speed;

    // Density and pressure floors; a model ends its atmosphere where its
    // profile drops below them.
    public const double MinDensity = 1e-9;
    public const double MinPressure = 1e-4;

    /// <summary>Density scale height −ρ / (dρ/dh) at the given altitude.
    /// Where the density is zero or not decreasing, returns +Infinity.</summary>
    public double ScaleHeightAt(double altitude)
    {
        Dual d = Density(Dual.Seed(altitude));
        return d.D < 0.0 && d.V > 0.0 ? -d.V / d.D : double.PositiveInfinity;
    }

    /// <summary>
    /// Scale height just above the surface: evaluated at the smallest
    /// positive altitude, so a profile that is flat below sea level still
    /// reports its decaying side.
    /// </summary>
    public double SeaLevelScaleHeight => ScaleHeightAt(System.Math.BitIncrement(0.0));

    /// <summary>
    /// Highest altitude whose density is not below the given value; 0 at or
    /// above the sea-level density, <see cref="TopAltitude"/> when even the
    /// air just below the top is not thinner than the value. Bisection on
    /// the scalar profile down to 1 mm.
    /// Override with a closed form when the model has one.
    /// </summary>
    public virtual double AltitudeAtDensity(double density)
    {
        if (!(density < SeaLevelDensity))
        {
            return 0.0;
        }
        double lo = 0.0, hi = TopAltitude;
        if (!(Density(System.Math.BitDecrement(hi)) < density))
        {
            return hi;
        }

        for (int i = 0; i < 64 && hi - lo > 1e-3; i++) // 1 mm, so path points never float a few cm above the surface
        {
            double mid = 0.5 * (lo + hi);
            if (Density(mid) > density) lo = mid; else hi = mid;
        }
        return hi;
    }
}
