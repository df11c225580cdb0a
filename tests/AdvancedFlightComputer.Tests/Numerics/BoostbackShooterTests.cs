/*
 * Tests the boostback burn shooter on one booster model. A known burn defines a reachable target,
 * and the solver must then land on it. Dual derivatives of the miss, seeded by yaw or by duration,
 * are checked against central differences. Three deliberately bad burns must each raise their own
 * failure flag. Every shot goes through Shoot, which converts degrees to radians with Deg, builds
 * the frame from the start state and passes fresh scratch of ScratchLength.
 */
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Tests.Numerics;

public class BoostbackShooterTests
{
    private const double Mu = 3.986004418e14, R = 6.371e6, Deg = Math.PI / 180;

    /// <summary>
    /// Each call builds a new booster with 900 kN thrust, 300 kg/s mass flow and a drag coefficient
    /// of 1.0 at every table node, using the exponential Earth atmosphere.
    /// </summary>
    private static PoweredBurnSystem Booster() => new()
    {
        Mu = Mu, OmegaZ = 7.2921159e-5, MeanRadius = R, ReferenceArea = 10,
        Thrust = 900e3, MassFlow = 300, Table = ImpactPredictorTests.FlatDrag(1.0),
        Atmosphere = ExponentialAtmosphere.Earth,
    };

    /// <summary>
    /// Position is 70 km above the mean radius on the x axis; velocity is 700 m/s along x (outward)
    /// and 1800 m/s along y.
    /// </summary>
    private static readonly double[] Separation = { R + 70e3, 0, 0, 700, 1800, 0 };
    private const double Mass0 = 40000;

    private static ShotResult Shoot(double[] x0, double pitchDeg, double yawDeg, double duration, double[] target, ImpactOptions opt) =>
        BoostbackShooter.Shoot(Booster(), BoostbackShooter.Frame.FromState(x0), x0, Mass0,
            pitchDeg * Deg, yawDeg * Deg, 0, 0, duration, target, opt, new Dual[BoostbackShooter.ScratchLength]);

    [Fact]
    public void Solve_LandsTheImpactOnTheTarget()
    {
        var opt = ImpactOptions.Default(R);
        // The target is where a known burn lands, so the solve has an answer to find.
        var known = Shoot(Separation, 10, 4, 45, Separation.Take(3).ToArray(), opt);
        Assert.True(known.Valid);
        // The known shot's ground point becomes the target, so at least one burn (pitch 10°, yaw
        // 4°, 45 s) reaches it exactly.
        double[] target = { known.Fx.V, known.Fy.V, known.Fz.V };

        // The guess matches the pitch but starts 4° off in yaw and 15 s short, so the solve has to
        // move both.
        var guess = new BurnParameters { PitchDeg = 10, YawDeg = 0, Duration = 30 };
        var result = BoostbackShooter.Solve(Booster(), Separation, Mass0, target, guess, opt,
            new Dual[BoostbackShooter.ScratchLength], maxDuration: 100, searchRates: false, maxSweeps: 3);

        Assert.True(result.Converged);
        Assert.True(result.MissM < 25);
        var p = result.Parameters;
        // The returned parameters are shot again independently, so the test does not rely on the
        // solver's own MissM.
        var again = Shoot(Separation, p.PitchDeg, p.YawDeg, p.Duration, target, opt);
        double miss = Math.Sqrt(again.MissX.V * again.MissX.V + again.MissY.V * again.MissY.V + again.MissZ.V * again.MissZ.V);
        Assert.True(miss < 25, $"miss {miss} m");
        // Propellant is mass flow times burn time: a 40 s burn would give 300 × 40 = 12000 kg.
        Assert.Equal(300 * p.Duration, result.PropellantKg, 6);
    }

