// Stand-in for the game: bodies, the system, orbits and burns. Orbits are two-body Kepler conics
// around a point mass, kept as a state at an epoch and propagated with the universal-variable
// Kepler solution; elements come from the state vectors. Finite burns are integrated (RK4) under
// gravity and the thrust of the burn phases along a fixed direction. A body turns about its pole
// (+Z) at its spin rate, still by default.
using Brutal.Numerics;

namespace KSA;

public interface IParentBody
{
    string Id { get; }
    double Mass { get; }
    double Mu { get; }
    double MeanRadius { get; }
    double SphereOfInfluence { get; }
    Orbit? Orbit { get; }
    double GetAtmosphereRadius();
    bool IsMoon();
    /// <summary>The body's atmosphere; null when it has none.</summary>
    PhysicalAtmosphere? GetPhysicalAtmosphere();
    /// <summary>The radius of the body's highest terrain (m).</summary>
    double MaxTerrainRadius { get; }
    /// <summary>The lowest safe radius: the top of the atmosphere, or of the terrain when it has none.</summary>
    double GetNearSurfaceRadius() => Math.Max(GetAtmosphereRadius(), MaxTerrainRadius);
    /// <summary>The rotation from the body's inertial frame (CCI) to its body-fixed frame (CCF).</summary>
    doubleQuat GetCci2Ccf();
    /// <summary>A body-fixed point as latitude (deg), longitude (deg) and height above the mean radius (m).</summary>
    double3 GetLlaFromCcf(double3 ccf);
    /// <summary>The body's ocean; null when it has none.</summary>
    KSA.Rendering.Water.Data.OceanReference? GetOceanReference();
    /// <summary>The body's spin rate about its pole (rad/s).</summary>
    double GetAngularVelocity() => 0.0;
    // Orbital entry (bellyflop): the body's spin as a vector in CCI.
    /// <summary>The body's angular velocity in CCI (rad/s): its pole, the body-fixed +Z, times its spin rate.</summary>
    double3 GetAngularVelocityCci() => Double3Ex.Transform(double3.UnitZ, doubleQuat.Inverse(GetCci2Ccf())) * GetAngularVelocity();
}

/// <summary>A body's atmosphere: its height above the mean radius (m).</summary>
public sealed record PhysicalAtmosphere(double Height);

/// <summary>Anything that orbits a parent body: moons, planets and vehicles.</summary>
public interface IOrbiter
{
    string Id { get; }
    Orbit? Orbit { get; }
    IParentBody? Parent { get; }
    /// <summary>The radius of the orbiter's sphere of influence (m); zero for a vehicle.</summary>
    double SphereOfInfluence => 0;
    /// <summary>The orbiter's mean radius (m); zero for a vehicle.</summary>
    double MeanRadius => 0;
}

/// <summary>Anything the game names by an id.</summary>
public interface IObjectId
{
    string Id { get; }
}

/// <summary>Anything with a mean radius.</summary>
public interface IRadius
{
    double MeanRadius { get; }
}

/// <summary>Anything with an id in a system: bodies and vehicles.</summary>
public abstract class Astronomical
{
    protected Astronomical(string id) { Id = id; }
    public string Id { get; }
    public KeyHash Hash => KeyHash.Of(Id);
    public virtual Orbit? Orbit { get; protected set; }
    public virtual bool IsMoon() => false;
    /// <summary>The system the object belongs to: the stand-in has one, the current one.</summary>
    public CelestialSystem System => Universe.CurrentSystem!;

    // map drawing (area: map)
    /// <summary>
    /// What a flight plan's markers are drawn with: the view, the craft, the colour of the precise
    /// stretch, the true-anomaly range drawn and the orbiter the encounters are measured to.
    /// </summary>
    public sealed class UiContext
    {
        public UiContext(IViewport viewport, Vehicle vehicle, byte4 preciseColor, TrueAnomaly startTrueAnomaly,
            TrueAnomaly endTrueAnomaly, IOrbiter? targetOrbiter)
        {
            Viewport = viewport;
            Vehicle = vehicle;
            PreciseColor = preciseColor;
            StartTrueAnomaly = startTrueAnomaly;
            EndTrueAnomaly = endTrueAnomaly;
            TargetOrbiter = targetOrbiter;
        }

