/*
 * Match inclination as a split burn: each pass turns the orbit part of the way into the target's
 * plane at the chosen relative node; the last one lies in it.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal sealed class MatchInclinationIntent : IManeuverIntent
{
    // The planes match within this, radians (0.05 degrees).
    private const double ToleranceRad = 0.05 * Math.PI / 180.0;

    private readonly IOrbiter _target;

    public MatchInclinationIntent(IOrbiter target, bool useDescendingNode)
    {
        _target = target;
        UseDescendingNode = useDescendingNode;
    }

    /// <summary>The id of the craft or body whose plane is matched.</summary>
    public string TargetId => _target.Id;

    public bool UseDescendingNode { get; }

    public string Kind => "Plane Change";

    public string TypeKey => "AFC Match Inclination";

    public OrbitManeuvers.ManeuverResult? ComputeManeuver(Vehicle vehicle)
        => vehicle.Orbit is { } orbit ? Single(orbit, Universe.GetElapsedTime(), true) : null;

    public bool IsSatisfied(Vehicle vehicle)
    {
        if (vehicle.Orbit is not { } orbit || _target.Orbit is not { } target)
            return false;
        double cos = Math.Clamp(double3.Dot(orbit.GetOrbitNormalCci(), target.GetOrbitNormalCci()), -1.0, 1.0);
        return Math.Acos(cos) <= ToleranceRad;
    }

    public PassPlanResult RecomputePass(Vehicle vehicle, int passIndex, int passCountTotal, SplitMode mode)
    {
        if (_target.Orbit is not { } target)
            return PassPlanResult.Fail(PassPlanFailure.Other, "TARGET HAS NO ORBIT");
        return IntentPass.Plan(vehicle, Single, FiniteBurnGoal.Plane(target), passIndex, passCountTotal, mode);
    }

    public void WriteToToml(TextWriter w)
    {
        w.WriteLine("kind = \"match_inclination\"");
        w.WriteLine("target = \"" + TargetId.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        w.WriteLine("descending_node = " + (UseDescendingNode ? "true" : "false"));
    }

    private OrbitManeuvers.ManeuverResult? Single(Orbit orbit, UniverseTime earliest, bool lastPass)
        => _target.Orbit is { } target ? OrbitManeuvers.ComputeMatchInclination(orbit, target, UseDescendingNode, earliest) : null;
}
