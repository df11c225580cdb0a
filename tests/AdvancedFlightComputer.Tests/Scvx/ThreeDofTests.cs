/*
 * Checks the point-mass pieces against each other: a truth model, copied from the nominal with one
 * scale changed, produces a measured non-gravitational acceleration, and the estimator, fed that
 * measurement again and again against the nominal, must recover the changed scale. The vacuum test
 * fixes the layout the others rely on: position in entries 0 to 2, velocity in 3 to 5 and mass in
 * 6.
 */
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.ThreeDof;

namespace AdvancedFlightComputer.Tests.Scvx;

public class ThreeDofTests
{
    private const double R = 6.371e6;

    private static KsaPointMassModel Nominal()
    {
        double[] mach = { 0, 1, 3, 6 }, alpha = { 0, 60, 120, 180 };
        return new KsaPointMassModel
        {
            Mu = 3.986004418e14, BodyRadius = R, Atmosphere = ExponentialAtmosphere.Earth, ReferenceArea = 10,
            Drag = new AeroTable(mach, alpha, Enumerable.Repeat(0.8, 16).ToArray()), LiftSlope = 0.5,
            ThrustVacuum = 8e5, ThrustSeaLevel = 7e5, MassFlow = 250,
        };
    }

    // Falling engine-first at 3 km, 250 m/s, with the thrust axis a little off the airstream.
    private static readonly double[] X = { R + 3000, 0, 0, -240, 60, 20, 30000 };
    /// <summary>
    /// Unit brings (0.95, -0.3, -0.05), which is not of unit length, down to a unit direction.
    /// </summary>
    private static readonly double[] B = Unit(0.95, -0.3, -0.05);

    private static double[] Unit(double x, double y, double z) { double n = Math.Sqrt(x * x + y * y + z * z); return new[] { x / n, y / n, z / n }; }

    [Fact]
    public void Update_Coasting_ConvergesOnTheTrueDragScale()
    {
        var nominal = Nominal();
        // A with-copy, so the truth and the nominal differ in DragScale alone.
        var truth = nominal with { DragScale = 1.4 };
        var est = new AeroScaleEstimator();
        double[] measured = AeroScaleEstimator.NonGravitational(truth, X, B, 0);
        // The same measurement is fed 500 times at a step of 0.1, enough for the drag scale to
        // settle to three decimals.
        for (int i = 0; i < 500; i++) est.Update(nominal, X, B, 0, measured, 0.1);
        Assert.Equal(1.4, est.DragScale, 3);
        // The model it hands back predicts what was measured.
        var fitted = AeroScaleEstimator.PredictedAero(est.Apply(nominal), X, B);
        // Applying the estimate to the nominal must reproduce each axis of the measurement to two
        // decimals, not just the scale itself.
        for (int k = 0; k < 3; k++) Assert.Equal(measured[k], fitted[k], 2);
    }

    [Fact]
    public void Update_UnderThrust_RefinesOnlyTheThrustScale()
    {
        var nominal = Nominal();
        var truth = nominal with { ThrustScale = 0.9 };
        var est = new AeroScaleEstimator();
        double[] measured = AeroScaleEstimator.NonGravitational(truth, X, B, 0.8);
        // With 0.8 as the fourth argument rather than 0, the measurement carries thrust.
        for (int i = 0; i < 200; i++) est.Update(nominal, X, B, 0.8, measured, 0.1);
        Assert.Equal(0.9, est.ThrustScale, 3);
        // The drag scale must stay exactly at its starting 1.0, so a thrust mismatch is never put
        // down to drag.
        Assert.Equal(1.0, est.DragScale);
    }

    [Fact]
    public void Eval_InVacuum_IsGravityAndThrustAlone()
    {
        var model = Nominal() with { Atmosphere = null };
        double[] x = { R + 1000, 0, 0, 0, 0, 0, 20000 };
        var dx = new double[7];
        // The direction (2, 0, 0) is not unit, yet the expected acceleration is only 0.5 × thrust
        // / mass along X, so the last entry alone sets the thrust: 0.5 × 8e5 / 20000 = 20 m/s².
        PointMass3Dof.Eval(model, x, new[] { 2.0, 0, 0, 0.5 }, dx);
        double g = 3.986004418e14 / ((R + 1000) * (R + 1000));
        Assert.Equal(-g + 0.5 * 8e5 / 20000, dx[3], 9);
        // Mass falls at the mass flow times the same 0.5: 0.5 × 250 = 125 kg/s.
        Assert.Equal(-0.5 * 250, dx[6], 9);
        Assert.Equal(0, model.DynamicPressure(x));
    }
}
