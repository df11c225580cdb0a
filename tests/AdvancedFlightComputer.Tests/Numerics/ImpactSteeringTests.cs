/*
 * Tests ImpactSteering.Correction. On a real arc with Earth rotation, one step built from the
 * velocity Jacobian must remove over 95% of a 3 km miss. That step must also stay orthogonal to
 * the free direction FreeDirection reports. Inputs that cannot be solved must return false and
 * zero the step. A hand-built Jacobian shows the step scaled by lambda with the vertical miss left
 * out.
 */
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Tests.Numerics;

public class ImpactSteeringTests
{
    private const double Mu = 3.986004418e14, R = 6.371e6;

    [Fact]
    public void Correction_OnARealArc_CancelsMostOfTheMiss()
    {
        var sys = new DragCoastSystem { Mu = Mu, OmegaZ = 7.2921159e-5, MeanRadius = R };
        var opt = ImpactOptions.Default(R);
        double[] x0 = { R + 80e3, 0, 0, 800, 1800, 0 };
        var scratch = new Dual[ImpactPredictor.ScratchLength];
        double[] dG = new double[9];
        // The dR and dT spans are passed as default because only the ground Jacobian dG is needed.
        var first = ImpactPredictor.VelocityJacobian(sys, x0, opt, scratch, dG, default, default);
        Assert.True(first.Hit);

        // A site 3 km off the predicted impact, on the surface.
        double fx = first.Fx.V, fy = first.Fy.V, fz = first.Fz.V + 3000;
        // Scaling by R / |f| places the shifted point back on the sphere of radius R.
        double s = R / Math.Sqrt(fx * fx + fy * fy + fz * fz);
        double[] site = { fx * s, fy * s, fz * s };
        double[] miss = { first.Fx.V - site[0], first.Fy.V - site[1], first.Fz.V - site[2] };
        // The local vertical is taken as the predicted impact point divided by R.
        double[] up = { first.Fx.V / R, first.Fy.V / R, first.Fz.V / R };
        double before = Math.Sqrt(miss.Sum(m => m * m));

        double[] step = new double[3];
        Assert.True(ImpactSteering.Correction(dG, miss, up, ImpactSteering.DefaultLambda, step, default));
        // The step stays clear of the direction the impact does not see.
        double[] free = new double[3];
        Assert.True(ImpactSteering.FreeDirection(dG, free));
        Assert.True(Math.Abs(step[0] * free[0] + step[1] * free[1] + step[2] * free[2]) < 1e-6 * Math.Sqrt(step.Sum(v => v * v)));

        // The step is added to the velocity components, indices 3 to 5.
        for (int i = 0; i < 3; i++) x0[3 + i] += step[i];
        var after = ImpactPredictor.VelocityJacobian(sys, x0, opt, scratch, dG, default, default);
        double mx = after.Fx.V - site[0], my = after.Fy.V - site[1], mz = after.Fz.V - site[2];
        // The new miss must be under 5% of the original.
        Assert.True(Math.Sqrt(mx * mx + my * my + mz * mz) < 0.05 * before);
    }

    /// <summary>
    /// Each row breaks exactly one input: a NaN in G, a zero vertical, an all-zero G, or a NaN
    /// lambda.
    /// </summary>
    public static TheoryData<double[], double[], double> Unsolvable => new()
    {
        { new double[] { double.NaN, 0, 0, 0, 1, 0, 0, 0, 0 }, new double[] { 0, 0, 1 }, 1.0 },   // non-finite G
        { new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 0 }, new double[] { 0, 0, 0 }, 1.0 },            // no vertical
        { new double[9], new double[] { 0, 0, 1 }, 1.0 },                                           // G sees nothing
        { new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 0 }, new double[] { 0, 0, 1 }, double.NaN },     // no lambda
    };

    [Theory]
    [MemberData(nameof(Unsolvable))]
    public void Correction_Unsolvable_ReturnsFalseAndZeroStep(double[] dG, double[] up, double lambda)
    {
        // The step is prefilled with 9s, so the assert shows that Correction clears it.
        double[] step = { 9, 9, 9 };
        Assert.False(ImpactSteering.Correction(dG, new double[] { 100, 50, 0 }, up, lambda, step, default));
        Assert.Equal(new double[3], step);
    }

    [Fact]
    public void Correction_ScalesByLambda_AndIgnoresTheVerticalMiss()
    {
        // G moves the ground point in x and y only, with z (up) the free direction.
        double[] dG = { 100, 0, 0, 0, 50, 0, 0, 0, 0 };
        double[] up = { 0, 0, 1 };
        double[] step = new double[3];
        // Worked: the x miss of 200 with gain 100 needs −2, the y miss of −100 with gain 50 needs
        // +2, and lambda 0.5 halves these to −1 and 1; the z miss of 5000 is dropped.
        Assert.True(ImpactSteering.Correction(dG, new double[] { 200, -100, 5000 }, up, 0.5, step, default));
        Assert.Equal(-1.0, step[0], 12);
        Assert.Equal(1.0, step[1], 12);
        Assert.Equal(0.0, step[2], 12);
    }
}