        public IViewport Viewport { get; }
        public Vehicle Vehicle { get; }
        public byte4 PreciseColor { get; }
        public TrueAnomaly StartTrueAnomaly { get; }
        public TrueAnomaly EndTrueAnomaly { get; }
        public IOrbiter? TargetOrbiter { get; }
    }
}

/// <summary>A planet or moon: a point mass with a mean radius and an atmosphere of given height.</summary>
public class Celestial : Astronomical, IParentBody, IOrbiter, IObjectId, IRadius
{
    public const double G = 6.6743e-11;

    public Celestial(string id, double mass, double meanRadius, double atmosphereHeight, IParentBody? parent = null)
        : base(id)
    {
        Mass = mass;
        MeanRadius = meanRadius;
        AtmosphereHeight = atmosphereHeight;
        Parent = parent;
    }

    public double Mass { get; }
    public double Mu => G * Mass;
    public double MeanRadius { get; }
    /// <summary>Height of the top of the atmosphere above the mean radius; 0 when airless.</summary>
    public double AtmosphereHeight { get; }
    /// <summary>Pressure at the mean radius (Pa) and its exponential scale height (m).</summary>
    public double SurfacePressure { get; set; }
    public double ScaleHeight { get; set; } = 7000;
    public IParentBody? Parent { get; }
    public double SphereOfInfluence { get; set; } = double.PositiveInfinity;
    public double GetAtmosphereRadius() => MeanRadius + AtmosphereHeight;
    /// <summary>A moon orbits a planet: its parent is a body that is not a star.</summary>
    public override bool IsMoon() => Parent is Celestial and not StellarBody;
    public void SetOrbit(Orbit orbit) => Orbit = orbit;
    public PhysicalAtmosphere? GetPhysicalAtmosphere() => AtmosphereHeight > 0 ? new PhysicalAtmosphere(AtmosphereHeight) : null;
    /// <summary>The stand-in's bodies are smooth spheres: the highest terrain is the mean radius.</summary>
    public double MaxTerrainRadius => MeanRadius;
    public double GetNearSurfaceRadius() => Math.Max(GetAtmosphereRadius(), MaxTerrainRadius);
    /// <summary>The spin rate about the pole, +Z (rad/s); 0, the default, keeps the body still.</summary>
    public double AngularVelocity { get; set; }
    public double GetAngularVelocity() => AngularVelocity;
    /// <summary>The body-fixed axes lay on the inertial ones at time 0 and have turned with the body about +Z since.</summary>
    public doubleQuat GetCci2Ccf() => doubleQuat.CreateFromAxisAngle(double3.UnitZ, -AngularVelocity * Universe.GetElapsedSeconds());
    /// <summary>Latitude from the equator (the XY plane) towards +Z, longitude from +X towards +Y, both in degrees.</summary>
    public double3 GetLlaFromCcf(double3 ccf)
    {
        double r = ccf.Length();
        double lat = r > 0 ? Math.Asin(Math.Clamp(ccf.Z / r, -1, 1)) * 180 / Math.PI : 0;
        double lon = Math.Atan2(ccf.Y, ccf.X) * 180 / Math.PI;
        return new double3(lat, lon, r - MeanRadius);
    }
    /// <summary>The height of the ground above the mean radius under a body-fixed direction (m); the stand-in's bodies are smooth spheres, so 0.</summary>
    public double GetTerrainHeightFromDirCcf(double3 dirCcf) => 0;
    /// <summary>The sea level above the mean radius (m); null for a body without an ocean.</summary>
    public double? OceanLevel { get; set; }
    public KSA.Rendering.Water.Data.OceanReference? GetOceanReference() => OceanLevel is { } level ? new(level) : null;
}

