// Stand-in for the game: the stock transfer planner and the OrbitalTransfers statics, as far as
// the mod reaches them. The planner keeps its state in private static fields that the mod reads by
// reflection; its window lists the targets for the controlled vehicle. The transfer solver is an honest zero-revolution Lambert solve (universal variables,
// bisection on psi), the flight plans honest patched conics: a conic is followed until it enters
// the target's sphere of influence or meets its primary's surface, found by sampling and bisection;
// the closest approach to the target is sampled as finely as the two conics' speeds need, then refined.
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA;

/// <summary>A unit the planner shows times in.</summary>
public sealed class TimeObject
{
    public TimeObject(string name, double seconds) { Name = name; Seconds = seconds; }
    public string Name { get; }
    public double Seconds { get; }
}

/// <summary>A body or vehicle the planner can pick (index -1: none).</summary>
public sealed class TransferObject : IComboable
{
    public TransferObject(int index) { Index = index; }
    public TransferObject(Vehicle vehicle) { Body = vehicle; Index = 0; }
    public TransferObject(Astronomical body) { Body = body; Index = 0; }
    public int Index { get; }
    public Astronomical? Body { get; }
    public string GetKey() => Body?.Id ?? "";
    public string GetName() => Body?.Id ?? "";
}

/// <summary>How a patch of a flight plan ends.</summary>
public enum PatchTransition { None, TargetEncounter, TargetImpact, Impact, Intercept, SoiExit }

/// <summary>The closest a patch comes to an object: the distance (m) and when.</summary>
public sealed class ClosestApproach
{
    public ClosestApproach(IOrbiter body, double closestDistance, UniverseTime time)
    {
        Body = body;
        ClosestDistance = closestDistance;
        Time = time;
    }
    public IOrbiter? Body { get; }
    public double ClosestDistance { get; }
    public UniverseTime Time { get; }
}

/// <summary>An angle in radians.</summary>
public readonly record struct Angle(double Radians)
{
    public double Value() => Radians;
}

/// <summary>The planner's background workers.</summary>
public static class TransferTask
{
    public static int WorkerCount { get; set; } = Math.Max(1, Environment.ProcessorCount);
}

/// <summary>Scalar minimisation.</summary>
public static class MathEx
{
    /// <summary>Brent's method (golden section with parabolic steps) for a minimum of f in [a, b].</summary>
    public static double BrentMin(Func<double, double> f, double a, double b, double tolerance, int maxIterations)
    {
        const double golden = 0.3819660112501051;
        double x = a + golden * (b - a), w = x, v = x;
        double fx = f(x), fw = fx, fv = fx;
        double d = 0, e = 0;
        for (int i = 0; i < maxIterations; i++)
        {
            double m = 0.5 * (a + b);
            double tol = tolerance * Math.Abs(x) + 1e-10, tol2 = 2 * tol;
            if (Math.Abs(x - m) <= tol2 - 0.5 * (b - a)) break;
            bool golden_step = true;
            if (Math.Abs(e) > tol)
            {
                double r = (x - w) * (fx - fv), q = (x - v) * (fx - fw), p = (x - v) * q - (x - w) * r;
                q = 2 * (q - r);
                if (q > 0) p = -p; else q = -q;
                if (Math.Abs(p) < Math.Abs(0.5 * q * e) && p > q * (a - x) && p < q * (b - x))
                {
                    e = d;
                    d = p / q;
                    double u0 = x + d;
                    if (u0 - a < tol2 || b - u0 < tol2) d = x < m ? tol : -tol;
                    golden_step = false;
                }
            }
            if (golden_step)
            {
                e = (x < m ? b : a) - x;
                d = golden * e;
            }
            double u = x + (Math.Abs(d) >= tol ? d : (d > 0 ? tol : -tol));
            double fu = f(u);
            if (fu <= fx)
            {
                if (u < x) b = x; else a = x;
                v = w; fv = fw; w = x; fw = fx; x = u; fx = fu;
            }
            else
            {
                if (u < x) a = u; else b = u;
                if (fu <= fw || w == x) { v = w; fv = fw; w = u; fw = fu; }
                else if (fu <= fv || v == x || v == w) { v = u; fv = fu; }
            }
        }
        return x;
    }
}

/// <summary>Points along a patch for drawing.</summary>
public static class UpdateTaskUtils
{
    public static double3[] GenerateSpacedPoints(PatchedConic patch)
    {
        var from = patch.ConicStartTime.Seconds();
        var to = patch.EndTime.IsEndOfTime() ? from + (patch.Orbit.IsBound ? patch.Orbit.Period : 86400) : patch.EndTime.Seconds();
        var points = new double3[64];
        for (int i = 0; i < points.Length; i++)
            points[i] = patch.Orbit.GetStateVectorsAt(new UniverseTime(from + (to - from) * i / (points.Length - 1))).PositionCci;
        return points;
    }
}

public static class OrbitBoundEx
{
    /// <summary>Whether the orbit is closed (eccentricity below one).</summary>
    public static bool IsBound(this Orbit orbit) => orbit.IsBound;
}

public partial class Orbit
{
    private double3[]? _cachedPoints;

