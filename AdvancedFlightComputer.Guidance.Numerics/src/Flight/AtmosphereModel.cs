/*
 * Sets out what an ambient atmosphere model must provide and derives flight quantities from it. A
 * subclass supplies sea-level values, density and pressure over altitude in both plain and Dual
 * form, a column top and a sound speed. The base class turns these into Mach number, dynamic
 * pressure, Reynolds number, scale height and an inverse of density. Scale height depends on the
 * Dual overload of Density carrying dρ/dh. The default density inverse depends on density falling
 * steadily with altitude up to the top.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// The ambient atmosphere: density, pressure and speed of sound over altitude. The
/// top of the column is the altitude above which the model gives zero density.
/// </summary>
public abstract class AtmosphereModel
{
    /// <summary>
    /// The smallest density carried as an actual number rather than as zero; a
    /// model's column ends where its density falls below this.
    /// </summary>
    public const double MinDensity = 1e-9;

    /// <summary>
    /// See <see cref="MinDensity"/>.
    /// </summary>
    public const double MinPressure = 1e-4;

    /// <summary>Sea-level density, kg/m³.</summary>
    public abstract double SeaLevelDensity { get; }

    /// <summary>Sea-level pressure, Pa.</summary>
    public abstract double SeaLevelPressure { get; }

    /// <summary>Density at an altitude, kg/m³. Zero above <see cref="TopAltitude"/>.</summary>
    public abstract double Density(double altitude);

    /// <summary>Pressure at an altitude, Pa. Zero above the top of the column.</summary>
    public abstract double Pressure(double altitude);

    /// <summary>Density with its derivative with respect to altitude. Zero above the top.</summary>
    public abstract Dual Density(Dual altitude);

    /// <summary>Pressure with its derivative with respect to altitude. Zero above the top.</summary>
    public abstract Dual Pressure(Dual altitude);

    /// <summary>The highest altitude the model gives density for.</summary>
    public abstract double TopAltitude { get; }

    /// <summary>Speed of sound, m/s.</summary>
    public abstract double SpeedOfSound { get; }

    /// <summary>Speed of sound at an altitude.</summary>
    public virtual double SpeedOfSoundAt(double altitude) => SpeedOfSound;

    /// <summary>Speed of sound at an altitude with its derivative.</summary>
    public virtual Dual SpeedOfSoundAt(Dual altitude) => new Dual(SpeedOfSound, 0.0);

    /// <summary>Dynamic viscosity at an altitude, Pa s. Zero where this model has none.</summary>
    public virtual double DynamicViscosityAt(double altitude) => 0;

    /// <summary>Mach number for a speed at the model's sea-level sound speed.</summary>
    public double Mach(double speed) => speed / SpeedOfSound;

    /// <inheritdoc cref="Mach(double)"/>
    public Dual Mach(Dual speed) => speed / SpeedOfSound;

    /// <summary>Mach number for a speed at an altitude's sound speed.</summary>
    public double Mach(double speed, double altitude) => speed / SpeedOfSoundAt(altitude);

    /// <inheritdoc cref="Mach(double, double)"/>
    public Dual Mach(Dual speed, Dual altitude) => speed / SpeedOfSoundAt(altitude);

    /// <summary>
    /// Reynolds number over a characteristic length, or zero where this model
    /// carries no viscosity.
    /// </summary>
    public double ReynoldsNumber(double speed, double altitude, double length)
    {
        // The default viscosity is zero, so models without one return zero here instead of
        // dividing by it.
        double mu = DynamicViscosityAt(altitude);
        return mu > 0 ? Density(altitude) * speed * length / mu : 0;
    }

    /// <summary>
    /// The dynamic pressure, <c>½ρV²</c>.
    /// </summary>
    public double DynamicPressure(double altitude, double speed) =>
        0.5 * Density(altitude) * speed * speed;

    /// <summary>
    /// The scale height <c>-ρ / (dρ/dh)</c> at an altitude, with the derivative taken
    /// by forward-mode differentiation; infinite where the density gradient has
    /// vanished (above the top of the column).
    /// </summary>
    public double ScaleHeightAt(double altitude)
    {
        // Seeding the altitude with derivative one makes rho.D the slope dρ/dh.
        // SeaLevelScaleHeight probes just above zero so that a model held flat at and below sea
        // level still reports its falling slope.
        Dual rho = Density(Dual.Seed(altitude));
        // A zero slope or a zero density gives infinity instead of a division by zero. For an
        // exponential density with H = 8000 m, −ρ/ρ′ gives back 8000.
        return rho.D < 0 && rho.V > 0 ? -rho.V / rho.D : double.PositiveInfinity;
    }

    /// <summary>Scale height at sea level.</summary>
    public double SeaLevelScaleHeight => ScaleHeightAt(Math.BitIncrement(0.0));

    /// <summary>
    /// Inverts <see cref="Density(double)"/>: the altitude whose density is
    /// <paramref name="density"/>, 0 for anything at or above sea level (including
    /// NaN) and <see cref="TopAltitude"/> for zero or below. Overridden where an
    /// exact inverse exists.
    /// </summary>
    public virtual double AltitudeAtDensity(double density)
    {
        // Densities at or above the sea-level value map to altitude 0, the bottom of the search.
        if (!(density < SeaLevelDensity)) return 0;        // NaN lands here on both counts
        // The search brackets the whole column, which assumes density only decreases between 0 and
        // the top.
        double lo = 0, hi = TopAltitude;
        // If the density just below the top is still not below the target, the target lies in that
        // last layer or is not positive, so the top is the answer.
        if (!(Density(Math.BitDecrement(hi)) < density)) return hi;
        // Bisection down to a millimetre, capped at 64 halvings.
        for (int i = 0; i < 64 && hi - lo > 1e-3; i++)
        {
            // The update keeps lo on the denser side and hi on the thinner side, so Density(hi)
            // never exceeds the target once hi has moved.
            double m = 0.5 * (lo + hi);
            if (Density(m) > density) lo = m; else hi = m;
        }
        // hi lies within a millimetre above the crossing. The 64-halving cap ends the loop even
        // when the interval cannot shrink to 1e-3 in floating point.
        return hi;
    }
}