/// <summary>The bodies and vehicles of a system.</summary>
public sealed class AstronomicalList : IEnumerable<Astronomical>
{
    private readonly List<Astronomical> _items = new();
    public int Count => _items.Count;
    public void Add(Astronomical item) => _items.Add(item);
    public bool Remove(Astronomical item) => _items.Remove(item);
    public ReadOnlySpan<Astronomical> AsSpan() => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_items);
    public bool TryGet(string id, out Astronomical? found)
    {
        found = _items.FirstOrDefault(a => a.Id == id);
        return found != null;
    }
    public IEnumerator<Astronomical> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class CelestialSystem
{
    public CelestialSystem(string id) { Id = id; }
    public string? Id { get; }
    public AstronomicalList All { get; } = new();
    public Astronomical? Get(string id) => All.TryGet(id, out var a) ? a : null;

    // map drawing (area: map)
    /// <summary>
    /// Before the system is drawn into <paramref name="viewport"/> (the map or the world view): the
    /// place where the lines of orbits and plans are handed to the view. The stand-in's bodies draw nothing.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPreRender(IViewport viewport)
    {
    }
}

/// <summary>Position and velocity relative to the parent body, in its inertial frame (CCI).</summary>
public readonly struct StateVectors
{
    public StateVectors(double3 positionCci, double3 velocityCci)
    {
        PositionCci = positionCci;
        VelocityCci = velocityCci;
    }

    public double3 PositionCci { get; }
    public double3 VelocityCci { get; }

    /// <summary>
    /// The velocity-local frame (VLF) in CCI: X along the velocity (prograde), Y along the orbit
    /// normal, Z = X × Y (outward). Null when the state has no such frame (zero velocity or a
    /// radial trajectory).
    /// </summary>
    public doubleQuat? GetVlf2ParentCci()
    {
        double3 x = double3.NormalizeOrZero(VelocityCci);
        double3 y = double3.NormalizeOrZero(double3.Cross(PositionCci, VelocityCci));
        if (x == double3.Zero || y == double3.Zero) return null;
        return doubleQuat.FromAxes(x, y, double3.Cross(x, y));
    }
}

/// <summary>A two-body conic around <see cref="Parent"/>.</summary>
public partial class Orbit
{
    private readonly double3 _r0, _v0;
    private readonly UniverseTime _epoch;

    private Orbit(IParentBody parent, UniverseTime epoch, double3 r0, double3 v0, byte4 color)
    {
        Parent = parent;
        _epoch = epoch;
        _r0 = r0;
        _v0 = v0;
        OrbitLineColor = color;
        double r = r0.Length();
        SemiMajorAxis = 1.0 / (2.0 / r - v0.LengthSquared() / Mu);
        double3 e = (double3.Cross(v0, double3.Cross(r0, v0)) / Mu) - r0 / r;
        Eccentricity = e.Length();
        double3 h = double3.Cross(r0, v0);
        Inclination = Math.Acos(Math.Clamp(h.Z / h.Length(), -1, 1));
    }

    public static Orbit CreateFromStateCci(IParentBody parent, UniverseTime time, double3 positionCci,
        double3 velocityCci, byte4 color = default) => Create(parent, time, positionCci, velocityCci, color);

    public IParentBody Parent { get; }
    public double Mu => Parent.Mu;
    public byte4 OrbitLineColor { get; }
    public double SemiMajorAxis { get; }
    public double Eccentricity { get; }
    /// <summary>Inclination to the parent's equator (the CCI X-Y plane), radians.</summary>
    public double Inclination { get; }
    public bool IsBound => Eccentricity < 1.0;
    public double Periapsis => SemiMajorAxis * (1.0 - Eccentricity);
    public double Apoapsis => IsBound ? SemiMajorAxis * (1.0 + Eccentricity) : double.PositiveInfinity;
    public double PeriapsisAltitude => Periapsis - Parent.MeanRadius;
    public double ApoapsisAltitude => Apoapsis - Parent.MeanRadius;
    public double Period => IsBound ? 2 * Math.PI * Math.Sqrt(SemiMajorAxis * SemiMajorAxis * SemiMajorAxis / Mu) : double.PositiveInfinity;
    public double GetMeanMotion() => Math.Sqrt(Mu / Math.Abs(SemiMajorAxis * SemiMajorAxis * SemiMajorAxis));
    public double3 GetOrbitNormalCci() => double3.Normalize(double3.Cross(_r0, _v0));
    public StateVectors StateVectors => new(_r0, _v0);

