/*
 * The classic fixed-step fourth-order Runge-Kutta method over an IOdeSystem, in Dual arithmetic,
 * so a seeded start state, start time or step length carries its derivatives through every step.
 * Step takes one step with caller-supplied scratch; Integrate repeats it over a duration split
 * into equal steps. Neither allocates.
 */
namespace AdvancedFlightComputer.Guidance.Numerics;

/// <summary>Fixed-step classic RK4 over Dual-valued ODE systems.</summary>
public static class Rk4
{
    /// <summary>
    /// Dual values of scratch <see cref="Integrate{T}"/> needs for an n-state system: the same as
    /// one <see cref="Step{T}"/> (5·n), because the running state is kept in the output span.
    /// </summary>
    public static int IntegrateScratch(int n) => 5 * n;

    /// <summary>
    /// One RK4 step of length <paramref name="h"/> from (<paramref name="t"/>,
    /// <paramref name="x"/>) into <paramref name="xOut"/>. <paramref name="scratch"/> holds at
    /// least 5·n values (four stage slopes and one trial state). <paramref name="xOut"/> may be
    /// the same memory as <paramref name="x"/>.
    /// </summary>
    public static void Step<T>(in T sys, Dual t, ReadOnlySpan<Dual> x, Dual h, Span<Dual> xOut, Span<Dual> scratch)
        where T : struct, IOdeSystem
    {
        int n = x.Length;
        if (xOut.Length < n)
            throw new ArgumentException($"xOut must hold {n} states.", nameof(xOut));
        if (scratch.Length < 5 * n)
            throw new ArgumentException($"scratch must be at least {5 * n} long.", nameof(scratch));
        var k1 = scratch.Slice(0, n);
        var k2 = scratch.Slice(n, n);
        var k3 = scratch.Slice(2 * n, n);
        var k4 = scratch.Slice(3 * n, n);
        var tmp = scratch.Slice(4 * n, n);

        Dual half = h * 0.5;
        sys.Derivative(t, x, k1);
        for (int i = 0; i < n; i++) tmp[i] = x[i] + half * k1[i];
        sys.Derivative(t + half, tmp, k2);
        for (int i = 0; i < n; i++) tmp[i] = x[i] + half * k2[i];
        sys.Derivative(t + half, tmp, k3);
        for (int i = 0; i < n; i++) tmp[i] = x[i] + h * k3[i];
        sys.Derivative(t + h, tmp, k4);

        // Each x[i] is read before xOut[i] is written, so the two may alias.
        Dual sixth = h / 6.0;
        for (int i = 0; i < n; i++)
            xOut[i] = x[i] + sixth * (k1[i] + 2.0 * k2[i] + 2.0 * k3[i] + k4[i]);
    }

    /// <summary>
    /// Integrates from (<paramref name="t0"/>, <paramref name="x0"/>) over
    /// <paramref name="duration"/> in <paramref name="steps"/> equal RK4 steps (at least one) and
    /// writes the end state into <paramref name="xOut"/>. A Dual duration carries its derivative
    /// into the end state. <paramref name="scratch"/> holds at least
    /// <see cref="IntegrateScratch"/>(n) values.
    /// </summary>
    public static void Integrate<T>(in T sys, Dual t0, ReadOnlySpan<Dual> x0, Dual duration, int steps,
        Span<Dual> xOut, Span<Dual> scratch) where T : struct, IOdeSystem
    {
        int n = x0.Length;
        if (xOut.Length < n)
            throw new ArgumentException($"xOut must hold {n} states.", nameof(xOut));
        steps = Math.Max(steps, 1);
        Dual h = duration / steps;
        var state = xOut.Slice(0, n);
        x0.CopyTo(state);
        Dual t = t0;
        for (int s = 0; s < steps; s++)
        {
            Step(in sys, t, state, h, state, scratch);
            t += h;
        }
    }
}
