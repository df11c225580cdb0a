/*
 * The inputs of one G-FOLD powered-descent problem: the start and end states, the engine's thrust
 * band and mass flow, the craft's masses, gravity and the path limits. Vectors are in the site's
 * frame with component 0 up (the two others horizontal), so gravity acts along -0 and heights are
 * read from component 0.
 */
namespace AdvancedFlightComputer.Guidance.Gfold;

/// <summary>
/// One powered-descent problem for <see cref="GfoldPlanner"/>: an immutable copy of everything a
/// solve reads, so a solve can run off the host thread.
/// </summary>
public sealed record GfoldParams
{
    /// <summary>Start position (m), component 0 up.</summary>
    public required double[] R0 { get; init; }

    /// <summary>Start velocity (m/s).</summary>
    public required double[] V0 { get; init; }

    /// <summary>Landing target position (m).</summary>
    public required double[] Rf { get; init; }

    /// <summary>Velocity at the target (m/s); zero for a touchdown.</summary>
    public double[] Vf { get; init; } = [0.0, 0.0, 0.0];

    /// <summary>Lowest thrust the plan may use while lit (N): the throttle floor times full thrust.</summary>
    public double R1 { get; init; }

    /// <summary>Highest thrust the plan may use (N).</summary>
    public required double R2 { get; init; }

    /// <summary>Mass flow per newton of thrust, 1/(Isp·g0) (s/m).</summary>
    public required double Alpha { get; init; }

    /// <summary>Mass at the start of the descent (kg).</summary>
    public required double WetMass { get; init; }

    /// <summary>Propellant on board at the start (kg). The solve does not stop at it: it reports
    /// <see cref="GfoldTrajectory.FuelUsed"/> and the caller compares.</summary>
    public required double FuelMass { get; init; }

    /// <summary>Largest thrust acceleration the plan may ask for (m/s²); not finite or not positive
    /// = no limit beyond the thrust band.</summary>
    public double AccelMax { get; init; } = double.PositiveInfinity;

    /// <summary>Magnitude of the surface gravity (m/s²), acting along -component 0.</summary>
    public required double GravityMag { get; init; }

    /// <summary>Smallest angle above the horizon the path may approach the target from (deg);
    /// 0 or less switches the glide-slope cone off.</summary>
    public double GlideSlopeDeg { get; init; } = 1.0;

    /// <summary>Largest angle of the thrust from vertical (deg); 180 or more switches it off.</summary>
    public double PointingDeg { get; init; } = 90.0;

    /// <summary>Speed limit of the path (m/s); not finite or not positive = none.</summary>
    public double VMax { get; init; } = 500.0;
}
