/*
 * A solved bellyflop: node states and controls over the flight time Sigma from StartTime, with how
 * the solve went. ControlAt interpolates the controls linearly between the evenly spaced nodes and
 * holds the end values outside the plan.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

/// <summary>The attitude schedule of one fall, and how well it closes.</summary>
public sealed class BellyflopPlan
{
    /// <summary>The clock at node 0, seconds.</summary>
    public double StartTime { get; init; }
    /// <summary>Flight time from node 0 to the last node, seconds.</summary>
    public double Sigma { get; init; }
    /// <summary>Node states (x, y, z, vx, vy, vz) in the site frame.</summary>
    public required double[,] X { get; init; }
    /// <summary>Node controls (alpha, beta, psi), radians.</summary>
    public required double[,] U { get; init; }
    public bool Converged { get; init; }
    public int Iterations { get; init; }
    public double MaxDefect { get; init; }
    public double MissM { get; init; }
    public double SolveMs { get; init; }
    public bool Cold { get; init; }

    /// <summary>The clock at the last node.</summary>
    public double EndTime => StartTime + Sigma;

    /// <summary>The commanded flow angles and yaw at clock <paramref name="t"/>.</summary>
    public (double Alpha, double Beta, double Psi) ControlAt(double t)
    {
        int n = U.GetLength(0);
        if (n == 1 || !(Sigma > 0)) return (U[0, 0], U[0, 1], U[0, 2]);
        double s = Math.Clamp((t - StartTime) / Sigma, 0.0, 1.0) * (n - 1);
        int k = Math.Min((int)s, n - 2);
        double f = s - k;
        double L(int j) => U[k, j] + (U[k + 1, j] - U[k, j]) * f;
        return (L(0), L(1), L(2));
    }
}
