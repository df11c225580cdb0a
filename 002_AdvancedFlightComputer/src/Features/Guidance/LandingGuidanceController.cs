/*
 * The controllers of LAND NOW (G-FOLD here) and HOVER, registered with the guidance hub through
 * GuidanceWindow.RegisterMode. A commit fixes a local frame on the ground (east, north, up about a
 * point on the surface) and starts the mode; every vehicle tick then reads the vehicle's state in
 * that frame and commands a thrust and an attitude.
 * G-FOLD: a min-fuel solve (GfoldSolveJob, off the host thread) from the state at the commit to the
 * site; while it runs the vehicle holds its velocity at zero. The adopted plan is tracked with a
 * PD term on the position and velocity errors (GfoldKp, GfoldKd) added to the planned thrust
 * acceleration, and published through PlannedTrajectories. After the plan's last node the vehicle
 * comes down at a slow sink rate until it rests on the ground; the mode then ends (DONE).
 * HOVER: holds an aim point (where the commit found the vehicle); Nudge moves the aim, and the
 * PD law flies to it.
 * CATCH (the 6-DoF landing onto a catch point set by SetCatch): flies over the point, then down onto
 * it with the same law; the catcher's reports through ExternalContact decide the end: held or
 * cradled ends the landing, a wave-off climbs straight up, then diverts to the set site and hovers. The frame is fixed at the commit: the body's turn during a landing is not
 * followed.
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
        public GfoldTrajectory? Plan;
        public double PlanStart;
        public double3 HoverAim;
        public Command Last;
        public string Note = "";
        public CatchAim? Catch;
        public CatchWaveOff? WaveOff;
        public bool LegsCommanded;
    }

    // Sink rate after the plan's last node, down to the ground (m/s).
    private const double SettleSinkMs = 1.0;
    // Hover hold gains: a critically damped loop of about 2 s.
    private const double HoverKp = 0.25, HoverKd = 1.0;
    // Largest horizontal share of the hover's commanded acceleration, as a tilt from vertical (deg).
    private const double HoverTiltDeg = 30;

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
            state => IsLive(state, GuidanceModeId.GfoldHere), PhaseLabel, CommitGfold, Stop));
        GuidanceWindow.RegisterMode(new GuidanceModeHooks(GuidanceModeId.Hover,
            state => IsLive(state, GuidanceModeId.Hover), PhaseLabel, CommitHover, Stop));
        // SixDofHere: the catch when a catch point is set, else the 6-DoF TOUCHDOWN (SixDofTouchdownController).
        GuidanceWindow.RegisterMode(new GuidanceModeHooks(GuidanceModeId.SixDofHere,
            state => IsLive(state, GuidanceModeId.SixDofHere) || SixDofTouchdownController.IsLive(state),
            state => SixDofTouchdownController.IsLive(state) ? SixDofTouchdownController.PhaseLabel(state) : PhaseLabel(state),
            CommitCatch, vehicle => { Stop(vehicle); SixDofTouchdownController.Stop(vehicle); },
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
        double fuel = 0;
        foreach (var phase in FiniteBurns.FullThrottlePhases(vehicle)) fuel += phase.MassFlowRate * phase.Duration;
        double3 r = frame.ToEnu(vehicle.PositionCci), v = frame.VectorToEnu(vehicle.VelocityCci);
        var parameters = new GfoldParams
        {
            // G-FOLD's axes are (up, east, north).
            R0 = [r.Z, r.X, r.Y], V0 = [v.Z, v.X, v.Y], Rf = [0, 0, 0], Vf = [0, 0, 0],
            R1 = state.GfoldThrottleMin * perf.Thrust, R2 = state.GfoldThrottleMax * perf.Thrust,
            Alpha = 1 / (double)perf.ExhaustVelocity, WetMass = vehicle.TotalMass, FuelMass = fuel,
            AccelMax = state.LandingAccelLimitG > 0 ? state.LandingAccelLimitG * 9.80665 : double.PositiveInfinity,
            GravityMag = Gravity(body, vehicle.PositionCci), GlideSlopeDeg = state.GfoldGlideSlopeDeg,
            PointingDeg = state.GfoldPointingDeg, VMax = state.GfoldVMaxMs,
        };
        double now = Universe.GetElapsedSeconds();
        var flight = Start(state, GuidanceModeId.GfoldHere, frame, Phase.Planning);
        flight.Job = new GfoldSolveJob(new GfoldSolveJob.Request(parameters, Math.Max(2, (int)state.GfoldNodes), now,
            double.NaN, 1, 300, false, new GfoldOptions { SolveTimeLimitS = state.GfoldSolveTimeLimitS, SlewReg = state.GfoldSlewReg }));
    }

    private static void CommitHover(Vehicle vehicle, Orbit orbit, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (!(vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        var lla = body.GetLlaFromCcf(vehicle.PositionCci.Transform(body.GetCci2Ccf()));
        var frame = FrameAt(body, lla.X, lla.Y);
        var flight = Start(state, GuidanceModeId.Hover, frame, Phase.Hover);
        flight.HoverAim = frame.ToEnu(vehicle.PositionCci);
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

    /// <summary>Moves the hover's aim by whole nudge steps east, north and up (TermNudgeStep metres a step).</summary>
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
                accel = new double3(0, 0, g) - v * HoverKd;
                break;
            case Phase.Gfold:
                Adopt(flight, r, now);
                accel = Track(flight, state, now, r, v, g, out bool ended);
                PublishPlan(vehicle, flight, now);
                if (ended) { flight.Phase = Phase.Settle; PlannedTrajectoryPublisher.Withdraw(vehicle); }
                break;
            case Phase.Catch or Phase.WaveOff:
                accel = Hold(CatchStep(vehicle, flight, now, r), r, v, g);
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
                accel = Hold(flight.HoverAim, r, v, g);
                break;
        }
        if (flight.Phase is Phase.Gfold or Phase.Settle) DeployLegs(vehicle, flight, state, now, r, v);
        if (flight.Phase == Phase.Settle && vehicle.Situation != VehicleSituation.Flying)
        {
            flight.Phase = Phase.Done;
            vehicle.Throttle = 0f;
            flight.Last = new Command(0, 0, flight.Last.DirectionCci, flight.Last.Attitude);
            AttitudeController.Release(vehicle);
            VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
            return;
        }
        CommandThrust(vehicle, flight, flight.Frame.VectorFromEnu(accel) * vehicle.TotalMass);
    }

    // The catch's aim this tick. The catcher's reports about this vehicle decide: held or cradled ends the
    // landing, a wave-off climbs straight up from the point, then diverts to the set site at that height
    // and hovers there.
    private static double3 CatchStep(Vehicle vehicle, Flight flight, double now, double3 r)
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
                return r;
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
                bool over = Math.Sqrt(r.X * r.X + r.Y * r.Y) <= CatchOverM;
                return new double3(0, 0, over ? pointZ : pointZ + CatchApproachUpM);
            }
        }
        var waveOff = flight.WaveOff!;
        if (waveOff.Phase == CatchWaveOffPhase.Climb)
        {
            if (r.Z < waveOff.HoverUpM - 1) return new double3(r.X, r.Y, waveOff.HoverUpM);
            waveOff.Phase = CatchWaveOffPhase.Divert;
        }
        var apron = FrameAt(aim.Body, waveOff.ApronLatDeg, waveOff.ApronLonDeg);
        var over2 = flight.Frame.ToEnu(apron.Origin);
        return new double3(over2.X, over2.Y, waveOff.HoverUpM);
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
        if (flight.Job is not { } job || !job.TryTakeResult(out var result, out bool final) || result is null) return;
        if (result.Status == GfoldSolveJob.Outcome.Ready && result.Trajectory is { IsUsable: true } plan)
        {
            flight.Plan = plan;
            // The vehicle held its place while the plan was solved, so the plan starts now from where it
            // was solved; a plan adopted again in flight keeps the time it was solved for.
            flight.PlanStart = flight.Phase == Phase.Planning ? now : job.SimTime;
            flight.Phase = Phase.Gfold;
        }
        else if (final && flight.Plan is null)
        {
            flight.Note = "G-FOLD: " + result.Status.ToString().ToUpperInvariant() + (result.Error is { } e ? " " + e : "");
            flight.Phase = Phase.Hover;
            flight.HoverAim = r;
        }
        if (final) { job.Dispose(); flight.Job = null; }
    }

    // The plan's thrust acceleration at the current time plus the PD correction towards the plan's state, in east-north-up.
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
        return planA + (planR - r) * state.GfoldKp + (planV - v) * state.GfoldKd;
    }

    // Node k of a G-FOLD (up, east, north) array as (east, north, up).
    private static double3 Enu(double[] x, int k) => new(x[3 * k + 1], x[3 * k + 2], x[3 * k]);

    // The hover's PD hold of an aim point, with the horizontal part limited to the hover's tilt.
    private static double3 Hold(double3 aim, double3 r, double3 v, double g)
    {
        double3 a = (aim - r) * HoverKp - v * HoverKd;
        double vertical = g + a.Z;
        double side = Math.Sqrt(a.X * a.X + a.Y * a.Y), most = Math.Max(vertical, 0) * Math.Tan(HoverTiltDeg * Math.PI / 180);
        double scale = side > most && side > 0 ? most / side : 1;
        return new double3(a.X * scale, a.Y * scale, vertical);
    }

    // Turns a thrust vector into the throttle of the lit engines and the attitude whose body +X axis points along it.
    private static void CommandThrust(Vehicle vehicle, Flight flight, double3 thrustCci)
    {
        double full = vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
        double wanted = thrustCci.Length();
        double throttle = full > 0 ? Math.Clamp(wanted / full, 0, 1) : 0;
        double3 direction = wanted > 0 ? thrustCci / wanted : flight.Frame.Up;
        var attitude = Pointing(vehicle.Attitude, direction);
        flight.Last = new Command(throttle * full, throttle, direction, attitude);
        vehicle.Throttle = (float)throttle;
        Steer(vehicle, attitude);
    }

    // The commanded attitude goes to the steering entry (gimbals when the landing lets them steer, then fins and RCS).
    private static void Steer(Vehicle vehicle, doubleQuat attitude)
        => AttitudeController.Steer(vehicle, attitude, double3.Zero, AttitudeController.Settings.Default with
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
