/*
 * The controllers of LAND NOW (G-FOLD here) and HOVER, registered with the guidance hub through
 * GuidanceWindow.RegisterMode. A commit fixes a local frame on the ground (east, north, up about a
 * point on the surface) and starts the mode; every vehicle tick then reads the vehicle's state in
 * that frame and commands a thrust and an attitude; the throttle gives the share of that thrust that
 * lies along the craft's thrust axis as it is turned.
 * G-FOLD: a min-fuel solve (GfoldSolveJob, off the host thread) from the state at the commit to the
 * site; while it runs the vehicle holds its velocity at zero. The adopted plan is tracked with a
 * PD term on the position and velocity errors (GfoldKp, GfoldKd) added to the planned thrust
 * acceleration (never pointed down, within G-FOLD's MAX TILT), the commands low-passed over
 * COMMAND SMOOTHING (GfoldSmoothTau), and published through PlannedTrajectories; G-FOLD solves
 * again RE-SOLVE EVERY (GfoldIntervalS) after its last solve ended, for the same arrival, from
 * where the craft will be LeadS on, that plan flown from then (one that finds no plan by then keeps
 * the plan flown); the craft turns at the plan's rate while it burns and, while it coasts, points
 * where its next burn pushes. A craft that can hover is planned to rest at HOVER FROM over the
 * site and hands the descent to the hover at the plan's end;
 * one that cannot comes down at a slow sink rate after the plan's last node until it rests on the
 * ground; the mode then ends (DONE).
 * HOVER ("hover to touchdown"): stops the drift and sinks to the ground along its sink curve (TOUCHDOWN
 * RATE in the CONSTANT-RATE ZONE, above it SINK CURVE per metre more, at most MAX DESCENT RATE); its
 * aim is a velocity that Nudge moves by NUDGE STEP (east, north, and the sink slowed). Its law is a PID
 * on the error from that velocity (TUNE > LANDING > HOVER's vertical and lateral gains), the thrust
 * within MAX TILT of vertical and never pointed down; it ends on the ground.
 * CATCH (the 6-DoF landing onto a catch point set by SetCatch): flies over the point, then down onto
 * it with the same law, aimed at a velocity toward the point (a hold slower than the law's own
 * velocity loop, down no faster than the sink curve); the catcher's reports through ExternalContact
 * decide the end: held or cradled ends the landing, as does the ground, a wave-off climbs straight
 * up, then diverts to the set site and hovers. The frame is fixed at the commit: the body's turn
 * during a landing is not followed.
 */
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Api;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Gfold;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The LAND NOW G-FOLD and HOVER controllers: per-vehicle flights driven from the vehicle tick.</summary>
internal static class LandingGuidanceController
{
    internal enum Phase { Planning, Gfold, Settle, Hover, Catch, WaveOff, Done }

    /// <summary>What the controller commands in one tick: the thrust (N), its throttle share and the attitude that points the thrust.</summary>
    internal readonly record struct Command(double ThrustN, double Throttle, double3 DirectionCci, doubleQuat Attitude);

    /// <summary>A frame on the ground: origin on the surface, east, north and up axes in the body's inertial frame.</summary>
    internal readonly record struct GroundFrame(double3 Origin, double3 East, double3 North, double3 Up, double LatDeg, double LonDeg, double Height)
    {
        internal double3 ToEnu(double3 cci)
        {
            double3 d = cci - Origin;
            return new double3(double3.Dot(d, East), double3.Dot(d, North), double3.Dot(d, Up));
        }

        internal double3 VectorToEnu(double3 v) => new(double3.Dot(v, East), double3.Dot(v, North), double3.Dot(v, Up));

        internal double3 VectorFromEnu(double3 enu) => East * enu.X + North * enu.Y + Up * enu.Z;

        /// <summary>A published plan's header about this frame on a body of <paramref name="meanRadius"/>.</summary>
        internal PlannedTrajectoryLayout.Header Header(int source, double adoptedAt, double meanRadius)
            => new(0, source, 0, adoptedAt, adoptedAt, meanRadius, LatDeg, LonDeg, Height, (Origin.X, Origin.Y, Origin.Z),
                (East.X, East.Y, East.Z), (North.X, North.Y, North.Z), (Up.X, Up.Y, Up.Z), (0, 0, 0));
    }