    /// <summary>
    /// The position at a true anomaly, measured from periapsis (from the epoch position on a circular
    /// orbit) in the direction of motion. Not finite where a hyperbola has no point (beyond its asymptotes).
    /// </summary>
    public double3 GetPositionCci(TrueAnomaly anomaly)
    {
        double3 h = double3.Cross(_r0, _v0);
        double3 e = (double3.Cross(_v0, h) / Mu) - _r0 / _r0.Length();
        double3 p = Eccentricity > 1e-9 ? e / e.Length() : _r0 / _r0.Length();
        double3 q = double3.Normalize(double3.Cross(h, p));
        double nu = anomaly.Radians;
        double denominator = 1.0 + Eccentricity * Math.Cos(nu);
        double radius = denominator > 0 ? h.LengthSquared() / Mu / denominator : double.NaN;
        return (p * Math.Cos(nu) + q * Math.Sin(nu)) * radius;
    }

    /// <summary>The state at <paramref name="time"/> (universal-variable Kepler propagation).</summary>
    public StateVectors GetStateVectorsAt(UniverseTime time)
    {
        double dt = (time - _epoch).Seconds();
        if (dt == 0) return new StateVectors(_r0, _v0);
        var (r, v) = Kepler.Propagate(Mu, _r0, _v0, dt);
        return new StateVectors(r, v);
    }

    /// <summary>The point of the orbit at <paramref name="time"/>.</summary>
    public OrbitPointCce GetPointAt(UniverseTime time)
    {
        var state = GetStateVectorsAt(time);
        return new OrbitPointCce(time, state.PositionCci, state.VelocityCci);
    }

    /// <summary>
    /// The true anomaly at <paramref name="time"/>: from periapsis (from the epoch position on a
    /// circular orbit) in the direction of motion, in (-pi, pi].
    /// </summary>
    public TrueAnomaly GetTrueAnomaly(UniverseTime time)
    {
        var (p, q) = PerifocalAxes();
        double3 r = GetStateVectorsAt(time).PositionCci;
        return new TrueAnomaly(Math.Atan2(double3.Dot(r, q), double3.Dot(r, p)));
    }

    /// <summary>
    /// The first time after <paramref name="after"/> (at it too when <paramref name="inclusive"/>) the
    /// orbit is at <paramref name="anomaly"/>; null when an open orbit never reaches it again.
    /// </summary>
    public UniverseTime? TimeOfTrueAnomaly(TrueAnomaly anomaly, UniverseTime after, bool inclusive)
    {
        double e = Eccentricity;
        double n = GetMeanMotion();
        double mAfter = MeanAnomaly(GetTrueAnomaly(after).Radians, e);
        if (e < 1.0)
        {
            double dm = MeanAnomaly(anomaly.Radians, e) - mAfter;
            dm = dm - 2 * Math.PI * Math.Floor(dm / (2 * Math.PI));
            if (dm == 0 && !inclusive) dm = 2 * Math.PI;
            return after + dm / n;
        }
        double nu = Math.IEEERemainder(anomaly.Radians, 2 * Math.PI);
        if (Math.Cos(nu) <= -1.0 / e) return null;
        double dh = MeanAnomaly(nu, e) - mAfter;
        if (dh < 0 || (dh == 0 && !inclusive)) return null;
        return after + dh / n;
    }

