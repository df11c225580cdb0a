/*
 * Tests the 6-DoF dynamics model. The analytic state and control Jacobians must match central
 * differences of Eval, and an upright craft with trimmed lateral thrust must feel no turn. Its
 * vertical acceleration must be thrust over mass less gravity, mass must flow with the thrust
 * magnitude, and switching the engine off must stop both the push and the burn.
 */
using AdvancedFlightComputer.Guidance.Scvx.SixDof;

namespace AdvancedFlightComputer.Tests.SixDof;

public class Dynamics6DofTests
{
    /// <summary>
    /// Nonzero Gx and thrust-moment offsets, with unequal Ixx and Iyy, make more Jacobian entries
    /// nonzero, so more of them are tested.
    /// </summary>
    private static readonly Dynamics6Dof.Params Craft = new()
    {
        Ixx = 1.7e5, Iyy = 1.6e5, Izz = 2e4, LArm = 5, ThrustMomentX = 0.02, ThrustMomentY = -0.03,
        Gx = 0.1, Gz = -9.81, Alpha = 1.0 / (300 * 9.80665),
    };

    [Fact]
    public void Jacobians_MatchCentralDifferences()
    {
        double[] x = [3, -2, 150, 1, 0.5, -12, 0.96, 0.1, -0.2, 0.15, 0.05, -0.03, 0.2, 19000];
        double n = Math.Sqrt(x[6] * x[6] + x[7] * x[7] + x[8] * x[8] + x[9] * x[9]);
        // The quaternion is normalised so that the test point lies where the model's states live.
        for (int i = 6; i < 10; i++) x[i] /= n;
        double[] u = [4000, -2500, 2.1e5, 300, 1000, -800, 150];
        var a = new double[14 * 14];
        var b = new double[14 * 7];
        Dynamics6Dof.Jacobians(x, u, Craft, a, b);

        var fp = new double[14];
        var fm = new double[14];
        // Columns 0..13 perturb the 14 states and columns 14..20 the 7 controls, each compared
        // against A or B.
        for (int c = 0; c < 21; c++)
        {
            var xp = (double[])x.Clone(); var xm = (double[])x.Clone();
            var up = (double[])u.Clone(); var um = (double[])u.Clone();
            // The step scales with the entry's size but never drops below 1e-6, which avoids a
            // vanishing step for zero entries.
            double h = c < 14 ? 1e-6 * Math.Max(1, Math.Abs(x[c])) : 1e-6 * Math.Max(1, Math.Abs(u[c - 14]));
            if (c < 14) { xp[c] += h; xm[c] -= h; } else { up[c - 14] += h; um[c - 14] -= h; }
            Dynamics6Dof.Eval(xp, up, Craft, fp);
            Dynamics6Dof.Eval(xm, um, Craft, fm);
            for (int i = 0; i < 14; i++)
            {
                double fd = (fp[i] - fm[i]) / (2 * h);
                double an = c < 14 ? a[i * 14 + c] : b[i * 7 + c - 14];
                // The tolerance is relative, 1e-5 times (1 + |fd|), so large entries such as
                // thrust terms are not held to an absolute 1e-5.
                Assert.True(Math.Abs(fd - an) <= 1e-5 * (1 + Math.Abs(fd)), $"d f{i} / d {(c < 14 ? "x" : "u")}{c % 14}: {an} vs {fd}");
            }
        }
    }

    [Fact]
    public void Upright_ThrustPushesUp_AndTheTrimCancelsTheThrustLine()
    {
        // Upright with the lateral thrust that puts the thrust line through the centre of mass:
        // no turn, and the thrust less gravity lifts along z.
        var craft = Craft with { Gx = 0 };
        double tz = 2e5;
        // The lateral thrust is set from the thrust-moment offsets and the arm so that the
        // engine's moment cancels; the test expects zero angular acceleration.
        double[] u = [craft.ThrustMomentY * tz / craft.LArm, -craft.ThrustMomentX * tz / craft.LArm, tz, 0, 0, 0, 0];
        double[] x = [0, 0, 100, 0, 0, -5, 1, 0, 0, 0, 0, 0, 0, 20000];
        var dx = new double[14];
        Dynamics6Dof.Eval(x, u, craft, dx);

        for (int i = 10; i < 13; i++) Assert.Equal(0, dx[i], 12);
        // Upright, all axial thrust points along z, so vz changes by 2e5 / 20000 - 9.81 = 0.19
        // m/s².
        Assert.Equal(tz / 20000 - 9.81, dx[5], 12);
        Assert.Equal(u[0] / 20000, dx[3], 12);
        double thrust = Math.Sqrt(u[0] * u[0] + u[1] * u[1] + tz * tz);
        // Mass flow uses the full thrust vector's length, lateral parts included, not the axial
        // thrust alone.
        Assert.Equal(-craft.Alpha * thrust, dx[13], 12);
        // With the engine off the same controls neither push nor burn.
        Dynamics6Dof.Eval(x, u, craft.WithEngineOff(), dx);
        Assert.Equal(-9.81, dx[5], 12);
        Assert.Equal(0, dx[13]);
    }
}