    /// <summary>An open conic (eccentricity above one).</summary>
    public sealed class Hyperbolic : Orbit
    {
        internal Hyperbolic(IParentBody parent, UniverseTime epoch, double3 r0, double3 v0, byte4 color) : base(parent, epoch, r0, v0, color) { }
    }

    private static Orbit Create(IParentBody parent, UniverseTime time, double3 positionCci, double3 velocityCci, byte4 color)
    {
        var orbit = new Orbit(parent, time, positionCci, velocityCci, color);
        return orbit.Eccentricity > 1.0 ? new Hyperbolic(parent, time, positionCci, velocityCci, color) : orbit;
    }

    /// <summary>The first apoapsis passage after <paramref name="time"/>; null for an open orbit, which has none.</summary>
    public UniverseTime? GetNextApoapsisTime(UniverseTime time)
        => IsBound ? TimeOfTrueAnomaly(new TrueAnomaly(Math.PI), time, false) : null;

    /// <summary>The periapsis in the orbit's own (perifocal) frame: x points at it, so only X is set (m).</summary>
    public double3 GetPeriapsisPositionOrb() => new(Periapsis, 0, 0);

    /// <summary>
    /// The first time after <paramref name="time"/> the orbit's radius is <paramref name="radius"/>, with
    /// the true anomaly there: inbound or outbound, whichever comes first; null when it never is.
    /// </summary>
    public (UniverseTime Time, TrueAnomaly Anomaly)? GetNextTimeOfRadius(UniverseTime time, Radius radius)
    {
        double e = Eccentricity, p = SemiMajorAxis * (1 - e * e), r = radius.Value;
        if (!(r > 0) || e < 1e-9) return null; // a circle is at one radius always, or never
        double cos = (p / r - 1) / e;
        if (cos < -1 || cos > 1) return null;
        double nu = Math.Acos(cos);
        (UniverseTime Time, TrueAnomaly Anomaly)? first = null;
        foreach (double a in new[] { nu, -nu })
            if (TimeOfTrueAnomaly(new TrueAnomaly(a), time, false) is { } at && (first is null || at < first.Value.Time))
                first = (at, new TrueAnomaly(a));
        return first;
    }

    /// <summary>The first periapsis passage after <paramref name="time"/>; null when an open orbit has passed it.</summary>
    public UniverseTime? GetNextPeriapsisTime(UniverseTime time)
    {
        var at = TimeAtPeriapsis;
        if (IsBound)
        {
            double period = Period;
            double k = Math.Floor((time - at).Seconds() / period) + 1;
            return at + k * period;
        }
        return at > time ? at : null;
    }

    /// <summary>When the orbit passes (or passed, for an open one) its periapsis nearest its epoch.</summary>
    public UniverseTime TimeAtPeriapsis => _epoch - TimeSincePeriapsis(_r0, _v0);

    /// <summary>Seconds since the last periapsis at <paramref name="time"/> (negative before it on an open orbit).</summary>
    public double GetTimeSincePeriapsisThisOrbit(UniverseTime time)
    {
        var s = GetStateVectorsAt(time);
        return TimeSincePeriapsis(s.PositionCci, s.VelocityCci);
    }

    /// <summary>The true anomaly reached <paramref name="timeSincePeriapsis"/> seconds after periapsis.</summary>
    public TrueAnomaly GetTrueAnomaly(double timeSincePeriapsis)
    {
        var s = GetStateVectorsAt(TimeAtPeriapsis + timeSincePeriapsis);
        double3 h = double3.Cross(_r0, _v0);
        double3 e = (double3.Cross(_v0, h) / Mu) - _r0 / _r0.Length();
        double3 p = Eccentricity > 1e-9 ? e / e.Length() : _r0 / _r0.Length();
        double3 q = double3.Normalize(double3.Cross(h, p));
        return new TrueAnomaly(Math.Atan2(double3.Dot(s.PositionCci, q), double3.Dot(s.PositionCci, p)));
    }

    /// <summary>The angle between the two orbits' planes.</summary>
    public Angle GetRelativeInclination(Orbit other)
        => new(Math.Acos(Math.Clamp(double3.Dot(GetOrbitNormalCci(), other.GetOrbitNormalCci()), -1, 1)));

    /// <summary>Keeps the points a drawing of the orbit uses.</summary>
    public void UpdateCachedPoints(double3[] points) => _cachedPoints = points;

    internal void ReleaseCachedPoints() => _cachedPoints = null;

    // map drawing (area: map)
    /// <summary>Whether the orbit has no points for drawing yet (none kept, or released).</summary>
    public bool IsMissingPoints() => _cachedPoints is null;

    private double TimeSincePeriapsis(double3 r, double3 v)
    {
        double e = Eccentricity, n = GetMeanMotion();
        if (e < 1e-9) return 0;
        double3 h = double3.Cross(r, v);
        double3 ev = (double3.Cross(v, h) / Mu) - r / r.Length();
        double nu = Math.Atan2(double3.Dot(double3.Cross(ev, r), double3.Normalize(h)), double3.Dot(ev, r));
        if (e < 1)
        {
            double ea = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
            return (ea - e * Math.Sin(ea)) / n;
        }
        double f = 2 * Math.Atanh(Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(nu / 2));
        return (e * Math.Sinh(f) - f) / n;
    }
}

public sealed partial class PatchedConic
{
    private IOrbiter? _target;