    // periapsis direction (epoch position on a circular orbit) and the in-plane axis 90 degrees ahead
    private (double3 P, double3 Q) PerifocalAxes()
    {
        double3 h = double3.Cross(_r0, _v0);
        double3 ev = (double3.Cross(_v0, h) / Mu) - _r0 / _r0.Length();
        double3 p = Eccentricity > 1e-9 ? ev / ev.Length() : _r0 / _r0.Length();
        return (p, double3.Normalize(double3.Cross(h, p)));
    }

    // mean anomaly (elliptic, or hyperbolic for e > 1) of a true anomaly
    private static double MeanAnomaly(double nu, double e)
    {
        if (e < 1.0)
        {
            double ea = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
            return ea - e * Math.Sin(ea);
        }
        double f = 2 * Math.Atanh(Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(nu / 2));
        return e * Math.Sinh(f) - f;
    }
}

/// <summary>An angle along an orbit from its periapsis, radians.</summary>
public readonly struct TrueAnomaly
{
    public TrueAnomaly(double radians) { Radians = radians; }
    public double Radians { get; }
    public static TrueAnomaly Zero => default;
}

/// <summary>A point of an orbit: the time and the state there (CCI).</summary>
public readonly record struct OrbitPointCce(UniverseTime Time, double3 PositionCci, double3 VelocityCci);

/// <summary>Universal-variable two-body propagation.</summary>
public static class Kepler
{
    public static (double3 R, double3 V) Propagate(double mu, double3 r0, double3 v0, double dt)
    {
        double r0n = r0.Length();
        double vr0 = double3.Dot(r0, v0) / r0n;
        double alpha = 2.0 / r0n - v0.LengthSquared() / mu;
        double sqrtMu = Math.Sqrt(mu);
        double chi = alpha > 1e-12 ? sqrtMu * Math.Abs(alpha) * dt : sqrtMu * dt / r0n;
        for (int i = 0; i < 100; i++)
        {
            double z = alpha * chi * chi;
            double c = StumpffC(z), s = StumpffS(z);
            double f = r0n * vr0 / sqrtMu * chi * chi * c + (1 - alpha * r0n) * chi * chi * chi * s + r0n * chi - sqrtMu * dt;
            double df = r0n * vr0 / sqrtMu * chi * (1 - alpha * chi * chi * s) + (1 - alpha * r0n) * chi * chi * c + r0n;
            double step = f / df;
            chi -= step;
            if (Math.Abs(step) < 1e-9 * Math.Max(1, Math.Abs(chi))) break;
        }
        double zz = alpha * chi * chi;
        double cc = StumpffC(zz), ss = StumpffS(zz);
        double fl = 1 - chi * chi / r0n * cc;
        double g = dt - chi * chi * chi / sqrtMu * ss;
        double3 r = fl * r0 + g * v0;
        double rn = r.Length();
        double fdot = sqrtMu / (rn * r0n) * (alpha * chi * chi * chi * ss - chi);
        double gdot = 1 - chi * chi / rn * cc;
        return (r, fdot * r0 + gdot * v0);
    }

    private static double StumpffC(double z) =>
        z > 1e-8 ? (1 - Math.Cos(Math.Sqrt(z))) / z : z < -1e-8 ? (Math.Cosh(Math.Sqrt(-z)) - 1) / -z : 0.5 - z / 24;

    private static double StumpffS(double z)
    {
        if (z > 1e-8) { double s = Math.Sqrt(z); return (s - Math.Sin(s)) / (s * s * s); }
        if (z < -1e-8) { double s = Math.Sqrt(-z); return (Math.Sinh(s) - s) / (s * s * s); }
        return 1.0 / 6 - z / 120;
    }
}

public static class QuaternionEx
{
    public static doubleQuat OrIdentity(this doubleQuat? q) => q ?? doubleQuat.Identity;
    public static doubleQuat Inverse(doubleQuat q) => doubleQuat.Inverse(q);
    public static doubleQuat Concatenate(doubleQuat a, doubleQuat b) => doubleQuat.Concatenate(a, b);
    public static doubleQuat CreateFromAxisAngle(double3 axis, double angle) => doubleQuat.CreateFromAxisAngle(axis, angle);
}

