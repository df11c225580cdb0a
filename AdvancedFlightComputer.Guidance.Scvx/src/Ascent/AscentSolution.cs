/*
 * A solved ascent as flat node arrays: time, inertial position, velocity and throttle vector (three
 * values a node), the dynamic pressure and its product with the angle of attack, the stage each
 * node flies on, each stage's burn time and the recovered boosters' figures. Usable says whether
 * the trajectory may be flown; Iterations and Accepted count the solve's passes and those whose
 * subproblem solved; SeedLeastMaxQ is the least peak dynamic pressure the seed could
 * reach, NaN when the seed never measured it.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>The ascent plan, node by node.</summary>
public sealed class AscentSolution
{
    /// <summary>Number of nodes; every per-node array holds this many entries (three times for vectors).</summary>
    public int Nodes { get; init; }

    /// <summary>Time of each node from lift-off, seconds.</summary>
    public double[] Time { get; init; } = [];

    /// <summary>Inertial position, three values a node, metres.</summary>
    public double[] Position { get; init; } = [];

    /// <summary>Inertial velocity, three values a node, metres per second.</summary>
    public double[] Velocity { get; init; } = [];

    /// <summary>Throttle vector, three values a node: the thrust direction scaled by the throttle.</summary>
    public double[] Throttle { get; init; } = [];

    /// <summary>Dynamic pressure at each node, pascals.</summary>
    public double[] DynamicPressure { get; init; } = [];

    /// <summary>Dynamic pressure times angle of attack at each node, pascal-radians.</summary>
    public double[] QAlpha { get; init; } = [];

    /// <summary>The stage index each node flies on.</summary>
    public int[] NodeStage { get; init; } = [];

    /// <summary>Burn time of each stage, seconds.</summary>
    public double[] BurnTime { get; init; } = [];

    /// <summary>The recovered boosters' figures, one per recovery of the problem.</summary>
    public AscentRecoveryResult[] Recoveries { get; init; } = [];

    /// <summary>The mass at the end of the climb, kilograms.</summary>
    public double FinalMass { get; init; }

    /// <summary>True when the trajectory may be flown.</summary>
    public bool Usable { get; init; }

    /// <summary>The passes the solve ran, and those of them whose subproblem solved and moved the trajectory.</summary>
    public int Iterations { get; init; }
    public int Accepted { get; init; }

    /// <summary>The least peak dynamic pressure the seed could reach, pascals; NaN when unknown.</summary>
    public double SeedLeastMaxQ { get; init; } = double.NaN;
}
