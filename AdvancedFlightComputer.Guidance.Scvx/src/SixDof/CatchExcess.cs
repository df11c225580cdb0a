namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// How far a catch plan exceeds its corridor: the worst excess and where it sits, per family, with the keep-out and
/// geometry details when known.
/// </summary>
public sealed record CatchExcess( double Worst, string Family, int Node, double FunnelM, double KeepOutM, double UprightDeg, double EnvelopeMs, double MassKg ) {
    /// <summary>Depth inside the worst keep-out box.</summary>
    public double KeepOutInsideM { get; init; }

    /// <summary>Name of the keep-out box the plan is deepest inside, empty when none.</summary>
    public string KeepOutInsideBox { get; init; } = "";

    /// <summary>Node of the deepest keep-out violation, -1 when none.</summary>
    public int KeepOutInsideNode { get; init; } = -1;

    /// <summary>The worst geometric excess.</summary>
    public double GeometryWorst { get; init; }

    /// <summary>The family of the worst geometric excess, empty when none.</summary>
    public string GeometryFamily { get; init; } = "";

    /// <summary>Node of the worst geometric excess, -1 when none.</summary>
    public int GeometryNode { get; init; } = -1;

    /// <summary>No excess.</summary>
    public static readonly CatchExcess None = new( 0, "", -1, 0, 0, 0, 0, 0 );
}
