/*
 * Validates and copies tabulated density and pressure, stores their logarithms, and builds a
 * bucket index over altitude. Interval uses the index to find the bracketing pair of samples. The
 * two Interpolate overloads exponentiate a straight line in log space, and the dual one also
 * carries the altitude derivative. The four public lookups handle the top and sea-level cutoffs
 * before interpolating, and instances do not change after construction.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>
/// Atmosphere tabulated at sample altitudes, interpolated linearly in the logarithm of
/// density and pressure. Nothing above the top altitude; sea-level values below zero.
/// </summary>
public sealed class SampledAtmosphere : AtmosphereModel
{
    private readonly double[] _altitude;
    private readonly double[] _lnDensity;
    private readonly double[] _lnPressure;
    private readonly double[] _density;
    private readonly double[] _pressure;
    private readonly double _topAltitude;
    private readonly double _speedOfSound;
    /// <summary>
    /// Bucket width is the last sample altitude divided by the sample count; _bucketStart has one
    /// more entry than buckets.
    /// </summary>
    private readonly double _bucketWidth;
    private readonly int[] _bucketStart;

    public override double SeaLevelDensity => _density[0];
    public override double SeaLevelPressure => _pressure[0];
    public override double TopAltitude => _topAltitude;
    public override double SpeedOfSound => _speedOfSound;

    /// <summary>
    /// The getters return copies, so callers cannot alter the table.
    /// </summary>
    public double[] AltitudeSamples => (double[])_altitude.Clone();
    public double[] DensitySamples => (double[])_density.Clone();
    public double[] PressureSamples => (double[])_pressure.Clone();

    public SampledAtmosphere(double[] altitude, double[] density, double[] pressure,
        double topAltitude, double speedOfSound)
    {
        ArgumentNullException.ThrowIfNull(altitude);
        ArgumentNullException.ThrowIfNull(density);
        ArgumentNullException.ThrowIfNull(pressure);
        int n = altitude.Length;
        if (n < 2 || density.Length != n || pressure.Length != n)
            throw new ArgumentException("Altitude, density and pressure need the same number of samples, at least two.", nameof(altitude));
        // Sea level at index 0 lets the lookups return sample 0 at or below zero and keeps bucket
        // indices non-negative.
        if (altitude[0] != 0.0)
            throw new ArgumentOutOfRangeException(nameof(altitude), altitude[0], "The first sample must be at sea level.");
        // The top may lie below the last sample; samples above it are never read.
        if (!(topAltitude > 0.0) || !(topAltitude <= altitude[n - 1]))
            throw new ArgumentOutOfRangeException(nameof(topAltitude), topAltitude, "The top must be positive and inside the samples.");
        if (!(speedOfSound > 0.0) || !double.IsFinite(speedOfSound))
            throw new ArgumentOutOfRangeException(nameof(speedOfSound), speedOfSound, "The speed of sound must be finite and positive.");

        _altitude = (double[])altitude.Clone();
        _density = (double[])density.Clone();
        _pressure = (double[])pressure.Clone();
        _lnDensity = new double[n];
        _lnPressure = new double[n];
        _topAltitude = topAltitude;
        _speedOfSound = speedOfSound;

        for (int i = 0; i < n; i++)
        {
            // Strictly increasing altitudes keep every interval width nonzero for the division in
            // Interval.
            if (!double.IsFinite(altitude[i]) || i > 0 && !(altitude[i] > altitude[i - 1]))
                throw new ArgumentException($"Sample altitude {i} is not finite and above the sample below it.", nameof(altitude));
            if (!(density[i] > 0.0) || !double.IsFinite(density[i]) || !(pressure[i] > 0.0) || !double.IsFinite(pressure[i]))
                throw new ArgumentOutOfRangeException(nameof(density), $"Sample {i} is not finite and positive (rho {density[i]}, P {pressure[i]}).");
            _lnDensity[i] = Math.Log(density[i]);
            _lnPressure[i] = Math.Log(pressure[i]);
        }

        // One bucket per sample over the sampled span; each bucket holds the interval
        // its lower edge falls in, so a lookup starts close to its answer.
        int buckets = n;
        // Example: samples at 0, 10, 20 and 30 km give a width of 7.5 km, edges at 0, 7.5, 15,
        // 22.5 and 30, and starts 0, 0, 1, 2, 2.
        _bucketWidth = _altitude[n - 1] / buckets;
        _bucketStart = new int[buckets + 1];
        int interval = 0;
        for (int k = 0; k <= buckets; k++)
        {
            double edge = k * _bucketWidth;
            while (interval < n - 2 && _altitude[interval + 1] <= edge) interval++;
            _bucketStart[k] = interval;
        }
    }

    private int Interval(double altitude, out double fraction)
    {
        // Indices past the last bucket are held at it; callers pass only altitudes above zero.
        // With the table above, 16 km maps to bucket 2, starts at interval 1, stays there, and
        // gives a fraction of (16−10)/10 = 0.6.
        int bucket = Math.Min((int)(altitude / _bucketWidth), _bucketStart.Length - 1);
        int i = _bucketStart[bucket];
        while (i < _altitude.Length - 2 && _altitude[i + 1] <= altitude) i++;
        // Callers stay below the top, which is no higher than the last sample, so the fraction
        // stays in [0,1).
        fraction = (altitude - _altitude[i]) / (_altitude[i + 1] - _altitude[i]);
        return i;
    }

    private double Interpolate(double[] ln, double altitude)
    {
        int i = Interval(altitude, out double fraction);
        // Geometric interpolation: values 1.0 and 0.25 at fraction 0.5 give 0.5, not the linear
        // 0.625.
        return Math.Exp(ln[i] + fraction * (ln[i + 1] - ln[i]));
    }

    private Dual Interpolate(double[] ln, Dual altitude)
    {
        int i = Interval(altitude.V, out double fraction);
        // The slope is d(ln)/dh for this segment. The derivative value·slope·altitude.D follows
        // the chain rule and jumps at sample altitudes.
        double slope = (ln[i + 1] - ln[i]) / (_altitude[i + 1] - _altitude[i]);
        double value = Math.Exp(ln[i] + fraction * (ln[i + 1] - ln[i]));
        return new Dual(value, value * slope * altitude.D);
    }

    public override double Density(double altitude)
    {
        // The top check comes first, so zero wins at and above the top.
        if (altitude >= _topAltitude) return 0.0;
        if (altitude <= 0.0) return _density[0];
        return Interpolate(_lnDensity, altitude);
    }

    public override double Pressure(double altitude)
    {
        if (altitude >= _topAltitude) return 0.0;
        if (altitude <= 0.0) return _pressure[0];
        return Interpolate(_lnPressure, altitude);
    }

    public override Dual Density(Dual altitude)
    {
        // Both cutoffs carry a zero derivative, so the gradient vanishes above the top and below
        // sea level.
        if (altitude.V >= _topAltitude) return new Dual(0.0, 0.0);
        if (altitude.V <= 0.0) return new Dual(_density[0], 0.0);
        return Interpolate(_lnDensity, altitude);
    }

    public override Dual Pressure(Dual altitude)
    {
        if (altitude.V >= _topAltitude) return new Dual(0.0, 0.0);
        if (altitude.V <= 0.0) return new Dual(_pressure[0], 0.0);
        return Interpolate(_lnPressure, altitude);
    }

    public override string ToString()
        => $"rho0={SeaLevelDensity:G4} kg/m^3, P0={SeaLevelPressure:G6} Pa, "
         + $"H0={SeaLevelScaleHeight / 1000.0:F2} km, top={TopAltitude / 1000.0:F1} km, "
         + $"a={SpeedOfSound:F1} m/s, {_altitude.Length} samples";
}