    /// <summary>A copy of <paramref name="other"/> (its orbit is shared).</summary>
    public PatchedConic(PatchedConic other) : this(other.Orbit, other.StartTime, other.EndTime)
    {
        BurnTrajectory = other.BurnTrajectory;
        EndTransition = other.EndTransition;
        EncounterBody = other.EncounterBody;
        EndTrueAnomaly = other.EndTrueAnomaly;
        HidePatch = other.HidePatch;
        _target = other._target;
    }

    public PatchTransition EndTransition { get; set; }
    /// <summary>The body whose sphere of influence the patch ends in (TargetEncounter).</summary>
    public IOrbiter? EncounterBody { get; set; }
    public TrueAnomaly EndTrueAnomaly { get; set; }
    public bool HidePatch { get; set; }

    /// <summary>The synodic period of two orbits around one parent (infinite when their periods agree).</summary>
    public static double CalculateSynodicPeriod(Orbit a, Orbit b)
        => 1.0 / Math.Abs(1.0 / a.Period - 1.0 / b.Period);

    /// <summary>Remembers the target the patch's closest approach is measured to.</summary>
    public void CalculateSetTargetData(IOrbiter target, int samples, bool force) => _target = target;

    /// <summary>The closest approach to <paramref name="target"/> over the patch; null when they do not share a parent.</summary>
    public ClosestApproach? TryFindClosestApproach(IOrbiter target)
    {
        if (target.Orbit is not { } orbit || target.Parent?.Id != PrimaryBody?.Id) return null;
        double from = ConicStartTime.Seconds(), to = SearchEnd();
        if (!(to > from)) return null;
        double Distance(double t) => (Orbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci
            - orbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci).Length();
        // Sampled at least every 256th of the patch and of the target's period, and further apart only
        // where the gap, closing at most at the two conics' top speeds (at their periapses), cannot
        // come below the nearest sample so far before the next.
        static double TopSpeed(Orbit o) => Math.Sqrt(o.Mu * (2 / o.Periapsis - 1 / o.SemiMajorAxis));
        double fine = Math.Min(to - from, orbit.Period) / 256, closing = TopSpeed(Orbit) + TopSpeed(orbit);
        double best = double.MaxValue, at = from;
        for (double t = from; ; )
        {
            double d = Distance(t);
            if (d < best) { best = d; at = t; }
            if (t >= to) break;
            t = Math.Min(to, t + Math.Max(fine, (d - best) / closing));
        }
        double time = MathEx.BrentMin(Distance, Math.Max(from, at - fine), Math.Min(to, at + fine), 1e-9, 60);
        double refined = Distance(time);
        return refined < best ? new ClosestApproach(target, refined, new UniverseTime(time)) : new ClosestApproach(target, best, new UniverseTime(at));
    }

    /// <summary>The closest approach, when the patch ends in the target's sphere of influence, or that of the next patch inside it.</summary>
    public ClosestApproach? TryFindClosestEncounter(IOrbiter target)
    {
        if (EndTransition == PatchTransition.TargetEncounter && EncounterBody?.Id == target.Id)
            return TryFindClosestApproach(target) is { } ca ? new ClosestApproach(target, Math.Min(ca.ClosestDistance, target.SphereOfInfluence), ca.Time) : null;
        if (PrimaryBody?.Id == target.Id)
            return new ClosestApproach(target, Orbit.Periapsis, Orbit.TimeAtPeriapsis);
        return TryFindClosestApproach(target);
    }

    // A patch open to the end of time is searched over one period (a day past periapsis for an open conic).
    internal double SearchEnd()
    {
        if (!EndTime.IsEndOfTime()) return EndTime.Seconds();
        double from = ConicStartTime.Seconds();
        if (Orbit.IsBound) return from + Orbit.Period;
        return Math.Max(from, Orbit.TimeAtPeriapsis.Seconds()) + 86400;
    }
}

public sealed partial class FlightPlan
{
    public FlightPlan() { }

    /// <summary>How far above a body's surface (m) the plan's craft must stay not to count as an impact.</summary>
    public double ImpactClearanceMargin { get; set; }

    /// <summary>A copy of <paramref name="other"/>, patch by patch.</summary>
    public FlightPlan(FlightPlan other)
    {
        foreach (var patch in other.Patches) Patches.Add(new PatchedConic(patch));
    }

    public void ReleaseCachedPoints()
    {
        foreach (var patch in Patches) patch.Orbit.ReleaseCachedPoints();
    }

    /// <summary>
    /// The conic after an impulsive burn of <paramref name="dvVlf"/> at <paramref name="startTime"/>
    /// on <paramref name="departure"/>'s orbit (its point <paramref name="pointTime"/> s after periapsis).
    /// </summary>
    public PatchedConic CalculateBurnPatch(PatchedConic departure, double pointTime, double3 dvVlf, UniverseTime startTime)
    {
        var state = departure.Orbit.GetStateVectorsAt(startTime);
        var frame = QuaternionEx.OrIdentity(state.GetVlf2ParentCci());
        var velocity = state.VelocityCci + Double3Ex.Transform(dvVlf, frame);
        var orbit = Orbit.CreateFromStateCci(departure.Orbit.Parent, startTime, state.PositionCci, velocity, departure.Orbit.OrbitLineColor);
        return new PatchedConic(orbit, startTime, UniverseTime.EndOfTime);
    }

