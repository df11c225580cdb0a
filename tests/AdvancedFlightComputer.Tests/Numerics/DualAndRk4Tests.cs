/*
 * Checks Dual forward-mode arithmetic and the Rk4 integrator. Every operator and function form is
 * compared with a central difference of its value. A harmonic oscillator then shows that
 * Rk4.Integrate is fourth order and that seeding the end time yields dx(T)/dT.
 */
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Tests.Numerics;

public class DualAndRk4Tests
{
    [Fact]
    public void Dual_EveryRule_MatchesAFiniteDifference()
    {
        // Each operator appears in its Dual–Dual, Dual–constant and constant–Dual forms, so each
        // overload is covered.
        var rules = new (string Name, Func<Dual, Dual> F)[]
        {
            ("a+b", x => x + x * x),
            ("a+c", x => x + 3.0),
            ("c+a", x => 3.0 + x),
            ("a-b", x => x - x * x),
            ("a-c", x => x - 3.0),
            ("c-a", x => 3.0 - x),
            ("-a", x => -(x * x)),
            ("a*b", x => x * Dual.Sin(x)),
            ("a*c", x => x * 2.5),
            ("c*a", x => 2.5 * x),
            ("a/b", x => Dual.Exp(x) / (x + 2.0)),
            ("a/c", x => x / 4.0),
            ("c/a", x => 4.0 / x),
            ("sqrt", x => Dual.Sqrt(x)),
            ("sin", x => Dual.Sin(x)),
            ("cos", x => Dual.Cos(x)),
            ("exp", x => Dual.Exp(x)),
            ("atan2(y,x)", x => Dual.Atan2(x * x, 1.0 - x)),
            ("atan2(x,y)", x => Dual.Atan2(-0.3, x)),
        };
        // At x0 = 0.7 the central difference with h = 1e-6 has error of order h², well inside the
        // 1e-6 relative tolerance.
        const double x0 = 0.7, h = 1e-6;
        foreach (var (name, f) in rules)
        {
            double fd = (f(x0 + h).V - f(x0 - h).V) / (2 * h);
            Dual r = f(Dual.Seed(x0));
            // Seeding must not change the value: the seeded result must equal the unseeded one to
            // 1e-15.
            Assert.True(Math.Abs(r.V - f(x0).V) < 1e-15, name);
            Assert.True(Math.Abs(r.D - fd) < 1e-6 * (1 + Math.Abs(fd)), $"{name}: {r.D} vs {fd}");
        }
        // A plain double converts to a constant, and atan2 at the origin has no slope.
        Assert.Equal(0, ((Dual)5.0).D);
        Assert.Equal(0, Dual.Atan2(new Dual(0, 1), new Dual(0, 1)).D);
    }

    /// <summary>
    /// x'' = −W²x; starting from x = 1 at rest, the exact solution is cos(Wt).
    /// </summary>
    private struct Oscillator : IOdeSystem
    {
        public double W;
        public readonly void Derivative(Dual t, ReadOnlySpan<Dual> x, Span<Dual> dx)
        {
            dx[0] = x[1];
            dx[1] = -W * W * x[0];
        }
    }

    [Fact]
    public void Rk4_Integrate_IsFourthOrder_AndCarriesTheDurationDerivative()
    {
        var sys = new Oscillator { W = 2.0 };
        Span<Dual> x0 = stackalloc Dual[2] { 1.0, 0.0 };
        Span<Dual> x = stackalloc Dual[2];
        // The scratch is sized for two states by IntegrateScratch and is reused by all three
        // calls.
        var scratch = new Dual[Rk4.IntegrateScratch(2)];
        double T = 3.0, exact = Math.Cos(2 * T);

        // 100 then 200 steps over 3 s; for a fourth-order method the error ratio is about 2⁴ = 16.
        Rk4.Integrate(sys, 0, x0, T, 100, x, scratch);
        double e1 = Math.Abs(x[0].V - exact);
        Rk4.Integrate(sys, 0, x0, T, 200, x, scratch);
        double e2 = Math.Abs(x[0].V - exact);
        Assert.InRange(e1 / e2, 14.0, 18.0);     // halving the step cuts the error 16-fold

        // d x(T) / dT is the rate at the end: -2 sin(2T).
        Rk4.Integrate(sys, 0, x0, Dual.Seed(T), 200, x, scratch);
        Assert.Equal(-2 * Math.Sin(2 * T), x[0].D, 6);
        // The rate's end-time derivative is the acceleration −W²cos(WT) = −4cos(6).
        Assert.Equal(-4 * Math.Cos(2 * T), x[1].D, 5);
    }
}
