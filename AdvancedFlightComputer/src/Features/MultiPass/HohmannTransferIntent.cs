/*
 * A Hohmann transfer to a craft or body that orbits the same body, as a split burn: the passes
 * before the last raise (or lower) the far apsis at the next burn point; the last pass is the
 * phased departure, at the apsis passage where the target meets the craft at the far apsis.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal sealed class HohmannTransferIntent : IManeuverIntent
{
    // The far apsis reaches the target's radius within this share.
    private const double ToleranceFraction = 0.002;

    private readonly IOrbiter _target;
    private string _craftId = "";

    public HohmannTransferIntent(IOrbiter target) { _target = target; }

    /// <summary>The id of the craft or body the transfer goes to.</summary>
    public string TargetId => _target.Id;

    public string Kind => "Transfer";

    public string TypeKey => "Transfer";

    public OrbitManeuvers.ManeuverResult? ComputeManeuver(Vehicle vehicle)
    {
        _craftId = vehicle.Id;
        return vehicle.Orbit is { } orbit ? Single(orbit, Universe.GetElapsedTime(), true) : null;
    }

    public bool IsSatisfied(Vehicle vehicle)
    {
        if (vehicle.Orbit is not { } orbit || _target.Orbit is not { } target)
            return false;
        if (!orbit.IsBound)
            return true;
        double rt = target.SemiMajorAxis;
        return rt >= orbit.SemiMajorAxis
            ? orbit.Apoapsis >= rt * (1.0 - ToleranceFraction)
            : orbit.Periapsis <= rt * (1.0 + ToleranceFraction);
    }

    public PassPlanResult RecomputePass(Vehicle vehicle, int passIndex, int passCountTotal, SplitMode mode)
    {
        _craftId = vehicle.Id;
        if (_target.Orbit is null)
            return PassPlanResult.Fail(PassPlanFailure.Other, "TARGET HAS NO ORBIT");
        return IntentPass.Plan(vehicle, Single, FiniteBurnGoal.Apsis, passIndex, passCountTotal, mode);
    }

    public void WriteToToml(TextWriter w)
    {
        w.WriteLine("kind = \"transfer\"");
        w.WriteLine("target = \"" + TargetId.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
    }

    private OrbitManeuvers.ManeuverResult? Single(Orbit orbit, UniverseTime earliest, bool lastPass)
        => _target.Orbit is { } target
            ? HohmannMultiPassPlanner.Departure(orbit, target, earliest, lastPass, _craftId, TargetId)
            : null;
}