    /// <summary>
    /// Follows the last patch on: it ends where it enters <paramref name="target"/>'s sphere of
    /// influence (the next patch is the conic around the target) or meets its primary's surface,
    /// up to <paramref name="maxPatches"/> patches. Invalid when the plan has no patch.
    /// </summary>
    public void ComputeCompleteTrajectory(out bool invalid, int maxPatches, int samplesPerOrbit, IOrbiter? target, bool force)
    {
        invalid = Patches.Count == 0;
        while (!invalid && Patches.Count < maxPatches)
        {
            var last = Patches[^1];
            if (!last.EndTime.IsEndOfTime() || last.EndTransition != PatchTransition.None) break;
            double from = last.ConicStartTime.Seconds(), to = last.SearchEnd();
            var body = last.PrimaryBody!;
            double Radius(double t) => last.Orbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci.Length();
            double floor = body.MeanRadius + ImpactClearanceMargin;
            double impact = last.Orbit.Periapsis < floor
                ? FirstTime(t => Radius(t) < floor, from, to, 512) : double.NaN;
            double encounter = double.NaN;
            if (target is { Orbit: { } targetOrbit } && target.Parent?.Id == body.Id && target.SphereOfInfluence > 0 && double.IsFinite(target.SphereOfInfluence))
            {
                double Gap(double t) => (last.Orbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci
                    - targetOrbit.GetStateVectorsAt(new UniverseTime(t)).PositionCci).Length();
                encounter = FirstTime(t => Gap(t) < target.SphereOfInfluence, from, double.IsNaN(impact) ? to : impact, 2048);
            }
            if (!double.IsNaN(encounter))
            {
                Patches.Add(Enter(last, target!, new UniverseTime(encounter)));
                continue;
            }
            if (!double.IsNaN(impact))
            {
                last.EndTime = new UniverseTime(impact);
                last.EndTransition = PatchTransition.TargetImpact;
            }
            break;
        }
    }

    // Ends the patch where it enters the moon's sphere at the time given: the next patch is the conic around the moon.
    private static PatchedConic Enter(PatchedConic last, IOrbiter moon, UniverseTime at)
    {
        last.EndTime = at;
        last.EndTransition = PatchTransition.TargetEncounter;
        last.EncounterBody = moon;
        var craft = last.Orbit.GetStateVectorsAt(at);
        var place = moon.Orbit!.GetStateVectorsAt(at);
        var inside = Orbit.CreateFromStateCci((IParentBody)moon, at, craft.PositionCci - place.PositionCci,
            craft.VelocityCci - place.VelocityCci, last.Orbit.OrbitLineColor);
        return new PatchedConic(inside, at, UniverseTime.EndOfTime);
    }

    /// <summary>Whether some patch enters <paramref name="target"/>'s sphere of influence.</summary>
    public bool Intersects(Astronomical target)
    {
        if (target is not IOrbiter orbiter) return false;
        foreach (var patch in Patches)
        {
            if (patch.PrimaryBody?.Id == target.Id) return true;
            if (patch.EndTransition == PatchTransition.TargetEncounter && patch.EncounterBody?.Id == target.Id) return true;
            if (patch.TryFindClosestApproach(orbiter) is { } ca && ca.ClosestDistance < orbiter.SphereOfInfluence) return true;
        }
        return false;
    }

    // The first time in [from, to] where the condition holds: sampled, then bisected; NaN when none.
    private static double FirstTime(Func<double, bool> holds, double from, double to, int samples)
    {
        if (!(to > from)) return double.NaN;
        if (holds(from)) return from;
        double step = (to - from) / samples;
        for (int i = 1; i <= samples; i++)
        {
            double t = from + i * step;
            if (!holds(t)) continue;
            double lo = t - step, hi = t;
            for (int k = 0; k < 50 && hi - lo > 1e-3; k++)
            {
                double mid = 0.5 * (lo + hi);
                if (holds(mid)) hi = mid; else lo = mid;
            }
            return hi;
        }
        return double.NaN;
    }

    // map drawing (area: map)
    /// <summary>
    /// Whether the plan's last conic still runs open while it dips under its body's surface (plus the
    /// clearance margin): the impact on it has not been searched for yet.
    /// </summary>
    public bool ImpactSearchUnresolved => Patches.Count > 0 && Patches[^1] is { EndTransition: PatchTransition.None } last
        && last.EndTime.IsEndOfTime() && last.Orbit.Periapsis < last.PrimaryBody!.MeanRadius + ImpactClearanceMargin;

    /// <summary>Follows the plan's trailing conic on with no target: to its impact, if it has one.</summary>
    public void ComputeCompleteTrajectory(out bool invalid, int maxPatches, int samplesPerOrbit, bool trailing)
        => ComputeCompleteTrajectory(out invalid, maxPatches, samplesPerOrbit, null, trailing);

    /// <summary>
    /// Hands the plan's conics to <paramref name="viewport"/> as orbit lines, hidden patches left out;
    /// the view keeps one line per patch.
    /// </summary>
    public void AddLineInstances(IViewport viewport, Vehicle vehicle, bool bright, bool dashed, object? color,
        bool fromStart, bool trailing = false)
    {
        for (int i = 0; i < Patches.Count; i++)
        {
            if (Patches[i].HidePatch) continue;
            MapView.Record(viewport, $"[line] {vehicle.Id} patch {i}: {MapView.Describe(Patches[i])}{(bright ? "" : " (dim)")}");
        }
    }

