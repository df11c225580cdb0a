/*
 * The impulsive burns of the orbit tools, from two-body mechanics on the orbit the tool plans from.
 * Each tool picks the burn point (an apsis, or a node of the orbit against a plane) no earlier than
 * the earliest time it is given, and the velocity the craft must have there: the circular speed for
 * circularize, the vis-viva speed of the orbit through the other apsis for set periapsis and set
 * apoapsis, the same speed turned into the goal plane for the plane tools. The delta-v is that
 * velocity less the velocity the orbit has there, given in the parent's inertial frame (CCI) and in
 * the velocity-local frame (VLF) a stock burn node takes. RefineForFiniteBurn then hands the
 * impulsive burn to the finite-burn layer, which keeps the goal for the vehicle's real thrust.
 */
using AdvancedFlightComputer.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.ManeuverTools;

/// <summary>The impulsive maneuvers of the orbit tools, and their finite-burn refinement.</summary>
internal static class OrbitManeuvers
{
    /// <summary>Below this eccentricity the apsides are not defined well enough to wait for: the burn is at the earliest time.</summary>
    private const double CircularEccentricity = 0.001;

    /// <summary>Below this sine of the angle between two planes their node line is not defined.</summary>
    private const double SameLineSine = 1e-9;

    /// <summary>One impulsive burn: when, and the delta-v in the velocity-local frame and in CCI.</summary>
    internal readonly record struct ManeuverResult(UniverseTime BurnTime, double3 DvVlf, double3 DvCci);

    /// <summary>
    /// Circularize at the next apoapsis (or periapsis): the horizontal circular speed at that radius.
    /// Null for an orbit that is not bound.
    /// </summary>
    public static ManeuverResult? ComputeCircularize(Orbit orbit, bool circularizeAtApoapsis, UniverseTime earliest)
    {
        if (!orbit.IsBound) return null;
        UniverseTime time = NextApsis(orbit, circularizeAtApoapsis, earliest);
        StateVectors state = orbit.GetStateVectorsAt(time);
        double r = state.PositionCci.Length();
        double3 wanted = Horizontal(state) * Math.Sqrt(orbit.Mu / r);
        return Result(state, time, wanted - state.VelocityCci);
    }

    /// <summary>
    /// Set the periapsis to <paramref name="targetAltitude"/> (metres above <paramref name="parentRadius"/>):
    /// a horizontal burn at the next apoapsis. Null when the orbit is not bound or the new periapsis
    /// would lie above the apoapsis the burn is at.
    /// </summary>
    public static ManeuverResult? ComputeSetPeriapsis(Orbit orbit, double targetAltitude, double parentRadius, UniverseTime earliest)
        => ComputeApsis(orbit, parentRadius + targetAltitude, setApoapsis: false, earliest);

    /// <summary>
    /// Set the apoapsis to <paramref name="targetAltitude"/> (metres above <paramref name="parentRadius"/>):
    /// a horizontal burn at the next periapsis. Null when the orbit is not bound or the new apoapsis
    /// would lie below the periapsis the burn is at.
    /// </summary>
    public static ManeuverResult? ComputeSetApoapsis(Orbit orbit, double targetAltitude, double parentRadius, UniverseTime earliest)
        => ComputeApsis(orbit, parentRadius + targetAltitude, setApoapsis: true, earliest);

    /// <summary>
    /// Turn the orbit into the plane of <paramref name="target"/> at the next relative ascending node
    /// (or descending node). Null when the orbit is not bound or the planes are the same.
    /// </summary>
    public static ManeuverResult? ComputeMatchInclination(Orbit orbit, Orbit target, bool useDescendingNode, UniverseTime earliest)
    {
        if (!orbit.IsBound) return null;
        double3 goalNormal = target.GetOrbitNormalCci();
        double3 normal = orbit.GetOrbitNormalCci();
        // The ascending node of the orbit against the goal plane: pole × orbit normal.
        double3 node = double3.Cross(goalNormal, normal);
        if (node.Length() < SameLineSine) return null;
        return PlaneBurn(orbit, double3.Normalize(node), useDescendingNode, goalNormal, earliest);
    }

