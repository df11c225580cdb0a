/*
 * Circularize as a split burn: each pass is a horizontal burn at the chosen apsis that brings the
 * other apsis part of the way to it; the last one makes the orbit circular.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal sealed class CircularizeIntent : IManeuverIntent
{
    // An orbit this round is circular.
    private const double CircularEccentricity = 0.002;

    public CircularizeIntent(bool atApoapsis) { AtApoapsis = atApoapsis; }

    /// <summary>Burn at the apoapsis (else at the periapsis).</summary>
    public bool AtApoapsis { get; }

    public string Kind => "Target Orbit";

    public string TypeKey => AtApoapsis ? "Circularize Apoapsis" : "Circularize Periapsis";

    public OrbitManeuvers.ManeuverResult? ComputeManeuver(Vehicle vehicle)
        => vehicle.Orbit is { } orbit ? Single(orbit, Universe.GetElapsedTime(), true) : null;

    public bool IsSatisfied(Vehicle vehicle) => vehicle.Orbit is { IsBound: true } orbit && orbit.Eccentricity < CircularEccentricity;

    public PassPlanResult RecomputePass(Vehicle vehicle, int passIndex, int passCountTotal, SplitMode mode)
        => IntentPass.Plan(vehicle, Single, FiniteBurnGoal.Circular, passIndex, passCountTotal, mode);

    public void WriteToToml(TextWriter w)
    {
        w.WriteLine("kind = \"circularize\"");
        w.WriteLine("at_apoapsis = " + (AtApoapsis ? "true" : "false"));
    }

    private OrbitManeuvers.ManeuverResult? Single(Orbit orbit, UniverseTime earliest, bool lastPass)
        => OrbitManeuvers.ComputeCircularize(orbit, AtApoapsis, earliest);
}