    /// <summary>The plan's markers (its burns' points, apsides and encounters) in <paramref name="viewport"/>.</summary>
    public void DrawUi(IViewport viewport, Astronomical.UiContext context, bool physicsTimeDebugOnTop)
        => RecordMarkers(viewport, context);

    /// <summary>The plan's markers in the game's view.</summary>
    public void DrawUi(IGameViewport viewport, Astronomical.UiContext context, bool physicsTimeDebugOnTop, bool showBurns,
        bool showApsides, bool showEncounters)
        => RecordMarkers(viewport, context);

    private void RecordMarkers(IViewport viewport, Astronomical.UiContext context)
    {
        var target = context.TargetOrbiter is { } orbiter ? " to " + orbiter.Id : "";
        MapView.Record(viewport, $"[markers] {context.Vehicle.Id}: {Patches.Count} patches{target}");
        foreach (var patch in Patches)
            if (patch.BurnTrajectory is { } burn)
                MapView.Record(viewport, $"[markers] burn at T {burn.Ignition.Seconds().ToString("F0", System.Globalization.CultureInfo.InvariantCulture)} s");
    }

    /// <summary>The stock table of the plan: one row per conic, its body, its apsides and how it ends.</summary>
    public void DrawPatchInfo()
    {
        for (int i = 0; i < Patches.Count; i++)
            Brutal.ImGuiApi.ImGui.Text($"PATCH {i}: {MapView.Describe(Patches[i])}");
    }
}

public sealed partial class BurnPlan
{
    public bool TryGetBurn(Burn burn) => Burns.Contains(burn);

    public bool TryGetBurn(UniverseTime time, out Burn? burn)
    {
        burn = Burns.FirstOrDefault(b => b.Time == time);
        return burn != null;
    }

    /// <summary>The patch of a planned burn's forecast that holds <paramref name="time"/>.</summary>
    public void FindPatchAt(UniverseTime time, ref PatchedConic? patch)
    {
        foreach (var burn in Burns)
            if (burn.FlightPlan?.TryFindPatch(time) is { } found) { patch = found; return; }
    }
}

public static class OrbitalTransfers
{
    /// <summary>One solved transfer: departure, transit, the burns and what the arc meets.</summary>
    public sealed class TransferData
    {
        public TransferData() { }

        public TransferData(TransferData other)
        {
            Start = other.Start; Transit = other.Transit;
            BadEncounter = other.BadEncounter; DepartureInfeasible = other.DepartureInfeasible; Impacts = other.Impacts;
            CaptureVelocityCci = other.CaptureVelocityCci; CorrectionDvVlf = other.CorrectionDvVlf;
            DeltaVelocityCci = other.DeltaVelocityCci; DepartureVelocityCci = other.DepartureVelocityCci;
            RelativeVelocityCci = other.RelativeVelocityCci; SourcePositionCci = other.SourcePositionCci;
            SourceTransferVelocityCci = other.SourceTransferVelocityCci; TransferDvVlf = other.TransferDvVlf;
            ClosestApproachDistance = other.ClosestApproachDistance; DepartureInclination = other.DepartureInclination;
            VesselSpeed = other.VesselSpeed; CorrectionPoint = other.CorrectionPoint; Point = other.Point;
            CorrectionStart = other.CorrectionStart;
        }

        public UniverseTime Start { get; set; }
        public UniverseTime Transit { get; set; }
        public UniverseTime Arrival => Start + Transit;
        public bool BadEncounter { get; set; }
        public bool DepartureInfeasible { get; set; }
        public bool Impacts { get; set; }
        public double3 CaptureVelocityCci { get; set; }
        public double3 CorrectionDvVlf { get; set; }
        public double3 DeltaVelocityCci { get; set; }
        public double3 DepartureVelocityCci { get; set; }
        public double3 RelativeVelocityCci { get; set; }
        public double3 SourcePositionCci { get; set; }
        public double3 SourceTransferVelocityCci { get; set; }
        public double3 TransferDvVlf { get; set; }
        public double ClosestApproachDistance { get; set; }
        public double DepartureInclination { get; set; }
        public double VesselSpeed { get; set; }
        public OrbitPointCce CorrectionPoint { get; set; }
        public OrbitPointCce Point { get; set; }
        public UniverseTime CorrectionStart { get; set; }
    }

    /// <summary>A porkchop cell once its flight plan is built.</summary>
    public sealed class PorkChopEntry
    {
        public PorkChopEntry(TransferData transferData, FlightPlan flightPlan)
        {
            TransferData = transferData;
            FlightPlan = flightPlan;
        }

        public PorkChopEntry(PorkChopEntry other) : this(new TransferData(other.TransferData), new FlightPlan(other.FlightPlan)) { }

        public TransferData TransferData { get; set; }
        public FlightPlan FlightPlan { get; set; }
    }

