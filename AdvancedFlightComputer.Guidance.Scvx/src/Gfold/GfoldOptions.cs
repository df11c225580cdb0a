/*
 * How a G-FOLD solve is run: the conic solver's time limit and the weight on thrust changes that
 * keeps the planned thrust smooth between nodes.
 */
namespace AdvancedFlightComputer.Guidance.Gfold;

/// <summary>Solver settings of one G-FOLD solve; copied with <c>with</c> to shorten a leg.</summary>
public sealed record GfoldOptions
{
    /// <summary>Time limit of one conic solve (s); 0 or less means no limit.</summary>
    public double SolveTimeLimitS { get; init; } = 0.040;

    /// <summary>Weight on the squared change of thrust acceleration between nodes, per (m/s²)² and
    /// second of flight; 0 switches it off.</summary>
    public double SlewReg { get; init; } = 5.0e-2;
}