public static class Double3Ex
{
    public static double3 Transform(double3 v, doubleQuat q) => doubleQuat.Rotate(q, v);
    public static double3 Normalized(double3 v) => double3.Normalize(v);
    public static double3 NormalizeOrZero(double3 v) => double3.NormalizeOrZero(v);
    // land (deorbit2): KsaVehicleHeight carries a part's position through its parent's transform.
    /// <summary>The point <paramref name="v"/> carried by the transform <paramref name="m"/> (row vectors: v M).</summary>
    public static double3 Transform(double3 v, double4x4 m) => new(
        v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
        v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
        v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
}

/// <summary>
/// One mass phase of a burn at full throttle: thrust and mass flow from a start mass, for a
/// duration (infinite when the propellant does not run out within the burn).
/// </summary>
public readonly struct FiniteBurnPhase
{
    public FiniteBurnPhase(float thrust, float massFlowRate, double startMass, double duration, bool endsWithStaging)
    {
        Thrust = thrust;
        MassFlowRate = massFlowRate;
        StartMass = startMass;
        Duration = duration;
        EndsWithStaging = endsWithStaging;
    }

    public float Thrust { get; }
    public float MassFlowRate { get; }
    public double StartMass { get; }
    public double Duration { get; }
    /// <summary>The phase ends when its stage is dropped (the next phase starts lighter).</summary>
    public bool EndsWithStaging { get; }
}

public readonly struct FiniteBurnResult
{
    public FiniteBurnResult(double3 positionCci, double3 velocityCci, UniverseTime start, UniverseTime end)
    {
        PositionCci = positionCci;
        VelocityCci = velocityCci;
        Start = start;
        End = end;
    }

    public double3 PositionCci { get; }
    public double3 VelocityCci { get; }
    public UniverseTime Start { get; }
    public UniverseTime End { get; }
}

/// <summary>Integrates a finite burn centred on the impulsive time.</summary>
public static class FiniteBurnPredictor
{
    /// <summary>
    /// The burn that delivers |<paramref name="dvVlf"/>| along its direction (fixed in CCI, taken at
    /// the impulsive time), started half its duration before <paramref name="time"/>; the state at
    /// its end. With no thrust the impulsive state comes back.
    /// </summary>
    public static FiniteBurnResult Predict(Orbit orbit, UniverseTime time, double3 dvVlf, ReadOnlySpan<FiniteBurnPhase> phases)
    {
        double dv = dvVlf.Length();
        double duration = BurnDuration(phases, dv);
        var at = orbit.GetStateVectorsAt(time);
        double3 dirCci = double3.NormalizeOrZero(Double3Ex.Transform(dvVlf, QuaternionEx.OrIdentity(at.GetVlf2ParentCci())));
        if (!double.IsFinite(duration) || duration <= 0)
            return new FiniteBurnResult(at.PositionCci, at.VelocityCci + dirCci * dv, time, time);
        UniverseTime start = time - duration / 2;
        var s = orbit.GetStateVectorsAt(start);
        double3 r = s.PositionCci, v = s.VelocityCci;
        int steps = Math.Clamp((int)(duration / 0.5), 20, 2000);
        double h = duration / steps;
        double mu = orbit.Mu;
        FiniteBurnPhase[] burn = phases.ToArray();
        for (int i = 0; i < steps; i++)
        {
            double t0 = i * h;
            (double3 dr, double3 dv) F(double3 rr, double3 vv, double t) =>
                (vv, -mu / Math.Pow(rr.Length(), 3) * rr + dirCci * Acceleration(burn, t));
            var k1 = F(r, v, t0);
            var k2 = F(r + k1.dr * (h / 2), v + k1.dv * (h / 2), t0 + h / 2);
            var k3 = F(r + k2.dr * (h / 2), v + k2.dv * (h / 2), t0 + h / 2);
            var k4 = F(r + k3.dr * h, v + k3.dv * h, t0 + h);
            r += (k1.dr + 2 * k2.dr + 2 * k3.dr + k4.dr) * (h / 6);
            v += (k1.dv + 2 * k2.dv + 2 * k3.dv + k4.dv) * (h / 6);
        }
        return new FiniteBurnResult(r, v, start, start + duration);
    }

