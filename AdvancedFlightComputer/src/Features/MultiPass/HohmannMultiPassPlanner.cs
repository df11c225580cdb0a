/*
 * The departure burn of a Hohmann transfer to a target that orbits the same body: a horizontal
 * burn that puts the far apsis of the craft's orbit at the target's orbital radius. On a circular
 * orbit the burn point is free, and the phased departure is the time within one synodic period at
 * which the target arrives at the far apsis together with the craft. On an eccentric orbit (after
 * earlier passes of a split) the burn belongs at the near apsis, so the phased departure is the
 * apsis passage, of the next revolutions, with the smallest phase error; the chosen passage is
 * kept per craft and target (the shift cache) so the plan does not jump between two passages of
 * nearly the same error from one frame to the next. An unphased departure is simply the next
 * burn point.
 */
using AdvancedFlightComputer.Features.ManeuverTools;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class HohmannMultiPassPlanner
{
    // Below this eccentricity the burn point is free.
    private const double CircularEccentricity = 0.002;
    // How many apsis passages an eccentric orbit may wait for its phase.
    private const int MaxRevolutions = 30;
    // Samples of the synodic period in the circular search, then a local refinement.
    private const int Samples = 720;
    // At most this many of the craft's periods are searched on a circular orbit.
    private const double MaxSearchPeriods = 60.0;

    // The chosen apsis passage per (craft, target).
    private static readonly Dictionary<(string Craft, string Target), UniverseTime> _shift = new();

    public static void ResetShiftCache() => _shift.Clear();

    /// <summary>
    /// The departure toward <paramref name="target"/> from <paramref name="orbit"/>, no earlier than
    /// <paramref name="earliest"/>; phased so the target meets the craft at the far apsis when
    /// <paramref name="phased"/>. Null when the target orbits another body or the orbits cannot be joined.
    /// </summary>
    public static OrbitManeuvers.ManeuverResult? Departure(Orbit orbit, Orbit target, UniverseTime earliest, bool phased,
        string craftId, string targetId)
    {
        if (!orbit.IsBound || !ReferenceEquals(orbit.Parent, target.Parent) || !(target.SemiMajorAxis > 0))
            return null;
        double rt = target.SemiMajorAxis;
        UniverseTime time;
        if (orbit.Eccentricity < CircularEccentricity)
        {
            time = phased ? PhasedOnCircle(orbit, target, earliest) : earliest;
        }
        else
        {
            // Raising goes from the periapsis, lowering from the apoapsis.
            var apsis = new TrueAnomaly(rt >= orbit.SemiMajorAxis ? 0.0 : Math.PI);
            if (orbit.TimeOfTrueAnomaly(apsis, earliest, true) is not { } next)
                return null;
            time = phased ? PhasedAtApsis(orbit, target, next, craftId, targetId) : next;
        }
        return Burn(orbit, time, rt);
    }

    // The horizontal burn at time that puts the other apsis at rt.
    private static OrbitManeuvers.ManeuverResult? Burn(Orbit orbit, UniverseTime time, double rt)
    {
        StateVectors state = orbit.GetStateVectorsAt(time);
        double3 r = state.PositionCci;
        double rn = r.Length();
        double3 radial = r / rn;
        double3 horizontal = double3.NormalizeOrZero(state.VelocityCci - radial * double3.Dot(state.VelocityCci, radial));
        if (horizontal == double3.Zero)
            return null;
        double speed = Math.Sqrt(2.0 * orbit.Mu * rt / (rn * (rn + rt)));
        double3 dvCci = horizontal * speed - state.VelocityCci;
        doubleQuat vlf = QuaternionEx.OrIdentity(state.GetVlf2ParentCci());
        double3 dvVlf = Double3Ex.Transform(dvCci, QuaternionEx.Inverse(vlf));
        return new OrbitManeuvers.ManeuverResult(time, dvVlf, dvCci);
    }

    // The angle between where the target is when the craft reaches the far apsis and that apsis.
    private static double PhaseError(Orbit orbit, Orbit target, UniverseTime time)
    {
        double3 r = orbit.GetStateVectorsAt(time).PositionCci;
        double rn = r.Length();
        double a = (rn + target.SemiMajorAxis) / 2.0;
        double flight = Math.PI * Math.Sqrt(a * a * a / orbit.Mu);
        double3 there = target.GetStateVectorsAt(time + flight).PositionCci;
        double cos = double3.Dot(double3.Normalize(there), -r / rn);
        return Math.Acos(Math.Clamp(cos, -1.0, 1.0));
    }

    private static UniverseTime PhasedOnCircle(Orbit orbit, Orbit target, UniverseTime earliest)
    {
        double n1 = orbit.GetMeanMotion(), n2 = target.GetMeanMotion();
        double synodic = Math.Abs(n1 - n2) > 1e-12 ? 2.0 * Math.PI / Math.Abs(n1 - n2) : double.PositiveInfinity;
        double span = Math.Min(synodic, MaxSearchPeriods * orbit.Period);
        double step = span / Samples;
        double best = double.PositiveInfinity, bestT = 0.0;
        for (int i = 0; i <= Samples; i++)
        {
            double e = PhaseError(orbit, target, earliest + i * step);
            if (e < best)
            {
                best = e;
                bestT = i * step;
            }
        }
        // Ternary search in the two steps around the best sample.
        double lo = Math.Max(0.0, bestT - step), hi = bestT + step;
        for (int i = 0; i < 60; i++)
        {
            double m1 = lo + (hi - lo) / 3.0, m2 = hi - (hi - lo) / 3.0;
            if (PhaseError(orbit, target, earliest + m1) <= PhaseError(orbit, target, earliest + m2)) hi = m2;
            else lo = m1;
        }
        return earliest + (lo + hi) / 2.0;
    }

    private static UniverseTime PhasedAtApsis(Orbit orbit, Orbit target, UniverseTime next, string craftId, string targetId)
    {
        double period = orbit.Period;
        if (_shift.TryGetValue((craftId, targetId), out UniverseTime kept) && kept >= next)
        {
            // The kept passage is still ahead: it is one of this orbit's passages when it lies a
            // whole number of periods after the next one.
            double revs = (kept - next).Seconds() / period;
            if (Math.Abs(revs - Math.Round(revs)) < 0.01 && revs <= MaxRevolutions)
                return next + Math.Round(revs) * period;
        }
        double best = double.PositiveInfinity;
        UniverseTime bestTime = next;
        for (int k = 0; k <= MaxRevolutions; k++)
        {
            UniverseTime t = next + k * period;
            double e = PhaseError(orbit, target, t);
            if (e < best)
            {
                best = e;
                bestTime = t;
            }
        }
        _shift[(craftId, targetId)] = bestTime;
        return bestTime;
    }
}