    /// <summary>A planned transfer: from Source (a body or the craft itself) to Target, flown by Vehicle.</summary>
    public sealed class TransferInfo
    {
        public TransferInfo(IOrbiter source, IOrbiter target, Vehicle vehicle, bool findPhaseAngle)
        {
            Source = source;
            Target = target;
            Vehicle = vehicle;
            Starting = SameSoi(vehicle, target) ? vehicle.Orbit! : source.Orbit ?? vehicle.Orbit!;
            if (findPhaseAngle && Source.Orbit is not null && target.Orbit is not null)
                OptimalPhaseAngleTime = AlignmentTime(this, Universe.GetElapsedTime(), 0);
        }

        /// <summary>A transfer from one craft's orbit to another's, flown by <paramref name="vehicle"/>.</summary>
        public TransferInfo(Vehicle source, Vehicle target, Vehicle vehicle) : this(source, target, vehicle, false) { }

        public TransferInfo(TransferInfo other, bool findPhaseAngle)
        {
            Source = other.Source; Target = other.Target; Vehicle = other.Vehicle; Starting = other.Starting;
            HohmannTimeOfFlight = other.HohmannTimeOfFlight;
            MinTransferTimeOfFlight = other.MinTransferTimeOfFlight; MaxTransferTimeOfFlight = other.MaxTransferTimeOfFlight;
            RequiredPeAltitude = other.RequiredPeAltitude; OptimalPhaseAngleTime = other.OptimalPhaseAngleTime;
        }

        public IOrbiter Source { get; set; }
        public IOrbiter Target { get; set; }
        public Vehicle Vehicle { get; }
        public Orbit Starting { get; set; }
        public UniverseTime HohmannTimeOfFlight { get; set; }
        public UniverseTime MinTransferTimeOfFlight { get; set; }
        public UniverseTime MaxTransferTimeOfFlight { get; set; }
        public UniverseTime OptimalPhaseAngleTime { get; set; }
        public double RequiredPeAltitude { get; set; }
        public PorkChopEntry[,]? PorkChopData { get; set; }
        public int2 BestDvTransferIndex { get; set; } = new(-1, -1);
        public int2 BestDvRelSpeedTransferIndex { get; set; } = new(-1, -1);
    }

    private static bool SameSoi(Vehicle vehicle, IOrbiter target) => vehicle.Parent?.Id == target.Parent?.Id;

    /// <summary>Whether the craft and the target orbit the same body.</summary>
    public static bool SameSoiTransfer(TransferInfo info) => SameSoi(info.Vehicle, info.Target);

    /// <summary>Time of flight of the Hohmann transfer between the two orbits' semi-major axes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static UniverseTime HohmannFlight(Orbit origin, Orbit destination)
    {
        double a = (origin.SemiMajorAxis + destination.SemiMajorAxis) / 2;
        return new UniverseTime(Math.PI * Math.Sqrt(a * a * a / origin.Mu));
    }

    /// <summary>
    /// The first time from <paramref name="now"/> (after <paramref name="revolution"/> synodic
    /// periods) at which the target leads the source by the Hohmann phase angle.
    /// </summary>
    public static UniverseTime AlignmentTime(TransferInfo info, UniverseTime now, int revolution)
    {
        var source = info.Source.Orbit!;
        var target = info.Target.Orbit!;
        double n1 = source.GetMeanMotion(), n2 = target.GetMeanMotion();
        double phase = Math.PI - n2 * HohmannFlight(source, target).Seconds();
        double current = PhaseAngle(source, target, now);
        double rate = n2 - n1;
        double wait = (phase - current) / rate;
        double synodic = 2 * Math.PI / Math.Abs(rate);
        wait -= Math.Floor(wait / synodic) * synodic;
        return now + wait + revolution * synodic;
    }

    // Angle from the source to the target about the source's orbit normal, in (-pi, pi].
    private static double PhaseAngle(Orbit source, Orbit target, UniverseTime time)
    {
        var r1 = source.GetStateVectorsAt(time).PositionCci;
        var r2 = target.GetStateVectorsAt(time).PositionCci;
        return Math.Atan2(double3.Dot(source.GetOrbitNormalCci(), double3.Cross(r1, r2)), double3.Dot(r1, r2));
    }

    /// <summary>
    /// The aim offset at the sphere of influence for a hyperbola of periapsis
    /// <paramref name="periapsisRadius"/> and excess speed vinf: h / v there, b = rp sqrt((vinf^2 + 2 mu / rp) / (vinf^2 + 2 mu / soi)).
    /// </summary>
    public static double ImpactParameterAtSoiEntry(double mu, double sphereOfInfluence, double vInfinity, double periapsisRadius)
        => periapsisRadius * Math.Sqrt((vInfinity * vInfinity + 2 * mu / periapsisRadius) / (vInfinity * vInfinity + 2 * mu / sphereOfInfluence));