    /// <summary>Seconds of burning the phases need to give <paramref name="dv"/>; infinity when they cannot.</summary>
    public static double BurnDuration(ReadOnlySpan<FiniteBurnPhase> phases, double dv)
    {
        double elapsed = 0;
        foreach (var p in phases)
        {
            if (p.Thrust <= 0) continue;
            if (p.MassFlowRate <= 0) return elapsed + dv * p.StartMass / p.Thrust;
            double ve = p.Thrust / p.MassFlowRate;
            double endMass = p.StartMass - p.MassFlowRate * p.Duration;
            double phaseDv = double.IsFinite(p.Duration) && endMass > 0 ? ve * Math.Log(p.StartMass / endMass) : double.PositiveInfinity;
            if (dv <= phaseDv)
                return elapsed + p.StartMass / p.MassFlowRate * (1 - Math.Exp(-dv / ve));
            dv -= phaseDv;
            elapsed += p.Duration;
        }
        return double.PositiveInfinity;
    }

    // thrust acceleration t seconds into the burn
    private static double Acceleration(ReadOnlySpan<FiniteBurnPhase> phases, double t)
    {
        foreach (var p in phases)
        {
            if (p.Thrust <= 0) continue;
            if (t <= p.Duration) return p.Thrust / (p.StartMass - p.MassFlowRate * t);
            t -= p.Duration;
        }
        return 0;
    }
}

/// <summary>
/// Turns an impulsive delta-v into the finite burn that reaches the same goal, by correcting the
/// delta-v with the miss of the predicted burn end against the goal's velocity there.
/// </summary>
public static class FiniteBurnRefiner
{
    private const int Iterations = 8;

    /// <summary>The delta-v whose finite burn ends on the orbit the impulsive burn would give (arrival kept with it).</summary>
    public static double3 RefineTransfer(Orbit orbit, UniverseTime time, double3 dvVlf, ReadOnlySpan<FiniteBurnPhase> phases, UniverseTime? arrival = null)
    {
        var at = orbit.GetStateVectorsAt(time);
        var goal = Orbit.CreateFromStateCci(orbit.Parent, time, at.PositionCci, at.VelocityCci + ToCci(at, dvVlf));
        return Refine(orbit, time, dvVlf, phases, (r, v, end) => goal.GetStateVectorsAt(end).VelocityCci);
    }

    /// <summary>The delta-v whose finite burn ends on a circular orbit through the burn's end point.</summary>
    public static double3 RefineToCircular(Orbit orbit, UniverseTime time, double3 dvVlf, ReadOnlySpan<FiniteBurnPhase> phases)
    {
        double mu = orbit.Mu;
        return Refine(orbit, time, dvVlf, phases, (r, v, end) =>
        {
            double3 horizontal = double3.NormalizeOrZero(v - double3.Dot(v, r) / r.LengthSquared() * r);
            return horizontal * Math.Sqrt(mu / r.Length());
        });
    }

    /// <summary>A plane change: burn centred on the impulsive time, delta-v refined to the impulsive result.</summary>
    public static (UniverseTime, double3) RefineToPlane(Orbit orbit, UniverseTime time, double3 dvVlf, ReadOnlySpan<FiniteBurnPhase> phases, Orbit target)
        => (time, RefineTransfer(orbit, time, dvVlf, phases));

