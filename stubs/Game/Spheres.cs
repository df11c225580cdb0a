// Stand-in for the game: spheres of influence. Inside a moon's sphere of influence (its
// SphereOfInfluence about its centre) a vehicle belongs to the moon: the moon's gravity acts and the
// vehicle's state and orbit are relative to it; back outside, it belongs to the moon's parent again.
// The vehicle's live flight plan follows its conic on through the spheres it crosses, as the
// transfer planner's plans do: the crossings are found by sampling and bisection on the distance in
// three dimensions.
using Brutal.Numerics;

namespace KSA;

public partial class Vehicle
{
    /// <summary>
    /// After a step that ends at <paramref name="time"/>: out of its parent's sphere the vehicle
    /// passes to the parent's parent, into the sphere of one of its parent's moons it passes to that
    /// moon; its state and orbit are then taken about the new parent.
    /// </summary>
    internal void CrossSpheres(UniverseTime time)
    {
        if (Parent.Parent is Celestial outer && Parent.Orbit is { } orbit && _position.Length() > Parent.SphereOfInfluence)
        {
            var body = orbit.GetStateVectorsAt(time);
            Enter(outer, time, _position + body.PositionCci, _velocity + body.VelocityCci);
            return;
        }
        foreach (var moon in Moons(Parent))
        {
            var at = moon.Orbit!.GetStateVectorsAt(time);
            if ((_position - at.PositionCci).Length() >= moon.SphereOfInfluence) continue;
            Enter(moon, time, _position - at.PositionCci, _velocity - at.VelocityCci);
            return;
        }
    }

    private void Enter(Celestial parent, UniverseTime time, double3 position, double3 velocity)
    {
        Parent = parent;
        _position = position;
        _velocity = velocity;
        Orbit = Orbit.CreateFromStateCci(parent, time, position, velocity);
    }

    /// <summary>The bodies that orbit <paramref name="body"/> within a sphere of influence of their own.</summary>
    internal static IEnumerable<Celestial> Moons(IParentBody body) => Universe.CurrentSystem?.All.OfType<Celestial>()
        .Where(c => c.Parent?.Id == body.Id && c.Orbit is not null && c.SphereOfInfluence > 0 && double.IsFinite(c.SphereOfInfluence)) ?? [];
}

public sealed partial class FlightPlan
{
    /// <summary>
    /// Follows the last conic on from <paramref name="now"/> through the spheres it crosses, up to
    /// <paramref name="maxPatches"/> conics: into the sphere of a moon of its primary
    /// (TargetEncounter, the next conic about the moon) or out of its primary's sphere (SoiExit, the
    /// next conic about the primary's parent), whichever comes first and before the conic meets its
    /// primary's surface.
    /// </summary>
    internal void FollowSpheres(UniverseTime now, int maxPatches)
    {
        while (Patches.Count > 0 && Patches.Count < maxPatches)
        {
            var last = Patches[^1];
            if (!last.EndTime.IsEndOfTime() || last.EndTransition != PatchTransition.None) break;
            var conic = last.Orbit;
            var body = last.PrimaryBody!;
            double from = Math.Max(last.ConicStartTime.Seconds(), now.Seconds());
            double to = conic.IsBound ? from + conic.Period : Math.Max(from, conic.TimeAtPeriapsis.Seconds()) + 86400;
            double3 At(double t) => conic.GetStateVectorsAt(new UniverseTime(t)).PositionCci;
            double impact = conic.Periapsis < body.MeanRadius ? FirstTime(t => At(t).Length() < body.MeanRadius, from, to, 512) : double.NaN;
            if (!double.IsNaN(impact)) to = impact;
            double first = double.NaN;
            IOrbiter? next = null;
            if (body is IOrbiter { Parent: { } outer, Orbit: not null } && double.IsFinite(body.SphereOfInfluence)
                && (!conic.IsBound || conic.Apoapsis > body.SphereOfInfluence))
                (first, next) = (FirstTime(t => At(t).Length() > body.SphereOfInfluence, from, to, 512), (IOrbiter)outer);
            foreach (var moon in Vehicle.Moons(body))
            {
                double entry = FirstTime(t => (At(t) - moon.Orbit!.GetStateVectorsAt(new UniverseTime(t)).PositionCci).Length()
                    < moon.SphereOfInfluence, from, double.IsNaN(first) ? to : first, 2048);
                if (!double.IsNaN(entry)) (first, next) = (entry, moon);
            }
            if (double.IsNaN(first) || next is null) break;
            var at = new UniverseTime(first);
            if (next.Parent?.Id == body.Id)
            {
                Patches.Add(Enter(last, next, at));
                continue;
            }
            var craft = conic.GetStateVectorsAt(at);
            last.EndTime = at;
            last.EndTransition = PatchTransition.SoiExit;
            var own = body.Orbit!.GetStateVectorsAt(at);
            Patches.Add(new PatchedConic(Orbit.CreateFromStateCci((IParentBody)next, at, craft.PositionCci + own.PositionCci,
                craft.VelocityCci + own.VelocityCci, conic.OrbitLineColor), at, UniverseTime.EndOfTime));
        }
    }
}
