/*
 * Describes one conic program in the ECOS/SCS layout and the result of solving it. ConicProblem
 * holds the cost, optional quadratic and equality parts, and the cone map with its cone sizes;
 * ConicResult carries status, primal point, cost and iteration count.
 */
namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>An abstract conic program:
/// <code>
/// minimize     ½xᵀPx + cᵀx
/// subject to   A x = b          (A may have zero rows, in which case omit it)
///              G x + s = h, s ∈ K
/// where K = R+_{l} × SOC_{q_1} × ... × SOC_{q_k}
/// </code>
/// The arrangement is the ECOS/SCS convention.</summary>
///
/// <param name="C">Cost vector, length n.</param>
/// <param name="P">Quadratic cost, (n x n) symmetric positive semidefinite, or null.</param>
/// <param name="A">(m x n) equality map, or null when m = 0.</param>
/// <param name="B">Right-hand side of length m.</param>
/// <param name="G">(p x n) cone map, required.</param>
/// <param name="H">Right-hand side of length p.</param>
/// <param name="PositiveOrthantDim">Leading positive-orthant dimension.</param>
public sealed class ConicProblem
{
    public required double[] C { get; init; }
    public SparseCcs? P { get; init; }
    public SparseCcs? A { get; init; }
    public double[]? B { get; init; }
    public required SparseCcs G { get; init; }
    public required double[] H { get; init; }
    public int PositiveOrthantDim { get; init; }
    /// <summary>
    /// Sizes of the second-order cones that follow the positive orthant rows of G, in row order.
    /// </summary>
    public int[] SocDims { get; init; } = Array.Empty<int>();

    /// <summary>
    /// The variable count is read from G, which is always present.
    /// </summary>
    public int Vars => G.Cols;
    public int ConeRows => G.Rows;
    /// <summary>
    /// Zero when A is absent.
    /// </summary>
    public int EqualityRows => A?.Rows ?? 0;
}

/// <summary>What a conic solve returned.</summary>
///
/// <param name="Status">Backend convergence status.</param>
/// <param name="X">Primal solution of length n.</param>
/// <param name="PrimalCost">Primal objective value.</param>
/// <param name="Iterations">Backend iteration count.</param>
public sealed record ConicResult(
    ConicStatus Status,
    double[] X,
    double PrimalCost,
    int Iterations)
{
    /// <summary>
    /// Inaccurate optima count as optimal here.
    /// </summary>
    public bool IsOptimal => Status is ConicStatus.Optimal or ConicStatus.OptimalInaccurate;
}