    private static double3 Refine(Orbit orbit, UniverseTime time, double3 dvVlf, ReadOnlySpan<FiniteBurnPhase> phases,
        Func<double3, double3, UniverseTime, double3> wanted)
    {
        var at = orbit.GetStateVectorsAt(time);
        double3 dvCci = ToCci(at, dvVlf);
        for (int i = 0; i < Iterations; i++)
        {
            var end = FiniteBurnPredictor.Predict(orbit, time, ToVlf(at, dvCci), phases);
            double3 miss = wanted(end.PositionCci, end.VelocityCci, end.End) - end.VelocityCci;
            dvCci += miss;
            if (miss.Length() < 1e-4) break;
        }
        return ToVlf(at, dvCci);
    }

    private static double3 ToCci(StateVectors at, double3 vlf) => Double3Ex.Transform(vlf, QuaternionEx.OrIdentity(at.GetVlf2ParentCci()));
    private static double3 ToVlf(StateVectors at, double3 cci) => Double3Ex.Transform(cci, QuaternionEx.Inverse(QuaternionEx.OrIdentity(at.GetVlf2ParentCci())));
}

/// <summary>The powered part of a patch: when the burn cuts off.</summary>
public readonly record struct BurnTrajectory(UniverseTime Ignition, UniverseTime Cutoff);

/// <summary>One conic of a flight plan, from its start time to its end time.</summary>
public sealed partial class PatchedConic
{
    public PatchedConic(Orbit orbit, UniverseTime? startTime, UniverseTime endTime)
    {
        Orbit = orbit;
        StartTime = startTime ?? UniverseTime.Zero;
        EndTime = endTime;
    }

    public Orbit Orbit { get; }
    public IParentBody? PrimaryBody => Orbit.Parent;
    /// <summary>When the conic starts (time zero for the current orbit's conic).</summary>
    public UniverseTime StartTime { get; }
    public UniverseTime EndTime { get; set; }
    public BurnTrajectory? BurnTrajectory { get; init; }
    /// <summary>When the conic starts: its start time, or time zero when it has none.</summary>
    public UniverseTime ConicStartTime => StartTime;
}

/// <summary>The vehicle's planned trajectory: a chain of conics, split where burns are.</summary>
public sealed partial class FlightPlan
{
    public List<PatchedConic> Patches { get; } = new();

    /// <summary>
    /// Adds the finite burn of <paramref name="dvVlf"/> centred on <paramref name="time"/> after
    /// <paramref name="prePatch"/>: that patch ends at ignition and the burn's conic follows.
    /// <paramref name="impacted"/> tells whether the new conic's periapsis is below the surface.
    /// </summary>
    public bool TryAddFiniteBurn(UniverseTime time, double3 dvVlf, PatchedConic prePatch, ReadOnlySpan<FiniteBurnPhase> phases, ref bool impacted)
    {
        int index = Patches.IndexOf(prePatch);
        if (index < 0 || dvVlf.LengthSquared() <= 0) return false;
        var end = FiniteBurnPredictor.Predict(prePatch.Orbit, time, dvVlf, phases);
        if (!double.IsFinite(end.VelocityCci.X)) return false;
        Patches.RemoveRange(index + 1, Patches.Count - index - 1);
        prePatch.EndTime = end.Start;
        var orbit = Orbit.CreateFromStateCci(prePatch.Orbit.Parent, end.End, end.PositionCci, end.VelocityCci, prePatch.Orbit.OrbitLineColor);
        Patches.Add(new PatchedConic(orbit, end.End, UniverseTime.EndOfTime) { BurnTrajectory = new BurnTrajectory(end.Start, end.End) });
        impacted = orbit.Periapsis < orbit.Parent.MeanRadius;
        return true;
    }

    /// <summary>The patch that holds <paramref name="time"/>; null when none does.</summary>
    public PatchedConic? TryFindPatch(UniverseTime time)
        => Patches.FirstOrDefault(p => p.StartTime <= time && time <= p.EndTime);

    /// <summary>An empty plan for the vehicle with <paramref name="vehicleHash"/>: no patches until a caller adds them.</summary>
    public static FlightPlan CreateUninitialized(KeyHash vehicleHash) => new();
}