    /// <summary>
    /// Set the inclination against the plane whose pole is <paramref name="inclinationRef"/> to
    /// <paramref name="targetInclinationRad"/>, keeping the node line: the burn is at the next
    /// ascending node (or descending node). An orbit in the reference plane has no node line; it turns
    /// about the line through the point it is at the earliest time. Null when the orbit is not bound
    /// or the goal lies outside 0 to π.
    /// </summary>
    public static ManeuverResult? ComputeSetInclination(Orbit orbit, double targetInclinationRad, bool useDescendingNode,
        UniverseTime earliest, double3 inclinationRef)
    {
        if (!orbit.IsBound || !(targetInclinationRad >= 0 && targetInclinationRad <= Math.PI)) return null;
        double3 pole = double3.Normalize(inclinationRef);
        double3 node = double3.Cross(pole, orbit.GetOrbitNormalCci());
        node = node.Length() < SameLineSine
            ? double3.Normalize(orbit.GetStateVectorsAt(earliest).PositionCci)
            : double3.Normalize(node);
        // The normal of the goal orbit: the pole tipped by the goal inclination about the node line.
        double3 goalNormal = pole * Math.Cos(targetInclinationRad) + double3.Cross(node, pole) * Math.Sin(targetInclinationRad);
        return PlaneBurn(orbit, node, useDescendingNode, goalNormal, earliest);
    }

    /// <summary>
    /// The finite burn that reaches the impulsive burn's goal with the vehicle's thrust phases. With no
    /// thrust the impulsive burn comes back.
    /// </summary>
    public static ManeuverResult RefineForFiniteBurn(Orbit orbit, in ManeuverResult impulsive,
        ReadOnlySpan<FiniteBurnPhase> phases, in FiniteBurnGoal goal, UniverseTime earliest)
    {
        var (time, dvVlf) = FiniteBurns.Refine(orbit, impulsive.BurnTime, impulsive.DvVlf, phases, in goal, earliest);
        return new ManeuverResult(time, dvVlf, FiniteBurns.VlfToCci(orbit, time, dvVlf));
    }

    // A horizontal burn at one apsis that puts the other apsis at the target radius.
    private static ManeuverResult? ComputeApsis(Orbit orbit, double targetRadius, bool setApoapsis, UniverseTime earliest)
    {
        if (!orbit.IsBound || !(targetRadius > 0)) return null;
        // The apoapsis is set from the periapsis and the periapsis from the apoapsis.
        UniverseTime time = NextApsis(orbit, atApoapsis: !setApoapsis, earliest);
        StateVectors state = orbit.GetStateVectorsAt(time);
        double r = state.PositionCci.Length();
        if (setApoapsis ? targetRadius < r : targetRadius > r) return null;
        // Vis-viva on the orbit with apsides r and targetRadius: v² = 2μ·rt / (r·(r + rt)).
        double speed = Math.Sqrt(2.0 * orbit.Mu * targetRadius / (r * (r + targetRadius)));
        return Result(state, time, Horizontal(state) * speed - state.VelocityCci);
    }

    // At the node (or the opposite point), the velocity turned into the goal plane: the radial part
    // kept, the horizontal part of the same size along goalNormal × r.
    private static ManeuverResult? PlaneBurn(Orbit orbit, double3 ascendingNode, bool useDescendingNode, double3 goalNormal,
        UniverseTime earliest)
    {
        double3 direction = useDescendingNode ? -ascendingNode : ascendingNode;
        UniverseTime time = NextTimeAtDirection(orbit, direction, earliest);
        StateVectors state = orbit.GetStateVectorsAt(time);
        double3 radial = double3.Normalize(state.PositionCci);
        double radialSpeed = double3.Dot(state.VelocityCci, radial);
        double horizontalSpeed = (state.VelocityCci - radial * radialSpeed).Length();
        double3 along = double3.Normalize(double3.Cross(double3.Normalize(goalNormal), radial));
        double3 wanted = radial * radialSpeed + along * horizontalSpeed;
        return Result(state, time, wanted - state.VelocityCci);
    }

