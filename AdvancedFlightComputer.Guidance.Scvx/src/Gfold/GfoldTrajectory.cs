/*
 * One solved G-FOLD descent: the node states, the planned thrust acceleration and the mass at
 * evenly spaced nodes over the time of flight, with the conic solver's status. Vectors are packed
 * three per node in the frame of GfoldParams (component 0 up).
 */
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Guidance.Gfold;

/// <summary>A planned powered descent, or the reason there is none (<see cref="Status"/>).</summary>
public sealed class GfoldTrajectory
{
    /// <summary>How the conic solve ended; only an optimal one carries a usable path.</summary>
    public required ConicStatus Status { get; init; }

    /// <summary>Flight time from the first node to the last (s).</summary>
    public required double TimeOfFlight { get; init; }

    public required int Nodes { get; init; }

    /// <summary>Position at each node (m), 3 per node.</summary>
    public required double[] Position { get; init; }

    /// <summary>Velocity at each node (m/s), 3 per node.</summary>
    public required double[] Velocity { get; init; }

    /// <summary>Thrust acceleration at each node (m/s²), 3 per node; the thrust is it times the mass.</summary>
    public required double[] ThrustAccel { get; init; }

    /// <summary>Mass at each node (kg).</summary>
    public required double[] Mass { get; init; }

    /// <summary>Wall time of the conic solve (ms).</summary>
    public double SolveMs { get; init; }

    /// <summary>True when the solve reached an optimum with finite values.</summary>
    public bool IsUsable => Status is ConicStatus.Optimal or ConicStatus.OptimalInaccurate
        && Mass.Length == Nodes && Nodes > 0 && Mass.All(double.IsFinite) && Position.All(double.IsFinite);

    /// <summary>Propellant the path burns (kg); infinite when there is no usable path.</summary>
    public double FuelUsed => IsUsable ? Mass[0] - Mass[Nodes - 1] : double.PositiveInfinity;
}
