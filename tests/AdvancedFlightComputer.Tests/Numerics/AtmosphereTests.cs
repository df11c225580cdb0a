using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Tests.Numerics;

public class AtmosphereTests
{
    [Fact]
    public void Exponential_DensityAndSpeedOfSound()
    {
        var atm = ExponentialAtmosphere.Earth;
        Assert.Equal(1.225 / Math.E, atm.Density(8000), 12);
        Assert.Equal(101325 / Math.E, atm.Pressure(8000), 8);
        Assert.Equal(Math.Sqrt(1.4 * 101325 / 1.225), atm.SpeedOfSoundAt(30000), 9);
        Assert.Equal(atm.SpeedOfSoundAt(0), atm.SpeedOfSoundAt(new Dual(30000, 1)).V, 12);
        // The Dual form carries dρ/dh = -ρ/H, which the scale height reads back.
        var rho = atm.Density(Dual.Seed(5000));
        Assert.Equal(-atm.Density(5000) / 8000, rho.D, 15);
        Assert.Equal(8000, atm.ScaleHeightAt(5000), 6);
        Assert.Equal(12000, atm.AltitudeAtDensity(atm.Density(12000)), 6);
        Assert.Equal(2.0, atm.Mach(2 * atm.SpeedOfSound, 10000), 12);
    }

    [Fact]
    public void Sampled_DensityAndSpeedOfSound()
    {
        double[] alt = { 0, 10000, 20000, 40000 };
        double[] rho = { 1.2, 0.4, 0.09, 0.004 };
        double[] p = { 100000, 26000, 5500, 290 };
        double[] mu = { 1.8e-5, 1.5e-5, 1.4e-5, 1.5e-5 };
        var atm = new SampledAtmosphere(alt, rho, p, 35000, 340, dynamicViscositySamples: mu);

        // Log-linear between knots: the geometric mean half way.
        Assert.Equal(Math.Sqrt(1.2 * 0.4), atm.Density(5000), 12);
        Assert.Equal(Math.Sqrt(100000.0 * 26000), atm.Pressure(5000), 6);
        // Without sound-speed samples they follow √(P/ρ) from the sea-level value.
        double a10 = 340 * Math.Sqrt(26000 / 0.4 / (100000 / 1.2));
        Assert.Equal(a10, atm.SpeedOfSoundAt(10000), 9);
        Assert.Equal(a10, atm.SpeedOfSoundAt(new Dual(10000, 0)).V, 9);
        Assert.Equal(1.5e-5, atm.DynamicViscosityAt(10000), 15);
        Assert.Equal(0.4 * 100 * 2 / 1.5e-5, atm.ReynoldsNumber(100, 10000, 2), 6);

        // The Dual density's slope agrees with a central difference inside a layer.
        double d = atm.Density(Dual.Seed(15000)).D;
        Assert.Equal((atm.Density(15001) - atm.Density(14999)) / 2, d, 9);
        // The base class's bisection inverts the density to within a millimetre.
        Assert.Equal(15000, atm.AltitudeAtDensity(atm.Density(15000)), 2);
    }

    [Fact]
    public void Sampled_OutsideTheColumn_HoldsOrDropsEachQuantity()
    {
        double[] alt = { 0, 10000, 20000 };
        var atm = new SampledAtmosphere(alt, new[] { 1.2, 0.4, 0.09 }, new[] { 100000.0, 26000, 5500 }, 15000, 340);
        // Below sea level: the first sample, with no slope.
        Assert.Equal(1.2, atm.Density(-500), 15);
        Assert.Equal(0, atm.Density(new Dual(-500, 1)).D);
        // At and above the top: no air, but the sound speed holds its value at the top.
        Assert.Equal(0, atm.Density(15000));
        Assert.Equal(0, atm.Pressure(new Dual(30000, 1)).V);
        Assert.Equal(atm.SpeedOfSoundAt(15000 - 1e-6), atm.SpeedOfSoundAt(30000), 6);
        Assert.Equal(double.PositiveInfinity, atm.ScaleHeightAt(20000));
        // Without viscosity samples there is no Reynolds number.
        Assert.Equal(0, atm.ReynoldsNumber(100, 1000, 1));
    }

    [Fact]
    public void Sampled_RejectsBadSamples()
    {
        double[] rho = { 1.2, 0.4 }, p = { 100000.0, 26000 };
        Assert.Throws<ArgumentOutOfRangeException>(() => new SampledAtmosphere(new[] { 10.0, 20000 }, rho, p, 15000, 340));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SampledAtmosphere(new[] { 0.0, 20000 }, rho, p, 25000, 340));
        Assert.Throws<ArgumentException>(() => new SampledAtmosphere(new[] { 0.0, 20000, 20000 }, new[] { 1.2, 0.4, 0.3 }, new[] { 100000.0, 26000, 20000 }, 15000, 340));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SampledAtmosphere(new[] { 0.0, 20000 }, new[] { 1.2, -1 }, p, 15000, 340));
    }
}
