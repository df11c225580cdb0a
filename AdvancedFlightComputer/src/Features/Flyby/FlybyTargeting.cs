/*
 * Aims a departure at a moon's periapsis instead of its centre. The transfer arc is the Lambert
 * arc from the craft at the burn time to a point beside the moon at arrival, moved until the arc
 * enters the moon's sphere offset by the impact parameter that a hyperbola of the asked periapsis
 * radius needs there at the arc's excess speed, on the asked side. The offset changes the arc, so
 * the aim is repeated a few times.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Flyby;

internal static class FlybyTargeting
{
    /// <summary>
    /// A flyby departure: the burn (local frame and parent frame) at BurnTime, the transit, the
    /// arrival excess speed, the asked periapsis radius, whether the aim settled, the impact
    /// parameter aimed at, the last aim change, and the arrival.
    /// </summary>
    internal readonly record struct FlybyResult(
        double3 DvVlf,
        double3 DvCci,
        UniverseTime BurnTime,
        double TransitSeconds,
        double ArrivalSpeed,
        double TargetPeRadiusMeters,
        bool Converged,
        double ImpactParameterMeters,
        double AimChangeMeters,
        UniverseTime? Arrival);

    /// <summary>The departure, or null with the reason it could not be aimed.</summary>
    internal readonly record struct FlybyOutcome(FlybyResult? Result, string Reason);

    /// <summary>Aim changes below this (m) count as settled.</summary>
    private const double SettledM = 100;

    internal static FlybyOutcome ComputeFlybyDeparture(Vehicle vehicle, Celestial moon, UniverseTime start, UniverseTime transit,
        double periapsisRadius, FlybySide side, int iterations)
    {
        if (vehicle.Orbit is not { } orbit || moon.Orbit is not { } moonOrbit || moonOrbit.Parent.Id != orbit.Parent.Id)
            return new(null, "The moon does not orbit the craft's body.");
        if (!(transit.Seconds() > 0) || !(periapsisRadius > 0))
            return new(null, "No transit or periapsis asked.");
        double mu = orbit.Mu;
        var arrival = start + transit;
        var craft = orbit.GetStateVectorsAt(start);
        var moonAt = moonOrbit.GetStateVectorsAt(arrival);
        var aim = moonAt.PositionCci;
        double3 v1 = default, v2 = default;
        double impact = 0, change = double.PositiveInfinity, speed = double.NaN;
        for (int i = 0; i <= iterations; i++)
        {
            OrbitalTransfers.SuperiorLambert(mu, craft.PositionCci, aim, transit, ref v1, ref v2);
            var relative = v2 - moonAt.VelocityCci;
            speed = relative.Length();
            if (!double.IsFinite(speed) || speed <= 0) return new(null, "No transfer arc for this departure and transit.");
            if (i == iterations) break;
            // The moon's conic starts where the arc enters its sphere: the offset is set there.
            var (at, approach) = SphereEntry(Orbit.CreateFromStateCci(orbit.Parent, start, craft.PositionCci, v1), moonOrbit,
                moon.SphereOfInfluence, start, arrival);
            double excess = Math.Sqrt(Math.Max(0, double3.Dot(approach, approach) - 2 * moon.Mu / moon.SphereOfInfluence));
            impact = OrbitalTransfers.ImpactParameterAtSoiEntry(moon.Mu, moon.SphereOfInfluence, excess, periapsisRadius);
            var across = at - double3.Dot(at, Double3Ex.Normalized(approach)) * Double3Ex.Normalized(approach);
            var next = aim + impact * SideDirection(side, approach, moonAt, moonOrbit) - across;
            change = (next - aim).Length();
            aim = next;
        }
        var dvCci = v1 - craft.VelocityCci;
        var dvVlf = Double3Ex.Transform(dvCci, QuaternionEx.Inverse(craft.GetVlf2ParentCci().OrIdentity()));
        return new(new FlybyResult(dvVlf, dvCci, start, transit.Seconds(), speed, periapsisRadius, change < SettledM,
            impact, change, arrival), "");
    }

    // The arc's position and velocity relative to the moon where it enters the moon's sphere
    // (bisection between the burn, outside, and the arrival, inside).
    private static (double3 Position, double3 Velocity) SphereEntry(Orbit arc, Orbit moonOrbit, double sphere, UniverseTime from, UniverseTime to)
    {
        (double3, double3) Relative(UniverseTime t)
        {
            StateVectors craft = arc.GetStateVectorsAt(t), moon = moonOrbit.GetStateVectorsAt(t);
            return (craft.PositionCci - moon.PositionCci, craft.VelocityCci - moon.VelocityCci);
        }
        for (int k = 0; k < 60; k++)
        {
            var mid = from + (to - from) * 0.5;
            if (Relative(mid).Item1.Length() > sphere) from = mid; else to = mid;
        }
        return Relative(to);
    }

    // Unit vector across the approach: towards the parent (inner), away (outer), or along the
    // moon's orbit normal (north) or against it (south).
    private static double3 SideDirection(FlybySide side, double3 approach, StateVectors moon, Orbit moonOrbit)
    {
        var along = Double3Ex.Normalized(approach);
        double3 raw = side switch
        {
            FlybySide.Inner => -moon.PositionCci,
            FlybySide.Outer => moon.PositionCci,
            FlybySide.North => moonOrbit.GetOrbitNormalCci(),
            _ => -moonOrbit.GetOrbitNormalCci(),
        };
        return Double3Ex.NormalizeOrZero(raw - double3.Dot(raw, along) * along);
    }
}
