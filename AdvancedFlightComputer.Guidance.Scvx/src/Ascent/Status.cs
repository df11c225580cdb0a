/*
 * Lists how an ascent solve can end and the four ways a separated booster's return is drawn. Site
 * and OptimalReturn both describe a boostback relight, but BoosterReturn.Compute changes the path
 * only for Site and draws the inert arc for the other three.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

public enum AscentStatus
{
    /// <summary>Converged to the ascent problem's tolerances.</summary>
    Converged,
    /// <summary>The iteration stopped improving: the best trajectory found so far.</summary>
    Stalled,
    /// <summary>The iteration budget was spent without converging.</summary>
    IterationLimit,
    Cancelled,
    /// <summary>No usable trajectory was found.</summary>
    Failed
}

/// <summary>A recovered booster's path from separation to the ground.</summary>
public enum BoosterReturnMode
{
    /// <summary>The inert arc from separation, with no boostback.</summary>
    Expendable,
    /// <summary>A boostback relight first, steering the arc onto the recovery's body-fixed site.</summary>
    Site,
    /// <summary>A boostback relight first, placing the arc where its remaining boost carries it the
    /// farthest round the body.</summary>
    OptimalReturn,
    /// <summary>The inert arc from separation, with the booster landing where it comes down: the
    /// arc's impact is its landing site.</summary>
    DownrangeLanding,
}
