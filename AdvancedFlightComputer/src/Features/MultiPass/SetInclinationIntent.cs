/*
 * Set inclination as a split burn: each pass turns the orbit part of the way about its node line
 * at the chosen node; the last one reaches the goal inclination against the reference pole.
 */
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal sealed class SetInclinationIntent : IManeuverIntent
{
    // The goal inclination is reached within this, radians (0.05 degrees).
    private const double ToleranceRad = 0.05 * Math.PI / 180.0;

    public SetInclinationIntent(double targetInclinationRad, bool useDescendingNode, double3 inclinationRef)
    {
        TargetInclinationRad = targetInclinationRad;
        UseDescendingNode = useDescendingNode;
        InclinationRef = inclinationRef;
    }

    public double TargetInclinationRad { get; }

    public bool UseDescendingNode { get; }

    /// <summary>The pole the inclination is measured from.</summary>
    public double3 InclinationRef { get; }

    public string Kind => "Plane Change";

    public string TypeKey => "AFC Set Inclination";

    public OrbitManeuvers.ManeuverResult? ComputeManeuver(Vehicle vehicle)
        => vehicle.Orbit is { } orbit ? Single(orbit, Universe.GetElapsedTime(), true) : null;

    public bool IsSatisfied(Vehicle vehicle)
    {
        if (vehicle.Orbit is not { } orbit)
            return false;
        double cos = Math.Clamp(double3.Dot(orbit.GetOrbitNormalCci(), double3.Normalize(InclinationRef)), -1.0, 1.0);
        return Math.Abs(Math.Acos(cos) - TargetInclinationRad) <= ToleranceRad;
    }

    public PassPlanResult RecomputePass(Vehicle vehicle, int passIndex, int passCountTotal, SplitMode mode)
        => IntentPass.Plan(vehicle, Single, FiniteBurnGoal.Plane(null!), passIndex, passCountTotal, mode);

    public void WriteToToml(TextWriter w)
    {
        w.WriteLine("kind = \"set_inclination\"");
        w.WriteLine("target_inclination_rad = " + TargetInclinationRad.ToString("R", CultureInfo.InvariantCulture));
        w.WriteLine("descending_node = " + (UseDescendingNode ? "true" : "false"));
    }

    private OrbitManeuvers.ManeuverResult? Single(Orbit orbit, UniverseTime earliest, bool lastPass)
        => OrbitManeuvers.ComputeSetInclination(orbit, TargetInclinationRad, UseDescendingNode, earliest, InclinationRef);
}