    /// <summary>
    /// Zero-revolution Lambert solve from <paramref name="r1"/> to <paramref name="r2"/> in
    /// <paramref name="timeOfFlight"/>, prograde about +Z. Velocities are NaN when there is none.
    /// </summary>
    public static void SuperiorLambert(double mu, double3 r1, double3 r2, UniverseTime timeOfFlight, ref double3 v1, ref double3 v2)
    {
        double tof = timeOfFlight.Seconds();
        double m1 = r1.Length(), m2 = r2.Length();
        double cosNu = Math.Clamp(double3.Dot(r1, r2) / (m1 * m2), -1, 1);
        double direction = double3.Cross(r1, r2).Z >= 0 ? 1 : -1;
        double a = direction * Math.Sqrt(m1 * m2 * (1 + cosNu));
        v1 = v2 = new double3(double.NaN, double.NaN, double.NaN);
        if (!(tof > 0) || a == 0) return;
        double lo = -4 * Math.PI * Math.PI, hi = 4 * Math.PI * Math.PI, psi = 0, y = 0;
        for (int i = 0; i < 200; i++)
        {
            psi = 0.5 * (lo + hi);
            var (c2, c3) = Stumpff(psi);
            y = m1 + m2 + a * (psi * c3 - 1) / Math.Sqrt(c2);
            if (a > 0 && y < 0) { lo = psi; continue; }
            double chi = Math.Sqrt(y / c2);
            double t = (chi * chi * chi * c3 + a * Math.Sqrt(y)) / Math.Sqrt(mu);
            if (Math.Abs(t - tof) < 1e-6 * tof) break;
            if (t <= tof) lo = psi; else hi = psi;
        }
        if (!(y > 0)) return;
        double f = 1 - y / m1, g = a * Math.Sqrt(y / mu), gDot = 1 - y / m2;
        v1 = (r2 - f * r1) / g;
        v2 = (gDot * r2 - r1) / g;
    }

    private static (double C2, double C3) Stumpff(double psi)
    {
        if (psi > 1e-6)
        {
            double s = Math.Sqrt(psi);
            return ((1 - Math.Cos(s)) / psi, (s - Math.Sin(s)) / (s * s * s));
        }
        if (psi < -1e-6)
        {
            double s = Math.Sqrt(-psi);
            return ((1 - Math.Cosh(s)) / psi, (Math.Sinh(s) - s) / (s * s * s));
        }
        return (0.5, 1.0 / 6.0);
    }

    /// <summary>
    /// A transfer between two bodies around a common parent: the Lambert arc from the source body
    /// at Start to the target at Arrival, and the burn that leaves the craft's circular parking
    /// orbit on the hyperbola with that excess velocity (along its velocity).
    /// </summary>
    public static bool SolveLambert(TransferInfo info, ref TransferData transfer)
    {
        var sourceOrbit = info.Source.Orbit;
        var targetOrbit = info.Target.Orbit;
        if (sourceOrbit is null || targetOrbit is null) return false;
        var source = sourceOrbit.GetStateVectorsAt(transfer.Start);
        var target = targetOrbit.GetStateVectorsAt(transfer.Arrival);
        double3 v1 = default, v2 = default;
        SuperiorLambert(sourceOrbit.Mu, source.PositionCci, target.PositionCci, transfer.Transit, ref v1, ref v2);
        var vInfinity = v1 - source.VelocityCci;
        if (!double.IsFinite(vInfinity.Length())) return false;
        var craft = info.Vehicle.Orbit!;
        double r = craft.GetStateVectorsAt(transfer.Start).PositionCci.Length(), mu = craft.Mu;
        double circular = Math.Sqrt(mu / r);
        double ejection = Math.Sqrt(vInfinity.LengthSquared() + 2 * mu / r) - circular;
        transfer.DepartureVelocityCci = vInfinity;
        transfer.DeltaVelocityCci = vInfinity;
        transfer.SourcePositionCci = source.PositionCci;
        transfer.SourceTransferVelocityCci = v1;
        transfer.CaptureVelocityCci = v2;
        transfer.RelativeVelocityCci = v2 - target.VelocityCci;
        transfer.TransferDvVlf = new double3(ejection, 0, 0);
        transfer.VesselSpeed = circular;
        transfer.DepartureInclination = Math.Asin(Math.Clamp(vInfinity.Z / vInfinity.Length(), -1, 1));
        return double.IsFinite(transfer.RelativeVelocityCci.Length());
    }

    /// <summary>
    /// Builds the craft's plan for a departure burn of <paramref name="dvVlf"/> at
    /// <paramref name="start"/>: the coast on its orbit, the burn's conic and what follows it.
    /// <paramref name="finalPoint"/> is where the plan comes closest to the target and
    /// <paramref name="finalDistance"/> that distance (through <see cref="TryFindIntercept"/>).
    /// </summary>
    public static bool BuildFlightPlan(ref FlightPlan flightPlan, TransferInfo info, UniverseTime start, double3 dvVlf,
        ref OrbitPointCce finalPoint, ref double finalDistance)
    {
        var departure = info.Vehicle.FlightPlan.TryFindPatch(start);
        if (departure is null) return false;
        var coast = new PatchedConic(departure) { EndTime = start };
        flightPlan.Patches.Add(coast);
        flightPlan.Patches.Add(flightPlan.CalculateBurnPatch(coast, coast.Orbit.GetTimeSincePeriapsisThisOrbit(start), dvVlf, start));
        flightPlan.ComputeCompleteTrajectory(out bool invalid, 5, 8, info.Target, false);
        if (invalid) return false;
        if (info.Target is null) return true; // a plan with no target: nothing to intercept
        double distance = double.MaxValue;
        if (!TryFindIntercept(flightPlan, info.Target, info.MaxTransferTimeOfFlight, ref distance)) return true;
        finalDistance = distance;
        foreach (var patch in flightPlan.Patches)
            if (patch.TryFindClosestEncounter(info.Target) is { } ca && ca.ClosestDistance <= distance)
                finalPoint = patch.Orbit.GetPointAt(ca.Time);
        return true;
    }

