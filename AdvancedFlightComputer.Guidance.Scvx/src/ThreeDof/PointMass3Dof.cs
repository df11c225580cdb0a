/*
 * Evaluates a point-mass model at plain numbers: the state and control are lifted to duals with no
 * derivative, the model's right-hand side is taken once and its values are read back.
 */
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.ThreeDof;

/// <summary>The 3-DoF point-mass right-hand side at a state.</summary>
public static class PointMass3Dof
{
    /// <summary>ẋ of state <paramref name="x"/> (r, v, m) under control <paramref name="u"/> (thrust direction, throttle).</summary>
    public static void Eval(IPointMassModel model, double[] x, double[] u, Span<double> dx)
    {
        Span<Dual> xd = stackalloc Dual[7], ud = stackalloc Dual[4], fd = stackalloc Dual[7];
        for (int i = 0; i < 7; i++) xd[i] = x[i];
        for (int i = 0; i < 4; i++) ud[i] = u[i];
        model.F(xd, ud, fd);
        for (int i = 0; i < 7; i++) dx[i] = fd[i].V;
    }
}
