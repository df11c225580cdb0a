/*
 * Set apoapsis or set periapsis as a split burn: each pass is a horizontal burn at the opposite
 * apsis that moves the goal apsis part of the way to the target radius; the last one puts it there.
 */
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal sealed class ApseIntent : IManeuverIntent
{
    // The goal apsis is reached within the larger of these.
    private const double ToleranceM = 1000.0;
    private const double ToleranceFraction = 0.002;

    public ApseIntent(bool isSetApoapsis, double targetRadiusMeters)
    {
        IsSetApoapsis = isSetApoapsis;
        TargetRadiusMeters = targetRadiusMeters;
    }

    /// <summary>True to set the apoapsis, false the periapsis.</summary>
    public bool IsSetApoapsis { get; }

    /// <summary>The goal apsis as a distance from the parent's centre, metres.</summary>
    public double TargetRadiusMeters { get; }

    public string Kind => "Target Orbit";

    public string TypeKey => IsSetApoapsis ? "AFC Set Apoapsis" : "AFC Set Periapsis";

    public OrbitManeuvers.ManeuverResult? ComputeManeuver(Vehicle vehicle)
        => vehicle.Orbit is { } orbit ? Single(orbit, Universe.GetElapsedTime(), true) : null;

    public bool IsSatisfied(Vehicle vehicle)
    {
        if (vehicle.Orbit is not { IsBound: true } orbit)
            return false;
        double apsis = IsSetApoapsis ? orbit.Apoapsis : orbit.Periapsis;
        return Math.Abs(apsis - TargetRadiusMeters) <= Math.Max(ToleranceM, ToleranceFraction * TargetRadiusMeters);
    }

    public PassPlanResult RecomputePass(Vehicle vehicle, int passIndex, int passCountTotal, SplitMode mode)
        => IntentPass.Plan(vehicle, Single, FiniteBurnGoal.Apsis, passIndex, passCountTotal, mode);

    public void WriteToToml(TextWriter w)
    {
        w.WriteLine("kind = \"apse\"");
        w.WriteLine("set_apoapsis = " + (IsSetApoapsis ? "true" : "false"));
        w.WriteLine("target_radius_m = " + TargetRadiusMeters.ToString("R", CultureInfo.InvariantCulture));
    }

    private OrbitManeuvers.ManeuverResult? Single(Orbit orbit, UniverseTime earliest, bool lastPass)
    {
        double parentRadius = orbit.Parent.MeanRadius;
        return IsSetApoapsis
            ? OrbitManeuvers.ComputeSetApoapsis(orbit, TargetRadiusMeters - parentRadius, parentRadius, earliest)
            : OrbitManeuvers.ComputeSetPeriapsis(orbit, TargetRadiusMeters - parentRadius, parentRadius, earliest);
    }
}