    [Fact]
    public void ShootAt_SeededYawAndDuration_MatchFiniteDifferences()
    {
        var opt = ImpactOptions.Default(R);
        opt.StepVacuum = opt.StepAir = 1.0;    // a fixed step grid, so the differences stay smooth
        var target = Shoot(Separation, 10, 4, 45, Separation.Take(3).ToArray(), opt);
        // The target is moved 5 km along x from where the reference burn lands.
        double[] t = { target.Fx.V + 5000, target.Fy.V, target.Fz.V };
        var frame = BoostbackShooter.Frame.FromState(Separation);
        var scratch = new Dual[BoostbackShooter.ScratchLength];
        ShotResult At(Dual yaw, Dual duration) => BoostbackShooter.ShootAt(Booster(), frame, Separation, Mass0,
            10 * Deg, yaw, 0, 0, duration, t, opt, scratch, BoostbackShooter.BurnNodes);

        // The step sizes are 1e-5 rad for yaw and 1e-3 s for duration; a central difference over
        // ±h is compared with each seeded derivative.
        double yaw = 2 * Deg, dur = 40, hy = 1e-5, hd = 1e-3;
        // Only one input is seeded per shot, so .D holds the derivative with respect to that input
        // alone.
        var sy = At(Dual.Seed(yaw), dur);
        var sd = At(yaw, Dual.Seed(dur));
        Assert.True(sy.Valid && sd.Valid);
        var yp = At(yaw + hy, dur); var ym = At(yaw - hy, dur);
        var dp = At(yaw, dur + hd); var dm = At(yaw, dur - hd);
        // The tolerance is relative, 1e-3 × (1 + |analytic|), so both large and near-zero slopes
        // are judged fairly.
        void Check(double analytic, double plus, double minus, double h) =>
            Assert.True(Math.Abs(analytic - (plus - minus) / (2 * h)) < 1e-3 * (1 + Math.Abs(analytic)),
                $"{analytic} vs {(plus - minus) / (2 * h)}");
        Check(sy.MissDownrange.D, yp.MissDownrange.V, ym.MissDownrange.V, hy);
        Check(sy.MissCrossrange.D, yp.MissCrossrange.V, ym.MissCrossrange.V, hy);
        Check(sd.MissDownrange.D, dp.MissDownrange.V, dm.MissDownrange.V, hd);
        Check(sd.MissCrossrange.D, dp.MissCrossrange.V, dm.MissCrossrange.V, hd);
        // The propellant's derivative with respect to burn time must be exactly the 300 kg/s mass
        // flow.
        Assert.Equal(300, sd.PropellantUsed.D, 9);
    }

    public enum Failure { OutOfPropellant, FlewIntoGround, NeverLands }

    [Theory]
    [InlineData(Failure.OutOfPropellant)]
    [InlineData(Failure.FlewIntoGround)]
    [InlineData(Failure.NeverLands)]
    public void ShootAt_FailedShot_SaysWhy(Failure failure)
    {
        var opt = ImpactOptions.Default(R);
        // A 900 s horizon ends the climbing case's flight without a landing.
        opt.MaxTime = 900;
        double[] x0 = (double[])Separation.Clone();
        double pitch = 10, duration = 45;
        switch (failure)
        {
            case Failure.OutOfPropellant: duration = 200; break;                     // 60 t of a 40 t booster
            // The booster starts 3 km up, falling at 200 m/s, with the pitch set to −89°.
            case Failure.FlewIntoGround: x0 = new[] { R + 3000, 0, 0, -200, 100, 0 }; pitch = -89; break;
            case Failure.NeverLands: pitch = 89; duration = 120; break;             // still climbing at the horizon
        }
        var shot = Shoot(x0, pitch, 0, duration, x0.Take(3).ToArray(), opt);
        Assert.False(shot.Valid);
        // Each case must set its own flag and leave the other two false.
        Assert.Equal(failure == Failure.OutOfPropellant, shot.OutOfPropellant);
        Assert.Equal(failure == Failure.FlewIntoGround, shot.FlewIntoGround);
        Assert.Equal(failure == Failure.NeverLands, shot.Infeasible);
    }
}