    /// <summary>
    /// The closest the plan comes to <paramref name="target"/> within <paramref name="transit"/>
    /// (a time of flight) after its burn: searched over one period of the target's orbit, so an
    /// unbound target has none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryFindIntercept(FlightPlan flightPlan, IOrbiter target, UniverseTime transit, ref double distance)
    {
        if (target.Orbit is not { IsBound: true } || flightPlan.Patches.Count == 0) return false;
        var limit = flightPlan.Patches[Math.Min(1, flightPlan.Patches.Count - 1)].StartTime + transit;
        bool found = false;
        foreach (var patch in flightPlan.Patches)
        {
            if (patch.ConicStartTime > limit) break;
            if (patch.TryFindClosestEncounter(target) is { } ca && ca.ClosestDistance < distance)
            {
                distance = ca.ClosestDistance;
                found = true;
            }
        }
        return found;
    }
}

/// <summary>The stock transfer planner window.</summary>
public static class TransferPlanner
{
    private static List<TimeObject> timeUnits = new() { new("s", 1), new("min", 60), new("h", 3600), new("d", 86400) };
    private static TimeObject selectedTimeUnit = timeUnits[0];
    private static TransferObject sourceBody = new(-1);
    private static OrbitalTransfers.TransferInfo? transferInfo;

    public static bool ShowPlanWindow { get; set; }

    /// <summary>Picks the planner's source: the controlled vehicle.</summary>
    public static void SetSource(Vehicle? vehicle) => sourceBody = vehicle is null ? new TransferObject(-1) : new TransferObject(vehicle);

    /// <summary>Fills <paramref name="list"/> with the system's bodies (and, with getAll, its vehicles).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateWithPlanets(Span<TransferObject> list, ref int count, bool getAll)
    {
        foreach (var a in Universe.CurrentSystem?.All.ToArray() ?? [])
        {
            if (count >= list.Length) break;
            if (a is Vehicle && !getAll) continue;
            // Only bound targets: an escaping object has no transfer window here.
            if (a is IOrbiter { Orbit: { IsBound: false } }) continue;
            list[count++] = new TransferObject(a);
        }
    }

    /// <summary>
    /// The planner window as the frame draws it while it shows: the source (the controlled vehicle) and
    /// the targets <see cref="PopulateWithPlanets"/> lists for it.
    /// </summary>
    public static void DrawPlanWindow(Vehicle? source)
    {
        if (!Brutal.ImGuiApi.ImGui.Begin("Transfer Planner", Brutal.ImGuiApi.ImGuiWindowFlags.None)) return;
        SetSource(source);
        var targets = new TransferObject[64];
        int count = 0;
        PopulateWithPlanets(targets, ref count, false);
        Brutal.ImGuiApi.ImGui.Text("From: " + sourceBody.GetName());
        foreach (var target in targets.AsSpan(0, count)) Brutal.ImGuiApi.ImGui.Text("Target: " + target.GetName());
        Brutal.ImGuiApi.ImGui.End();
    }
}

/// <summary>
/// The mission side of a craft's transfer (area: map): where its plan already takes it, and the
/// supply line for an arrival.
/// </summary>
public static class MissionTransfer
{
    /// <summary>The id of the body the craft's flight plan is planned to enter; null when it enters none.</summary>
    public static string? FindDestinationId(Vehicle vehicle)
    {
        foreach (var patch in vehicle.FlightPlan.Patches)
            if (patch.EndTransition == PatchTransition.TargetEncounter && patch.EncounterBody is { } body)
                return body.Id;
        return null;
    }

    /// <summary>The supply line for the craft reaching <paramref name="destination"/> at <paramref name="arrival"/>, written through <paramref name="items"/>.</summary>
    public static void Draw(Vehicle vehicle, Astronomical destination, UniverseTime arrival, Span<char> items)
    {
        double inSeconds = Math.Max(0, (arrival - Universe.GetElapsedTime()).Seconds());
        if (!items.TryWrite(System.Globalization.CultureInfo.InvariantCulture,
                $"{vehicle.Id} TO {destination.Id}: ARRIVES IN {inSeconds:F0} S", out int written))
            written = items.Length;
        Brutal.ImGuiApi.ImGui.Text(items[..written]);
    }
}

/// <summary>A star: a body at the centre of a system.</summary>
public class StellarBody : Celestial
{
    public StellarBody(string id, double mass, double meanRadius, IParentBody? parent = null) : base(id, mass, meanRadius, 0, parent) { }
}

/// <summary>A star that orbits another (a binary's companion).</summary>
public sealed class OrbitingStar : StellarBody
{
    public OrbitingStar(string id, double mass, double meanRadius, IParentBody parent) : base(id, mass, meanRadius, parent) { }
}

/// <summary>A background star: drawn, never orbited.</summary>
public sealed class FixedStar : Astronomical
{
    public FixedStar(string id) : base(id) { }
}

/// <summary>A radius from a body's centre (m).</summary>
public readonly struct Radius
{
    public Radius(double value) { Value = value; }
    public double Value { get; }
}
