/*
 * The CAT-S / UPFG ascent: the controller behind the AscentUpfg mode. A commit on the pad arms the
 * launch; with SOLVED CLIMB on it first plans the climb (PLANNING): the convex ascent of the craft's
 * stages to the target orbit under MAX Q, MAX Q-ALPHA and MIN THROTTLE, solved off the game thread,
 * with each separating stage's return from its separation in the plan (the first to the craft's
 * picked site with the boostback that lands it there, the propellant that takes held back in it,
 * the others on their unpowered arc).
 * With AUTO LAUNCH on (or the commit itself when the craft sits on the pad) the first row
 * fires, AutoStage arms (with AFC MAY USE ENGINES on) to stage the rest, and the craft flies the
 * plan's thrust direction and throttle (SOLVED CLIMB; a reused booster separates with its reserve),
 * or, with the switch off or a plan that is not
 * usable, climbs straight up until it clears the turn-start height and turns over at TURN RATE (the
 * GRAVITY TURN), up to the hand-over altitude (UPFG FROM, held under the target orbit), then UPFG steers it to the target orbit's
 * periapsis (the craft's PeKm/ApKm/IncDeg settings) in the plane of its inclination, passing
 * every vehicle tick from the vehicle's state (to a periapsis above where the craft would coast to, it
 * burns, level there, until the craft coasts up to it, COAST, and inserts about the apoapsis); the pointing goes to AFC's attitude controller (AFC
 * ATTITUDE CONTROL) or to the stock flight computer's hold, rolled to the ROLL ANGLE with FORCE
 * ROLL on. G-LIMIT caps the throttle throughout.
 * Near the end the terminal cutoff picks the throttle that meets the target energy, the escape
 * guard cuts an overrun, and at cutoff the engines go to idle, the attitude controller lets go and the mode ends. Each tick's pitch,
 * heading and throttle are kept for the page and the run to print.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.Ascent;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance.Upfg;

/// <summary>What the ascent commanded on one tick.</summary>
internal readonly record struct AscentCommand(string Phase, double PitchDeg, double HeadingDeg, double Throttle,
    double TgoS, double AltitudeKm, double SpeedMs);

internal static class AscentUpfgController
{
    /// <summary>The climb stays vertical until this speed (m/s), whatever the turn-start height.</summary>
    private const double VerticalSpeedMs = 60.0;

    /// <summary>Nodes on each stage of the solved climb: enough for the climb UPFG takes over from.</summary>
    private const int PlanNodesPerStage = 12;

    private sealed class Flight
    {
        public required VehicleAutopilotState State;
        public string Phase = "ARMED";
        public UpfgMemory Memory;
        public UpfgTarget Target;
        public double Throttle = 1.0;
        public double3 Direction;
        public AscentCommand Last;
        public double LastTime = double.NaN;
        public double TurnStart;
        public double TurnQ;
        public bool TurnFollows;
        public bool Coasts;
        public Task<AscentPlan>? Planning;
        public AscentPlan? Plan;
        public double LiftOff;
        public double WindowAt;
        public double PlanShift;
        public bool WindowDescending;
    }

    private static readonly Dictionary<Vehicle, Flight> _flights = new();
    private static readonly Dictionary<string, AscentCommand> _ended = new(StringComparer.Ordinal);

    /// <summary>The AscentUpfg mode's hooks, for GuidanceWindow.RegisterMode.</summary>
    internal static GuidanceModeHooks Hooks() => new(
        GuidanceModeId.AscentUpfg,
        IsLive: state => _flights.Values.Any(f => f.State == state),
        PhaseLabel: state => _flights.Values.FirstOrDefault(f => f.State == state)?.Phase ?? "",
        Commit: (vehicle, _, _) => Commit(vehicle),
        Stop: Stop,
        Diagnostics: GuidanceWindow.DiagnosticsOf(GuidanceModeId.AscentUpfg, TuneDiagnostics.Ascent),
        Readout: (vehicle, _) => _flights.TryGetValue(vehicle, out var f)
            ? new ModeLiveReadout(f.Last.TgoS, "TGO", Array.Empty<HeadValue>(), false)
            : new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), false));

    /// <summary>Arms the ascent on the vehicle toward its settings' target orbit.</summary>
    internal static void Commit(Vehicle vehicle)
    {
        var state = VehicleAutopilotState.For(vehicle);
        _ended.Remove(vehicle.Id);
        var f = new Flight { State = state, Target = TargetOf(vehicle, state) };
        double now = Universe.GetElapsedSeconds();
        // With a target the launch waits for its window; with none, or no window to come, it lifts off now.
        var window = WindowOf(vehicle);
        double waitS = window is { WaitS: var wait } && double.IsFinite(wait) ? wait : 0.0;
        f.WindowAt = now + waitS;
        f.WindowDescending = window?.Descending ?? false;
        if (state.FlyConvexAscent)
        {
            // SOLVE LIFTOFF: with a window, the liftoff up to 10 minutes from it that takes the most mass to orbit.
            double[] shifts = state.ConvexOptimiseTiming && waitS > 0 ? [-600.0, -300.0, 0.0, 300.0, 600.0] : [0.0];
            var tries = shifts.Where(shift => waitS + shift >= 0)
                .Select(shift => (At: now + waitS + shift, Problem: ProblemOf(vehicle, state, f.Target, waitS + shift))).ToArray();
            var body = vehicle.Parent;
            double peKm = Math.Min(state.PeKm, state.ApKm), apKm = Math.Max(state.ApKm, state.PeKm);
            double incDeg = state.IncDeg, gLimit = state.GLimitEnabled ? state.GLimitG : double.PositiveInfinity;
            var boosters = BoostersOf(vehicle, state, tries[0].Problem, out string? siteName);
            f.Phase = "PLANNING";
            f.Planning = Task.Run(() =>
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var best = tries.Select(t => (t.At, t.Problem, Solution: AscentSolver.Solve(t.Problem, out string why), Why: why))
                    .OrderByDescending(t => t.Solution?.Usable ?? false).ThenByDescending(t => t.Solution?.FinalMass ?? 0.0).First();
                var (problem, solution, why) = (best.Problem, best.Solution, best.Why);
                // A reused booster holds back what its return takes: the climb is solved again with
                // that reserve kept in it until the reserve is what the return from there takes.
                for (int i = 0; i < 4 && siteName is not null && boosters.Length > 0 && solution is { Usable: true }; i++)
                {
                    var track = BoosterReturn.Compute(problem, boosters[0], BoosterReturnMode.Site, solution);
                    double reserve = track.Ok ? new BoostbackOracle(problem, boosters[0]).RequiredKg(track.BoostbackDv) : 0.0;
                    // A return the stage cannot hold (past its propellant) is left as the plan shows it.
                    if (!(Math.Abs(reserve - boosters[0].InitialReserveKg) > 1.0)
                        || !(reserve < problem.Stages[boosters[0].Stage].PropellantMass + boosters[0].InitialReserveKg)) break;
                    problem = problem.WithRecovery(boosters[0]).WithInitialReserve(reserve);
                    boosters[0] = problem.Recovery!;
                    solution = AscentSolver.Solve(problem, out why);
                }
                return Plan(problem, solution, why, watch, vehicle.Id, body, now, best.At, peKm, apKm, incDeg, gLimit,
                    boosters, siteName);
            });
        }
        _flights[vehicle] = f;
    }

    /// <summary>The vehicle's solved climb: the plan its ascent solved, once solved; null without one.</summary>
    internal static AscentPlan? PlanOf(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f.Plan : null;

    /// <summary>
    /// The convex ascent of the vehicle from where it stands to the target orbit: one stage per
    /// drain phase of its stack in vacuum, under the settings' MAX Q, MAX Q-ALPHA and MIN THROTTLE
    /// (or a phase's own higher floor). The air drags on the stack's area flown nose first, from its aero model.
    /// The climb starts where the site stands after <paramref name="waitS"/>, at its launch window.
    /// </summary>
    internal static AscentProblem ProblemOf(Vehicle vehicle, VehicleAutopilotState state, UpfgTarget target, double waitS = 0.0)
    {
        var body = vehicle.Parent;
        var model = StageThrottleLimits.BuildForConvex(vehicle, 0f, [0.0], []);
        var stages = new AscentStage[model.Stages.Count];
        // The drag area: the force of 1 Pa of dynamic pressure on the whole stack, nose first.
        new KSA.Aero.Aerodynamics(vehicle.Parts.Parts).Forces(-double3.UnitX, 2.0, double3.Zero, out double3 drag, out _);
        double floor = state.ConvexThrottleMinPct / 100.0;
        for (int i = 0; i < stages.Length; i++)
        {
            var s = model.Stages[i];
            double next = i + 1 < stages.Length ? model.Stages[i + 1].MassTotal : s.MassDry;
            stages[i] = new AscentStage
            {
                PropellantMass = s.MassTotal - s.MassDry, JettisonMass = s.MassDry - next,
                LiquidThrust = s.Thrust, LiquidMassFlow = s.Isp > 0 ? s.Thrust / (s.Isp * 9.80665) : 0.0,
                ReferenceArea = Math.Max(-drag.X, 0.0),
            };
            floor = Math.Max(floor, s.DrainThrottle?.Minimum ?? 0.0);
        }
        double3 r = vehicle.PositionCci, v = vehicle.VelocityCci, h = -target.Iy;
        double3 spin = ((IParentBody)body).GetAngularVelocityCci();
        if (waitS > 0)
        {
            r = r.Transform(doubleQuat.CreateFromAxisAngle(spin, spin.Length() * waitS));
            v = double3.Cross(spin, r);
        }
        return new AscentProblem
        {
            Mu = body.Mu, BodyRadius = body.MeanRadius, Omega = ((IParentBody)body).GetAngularVelocity(),
            R0 = [r.X, r.Y, r.Z], V0 = [v.X, v.Y, v.Z], M0 = model.Stages.Count > 0 ? model.Stages[0].MassTotal : vehicle.TotalMass,
            Stages = stages,
            Atmosphere = body.AtmosphereHeight > 0
                ? new KsaAscentAtmosphere(KsaAeroSweep.AtmosphereOf(body), null, constantCd: 1.0) : VacuumAscentAtmosphere.Instance,
            GroundRadius = body.MeanRadius, TargetRadius = target.Radius, TargetSpeed = target.Speed,
            PlaneNormal = [h.X, h.Y, h.Z],
            QMax = state.ConvexQMaxKpa * 1000.0, QAlphaMax = state.ConvexQAlphaMax,
            Settings = new AscentSettings { NodesPerStage = PlanNodesPerStage, ThrottleMin = floor, MaxIterations = 30 },
        };
    }

    /// <summary>
    /// The problem's separating stages as boosters flown home from their separation: the first to the
    /// craft's picked site (a site takes one booster), in <paramref name="siteName"/> null without one; each
    /// with its stage's dry mass and exhaust, the stack's drag area nose first, its drag and lift at GLIDE NOMINAL AOA and the body's air.
    /// </summary>
    internal static AscentRecovery[] BoostersOf(Vehicle vehicle, VehicleAutopilotState state, AscentProblem p, out string? siteName)
    {
        var body = vehicle.Parent;
        siteName = LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, body.Id) ? null
            : LandingSiteRegistry.Holding(body, state.SiteLatDeg, state.SiteLonDeg)?.Name ?? "";
        double lat = state.SiteLatDeg * Math.PI / 180, lon = state.SiteLonDeg * Math.PI / 180;
        // The site where the plan's clock starts: its inertial frame meets the body's there.
        double3 site = (new double3(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat)) * body.MeanRadius)
            .Transform(doubleQuat.Inverse(((IParentBody)body).GetCci2Ccf()));
        // GLIDE NOMINAL AOA: the booster falls at that angle of attack from engine first, its lift up its path.
        var tilted = KsaAeroSweep.Tilted(vehicle.Parts.Parts);
        var boosters = new List<AscentRecovery>();
        for (int i = 0; i + 1 < p.Stages.Length; i++)
        {
            var s = p.Stages[i];
            if (!(s.JettisonMass > 0) || !(s.LiquidMassFlow > 0)) continue;
            // The stack's drag and lift on the stage's drag area (nothing without one: such a booster is not valid).
            var (drag, lift) = KsaAeroSweep.TiltedTables(tilted, s.ReferenceArea);
            boosters.Add(new AscentRecovery
            {
                Stage = i, InitialReserveKg = 0, BoosterDryKg = s.JettisonMass, ExhaustVelocity = s.LiquidThrust / s.LiquidMassFlow,
                CorrectionDv = state.BoosterCorrectionDvMs, SiteCci = [site.X, site.Y, site.Z], ReferenceArea = s.ReferenceArea,
                Drag = drag, Lift = lift, Alpha = state.GlideNominalAoaDeg * Math.PI / 180, Air = KsaAeroSweep.AtmosphereOf(body),
            });
        }
        return boosters.ToArray();
    }

    // The solved climb (off the game thread) kept with what it was solved for and its boosters' returns.
    private static AscentPlan Plan(AscentProblem p, AscentSolution? s, string why, System.Diagnostics.Stopwatch watch, string vehicleId,
        Celestial body, double now, double windowAt, double peKm, double apKm, double incDeg, double gLimitG, AscentRecovery[] boosters,
        string? siteName)
        => new()
        {
            Solution = s, Profile = s is null ? null : ConvexAscentProfile.From(s, new double3(p.PlaneNormal[0], p.PlaneNormal[1], p.PlaneNormal[2])),
            Series = s is null ? null : AscentPlanSeries.Build(s, p.Omega, p.BodyRadius, p.QMax, p.QAlphaMax),
            VehicleId = vehicleId, BodyName = body.Id, Body = body, Omega = p.Omega, BodyRadius = p.BodyRadius,
            SolvedAt = now, WindowAt = windowAt, Mass0 = p.M0, PeKm = peKm, ApKm = apKm, IncDeg = incDeg,
            QMaxKpa = p.QMax / 1000.0, QMaxRequestedKpa = p.QMax / 1000.0, QAlphaMax = p.QAlphaMax,
            ThrottleMinPct = 100.0 * p.Settings.ThrottleMin, ThrottleMinRequestedPct = 100.0 * p.Settings.ThrottleMin,
            GLimitG = gLimitG, FinalMassFloor = p.FinalMassFloor, StagesPlanned = p.Stages.Length,
            StagesAvailable = p.Stages.Length, Notes = why.Length > 0 ? [why] : [], WallSeconds = watch.Elapsed.TotalSeconds,
            BoosterTracks = s is { Nodes: > 0 } ? Returns(p, s, boosters, siteName) : [], RecoverySite = siteName ?? "",
        };

    // Each booster's flight from its separation in the plan to the ground, on the plan's downrange axis:
    // the first to the site with the boostback that lands it there, the others on their unpowered arc.
    private static BoosterTrackView[] Returns(AscentProblem p, AscentSolution s, AscentRecovery[] boosters, string? siteName)
    {
        var pad = double3.Normalize(new double3(s.Position[0], s.Position[1], s.Position[2]));
        var views = new BoosterTrackView[boosters.Length];
        for (int i = 0; i < boosters.Length; i++)
        {
            var r = boosters[i];
            var track = BoosterReturn.Compute(p, r, siteName is not null && i == 0 ? BoosterReturnMode.Site : BoosterReturnMode.Expendable, s);
            var oracle = new BoostbackOracle(p, r);
            views[i] = BoosterTrackView.From((uint)r.Stage, $"STAGE {r.Stage + 1}", track, 0, pad, p.BodyRadius, "",
                siteName ?? "", r.SiteCci, oracle.LandingDv, track.Ok ? oracle.RequiredKg(track.BoostbackDv) : double.NaN);
        }
        return views;
    }

    /// <summary>Ends the ascent on the vehicle: the engines go to idle and the attitude controller lets go.</summary>
    internal static void Stop(Vehicle vehicle)
    {
        if (!_flights.Remove(vehicle)) return;
        vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
    }

    /// <summary>Whether an ascent flies (or is armed) on the vehicle.</summary>
    internal static bool Flies(Vehicle vehicle) => _flights.ContainsKey(vehicle);

    /// <summary>The last tick's command of the vehicle's ascent; the cutoff one once it ended.</summary>
    internal static AscentCommand? Last(Vehicle vehicle) =>
        _flights.TryGetValue(vehicle, out var f) ? f.Last : _ended.TryGetValue(vehicle.Id, out var c) ? c : null;

    internal static void Reset()
    {
        _flights.Clear();
        _ended.Clear();
    }

    /// <summary>One vehicle tick: commands the next step of the ascent from the vehicle's state.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f)) return;
        double t = Universe.GetElapsedSeconds();
        double dt = double.IsFinite(f.LastTime) ? t - f.LastTime : 0.1;
        if (dt <= 0) return;
        f.LastTime = t;

        var body = vehicle.Parent;
        double3 r = vehicle.PositionCci, v = vehicle.VelocityCci;
        double3 up = double3.Normalize(r);
        double altitude = r.Length() - body.MeanRadius;

        double peKm = Math.Min(f.State.PeKm, f.State.ApKm), apKm = Math.Max(f.State.ApKm, f.State.PeKm);
        if (f.Phase == "PLANNING")
        {
            // The craft waits on the pad until its climb is solved; a plan that is not usable
            // falls back to the vertical rise and the gravity turn.
            if (!f.Planning!.IsCompleted)
            {
                f.Direction = up;
                f.Throttle = 0.0;
                f.Last = Command(f, r, v, altitude);
                return;
            }
            f.Plan = f.Planning.IsCompletedSuccessfully ? f.Planning.Result : null;
            // The launch arms for the liftoff its plan was solved for.
            if (f.Plan is { Usable: true } solved)
            {
                f.PlanShift = solved.WindowAt - f.WindowAt;
                f.WindowAt = solved.WindowAt;
            }
            if (f.Plan is not { Usable: true })
                Log.Warning($"[AFC] solved climb of '{vehicle.Id}' not usable ({f.Plan?.Notes.FirstOrDefault() ?? f.Planning.Exception?.InnerException?.Message}): the gravity turn flies");
            f.Phase = "ARMED";
        }

        if (f.Phase == "ARMED" && t < f.WindowAt)
        {
            // The launch waits on the pad for its window; with AUTO WARP TO WINDOW on the game warps to it.
            if (f.State.AutoLaunch && !Universe.IsAutoWarpActive) Universe.AutoWarpTo(new UniverseTime(f.WindowAt), 0, true);
            f.Direction = up;
            f.Throttle = 0.0;
            f.Last = Command(f, r, v, altitude);
            return;
        }
        if (f.Phase == "ARMED")
        {
            // Lift-off: the first row fires under full throttle, and AutoStage arms to stage the rest.
            if (!vehicle.LitRockets().Any()) vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
            if (f.State.AutoStage && SharedVehicleHooks.AutoStageEnabled) StagingDetector.Arm(vehicle, true);
            f.Phase = f.Plan is { Usable: true } ? "SOLVED CLIMB" : "VERTICAL";
            f.LiftOff = t;
        }

        if (f.Phase == "SOLVED CLIMB")
        {
            // The plan's thrust direction and throttle; a reused booster separates with the reserve
            // its return takes, as the plan holds it back.
            (f.Direction, f.Throttle) = f.Plan!.Profile.At(t - f.LiftOff, up, -f.Target.Iy);
            if (f.Plan.BoosterTracks is [{ Mode: BoosterReturnMode.Site, RequiredKg: > 0 } reused, ..]
                && StageThrottleLimits.BuildForConvex(vehicle, 0f, [0.0], []).Stages is { } left
                && left.Count == f.Plan.StagesPlanned - (int)reused.RootId && left[0].MassTotal - left[0].MassDry <= reused.RequiredKg)
                vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        }
        else if (f.Phase == "VERTICAL")
        {
            f.Direction = up;
            f.Throttle = 1.0;
            if (altitude > f.State.TurnStartAltKm * 1000.0 && double3.Dot(v, up) > VerticalSpeedMs)
            {
                f.Phase = "GRAVITY TURN";
                f.TurnStart = t;
            }
        }
        else if (f.Phase == "GRAVITY TURN")
        {
            // The nose leaves the vertical toward the target plane at TURN RATE until the velocity has
            // turned half as far or the air has pushed its hardest (max Q), then follows the velocity down.
            double kick = 90.0 - f.State.TurnRateDegS * (t - f.TurnStart);
            double3 air = v - double3.Cross(((IParentBody)body).GetAngularVelocityCci(), r);
            double prograde = Math.Asin(Math.Clamp(double3.Dot(double3.Normalize(air), up), -1.0, 1.0)) * 180.0 / Math.PI;
            double q = vehicle.ComputeDynamicPressure();
            f.TurnFollows |= kick < 90.0 && (90.0 - prograde >= (90.0 - kick) / 2 || q < f.TurnQ);
            f.TurnQ = Math.Max(f.TurnQ, q);
            double pitch = Math.Max(f.TurnFollows ? prograde : Math.Min(kick, prograde), 0.0) * Math.PI / 180.0;
            double3 downrange = double3.Normalize(double3.Cross(up, f.Target.Iy));
            f.Direction = Math.Cos(pitch) * downrange + Math.Sin(pitch) * up;
            f.Throttle = 1.0;
        }
        else if (f.Phase is "UPFG" or "COAST" or "TERMINAL")
        {
            Steer(vehicle, f, r, v, t, dt, peKm, apKm);
        }
        // The climb, solved or turned, hands over to UPFG at the hand-over altitude (UPFG FROM, under the orbit).
        // A goal above where the craft would coast to is reached over a coast: UPFG burns until the craft
        // coasts up to it (COAST), and inserts there.
        if (f.Phase is "SOLVED CLIMB" or "GRAVITY TURN"
            && altitude > AscentHandover.AltitudeKm(f.State.ConvexHandoverAltKm, peKm, apKm) * 1000.0)
        {
            f.Phase = "UPFG";
            // The burn up aims at the periapsis, where the craft would coast to now, of the orbit that coasts up to the goal.
            if (vehicle.Orbit is { } coast && coast.Apoapsis < f.Target.Radius)
                (f.Coasts, f.Target) = (true, f.Target with { Radius = coast.Apoapsis,
                    Speed = Math.Sqrt(body.Mu * (2.0 / coast.Apoapsis - 2.0 / (coast.Apoapsis + f.Target.Radius))) });
        }

        if (f.Phase == "CUTOFF")
        {
            f.Throttle = 0.0;
            vehicle.Throttle = 0f;
            f.Last = Command(f, r, v, altitude);
            _ended[vehicle.Id] = f.Last;
            _flights.Remove(vehicle);
            AttitudeController.Release(vehicle);
            return;
        }
        // G-LIMIT caps the acceleration at MAX ACCELERATION (standard g).
        double fullThrust = vehicle.LitRockets().Sum(x => x.Thrust);
        if (f.State.GLimitEnabled && fullThrust > 0)
            f.Throttle = Math.Min(f.Throttle, f.State.GLimitG * 9.80665 * vehicle.TotalMass / fullThrust);
        vehicle.Throttle = (float)f.Throttle;
        var pointing = f.State.ForceRoll ? Rolled(f.Direction, up, f.State.ForceRollDeg) : Vehicle.PointingAlong(f.Direction);
        // AFC's attitude controller steers to the pointing (gimbals, fins when allowed, then RCS);
        // otherwise the stock flight computer holds it.
        // Coasting, the nose turns with the orbit, and the jets let it lie within their band of it, roll free,
        // as the stock flight computer coasts across its dead band: their smallest pulse turns the craft by more
        // than the 0.5 deg/s a held rate asks, so a hold with no band fired at every step.
        bool coasting = f.Phase == "COAST";
        if (f.State.AscentOwnAttitude)
            AttitudeController.Steer(vehicle, pointing, coasting ? double3.Cross(r, v) / double3.Dot(r, r) : double3.Zero, AttitudeController.Settings.Default with
            {
                UseGimbals = f.Throttle > 0,
                UseSurfaces = f.State.AscentAeroControl,
                RollFree = coasting,
                DeadbandDeg = coasting ? 3 * AttitudeController.Settings.Default.RcsAngleBandDeg : 0.0,
                RateDeadbandDegS = coasting ? AttitudeController.Settings.Default.CaptureRateDegS : AttitudeController.Settings.Default.RateDeadbandDegS,
            });
        else
            vehicle.Attitude = pointing;
        f.Last = Command(f, r, v, altitude);
    }

    private static void Steer(Vehicle vehicle, Flight f, double3 r, double3 v, double t, double dt, double peKm, double apKm)
    {
        var body = vehicle.Parent;
        var model = StageThrottleLimits.BuildForConvex(vehicle, (float)vehicle.AmbientPressure, [vehicle.AmbientPressure], []);
        if (model.Stages.Count == 0)
        {
            f.Phase = "CUTOFF";
            return;
        }
        double mass = vehicle.TotalMass;
        if (f.Phase == "COAST")
        {
            // Coasting up to the goal the nose lies along the way ahead; the insertion, centred on the
            // apoapsis, lights when half of its burn lies before it.
            f.Direction = double3.Normalize(double3.Cross(double3.Normalize(r), f.Target.Iy));
            f.Throttle = 0.0;
            // It inserts where it coasts to, under the goal's apoapsis, in the plane it coasts in.
            if (vehicle.Orbit is { } coast)
            {
                double ra = Math.Max(body.MeanRadius + apKm * 1000.0, coast.Apoapsis);
                f.Target = f.Target with { Radius = coast.Apoapsis, Speed = Math.Sqrt(body.Mu * (2.0 / coast.Apoapsis - 2.0 / (coast.Apoapsis + ra))),
                    Iy = -double3.Normalize(double3.Cross(r, v)) };
            }
            var burning = model.Stages[0];
            double ve = burning.Isp * 9.80665, dv = f.Target.Speed - double3.Cross(r, v).Length() / f.Target.Radius;
            if (vehicle.Orbit?.GetNextApoapsisTime(Universe.GetElapsedTime()) is not { } apoapsis
                || apoapsis.Seconds() - t > mass * ve / burning.Thrust * (1.0 - Math.Exp(-dv / ve)) / 2) return;
            f.Phase = "UPFG";
        }
        var steer = f.Memory.Ready
            ? Upfg.Step(model, f.Target, body.Mu, r, v, mass, t, ref f.Memory)
            : Upfg.Converge(model, f.Target, body.Mu, r, v, mass, t, ref f.Memory);
        // In its last seconds (TERMINAL) UPFG's direction swings as its time to go runs out: the nose holds.
        if (f.Phase != "TERMINAL" && double3.NormalizeOrZero(steer.Direction) != double3.Zero) f.Direction = steer.Direction;
        if (f.Direction == double3.Zero) f.Direction = double3.Normalize(r);

        if (f.Coasts && vehicle.Orbit is { } orbit && orbit.Apoapsis >= body.MeanRadius + peKm * 1000.0)
        {
            // The burn up is over once the craft coasts to the goal.
            f.Phase = "COAST";
            f.Coasts = false;
            f.Throttle = 0.0;
            f.Memory = default;
            return;
        }
        var stage = model.Stages[0];
        double floor = stage.DrainThrottle?.Minimum ?? 0.0;
        double thrustNow = vehicle.LitRockets().Sum(x => x.Thrust);
        if (AscentEscapeGuard.ShouldCutForEscape(body.MeanRadius, peKm, apKm, body.Mu, r.Length(), double3.Dot(v, v), out _, out _))
        {
            f.Phase = "CUTOFF";
            return;
        }
        if (steer.Tgo <= AscentTerminalCutoff.EnergyGateSeconds) f.Phase = "TERMINAL";
        double throttle = AscentTerminalCutoff.Evaluate(steer.Tgo, dt, floor, 1.0,
            hasOrbit: true, body.Mu, body.MeanRadius, peKm, apKm, r.Length(), v.Length(),
            double3.Dot(v, f.Direction), thrustNow / mass, out bool cutNow);
        // The burn up to a coast ends only once the craft coasts to the goal.
        if (!f.Coasts && (cutNow || steer.Tgo <= 0 && f.Phase == "TERMINAL"))
        {
            f.Phase = "CUTOFF";
            return;
        }
        f.Throttle = throttle;
    }

    /// <summary>
    /// FORCE ROLL: the pointing along <paramref name="direction"/> rolled <paramref name="rollDeg"/>
    /// about it from the attitude whose third axis leans up; straight up there is nothing to roll from.
    /// </summary>
    private static doubleQuat Rolled(double3 direction, double3 up, double rollDeg)
    {
        double3 x = double3.Normalize(direction);
        double3 z0 = double3.NormalizeOrZero(up - double3.Dot(up, x) * x);
        if (z0 == double3.Zero) return Vehicle.PointingAlong(direction);
        double a = rollDeg * Math.PI / 180.0;
        double3 y = Math.Cos(a) * double3.Cross(z0, x) + Math.Sin(a) * z0;
        return doubleQuat.FromAxes(x, y, double3.Cross(x, y));
    }

    private static AscentCommand Command(Flight f, double3 r, double3 v, double altitude)
    {
        var (pitch, heading) = PitchHeading(r, f.Direction);
        return new AscentCommand(f.Phase, pitch, heading, f.Throttle, f.Memory.Ready ? f.Memory.Tgo : double.NaN,
            altitude / 1000.0, v.Length());
    }

    /// <summary>Pitch above the local horizon and heading from north (degrees) of a direction at r.</summary>
    internal static (double PitchDeg, double HeadingDeg) PitchHeading(double3 r, double3 direction)
    {
        double3 up = double3.Normalize(r);
        double3 d = double3.NormalizeOrZero(direction);
        double3 east = double3.NormalizeOrZero(double3.Cross(double3.UnitZ, up));
        if (east == double3.Zero) east = double3.UnitY;
        double3 north = double3.Cross(up, east);
        double pitch = Math.Asin(Math.Clamp(double3.Dot(d, up), -1.0, 1.0)) * 180.0 / Math.PI;
        double heading = Math.Atan2(double3.Dot(d, east), double3.Dot(d, north)) * 180.0 / Math.PI;
        return (pitch, heading < 0 ? heading + 360.0 : heading);
    }

    /// <summary>
    /// The launch window of an armed ascent that waits on the pad: seconds to the window, its node
    /// and the shift of the planned liftoff from it; null otherwise.
    /// </summary>
    internal static (double WaitS, bool Descending, double PlanShiftS)? ArmedWindow(Vehicle vehicle) =>
        _flights.TryGetValue(vehicle, out var f) && f.Phase == "ARMED" && Universe.GetElapsedSeconds() < f.WindowAt
            ? (f.WindowAt - f.PlanShift - Universe.GetElapsedSeconds(), f.WindowDescending, f.PlanShift) : null;

    /// <summary>The plane of the craft's target (its orbit's normal) when it orbits the craft's body; null without one.</summary>
    internal static double3? TargetPlane(Vehicle vehicle) =>
        vehicle.Target is { Orbit: { } o } target && target != vehicle && o.Parent == (IParentBody)vehicle.Parent
            ? double3.Normalize(double3.Cross(o.StateVectors.PositionCci, o.StateVectors.VelocityCci)) : null;

    /// <summary>
    /// The launch window into the target's plane: the seconds until the site, turning with the body,
    /// next lies in it, and whether the plane's orbit heads south over the site there (DESC NODE).
    /// NaN when the plane never passes over the site (its inclination is below the site's
    /// latitude); infinite when the body does not turn and the site lies off the plane; null
    /// without a target.
    /// </summary>
    internal static (double WaitS, bool Descending)? WindowOf(Vehicle vehicle)
    {
        if (TargetPlane(vehicle) is not { } n) return null;
        double3 s = vehicle.PositionCci;
        double3 spin = ((IParentBody)vehicle.Parent).GetAngularVelocityCci();
        double omega = spin.Length();
        double3 pole = omega > 0 ? spin / omega : double3.UnitZ;
        // The site turned by an angle a about the pole: along + cos a * across + sin a * side.
        double3 along = pole * double3.Dot(pole, s), across = s - along, side = double3.Cross(pole, across);
        double c = double3.Dot(n, along), a = double3.Dot(n, across), b = double3.Dot(n, side);
        double reach = Math.Sqrt(a * a + b * b);
        if (reach < Math.Abs(c)) return (double.NaN, false);
        bool Descends(double3 p) => double3.Dot(double3.Cross(n, p), pole) < 0;
        if (omega == 0 || reach == 0)
            return (Math.Abs(double3.Dot(n, s)) < 1e-6 * s.Length() ? 0.0 : double.PositiveInfinity, Descends(s));
        double phi = Math.Atan2(b, a), delta = Math.Acos(Math.Clamp(-c / reach, -1.0, 1.0));
        (double WaitS, bool Descending) next = (double.PositiveInfinity, false);
        foreach (double angle in new[] { phi + delta, phi - delta })
        {
            double turn = (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            if (turn / omega < next.WaitS)
                next = (turn / omega, Descends(along + Math.Cos(turn) * across + Math.Sin(turn) * side));
        }
        return next;
    }

    /// <summary>
    /// The target: the periapsis of the settings' orbit, reached horizontally, in the plane of the
    /// craft's target, or of the settings' inclination through the launch site (ascending, or
    /// descending when asked). A site further from the equator than the inclination flies the
    /// lowest plane it can.
    /// </summary>
    internal static UpfgTarget TargetOf(Vehicle vehicle, VehicleAutopilotState state)
    {
        var body = vehicle.Parent;
        double rp = body.MeanRadius + Math.Min(state.PeKm, state.ApKm) * 1000.0;
        double ra = body.MeanRadius + Math.Max(state.ApKm, state.PeKm) * 1000.0;
        double a = 0.5 * (rp + ra);
        double speed = Math.Sqrt(body.Mu * (2.0 / rp - 1.0 / a));
        double3 up = double3.Normalize(vehicle.PositionCci);
        double3 east = double3.NormalizeOrZero(double3.Cross(double3.UnitZ, up));
        if (east == double3.Zero) east = double3.UnitY;
        double3 north = double3.Cross(up, east);
        double cosLat = Math.Sqrt(Math.Max(0.0, 1.0 - up.Z * up.Z));
        double cosInc = Math.Cos(state.IncDeg * Math.PI / 180.0);
        double cosBeta = cosLat > 1e-9 ? Math.Clamp(cosInc / cosLat, -1.0, 1.0) : 0.0;
        double sinBeta = Math.Sqrt(1.0 - cosBeta * cosBeta) * (state.LaunchDescending ? 1.0 : -1.0);
        // The orbit normal: its z part is cos(inc); a flight east along it has h along north.
        double3 normal = TargetPlane(vehicle) ?? double3.Normalize(cosBeta * north + sinBeta * east);
        return new UpfgTarget(rp, speed, 0.0, -normal);
    }
}