    /// <summary>One vehicle's landing flight.</summary>
    internal sealed class Flight
    {
        public GuidanceModeId Mode;
        public Phase Phase;
        public GroundFrame Frame;
        public GfoldSolveJob? Job;
        /// <summary>G-FOLD's solve request at the commit, which each re-solve repeats from the state then; and when the last solve ended.</summary>
        public GfoldSolveJob.Request? Request;
        public double SolvedAt;
        public GfoldTrajectory? Plan;
        public double PlanStart;
        /// <summary>G-FOLD's commanded acceleration after COMMAND SMOOTHING, and when it was set.</summary>
        public double3 Smoothed;
        public double SmoothedAt = double.NaN;
        // The hover's aimed velocity (east, north, and up on top of the sink curve's) (m/s).
        public double3 HoverAim;
        // The hover law's memory: the error's integral, the last error and when it was read.
        public double3 ErrorSum, LastError;
        public double LastT = double.NaN;
        public Command Last;
        public string Note = "";
        public CatchAim? Catch;
        public CatchWaveOff? WaveOff;
        public bool LegsCommanded;
        // Whether the craft can hover (its thrust at its least throttle under its weight): G-FOLD then
        // hands the descent to the hover at HOVER FROM.
        public bool HoverFlies;
        // While G-FOLD's plan burns, the turn of its thrust direction (rad/s); while it coasts, the direction
        // of its next burn (east-north-up; zero otherwise); the least thrust it plans (N).
        public double3 Turn, Coast;
        public double FloorN;
    }

    // G-FOLD solves no more in a plan's last seconds (s): a plan solved that near its end turns the thrust
    // faster than the stack turns, and the craft came to the hover still turning.
    private const double LastSolveS = 3;
    // A re-solve plans from where the craft will be this long after it starts, and its plan is flown from then,
    // whenever its worker is done (s).
    private const double LeadS = 0.3;
    // Sink rate after the plan's last node, down to the ground (m/s).
    private const double SettleSinkMs = 1.0;
    // Hold gains of the plan's wait and the settle: a critically damped loop of about 2 s.
    private const double HoverKp = 0.25, HoverKd = 1.0;

    private static readonly ConditionalWeakTable<VehicleAutopilotState, Flight> Flights = new();
    private static readonly ConditionalWeakTable<VehicleAutopilotState, CatchAim> Catches = new();

    // A catch comes down onto its point from this height above it (m), once it is over the point within CatchOverM.
    private const double CatchApproachUpM = 20, CatchOverM = 2;
    // A wave-off climbs this far above the catch point before it diverts (m).
    private const double WaveOffUpM = 50;

    /// <summary>Registers both controllers with the guidance hub.</summary>
    internal static void Register()
    {
        GuidanceWindow.RegisterMode(new GuidanceModeHooks(GuidanceModeId.GfoldHere,
            state => IsLive(state, GuidanceModeId.GfoldHere), PhaseLabel, CommitGfold, Stop,
            Diagnostics: GuidanceWindow.DiagnosticsOf(GuidanceModeId.GfoldHere, TuneDiagnostics.Gfold)));
        GuidanceWindow.RegisterMode(new GuidanceModeHooks(GuidanceModeId.Hover,
            state => IsLive(state, GuidanceModeId.Hover), PhaseLabel, CommitHover, Stop));
        // SixDofHere: the catch when a catch point is set, else the 6-DoF TOUCHDOWN (SixDofTouchdownController).
        GuidanceWindow.RegisterMode(new GuidanceModeHooks(GuidanceModeId.SixDofHere,
            state => IsLive(state, GuidanceModeId.SixDofHere) || SixDofTouchdownController.IsLive(state),
            state => SixDofTouchdownController.IsLive(state) ? SixDofTouchdownController.PhaseLabel(state) : PhaseLabel(state),
            CommitCatch, vehicle => { Stop(vehicle); SixDofTouchdownController.Stop(vehicle); },
            Diagnostics: GuidanceWindow.DiagnosticsOf(GuidanceModeId.SixDofHere, TuneDiagnostics.Log),
            Readout: (_, state) => SixDofTouchdownController.Readout(state)));
    }

