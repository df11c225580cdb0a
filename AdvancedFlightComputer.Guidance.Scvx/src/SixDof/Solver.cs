/*
 * Gives the end states of a supervised SixDof solve and the SeedPath callback. Through SeedPath, a
 * hand-shaped guess can set position, axis and thrust at chosen points of the initial seed.
 * Wherever it returns false, the seed falls back to its default.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>How a supervised solve ended.</summary>
public enum ScvxStatus
{
    /// <summary>The augmented Lagrangian satisfied its acceptance test.</summary>
    Converged,
    /// <summary>The iteration budget gave out with the point still feasibility-limited.</summary>
    IterationLimit,
    /// <summary>The trust radii shrank below the movement the solve was chasing.</summary>
    TrustRegionCollapsed,
    Failed
}

/// <summary>A path hint for the seed: a hand-shaped initial guess — the flip, the brake hold — is
/// offered where the seed is built. Writes the inertial position-from-target and axis at a
/// phase-form parameter, with the engine's predicted thrust at it; returns false where the hint
/// abstains and the seed keeps its default there.</summary>
public delegate bool SeedPath(int phase, double f, Span<double> rv, Span<double> axis, out double thrustN);