    private static ManeuverResult Result(StateVectors state, UniverseTime time, double3 dvCci)
    {
        doubleQuat vlf2Cci = QuaternionEx.OrIdentity(state.GetVlf2ParentCci());
        return new ManeuverResult(time, Double3Ex.Transform(dvCci, QuaternionEx.Inverse(vlf2Cci)), dvCci);
    }

    // The unit vector in the orbit plane, perpendicular to the radius, on the side the craft moves.
    private static double3 Horizontal(StateVectors state)
    {
        double3 radial = double3.Normalize(state.PositionCci);
        double3 normal = double3.Normalize(double3.Cross(state.PositionCci, state.VelocityCci));
        return double3.Cross(normal, radial);
    }

    // The next apoapsis or periapsis at or after earliest; the earliest time itself on an orbit too
    // round to have one.
    private static UniverseTime NextApsis(Orbit orbit, bool atApoapsis, UniverseTime earliest)
    {
        if (orbit.Eccentricity < CircularEccentricity) return earliest;
        StateVectors state = orbit.GetStateVectorsAt(earliest);
        double3 periapsis = EccentricityVector(orbit.Mu, state);
        return NextTimeAtDirection(orbit, atApoapsis ? -periapsis : periapsis, earliest);
    }

    private static double3 EccentricityVector(double mu, StateVectors state)
    {
        double3 r = state.PositionCci, v = state.VelocityCci;
        return double3.Cross(v, double3.Cross(r, v)) / mu - r / r.Length();
    }

    /// <summary>
    /// The first time at or after <paramref name="earliest"/> that the craft is in the direction
    /// <paramref name="direction"/> (projected into its orbit plane), by Kepler's equation.
    /// </summary>
    private static UniverseTime NextTimeAtDirection(Orbit orbit, double3 direction, UniverseTime earliest)
    {
        double mu = orbit.Mu;
        StateVectors state = orbit.GetStateVectorsAt(earliest);
        double3 normal = double3.Normalize(double3.Cross(state.PositionCci, state.VelocityCci));
        double3 eVector = EccentricityVector(mu, state);
        double e = eVector.Length();
        // The angles are measured from the periapsis, or from the craft on a circular orbit.
        double3 reference = e > 1e-12 ? eVector / e : double3.Normalize(state.PositionCci);
        double nowAngle = AngleAround(normal, reference, state.PositionCci);
        double goalAngle = AngleAround(normal, reference, direction);
        double a = orbit.SemiMajorAxis;
        double meanMotion = Math.Sqrt(mu / (a * a * a));
        double period = 2.0 * Math.PI / meanMotion;
        double dt = (MeanAnomaly(goalAngle, e) - MeanAnomaly(nowAngle, e)) / meanMotion;
        dt %= period;
        if (dt < 0) dt += period;
        // A point the craft is at now comes out a rounding error short of a whole period.
        if (period - dt < 1e-9 * period) dt = 0;
        return earliest + dt;
    }

    private static double AngleAround(double3 normal, double3 reference, double3 direction)
        => Math.Atan2(double3.Dot(normal, double3.Cross(reference, direction)), double3.Dot(reference, direction));

    // Mean anomaly of a true anomaly on an ellipse of eccentricity e.
    private static double MeanAnomaly(double trueAnomaly, double e)
    {
        double eccentric = 2.0 * Math.Atan2(Math.Sqrt(1 - e) * Math.Sin(trueAnomaly / 2), Math.Sqrt(1 + e) * Math.Cos(trueAnomaly / 2));
        return eccentric - e * Math.Sin(eccentric);
    }
}
