/*
 * Looks up density, pressure, speed of sound and, when given, dynamic viscosity at an altitude. It
 * interpolates the logarithm of sampled values linearly, so each quantity varies exponentially
 * between knots. The constructor validates and copies the samples, precomputes their logs, derives
 * missing speed-of-sound samples from P/ρ, and builds a bucket table that Interval uses to find
 * the enclosing knot pair. Below sea level every quantity holds its first sample. At or above the
 * top, density and pressure are zero while speed of sound and viscosity hold their top values. The
 * Dual overloads also return the altitude derivative.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

/// <summary>Atmosphere interpolated logarithmically from injected samples (log-linear in altitude).</summary>
public sealed class SampledAtmosphere : AtmosphereModel
{
    /// <summary>
    /// Log arrays feed interpolation; _lnDynamicViscosity and _dynamicViscositySamples stay null
    /// when no viscosity samples are given.
    /// </summary>
    private readonly double[] _altitude, _lnDensity, _lnPressure, _lnSpeedOfSound, _lnDynamicViscosity;
    private readonly double[] _density, _pressure, _speedOfSoundSamples, _dynamicViscositySamples;
    /// <summary>
    /// The top values are what speed of sound and viscosity return at and above the top altitude.
    /// </summary>
    private readonly double _topAltitude, _speedOfSound, _topSpeedOfSound, _topDynamicViscosity;
    private readonly double _bucketWidth;
    private readonly int[] _bucketStart;

    public override double SeaLevelDensity => _density[0];
    public override double SeaLevelPressure => _pressure[0];
    public override double TopAltitude => _topAltitude;
    public override double SpeedOfSound => _speedOfSound;
    /// <summary>The sample knots (copies).</summary>
    public double[] AltitudeSamples => (double[])_altitude.Clone();
    public double[] DensitySamples => (double[])_density.Clone();
    public double[] PressureSamples => (double[])_pressure.Clone();
    public double[] SpeedOfSoundSamples => (double[])_speedOfSoundSamples.Clone();
    public double[] DynamicViscositySamples => _dynamicViscositySamples is null ? null : (double[])_dynamicViscositySamples.Clone();

    public SampledAtmosphere(double[] altitude, double[] density, double[] pressure, double topAltitude,
        double speedOfSound, double[] speedOfSoundSamples = null, double[] dynamicViscositySamples = null)
    {
        ArgumentNullException.ThrowIfNull(altitude);
        ArgumentNullException.ThrowIfNull(density);
        ArgumentNullException.ThrowIfNull(pressure);

        int n = altitude.Length;
        if (n < 2 || density.Length != n || pressure.Length != n)
            throw new ArgumentException("Altitude, density and pressure need the same number of samples, at least two.", nameof(altitude));
        if (speedOfSoundSamples is not null && speedOfSoundSamples.Length != n)
            throw new ArgumentException("Speed-of-sound samples must match altitude sample count.", nameof(speedOfSoundSamples));
        if (dynamicViscositySamples is not null && dynamicViscositySamples.Length != n)
            throw new ArgumentException("Dynamic-viscosity samples must match altitude sample count.", nameof(dynamicViscositySamples));
        // The first knot must sit at altitude 0, so altitude ≤ 0 can return sample 0 directly.
        if (altitude[0] != 0)
            throw new ArgumentOutOfRangeException(nameof(altitude), altitude[0], "The first sample must be at sea level.");
        // The top must lie inside the samples, so lookups below it never run past the last knot.
        if (!(topAltitude > 0) || topAltitude > altitude[n - 1])
            throw new ArgumentOutOfRangeException(nameof(topAltitude), topAltitude, "The top must be positive and inside the samples.");
        if (!(speedOfSound > 0) || !double.IsFinite(speedOfSound))
            throw new ArgumentOutOfRangeException(nameof(speedOfSound), speedOfSound, "The speed of sound must be finite and positive.");

        _altitude = (double[])altitude.Clone();
        _density = (double[])density.Clone();
        _pressure = (double[])pressure.Clone();
        _lnDensity = new double[n];
        _lnPressure = new double[n];
        _speedOfSoundSamples = new double[n];
        _lnSpeedOfSound = new double[n];
        if (dynamicViscositySamples is not null)
        {
            _dynamicViscositySamples = new double[n];
            _lnDynamicViscosity = new double[n];
        }
        _topAltitude = topAltitude;
        _speedOfSound = speedOfSound;

        // Missing speed-of-sound samples scale the sea-level value by √((P/ρ)/(P0/ρ0)). Example: a
        // sample whose P/ρ is 0.81 of sea level gets 0.9·speedOfSound. Sample 0 gets speedOfSound
        // exactly.
        double gasR = pressure[0] / density[0];
        for (int i = 0; i < n; i++)
        {
            // Altitudes must be finite and strictly increasing, which keeps every interval width
            // positive in the fraction below.
            if (!double.IsFinite(altitude[i]) || (i > 0 && !(altitude[i] > altitude[i - 1])))
                throw new ArgumentException($"Sample altitude {i} is not finite and above the sample below it.", nameof(altitude));
            if (!(density[i] > 0) || !double.IsFinite(density[i]) || !(pressure[i] > 0) || !double.IsFinite(pressure[i]))
                throw new ArgumentOutOfRangeException(nameof(density), $"Sample {i} is not finite and positive (rho {density[i]}, P {pressure[i]}).");
            _lnDensity[i] = Math.Log(density[i]);
            _lnPressure[i] = Math.Log(pressure[i]);
            double a = speedOfSoundSamples is not null ? speedOfSoundSamples[i] : speedOfSound * Math.Sqrt(pressure[i] / density[i] / gasR);
            if (!(a > 0) || !double.IsFinite(a))
                throw new ArgumentOutOfRangeException(nameof(speedOfSoundSamples), $"Speed-of-sound sample {i} is not finite and positive ({a}).");
            _speedOfSoundSamples[i] = a;
            _lnSpeedOfSound[i] = Math.Log(a);
            if (dynamicViscositySamples is not null)
            {
                double viscosity = dynamicViscositySamples[i];
                if (!(viscosity > 0) || !double.IsFinite(viscosity))
                    throw new ArgumentOutOfRangeException(nameof(dynamicViscositySamples), $"Dynamic-viscosity sample {i} is not finite and positive ({viscosity}).");
                _dynamicViscositySamples[i] = viscosity;
                _lnDynamicViscosity[i] = Math.Log(viscosity);
            }
        }

        // One bucket per sample keeps the forward scan short.
        int buckets = n;
        // Buckets are equal slices of the sampled range. _bucketStart[b] holds the interval
        // containing altitude b·width, capped at n−2. Example: knots 0, 10, 20, 50 km give width
        // 12.5 km and starts 0, 1, 2, 2, 2. lo only moves forward, so the table is built in one
        // pass.
        _bucketWidth = _altitude[n - 1] / buckets;
        _bucketStart = new int[buckets + 1];
        int lo = 0;
        for (int b = 0; b <= buckets; b++)
        {
            for (double height = b * _bucketWidth; lo < n - 2 && _altitude[lo + 1] <= height; lo++) { }
            _bucketStart[b] = lo;
        }
        // When the top lies below the last knot, its values are interpolated at the top; otherwise
        // the last sample is used.
        _topSpeedOfSound = _topAltitude < _altitude[n - 1] ? Interpolate(_lnSpeedOfSound, _topAltitude) : _speedOfSoundSamples[n - 1];
        _topDynamicViscosity = _lnDynamicViscosity is null ? 0
            : _topAltitude < _altitude[n - 1] ? Interpolate(_lnDynamicViscosity, _topAltitude) : _dynamicViscositySamples[n - 1];
    }

    // O(1) bucket lookup, then a short forward scan; at the last sample the previous interval is used.
    private int Interval(double altitude, out double fraction)
    {
        // The bucket start never lies past the correct interval because altitude ≥ bucket·width,
        // so a forward scan is enough. An altitude at or above the last knot stays in the last
        // interval with a fraction of 1 or more.
        int bucket = Math.Min((int)(altitude / _bucketWidth), _bucketStart.Length - 1);
        int i = _bucketStart[bucket];
        while (i < _altitude.Length - 2 && _altitude[i + 1] <= altitude)
            i++;
        fraction = (altitude - _altitude[i]) / (_altitude[i + 1] - _altitude[i]);
        return i;
    }

    private double Interpolate(double[] ln, double altitude)
    {
        int i = Interval(altitude, out double t);
        // Linear in the log is geometric between knots. Example: 1.2 and 0.3 at 0 and 10 km give
        // 0.6 at 5 km.
        return Math.Exp(ln[i] + t * (ln[i + 1] - ln[i]));
    }

    private Dual Interpolate(double[] ln, Dual altitude)
    {
        int i = Interval(altitude.V, out double t);
        // d/dh exp(ln) = value · slope of ln per metre; multiplying by altitude.D carries the
        // chain rule.
        double slope = (ln[i + 1] - ln[i]) / (_altitude[i + 1] - _altitude[i]);
        double v = Math.Exp(ln[i] + t * (ln[i + 1] - ln[i]));
        return new Dual(v, v * slope * altitude.D);
    }

    /// <summary>
    /// Density drops straight to zero at the top altitude rather than tapering off.
    /// </summary>
    public override double Density(double altitude)
        => altitude >= _topAltitude ? 0 : altitude <= 0 ? _density[0] : Interpolate(_lnDensity, altitude);

    public override double Pressure(double altitude)
        => altitude >= _topAltitude ? 0 : altitude <= 0 ? _pressure[0] : Interpolate(_lnPressure, altitude);

    public override Dual Density(Dual altitude)
        => altitude.V >= _topAltitude ? new Dual(0, 0)
            : altitude.V <= 0 ? new Dual(_density[0], 0) : Interpolate(_lnDensity, altitude);

    public override Dual Pressure(Dual altitude)
        => altitude.V >= _topAltitude ? new Dual(0, 0)
            : altitude.V <= 0 ? new Dual(_pressure[0], 0) : Interpolate(_lnPressure, altitude);

    /// <summary>
    /// Unlike density and pressure, speed of sound holds its top value above the top altitude
    /// instead of going to zero.
    /// </summary>
    public override double SpeedOfSoundAt(double altitude)
        => altitude <= 0 ? _speedOfSoundSamples[0] : altitude >= _topAltitude ? _topSpeedOfSound : Interpolate(_lnSpeedOfSound, altitude);
    public override Dual SpeedOfSoundAt(Dual altitude)
        => altitude.V <= 0 ? new Dual(_speedOfSoundSamples[0], 0)
            : altitude.V >= _topAltitude ? new Dual(_topSpeedOfSound, 0) : Interpolate(_lnSpeedOfSound, altitude);

    public override double DynamicViscosityAt(double altitude)
    {
        // Returns 0 when no viscosity samples were supplied.
        if (_lnDynamicViscosity is null) return 0;
        else if (altitude <= 0) return _dynamicViscositySamples[0];
        else if (altitude >= _topAltitude) return _topDynamicViscosity;
        return Interpolate(_lnDynamicViscosity, altitude);
    }

    public override string ToString() =>
        $"rho0={SeaLevelDensity:G4} kg/m^3, P0={SeaLevelPressure:G6} Pa, " +
        $"H0={SeaLevelScaleHeight / 1000:F2} km, top={TopAltitude / 1000:F1} km, " +
        $"a={SpeedOfSound:F1} m/s, {_altitude.Length} samples";
}