    /// <summary>Sets (or, with null, clears) the catch point the vehicle's next 6-DoF landing brings its catch fitting onto.</summary>
    internal static void SetCatch(Vehicle vehicle, CatchAim? aim)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (aim is null) Catches.Remove(state); else Catches.AddOrUpdate(state, aim);
    }

    /// <summary>The catch point set for the vehicle's next 6-DoF landing, or null.</summary>
    internal static CatchAim? CatchOf(Vehicle vehicle)
        => VehicleAutopilotState.TryGet(vehicle, out var state) && Catches.TryGetValue(state, out var aim) ? aim : null;

    /// <summary>The vehicle's flight, if a landing mode flies it.</summary>
    internal static Flight? FlightOf(Vehicle vehicle)
        => VehicleAutopilotState.TryGet(vehicle, out var state) && Flights.TryGetValue(state, out var flight) ? flight : null;

    private static bool IsLive(VehicleAutopilotState state, GuidanceModeId mode)
        => Flights.TryGetValue(state, out var flight) && flight.Mode == mode && flight.Phase != Phase.Done;

    private static string PhaseLabel(VehicleAutopilotState state)
        => !Flights.TryGetValue(state, out var flight) ? ""
            : flight.Phase switch
            {
                Phase.Planning or Phase.Gfold => "G-FOLD",
                Phase.Settle => "LANDING BURN",
                Phase.Hover => "HOVER",
                Phase.Catch => "TOUCHDOWN",
                Phase.WaveOff => flight.WaveOff?.Phase == CatchWaveOffPhase.Climb ? "WAVE-OFF CLIMB" : "WAVE-OFF DIVERT",
                _ => "DONE",
            };

    private static void CommitGfold(Vehicle vehicle, Orbit orbit, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        var frame = FrameAt(body, state.SiteLatDeg, state.SiteLonDeg);
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        if (!(perf.Thrust > 0) || !(perf.ExhaustVelocity > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        double fuel = FuelOf(vehicle);
        double3 r = frame.ToEnu(vehicle.PositionCci);
        bool hoverFlies = LandSolvers.HoverFlies(GuidanceWindow.ReadLandForm(vehicle, LandWay.FromHere).Descent);
        var parameters = new GfoldParams
        {
            // G-FOLD's axes are (up, east, north). The craft holds zero speed while its first plan is solved, so
            // that plan starts at rest; a craft that hovers is brought to rest at HOVER FROM over the site.
            R0 = [r.Z, r.X, r.Y], V0 = [0, 0, 0], Rf = [hoverFlies ? state.GfoldHoverHandoffAltM : 0, 0, 0], Vf = [0, 0, 0],
            R1 = state.GfoldThrottleMin * perf.Thrust, R2 = state.GfoldThrottleMax * perf.Thrust,
            Alpha = 1 / (double)perf.ExhaustVelocity, WetMass = vehicle.TotalMass, FuelMass = fuel,
            AccelMax = state.LandingAccelLimitG > 0 ? state.LandingAccelLimitG * 9.80665 : double.PositiveInfinity,
            GravityMag = Gravity(body, vehicle.PositionCci), GlideSlopeDeg = state.GfoldGlideSlopeDeg,
            PointingDeg = state.GfoldPointingDeg, VMax = state.GfoldVMaxMs,
        };
        double now = Universe.GetElapsedSeconds();
        var flight = Start(state, GuidanceModeId.GfoldHere, frame, Phase.Planning);
        flight.HoverFlies = hoverFlies;
        flight.FloorN = parameters.R1;
        flight.Request = new GfoldSolveJob.Request(parameters, Math.Max(2, (int)state.GfoldNodes), now,
            double.NaN, 1, 300, false, new GfoldOptions { SolveTimeLimitS = state.GfoldSolveTimeLimitS, SlewReg = state.GfoldSlewReg });
        // The craft holds until its first plan is in, which then starts from where it was solved: that
        // solve runs to its end without SOLVE TIME LIMIT, which only the re-solves keep.
        flight.Job = new GfoldSolveJob(flight.Request with { Options = flight.Request.Options with { SolveTimeLimitS = 0 } });
    }

    private static void CommitHover(Vehicle vehicle, Orbit orbit, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (!(vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        var lla = body.GetLlaFromCcf(vehicle.PositionCci.Transform(body.GetCci2Ccf()));
        Start(state, GuidanceModeId.Hover, FrameAt(body, lla.X, lla.Y), Phase.Hover);
    }

    // The 6-DoF landing onto a catch point; without one set, the 6-DoF touchdown on the site.
    private static void CommitCatch(Vehicle vehicle, Orbit orbit, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (!Catches.TryGetValue(state, out var aim)) { SixDofTouchdownController.Commit(vehicle, orbit, body); return; }
        if (!(vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        var flight = Start(state, GuidanceModeId.SixDofHere, FrameAt(aim.Body, aim.LatDeg, aim.LonDeg), Phase.Catch);
        flight.Catch = aim;
        ExternalContact.ConsumeWaveOff(vehicle);
    }

    private static Flight Start(VehicleAutopilotState state, GuidanceModeId mode, GroundFrame frame, Phase phase)
    {
        if (Flights.TryGetValue(state, out var old)) old.Job?.Dispose();
        var flight = new Flight { Mode = mode, Frame = frame, Phase = phase };
        Flights.AddOrUpdate(state, flight);
        return flight;
    }

    /// <summary>Moves the hover's aimed velocity by whole nudge steps east, north and up (TermNudgeStep m/s a step).</summary>
    internal static bool Nudge(Vehicle vehicle, int east, int north, int up)
    {
        if (FlightOf(vehicle) is not { Phase: Phase.Hover } flight) return false;
        double step = VehicleAutopilotState.For(vehicle).TermNudgeStep;
        flight.HoverAim += new double3(east, north, up) * step;
        return true;
    }

    private static void Stop(Vehicle vehicle)
    {
        if (!VehicleAutopilotState.TryGet(vehicle, out var state) || !Flights.TryGetValue(state, out var flight)) return;
        flight.Job?.Dispose();
        Flights.Remove(state);
        vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
        PlannedTrajectoryPublisher.Withdraw(vehicle);
    }

    /// <summary>One vehicle tick: the flying mode reads the vehicle's state and commands thrust and attitude.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!VehicleAutopilotState.TryGet(vehicle, out var state) || !Flights.TryGetValue(state, out var flight) || flight.Phase == Phase.Done) return;
        var body = vehicle.Parent;
        double now = Universe.GetElapsedSeconds();
        double3 r = flight.Frame.ToEnu(vehicle.PositionCci), v = flight.Frame.VectorToEnu(vehicle.VelocityCci);
        double g = Gravity(body, vehicle.PositionCci);
        double3 accel;
        switch (flight.Phase)
        {
            case Phase.Planning:
                Adopt(flight, r, now);
                // While the plan is solved, the vertical and horizontal speed are held at zero.
                accel = Smooth(flight, state, new double3(0, 0, g) - v * HoverKd, now);
                break;
            case Phase.Gfold:
                Adopt(flight, r, now);
                accel = Smooth(flight, state, Track(flight, state, now, r, v, g, out bool ended), now);
                Resolve(vehicle, flight, state, now, r, v);
                PublishPlan(vehicle, flight, now);
                if (ended) { flight.Phase = flight.HoverFlies ? Phase.Hover : Phase.Settle; PlannedTrajectoryPublisher.Withdraw(vehicle); }
                break;
            case Phase.Catch or Phase.WaveOff:
                accel = Fly(flight, state, CatchStep(vehicle, flight, state, now, r), v, g, now);
                if (flight.Phase == Phase.Done)
                {
                    vehicle.Throttle = 0f;
                    flight.Last = new Command(0, 0, flight.Last.DirectionCci, flight.Last.Attitude);
                    AttitudeController.Release(vehicle);
                    VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
                    return;
                }
                break;
            case Phase.Settle:
                accel = new double3(0, 0, g) + (new double3(-HoverKp * r.X, -HoverKp * r.Y, -SettleSinkMs) - v) * HoverKd;
                break;
            default:
                accel = Fly(flight, state, flight.HoverAim - new double3(0, 0, SinkRate(state, GuidanceWindow.GroundHeightM(vehicle))), v, g, now);
                break;
        }
        if (flight.Phase is Phase.Gfold or Phase.Settle or Phase.Hover) DeployLegs(vehicle, flight, state, now, r, v);
        if (flight.Phase is Phase.Settle or Phase.Hover or Phase.Catch && vehicle.Situation != VehicleSituation.Flying)
        {
            flight.Phase = Phase.Done;
            vehicle.Throttle = 0f;
            flight.Last = new Command(0, 0, flight.Last.DirectionCci, flight.Last.Attitude);
            AttitudeController.Release(vehicle);
            VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
            return;
        }
        bool gfold = flight.Phase == Phase.Gfold;
        CommandThrust(vehicle, flight, flight.Frame.VectorFromEnu(accel) * vehicle.TotalMass,
            flight.Frame.VectorFromEnu(gfold ? flight.Coast : double3.Zero), flight.Frame.VectorFromEnu(gfold ? flight.Turn : double3.Zero));
    }

    // The catch's aimed velocity this tick. The catcher's reports about this vehicle decide: held or cradled
    // ends the landing, a wave-off climbs straight up from the point, then diverts to the set site at that
    // height and hovers there. Over the point the craft comes down onto it along the sink curve, and on at
    // TOUCHDOWN RATE until it is held or on the ground.
    private static double3 CatchStep(Vehicle vehicle, Flight flight, VehicleAutopilotState state, double now, double3 r)
    {
        var aim = flight.Catch!;
        double fitting = double.IsFinite(aim.FittingAboveComM) ? aim.FittingAboveComM : 0;
        double pointZ = aim.AltitudeM - flight.Frame.Height - fitting;
        if (flight.Phase == Phase.Catch)
        {
            if (ExternalContact.IsHeld(vehicle) || ExternalContact.IsCradled(vehicle))
            {
                aim.HeldSeen = true;
                flight.Phase = Phase.Done;
                return double3.Zero;
            }
            if (ExternalContact.IsWaveOff(vehicle))
            {
                ExternalContact.ConsumeWaveOff(vehicle);
                flight.WaveOff = new CatchWaveOff
                {
                    Catcher = aim.Catcher, PartId = aim.PartId, Spec = aim.Spec, Body = aim.Body, Phase = CatchWaveOffPhase.Climb,
                    StartTime = now, CatchAltitudeM = aim.AltitudeM, HoverLatDeg = aim.SetLatDeg, HoverLonDeg = aim.SetLonDeg,
                    HoverUpM = pointZ + WaveOffUpM, ApronLatDeg = aim.SetLatDeg, ApronLonDeg = aim.SetLonDeg, Hull = aim.Hull,
                    Name = aim.Name, SetLatDeg = aim.SetLatDeg, SetLonDeg = aim.SetLonDeg,
                };
                flight.Note = "WAVED OFF BY " + aim.Catcher?.Id;
                flight.Phase = Phase.WaveOff;
            }
            else
            {
                if (Math.Sqrt(r.X * r.X + r.Y * r.Y) > CatchOverM) return Toward(state, new double3(0, 0, pointZ + CatchApproachUpM), r);
                return Toward(state, new double3(0, 0, pointZ), r) with { Z = -SinkRate(state, r.Z - pointZ) };
            }
        }
        var waveOff = flight.WaveOff!;
        if (waveOff.Phase == CatchWaveOffPhase.Climb)
        {
            if (r.Z < waveOff.HoverUpM - 1) return Toward(state, new double3(r.X, r.Y, waveOff.HoverUpM), r);
            waveOff.Phase = CatchWaveOffPhase.Divert;
        }
        var apron = FrameAt(aim.Body, waveOff.ApronLatDeg, waveOff.ApronLonDeg);
        var apronEnu = flight.Frame.ToEnu(apron.Origin);
        return Toward(state, new double3(apronEnu.X, apronEnu.Y, waveOff.HoverUpM), r);
    }

    // With LegsAutoDeploy on, a landing deploys every landing leg once, when its time to the touchdown is
    // the legs' stroke plus LegsDeployBufferS: the plan's time left, or without a plan the fall at the
    // present sink rate (at least the settle's).
    private static void DeployLegs(Vehicle vehicle, Flight flight, VehicleAutopilotState state, double now, double3 r, double3 v)
    {
        if (flight.LegsCommanded || !state.LegsAutoDeploy) return;
        double toGo = flight.Phase == Phase.Gfold && flight.Plan is { } plan
            ? flight.PlanStart + plan.TimeOfFlight - now
            : Math.Max(r.Z, 0) / Math.Max(-v.Z, SettleSinkMs);
        if (toGo > KsaLandingLegs.DeploySeconds(vehicle) + state.LegsDeployBufferS) return;
        flight.LegsCommanded = true;
        KsaLandingLegs.DeployAll(vehicle);
    }

    // Takes the solve's answer once it is ready; a job that fails leaves the vehicle holding with its reason noted.
    private static void Adopt(Flight flight, double3 r, double now)
    {
        // The first plan is the search's own answer, the time of flight it ends on (every re-solve keeps
        // its arrival), not whichever candidate it had offered by the frame that asked.
        // A re-solve's plan is taken at the time it plans from, waited for if it is not back by then.
        if (flight.Phase == Phase.Gfold && flight.Job is { } due)
        {
            if (now < due.SimTime) return;
            due.Wait();
        }
        if (flight.Job is not { } job || !job.TryTakeResult(out var result, out bool final) || result is null
            || flight.Phase == Phase.Planning && !final) return;
        if (result.Status == GfoldSolveJob.Outcome.Ready && result.Trajectory is { IsUsable: true } plan)
        {
            flight.Plan = plan;
            // The vehicle held its place while the first plan was solved, so that plan starts now from where
            // it was solved. A re-solve's plan keeps the time it was solved for.
            flight.PlanStart = flight.Phase == Phase.Planning ? now : job.SimTime;
            flight.Phase = Phase.Gfold;
        }
        else if (final && flight.Plan is null)
        {
            flight.Note = "G-FOLD: " + result.Status.ToString().ToUpperInvariant() + (result.Error is { } e ? " " + e : "");
            flight.Phase = Phase.Hover;
        }
        if (final) { job.Dispose(); flight.Job = null; flight.SolvedAt = now; }
    }

    /// <summary>The propellant the craft's lit engines can burn at full throttle (kg): G-FOLD's fuel.</summary>
    internal static double FuelOf(Vehicle vehicle)
    {
        double fuel = 0;
        foreach (var phase in FiniteBurns.FullThrottlePhases(vehicle)) fuel += phase.MassFlowRate * phase.Duration;
        return fuel;
    }

    // RE-SOLVE EVERY: GfoldIntervalS after the last solve ended, G-FOLD solves again (its mass and fuel now) for the
    // plan's arrival from where the craft will be LeadS on, flying the plan meanwhile, while more
    // than the solve's shortest flight and LastSolveS are left then.
    private static void Resolve(Vehicle vehicle, Flight flight, VehicleAutopilotState state, double now, double3 r, double3 v)
    {
        if (flight.Job is not null || flight.Request is not { } request || flight.Plan is not { } plan
            || now < flight.SolvedAt + Math.Max(state.GfoldIntervalS, 0)) return;
        double arrival = flight.PlanStart + plan.TimeOfFlight, at = now + LeadS;
        if (arrival - at <= Math.Max(request.MinTime, LastSolveS)) return;
        double fuel = FuelOf(vehicle);
        var (fromR, fromV) = StateAt(plan, now - flight.PlanStart);
        var (atR, atV) = StateAt(plan, at - flight.PlanStart);
        (r, v) = (r + atR - fromR, v + atV - fromV);
        flight.Job = new GfoldSolveJob(request with
        {
            Parameters = request.Parameters with { R0 = [r.Z, r.X, r.Y], V0 = [v.Z, v.X, v.Y], WetMass = vehicle.TotalMass, FuelMass = fuel },
            SimTime = at, RetainedArrival = arrival, RestSearch = true,
        });
    }

    // COMMAND SMOOTHING: G-FOLD's commanded acceleration through a first-order low-pass of GfoldSmoothTau seconds (0: none).
    private static double3 Smooth(Flight flight, VehicleAutopilotState state, double3 accel, double now)
    {
        double dt = double.IsFinite(flight.SmoothedAt) ? now - flight.SmoothedAt : double.PositiveInfinity;
        flight.SmoothedAt = now;
        double share = state.GfoldSmoothTau > 0 ? 1 - Math.Exp(-dt / state.GfoldSmoothTau) : 1;
        return flight.Smoothed += (accel - flight.Smoothed) * share;
    }

    // The plan's thrust acceleration at the current time plus the PD correction towards the plan's state, in
    // east-north-up, never pointed down and within G-FOLD's MAX TILT.
    private static double3 Track(Flight flight, VehicleAutopilotState state, double now, double3 r, double3 v, double g, out bool ended)
    {
        var plan = flight.Plan!;
        double t = now - flight.PlanStart;
        ended = t >= plan.TimeOfFlight;
        double dt = plan.TimeOfFlight / (plan.Nodes - 1);
        double s = Math.Clamp(t / dt, 0, plan.Nodes - 1);
        int k = Math.Min((int)s, plan.Nodes - 2);
        double f = s - k;
        double3 At(double[] x) => Enu(x, k) * (1 - f) + Enu(x, k + 1) * f;
        double3 planR = At(plan.Position), planV = At(plan.Velocity), planA = At(plan.ThrustAccel);
        // While the plan coasts (its thrust at its floor, where the solve leaves the thrust's direction loose)
        // the craft points where its next burn pushes, so that it is turned when that burn comes; while it
        // burns the craft turns at the plan's rate.
        int next = k;
        while (next < plan.Nodes - 1 && Enu(plan.ThrustAccel, next).Length() * plan.Mass[next] <= 1.05 * flight.FloorN + 1) next++;
        double3 from = Enu(plan.ThrustAccel, k), to = Enu(plan.ThrustAccel, k + 1), axis = double3.Cross(from, to);
        flight.Coast = next > k ? Enu(plan.ThrustAccel, next) : double3.Zero;
        flight.Turn = next == k && axis.Length() > 0 ? double3.Normalize(axis) * Math.Atan2(axis.Length(), double3.Dot(from, to)) / dt : double3.Zero;
        return Upright(planA + (planR - r) * state.GfoldKp + (planV - v) * state.GfoldKd, state.GfoldPointingDeg);
    }

    // The plan's position and velocity t seconds into it, between its nodes (east-north-up).
    private static (double3 R, double3 V) StateAt(GfoldTrajectory plan, double t)
    {
        double s = Math.Clamp(t / (plan.TimeOfFlight / (plan.Nodes - 1)), 0, plan.Nodes - 1);
        int k = Math.Min((int)s, plan.Nodes - 2);
        double f = s - k;
        return (Enu(plan.Position, k) * (1 - f) + Enu(plan.Position, k + 1) * f, Enu(plan.Velocity, k) * (1 - f) + Enu(plan.Velocity, k + 1) * f);
    }

    // Node k of a G-FOLD (up, east, north) array as (east, north, up).
    private static double3 Enu(double[] x, int k) => new(x[3 * k + 1], x[3 * k + 2], x[3 * k]);

    // The hover's sink rate at a height over the ground (m/s): TOUCHDOWN RATE in the CONSTANT-RATE ZONE,
    // above it SINK CURVE more for each metre, at most MAX DESCENT RATE.
    private static double SinkRate(VehicleAutopilotState s, double heightM)
        => Math.Min(s.TermMaxDescRate, s.TermTouchdownRate + s.TermQuadK * Math.Max(heightM - s.TermConstAltM, 0));

    // The velocity that brings the craft to an aim point: across at half the LATERAL KP, so that the hold
    // stays damped about the hover law's own velocity loop (which is slow beside the craft's turn), up
    // and down at a quarter of the VERTICAL KP, down no faster than the sink curve above the point.
    private static double3 Toward(VehicleAutopilotState s, double3 aim, double3 r)
    {
        double3 d = aim - r;
        return new double3(d.X * s.TermKpL / 2, d.Y * s.TermKpL / 2, Math.Clamp(d.Z * s.TermKpV / 4, -SinkRate(s, -d.Z), s.TermMaxDescRate));
    }

    // The hover's law: a PID on the error from the aimed velocity, vertical and lateral gains apart, the
    // thrust within MAX TILT of vertical.
    private static double3 Fly(Flight flight, VehicleAutopilotState s, double3 aimV, double3 v, double g, double now)
    {
        double3 e = aimV - v, rate = double3.Zero;
        double dt = now - flight.LastT;
        if (dt > 0) { flight.ErrorSum += e * dt; rate = (e - flight.LastError) / dt; }
        (flight.LastError, flight.LastT) = (e, now);
        double3 sum = flight.ErrorSum;
        double ax = s.TermKpL * e.X + s.TermKiL * sum.X + s.TermKdL * rate.X, ay = s.TermKpL * e.Y + s.TermKiL * sum.Y + s.TermKdL * rate.Y;
        return Upright(new double3(ax, ay, g + s.TermKpV * e.Z + s.TermKiV * sum.Z + s.TermKdV * rate.Z), s.TermMaxTiltDeg);
    }

    // A thrust acceleration (east-north-up) never pointed down, its horizontal part within a tilt from
    // vertical (at 90 deg or more, any): where the commands ask to go down faster, the engine eases and the craft falls.
    private static double3 Upright(double3 a, double maxTiltDeg)
    {
        double vertical = Math.Max(a.Z, 0), side = Math.Sqrt(a.X * a.X + a.Y * a.Y);
        double most = maxTiltDeg >= 90 ? double.PositiveInfinity : vertical * Math.Tan(maxTiltDeg * Math.PI / 180), scale = side > most && side > 0 ? most / side : 1;
        return new double3(a.X * scale, a.Y * scale, vertical);
    }

    // Turns a thrust vector into the attitude whose body +X axis points along it (or along a direction given
    // instead, turning at a rate given) and the throttle of the lit engines for the share of the thrust that
    // lies along that axis now: while the craft turns it pushes no more than that share, and never away from
    // the thrust wanted.
    private static void CommandThrust(Vehicle vehicle, Flight flight, double3 thrustCci, double3 pointCci, double3 turnCci)
    {
        double full = vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
        double wanted = thrustCci.Length();
        double along = double3.Dot(thrustCci, double3.UnitX.Transform(vehicle.Attitude));
        double throttle = full > 0 ? Math.Clamp(along / full, 0, 1) : 0;
        double3 direction = pointCci != double3.Zero ? double3.Normalize(pointCci) : wanted > 0 ? thrustCci / wanted : flight.Frame.Up;
        var attitude = Pointing(vehicle.Attitude, direction);
        flight.Last = new Command(throttle * full, throttle, direction, attitude);
        vehicle.Throttle = (float)throttle;
        Steer(vehicle, attitude, turnCci);
    }

    // The commanded attitude goes to the steering entry (gimbals when the landing lets them steer, then fins and RCS).
    private static void Steer(Vehicle vehicle, doubleQuat attitude, double3 turnCci)
        => AttitudeController.Steer(vehicle, attitude, turnCci, AttitudeController.Settings.Default with
        {
            UseGimbals = VehicleAutopilotState.For(vehicle).LandingGimbalSteers,
        });

    // The smallest turn of the current attitude that brings its body +X axis onto the direction (the roll is kept).
    internal static doubleQuat Pointing(doubleQuat current, double3 direction)
    {
        double3 x = double3.UnitX.Transform(current);
        double3 axis = double3.Cross(x, direction);
        double sin = axis.Length(), cos = double3.Dot(x, direction);
        if (sin < 1e-12)
            return cos > 0 ? current : doubleQuat.Concatenate(current, doubleQuat.CreateFromAxisAngle(double3.Normalize(double3.Cross(x, Math.Abs(x.Z) < 0.9 ? double3.UnitZ : double3.UnitY)), Math.PI));
        return doubleQuat.Concatenate(current, doubleQuat.CreateFromAxisAngle(axis / sin, Math.Atan2(sin, cos)));
    }

    private static void PublishPlan(Vehicle vehicle, Flight flight, double now)
    {
        var header = flight.Frame.Header(PlannedTrajectoryLayout.SourceGfold, flight.PlanStart, vehicle.Parent.MeanRadius);
        PlannedTrajectoryPublisher.ConfirmGfold(vehicle, flight.Plan!, flight.PlanStart, now, header);
    }

    private static double Gravity(IParentBody body, double3 positionCci) => body.Mu / positionCci.LengthSquared();

    /// <summary>
    /// The ground frame at a latitude and longitude: latitude from the equator towards the body's +Z,
    /// longitude from +X towards +Y (body-fixed), on the ground height there.
    /// </summary>
    internal static GroundFrame FrameAt(IParentBody body, double latDeg, double lonDeg)
    {
        double lat = latDeg * Math.PI / 180, lon = lonDeg * Math.PI / 180;
        var dirCcf = new double3(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
        var ccf2cci = doubleQuat.Inverse(body.GetCci2Ccf());
        double height = KsaSurfaceHeight.At(body, dirCcf);
        double3 up = dirCcf.Transform(ccf2cci), pole = double3.UnitZ.Transform(ccf2cci);
        double3 east = double3.NormalizeOrZero(double3.Cross(pole, up));
        if (east == double3.Zero) east = double3.UnitY.Transform(ccf2cci);
        double3 north = double3.Cross(up, east);
        return new GroundFrame(up * (body.MeanRadius + height), east, north, up, latDeg, lonDeg, height);
    }
}
