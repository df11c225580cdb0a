/*
 * The 6-DoF TOUCHDOWN controller (SixDofHere without a catch point; a set catch point is the
 * landing controller's catch). A commit fixes the ground frame at the craft's site (SiteLatDeg,
 * SiteLonDeg) and builds the craft's 6-DoF driver (Ksa6DofGuidance): the solver's config from the
 * TOUCHDOWN settings (points, max tilt, throttle floor, first burn-time guess (at least the burn left of a RETRO BURN that hands over), the longest burn (at least the guess), glide slope and
 * funnel, climb limit, MAX BURN ACCEL, side speed per metre, rate damping, control smoothing, proximal conditioning, last seconds smooth,
 * the plan's throttle margin, the jets' torque and PLAN RCS AND FLAPS' share of it) and the lit engines,
 * the rigid-body model from the parts (mass at each part's place, the engine's lever below the
 * centre of mass) and its air (the craft's aero swept engine first), the tracker's gains. START holds the craft while the first job (InitCold) is
 * handed to a worker (each worker's job planning from where the craft will be a second on, its plan flown from then, waited for if not back; solved in the tick, the simulation held, with SOLVE ON WORKER THREAD off; with SPREAD FIRST PLAN
 * too, for a held craft, one iteration every ITERATION GAP, StepCold); PLANNING holds it until the plan comes back (after a RETRO BURN's or a bellyflop's hand-over, that flies on meanwhile; behind a bellyflop the plans coast engine off to their burn, and the bellyflop flies on until 5 s before the ignition, a plan solved from where it leaves the craft then taking over); TOUCHDOWN flies the plan: the
 * planned thrust in the plan's attitude, turned at the plan's rate, corrected by Tracker6Dof against the measured state, and
 * an Update job re-solves from the state every RE-SOLVE EVERY seconds (each solve planning with the acceleration its model
 * lacks, measured less modelled, with ESTIMATE UNMODELED ACCEL, not behind a bellyflop), its plan adopted when it
 * converged (with FIXED BURN TIME, the first at BURN-TIME SAMPLES burn times, each later one at what is left of the plan;
 * with FEWER POINTS ON APPROACH, on points about POINT SPACING apart over what is left of it; with FIRST PLAN FROM G-FOLD
 * the first starts from a G-FOLD descent);
 * a plan with less left than the solver's shortest burn time is flown to its end unsolved;
 * the plan flown is published (PlannedTrajectories, source 1) and withdrawn at its end
 * and on stop. Past the plan's end the craft sinks slowly toward the ground while the re-solves go
 * on, the next plan taking over. The attitude controller steers the fins too, on the same sweep (behind a bellyflop, on the
 * bellyflop's while the air comes from further off the craft's axis than that sweep reaches).
 * With CUT SUPERVISOR on, CutSupervisor cuts the engine near the
 * ground; the mode ends when the craft rests (DONE), in any phase.
 * Each solve starts from the craft pointed along its thrust axis, turning as it is measured to turn.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AdvancedFlightComputer.Api;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.RcsTorque;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Gfold;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>What the touchdown commanded on one tick: its phase, thrust, throttle, direction and attitude.</summary>
internal readonly record struct TouchdownCommand(string Phase, double ThrustN, double Throttle, double3 DirectionCci, doubleQuat Attitude);

internal static class SixDofTouchdownController
{
    // Hold gain while the plan is solved, and the sink after the plan's end (m/s), as the landing controller's.
    private const double HoldKd = 1.0, SettleSinkMs = 1.0;
    // LAST SECONDS SMOOTH's span (s) and the squared ramp's integral over its last second (s).
    private const double LastSecondsS = 3.0, LastSecondRamp = 1 - 8.0 / 27;
    // ESTIMATE UNMODELED ACCEL's low-pass time constant (s).
    private const double BiasTauS = 1.0;
    // SOLVE ON WORKER THREAD: how far ahead of its start a worker's solve plans from, and its plan is flown from (s).
    private const double LeadS = 1.0;

    internal sealed class Flight
    {
        public string Phase = "START";
        public LandingGuidanceController.GroundFrame Frame;
        public required Ksa6DofGuidance Guidance;
        public Task<Ksa6DofSolveResult>? Job;
        /// <summary>When the job's plan is flown from: the tick that reaches it takes the job's answer, waiting for it if it is not back.</summary>
        public double Due;
        public double NextSolve;
        public CutSupervisorState Cut;
        public bool Ended;
        public string Note = "";
        public TouchdownCommand Last;
        public double LastTime = double.NaN;
        /// <summary>The craft's aero swept engine first at the commit: the attitude controller's fins fly on it.</summary>
        public KsaAeroSweep.Result? Aero;
        /// <summary>Behind a bellyflop, its own sweep: the fins fly on it while the air comes from further off the craft's axis than
        /// the engine-first sweep reaches (on that sweep, off its table there, the craft turned 50-87 deg away from the plan's coast).</summary>
        public KsaAeroSweep.Result? BellyAero;
        /// <summary>Committed behind a bellyflop: its plans coast to their burn, and plan with no acceleration measured.</summary>
        public bool FromBellyflop;
        /// <summary>A bellyflop flew on, TOUCHDOWN on standby, at the last tick.</summary>
        public bool BehindBellyflop;
        /// <summary>The craft's model at the commit, and the state of the last tick: ESTIMATE UNMODELED ACCEL measures against it.</summary>
        public Dynamics6Dof.Params Craft = new();
        public double[]? LastX;
        /// <summary>The acceleration the model does not hold (site frame, m/s²), low-passed; each solve plans with it but behind a
        /// bellyflop, and plans from where it takes the craft a second on.</summary>
        public Ksa6DofInputs Inputs = Ksa6DofInputs.None;
        /// <summary>The solver's config at a number of points, its plans coasting to their burn or not.</summary>
        public Func<int, bool, Scvx6DofConfig> ConfigOf = (_, _) => new();
        /// <summary>Each solve that came back, with the time it was taken: TUNE > DIAG > LOG lists them.</summary>
        public readonly List<(double At, Ksa6DofSolveResult Result)> Log = new();
    }

    private static readonly ConditionalWeakTable<VehicleAutopilotState, Flight> Flights = new();

    // The solver's own weights, which RATE DAMPING and CONTROL SMOOTHING scale.
    private static readonly Scvx6DofConfig Solver = new();

    /// <summary>The vehicle's touchdown, if one flies it.</summary>
    internal static Flight? FlightOf(Vehicle vehicle)
        => VehicleAutopilotState.TryGet(vehicle, out var state) && Flights.TryGetValue(state, out var f) ? f : null;

    internal static bool IsLive(VehicleAutopilotState state) => Flights.TryGetValue(state, out var f) && f.Phase != "DONE";

    internal static string PhaseLabel(VehicleAutopilotState state) => Flights.TryGetValue(state, out var f) ? f.Phase : "";

    /// <summary>Whether the vehicle's touchdown is still waiting for its first plan (START or PLANNING).</summary>
    internal static bool AwaitsFirstPlan(VehicleAutopilotState state) => PhaseLabel(state) is "START" or "PLANNING";

    /// <summary>The head's readout: while no plan is flown (before the first, or past a plan's end), why the last solve gave none.</summary>
    internal static ModeLiveReadout Readout(VehicleAutopilotState state)
    {
        bool waiting = Flights.TryGetValue(state, out var f) && (f.Phase is "START" or "PLANNING" || f.Ended);
        return new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), waiting,
            waiting && f!.Note.Length > 0 ? new PlanWord(f.Note, Warns: true) : default);
    }

    /// <summary>Starts the touchdown on the vehicle toward its site.</summary>
    internal static void Commit(Vehicle vehicle, Orbit orbit, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (vehicle.Situation != VehicleSituation.Flying) throw new InvalidOperationException("NOT IN FLIGHT");
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        if (!(perf.Thrust > 0) || !(perf.ExhaustVelocity > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        var frame = LandingGuidanceController.FrameAt(body, state.SiteLatDeg, state.SiteLonDeg);
        double3 r = frame.ToEnu(vehicle.PositionCci);
        double mass = vehicle.TotalMass, g = body.Mu / vehicle.PositionCci.LengthSquared();
        Inertias(vehicle, out double ixx, out double iyy, out double izz, out double arm);
        // The funnel's tiers one craft length, 300 m and 1000 m over the site; a 0 angle leaves its height out.
        double length = vehicle.Parts.Parts.Max(p => p.PositionVehicleAsmb.X) - vehicle.Parts.Parts.Min(p => p.PositionVehicleAsmb.X);
        var tiers = new[] { (length, state.SixDofFunnelNearDeg), (300.0, state.SixDofFunnel300Deg), (1000.0, state.SixDofFunnel1000Deg) }
            .Where(t => t.Item2 > 0).ToArray();
        // The jets' most torque either way about plan body x, y and z (the craft's +Y, +Z and +X): PLAN RCS AND FLAPS' share of it is the plan's.
        var jets = new RcsTorqueAllocator.AxisAuthority[6];
        KsaRcsTorqueControl.TryCharacterise(vehicle, double3.UnitY, double3.UnitZ, double3.UnitX, jets);
        // The plans' burn may last as long as FIRST BURN TIME GUESS (it was held at the solver's own 25 s whatever the guess).
        double sink = -double3.Dot(frame.VectorToEnu(vehicle.VelocityCci), double3.UnitZ), sigma = state.SixDofSigmaSeed;
        double longest = Math.Max(Solver.SigmaMax, sigma);
        // A RETRO BURN that hands its landing burn over leaves the burn left of its throttle law (twice the height over the sink):
        // the first plan starts from that burn time where it is the longer, within the longest (25 s plans carry the burn handed over).
        if (EntryGuidanceController.FlightOf(vehicle) is { Stage: EntryStage.Burn } && sink > 0) sigma = Math.Max(sigma, 2 * r.Z / sink);
        // Behind a bellyflop the plans coast, engine off, to their burn: the bellyflop flies on until shortly before its ignition.
        var entry = OrbitalEntryController.FlightOf(vehicle);
        bool coast = entry is { Entry.Phase: GuidanceWindow.OrbitalEntryPhase.Bellyflop };
        // The config at a number of points: FEWER POINTS ON APPROACH re-solves on fewer.
        Scvx6DofConfig ConfigOf(int nodes, bool coasts) => new()
        {
            Nodes = nodes, Tmax = perf.Thrust, CoastIntervals = coasts ? 2 : 0,
            SigmaMax = longest,
            // PLAN MIN THROTTLE MARGIN: the plan's floor lies that far above the engine's, for the tracker's feedback.
            ThrottleFloor = Math.Min((state.SixDofFloorAuto ? perf.MinThrottle : state.SixDofThrottleFloor) + state.LandingPlanFloorMargin, 1),
            TiltMaxDeg = state.SixDofTiltDeg,
            GlideSlopeDeg = state.SixDofGlideSlopeDeg,
            GlideFunnelHeightsM = [.. tiers.Select(t => t.Item1)],
            GlideFunnelHalfAngleDeg = [.. tiers.Select(t => t.Item2)],
            VzMax = state.SixDofVzEnabled ? state.SixDofVzMaxMs : -1,
            // MAX BURN ACCEL prices the plan's thrust acceleration past it (0 switches the limit off; it was read by no TOUCHDOWN plan).
            AccelMax = state.LandingAccelLimitG > 0 ? state.LandingAccelLimitG * 9.80665 : 0,
            // RATE DAMPING and CONTROL SMOOTHING price the body rates and the control changes against the fuel term (the
            // final mass over the craft's), in proportion to the solver's own weights, which their defaults give.
            WW = Solver.WW * (state.SixDofRateDampShare / GuidanceSettingSpecs.SixDofRateDampShare.Default),
            WDu = Solver.WDu * (state.SixDofControlSmooth / GuidanceSettingSpecs.SixDofControlSmooth.Default),
            ProximalWeight = state.SixDofProximal,
            SideSpeedPerM = state.SixDofSideSpeedPerM,
            RcsMaxPosNm = [jets[0].MaxTorqueNm, jets[2].MaxTorqueNm, jets[4].MaxTorqueNm],
            RcsMaxNegNm = [jets[1].MaxTorqueNm, jets[3].MaxTorqueNm, jets[5].MaxTorqueNm],
            PlanRcsShare = state.SixDofSurfaceShare,
            // LAST SECONDS SMOOTH prices tilt and turning over the last 3 s, ramping in, at 1 so that two degrees or
            // 4 deg/s held through the last second (0.70 s of the squared ramp) cost a metre at the miss price scale.
            TerminalPhaseS = state.SixDofLastSecondsSmooth > 0 ? LastSecondsS : 0,
            TerminalPhaseTiltWeight = state.SixDofLastSecondsSmooth / (2 * LastSecondRamp * 100),
            TerminalPhaseRateWeight = state.SixDofLastSecondsSmooth / (4 * LastSecondRamp * 100),
            XScale = [100, 100, Math.Max(100, r.Z), 20, 20, 20, 1, 1, 1, 1, 1, 1, 1, mass],
            // A plan's height defects are priced and gated in the metres of its horizontal ones, not in the commit's height (at
            // 1e-3 of 3.4 km a re-solve 10 m up kept heights 1.8 m off its speeds, and the craft, flying the speeds, hovered under it).
            VirtualControlScale = [100, 100, 100],
        };
        var config = ConfigOf(Math.Max(5, (int)state.SixDofNodes), coast);
        // Plan body z is the thrust axis, the craft's +X: the roll inertia is the one about +X.
        var aero = KsaAeroSweep.Sweep(vehicle, BodyAeroFrame.TailFirst);
        // The plan flies through the air on the same sweep, its forces only: plan body x, y and z are the craft's +Y, +Z and +X.
        var air = new BodyAero6Dof
        {
            Atmosphere = aero.Atmosphere, Force = aero.BodyForce, ReferenceArea = aero.ReferenceArea, ModelToTable = [0, 0, 1, 1, 0, 0, 0, 1, 0],
            FadeTiltEndRad = KsaAeroSweep.BodyAngleMaxDeg * Math.PI / 180, FadeTiltStartRad = (KsaAeroSweep.BodyAngleMaxDeg - 10) * Math.PI / 180,
        };
        var craft = new Dynamics6Dof.Params
        {
            Ixx = iyy, Iyy = izz, Izz = ixx, LArm = arm, Gz = -g, Alpha = 1 / (double)perf.ExhaustVelocity,
            Aero = air, SiteAltitudeM = frame.Origin.Length() - body.MeanRadius,
        };
        var tracker = new Tracker6Dof { Kp = state.SixDofTrackKp, Kd = state.SixDofTrackKd };
        var flight = new Flight
        {
            Frame = frame, Guidance = new Ksa6DofGuidance(config, craft, tracker, sigma),
            Aero = aero, BellyAero = coast ? entry!.Entry.Aero : null, ConfigOf = ConfigOf, Craft = craft, FromBellyflop = coast,
        };
        Flights.AddOrUpdate(state, flight);
    }

    internal static void Stop(Vehicle vehicle)
    {
        if (!VehicleAutopilotState.TryGet(vehicle, out var state) || !Flights.TryGetValue(state, out var f)) return;
        Flights.Remove(state);
        f.Guidance.Stepping?.Solver.Dispose();
        PlannedTrajectoryPublisher.Withdraw(vehicle);
        vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
    }

    /// <summary>One vehicle tick: the touchdown reads the vehicle's state and commands thrust and attitude.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!VehicleAutopilotState.TryGet(vehicle, out var state) || !Flights.TryGetValue(state, out var f) || f.Phase == "DONE") return;
        double now = Universe.GetElapsedSeconds();
        double dt = double.IsFinite(f.LastTime) ? now - f.LastTime : 0.1;
        f.LastTime = now;
        var body = vehicle.Parent;
        double g = body.Mu / vehicle.PositionCci.LengthSquared();
        double3 r = f.Frame.ToEnu(vehicle.PositionCci), v = f.Frame.VectorToEnu(vehicle.VelocityCci);
        double3 axis = f.Frame.VectorToEnu(double3.UnitX.Transform(vehicle.Attitude));
        double[] x = State(r, v, axis, vehicle.TotalMass);
        // The craft turning as it is measured, in the plan's body axes.
        var spin = doubleQuat.Rotate(doubleQuat.Inverse(new doubleQuat(x[7], x[8], x[9], x[6])), f.Frame.VectorToEnu(vehicle.BodyRates.Transform(vehicle.Attitude)));
        (x[10], x[11], x[12]) = (spin.X, spin.Y, spin.Z);
        // A bellyflop that flies on while TOUCHDOWN plans on standby.
        var standby = OrbitalEntryController.FlightOf(vehicle) is { Entry.Bellyflop: { TouchdownStandby: true } flying } ? flying : null;
        // ESTIMATE UNMODELED ACCEL: the measured acceleration over the last step less the model's (its gravity, its air,
        // the thrust flown along the craft's axis), low-passed. Behind a bellyflop it is measured too, for where the craft will be a
        // second on (the belly's drag, about g: without it each solve on standby started 10 m/s faster down than the craft fell).
        if (state.SixDofBiasEnabled && f.LastX is { } last && dt > 0)
        {
            Span<double> dx = stackalloc double[Dynamics6Dof.NX];
            Dynamics6Dof.Eval(last, [0, 0, vehicle.Throttle * vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust, 0, 0, 0, 0], f.Craft, dx);
            var unmodelled = (v - new double3(last[3], last[4], last[5])) / dt - new double3(dx[3], dx[4], dx[5]);
            f.Inputs = f.Inputs.WithBias(f.Inputs.AccelBias + (unmodelled - f.Inputs.AccelBias) * Math.Min(dt / BiasTauS, 1));
        }
        f.LastX = x;

        if (vehicle.Situation != VehicleSituation.Flying)
        {
            f.Phase = "DONE";
            PlannedTrajectoryPublisher.Withdraw(vehicle);
            f.Last = f.Last with { Phase = "DONE", ThrustN = 0, Throttle = 0 };
            vehicle.Throttle = 0f;
            AttitudeController.Release(vehicle);
            VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
            return;
        }

        // A job's plan is adopted at its time when it converged, by the tick nearest it (the clock's sum of steps falls a hair
        // short of a due time a step on as often as not, and the plan was taken a step late, its first step's braking lost); the
        // next one starts from the state then.
        if (f.Job is { } job && now >= f.Due - dt / 2)
        {
            f.Job = null;
            var result = job.Result;
            bool spreading = result.Produced?.Stepping is not null;
            // Behind a bellyflop a plan that thrusts below the horizon anywhere past its ignition (where it still points as the craft
            // does at the solve), to fall faster than the craft falls, is not taken: its ignition is not yet due, and the bellyflop flies on
            // while the next solve starts afresh (taken, TOUCHDOWN flew the craft from 3.4 km thrusting down at 180-214 kN, and the flip
            // doubled its speed).
            bool early = standby is not null && result.Produced?.Plan is { } p
                && Enumerable.Range(p.CoastIntervals + 1, p.Nodes - p.CoastIntervals - 1).Select(k => p.X.AsSpan(k * Dynamics6Dof.NX + 6, 4).ToArray())
                    .Any(q => q[0] * q[0] + q[3] * q[3] < q[1] * q[1] + q[2] * q[2]);
            if (result.Ok && !early && result.Produced is { } produced && result.Matches(result.Job, f.Guidance))
            {
                f.Guidance = produced;
                f.Phase = "TOUCHDOWN";
                f.Note = "";
                // The bellyflop hands the craft over 5 s before the plan's ignition.
                if (standby is not null) standby.StandbyReadyAt = produced.Plan!.IgnitionTime - 5;
            }
            else
            {
                // A solve that did not converge is no plan; where it got to is the next solve's start, with a plan flown once in a
                // row: after one begun there that failed too, the next starts from what is left of the plan (each begun from the failure
                // before, 20 re-solves failed, and the craft flew its plan's end 100 m up and 60 m off the site).
                // The head's row holds the solver's status (the words before the reason's first colon).
                if (!early && result.Produced is { } seeded && result.Matches(result.Job, f.Guidance))
                    f.Guidance = seeded.Plan is not null && result.Source.Seed is not null
                        ? new Ksa6DofGuidance(seeded.Config, seeded.Craft, seeded.Tracker, seeded.SigmaGuess, seeded.Plan) : seeded;
                // A first plan spread over frames goes on from where its step got to.
                if (!spreading)
                    f.Note = "NO TOUCHDOWN PLAN: " + Regex.Replace((early ? "IgnitionNotYetDue" : result.Error ?? "").Split(':')[0], "(?<=[a-z])(?=[A-Z])", " ").ToUpperInvariant();
            }
            f.Log.Add((now, result));
            f.NextSolve = now + Math.Max(spreading ? state.SixDofColdIntervalS : state.SixDofReplanSec, 0);
        }
        // Handed the craft, TOUCHDOWN solves at once from where the bellyflop leaves it: the last plan's coast has turned on since
        // its solve, up to a second before, while the bellyflop held the craft. A solve begun on standby and taken at or past the
        // hand-over does not put it off (one begun a tick before it was flown, and the next solve came a second on).
        if (standby is null && f.BehindBellyflop) f.NextSolve = now;
        f.BehindBellyflop = standby is not null || f.BehindBellyflop && f.Job is not null;
        // A retro burn that handed the craft over flies on until the first plan is ready, a bellyflop until 5 s before a plan's ignition.
        bool flownOn = EntryGuidanceController.FlightOf(vehicle) is { Standby: true } || standby is not null;
        // A plan with less left than the solver's shortest burn time is flown to its end, not re-solved: a re-solve stretched
        // it to that time (SigmaMin), and the craft, levelling off to fill it, hovered 10-65 m up and then dropped.
        // SOLVE ON WORKER THREAD: a solve plans from where the craft will be LeadS on, flown as it is meanwhile, and its plan is
        // flown from then, whenever the worker is done (a first plan came back seconds stale, the burn having flown on). There
        // the last re-solve comes LeadS sooner: one begun with just over SigmaMin left, 5 m up, came back stretched about it,
        // and the craft hovered 2 m up, where CUT SUPERVISOR cut its engine (5.42 m/s).
        double at = now + (state.SixDofThreaded ? LeadS : 0);
        bool closing = !state.SixDofFixedTime && f.Guidance.Plan is { } flown && at - flown.SolveTime < flown.Duration
            && flown.Duration - (at - flown.SolveTime) < f.Guidance.Config.SigmaMin + (at - now);
        if (f.Job is null && !closing && (f.Phase == "START" || now >= f.NextSolve))
        {
            var source = f.Guidance;
            // Through a plan flown meanwhile the craft throttles as it plans (the thrust flown now, held, put BOOSTBACK's booster
            // 3-5 m/s up a second on where it went on down, and each re-solve climbed and hovered); else the thrust flown now holds.
            double thrustAhead = f.Phase == "TOUCHDOWN" && f.Guidance.Command(now + (at - now) / 2, x, false, out double planN, out _, out _, out _, out bool over) && !over
                ? planN : vehicle.Throttle * vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
            double[] from = at > now ? Ahead(f, x, thrustAhead, f.Phase != "TOUCHDOWN" && !flownOn, at - now) : x;
            // Past the flown plan's ignition its burn goes on: a re-solve plans no new coast (each one planned there, 0.3-1.4 s, cut the
            // engine through the flip, and the craft fell from 1.8 km to 600 m, from 53 to 107 m/s down).
            if (source.Config.HasCoast && source.Plan is { } lit && at >= lit.IgnitionTime)
                f.Guidance = source = new Ksa6DofGuidance(f.ConfigOf(source.Config.Nodes, false), source.Craft, source.Tracker, source.SigmaGuess, source.Plan, source.Seed);
            // The solve plans with the unmodelled acceleration estimated, on top of gravity (a spread one with its first step's); not
            // behind a bellyflop (its plans coast to their burn), the belly's drag shed at the flip: the flip runs on into the burn, and
            // the plans held the 8-16 m/s2 up it read there through the burn, at the throttle's floor or thrusting below the horizon.
            if (state.SixDofBiasEnabled && source.Stepping is null)
            {
                var bias = f.FromBellyflop ? double3.Zero : f.Inputs.AccelBias;
                f.Guidance = source = new Ksa6DofGuidance(source.Config, f.Craft with { Gx = bias.X, Gy = bias.Y, Gz = f.Craft.Gz + bias.Z },
                    source.Tracker, source.SigmaGuess, source.Plan, source.Seed);
            }
            // FIRST PLAN FROM G-FOLD: the first solve starts warm from a G-FOLD descent.
            if (source.Plan is null && source.Stepping is null && state.SixDofGfoldSeed && GfoldSeed(vehicle, state, source, from, at) is { } seed)
                f.Guidance = source = new Ksa6DofGuidance(source.Config, source.Craft, source.Tracker, source.SigmaGuess, seed);
            int samples = state.SixDofFixedTime ? Math.Max(1, (int)state.SixDofSigmaSamples) : 0;
            // SPREAD FIRST PLAN: the first plan of a craft held for it, solved in the tick, runs one iteration a step, ITERATION
            // GAP apart, the solve from the state and time of its first step going on in the solver kept between steps (a burn
            // that flies on meanwhile would leave it seconds behind the craft).
            var kind = source.Plan is not null ? Ksa6DofJob.Update
                : state.SixDofSpreadCold && !state.SixDofThreaded && samples == 0 && !flownOn ? Ksa6DofJob.StepCold : Ksa6DofJob.InitCold;
            // FEWER POINTS ON APPROACH: a re-solve spaces its points about POINT SPACING apart over what is left of the plan.
            if (kind == Ksa6DofJob.Update && state.SixDofNodeGates && state.SixDofNodeDtTarget > 0)
            {
                int nodes = Math.Clamp((int)Math.Ceiling((source.Plan!.Duration - (at - source.Plan.SolveTime)) / state.SixDofNodeDtTarget) + 1,
                    5, Math.Max(5, (int)state.SixDofNodes));
                if (nodes != source.Config.Nodes)
                    f.Guidance = source = new Ksa6DofGuidance(f.ConfigOf(nodes, source.Config.HasCoast), source.Craft, source.Tracker, source.SigmaGuess, source.Plan);
            }
            // SOLVE ON WORKER THREAD off: the solve holds the simulation, and its plan is taken on the next tick.
            f.Due = at;
            f.Job = state.SixDofThreaded ? Task.Run(() => Solve(source, kind, from, at, samples)) : Task.FromResult(Solve(source, kind, x, now, samples));
            if (f.Phase == "START") f.Phase = "PLANNING";
        }
        if (standby is not null || f.Phase == "PLANNING" && flownOn) return;

        double3 thrust, turn = double3.Zero, along = double3.UnitZ;
        bool planned = false;
        if (f.Phase == "TOUCHDOWN" && f.Guidance.Command(now, x, state.SixDofTrack, out double thrustN, out double3 direction, out double3 rate, out _, out bool ended) && !ended)
        {
            (f.Ended, planned) = (false, true);
            thrust = direction * thrustN;
            turn = f.Frame.VectorFromEnu(rate - direction * double3.Dot(rate, direction));
            along = direction;
            PlannedTrajectoryPublisher.ConfirmTouchdown(vehicle, f.Guidance.Plan!, now, f.Frame.Header(PlannedTrajectoryLayout.SourceTouchdown, f.Guidance.Plan!.SolveTime, body.MeanRadius));
        }
        else if (f.Phase == "TOUCHDOWN")
        {
            // Past the plan's end: down slowly onto the site until a plan solved from here takes over.
            f.Ended = true;
            PlannedTrajectoryPublisher.Withdraw(vehicle);
            thrust = (new double3(0, 0, g) + (new double3(-0.25 * r.X, -0.25 * r.Y, -SettleSinkMs) - v) * HoldKd) * vehicle.TotalMass;
        }
        else
            // Held while the plan is solved: no vertical and no horizontal speed.
            thrust = (new double3(0, 0, g) - v * HoldKd) * vehicle.TotalMass;

        double full = vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
        double wanted = thrust.Length();
        // The hold and the settle, as the landing controller's, throttle for the share of their thrust along the craft's axis
        // now: while the craft turns onto it they push no more than that, and never away from the thrust wanted.
        double throttle = full > 0 ? Math.Clamp((planned ? wanted : double3.Dot(thrust, axis)) / full, 0, 1) : 0;
        if (state.CutSupervisorOn && f.Phase == "TOUCHDOWN")
        {
            var settings = new CutSupervisorSettings(state.CutSupervisorSinkMs, state.CutSupervisorShortfallM,
                state.CutSupervisorMaxHeightM, state.CutSupervisorWatchHeightM);
            var action = CutSupervisor.Step(ref f.Cut, settings, r.Z, v.Z, dt, throttle > 0, vehicle.Situation != VehicleSituation.Flying, f.Ended);
            if (action is CutSupervisorAction.Cut or CutSupervisorAction.HoldOff) throttle = 0;
        }
        // With no thrust the craft points along the plan's thrust axis in its own roll (through its coast, as the bellyflop left it,
        // the belly to the air); up without a plan.
        double3 directionCci = f.Frame.VectorFromEnu(wanted > 0 ? thrust / wanted : along);
        var attitude = wanted > 0 ? Vehicle.PointingAlong(directionCci) : LandingGuidanceController.Pointing(vehicle.Attitude, directionCci);
        vehicle.Throttle = (float)throttle;
        AttitudeController.Steer(vehicle, attitude, turn, AttitudeController.Settings.Default with
        {
            UseGimbals = state.LandingGimbalSteers,
        }, f.BellyAero is { } belly && double3.Dot(axis, -double3.NormalizeOrZero(v)) < Math.Cos(KsaAeroSweep.BodyAngleMaxDeg * Math.PI / 180) ? belly : f.Aero);
        f.Last = new TouchdownCommand(f.Phase, throttle * full, throttle, directionCci, attitude);
    }

    // A solve; with FIXED BURN TIME (samples > 0) at burn times held fixed: a first plan at BURN-TIME SAMPLES times
    // spread over the solver's span (one: the first burn-time guess), the one that lands heaviest kept, a later one at
    // what is left of the plan flown.
    private static Ksa6DofSolveResult Solve(Ksa6DofGuidance source, Ksa6DofJob kind, double[] x, double now, int samples)
    {
        var config = source.Config;
        if (samples == 0) return source.Solve(kind, x, now);
        double lo = config.SigmaMin, hi = config.SigmaMax;
        double[] times = source.Plan is { } plan && now - plan.SolveTime < plan.Duration ? [plan.Duration - (now - plan.SolveTime)]
            : samples == 1 ? [source.SigmaGuess] : [.. Enumerable.Range(0, samples).Select(i => lo + (hi - lo) * i / (samples - 1))];
        Ksa6DofSolveResult? best = null;
        try
        {
            foreach (double time in times)
            {
                config.SigmaMin = config.SigmaMax = time;
                var result = source.Solve(kind, x, now);
                if (best is null || result.Ok && (!best.Ok || Landed(result) > Landed(best))) best = result;
            }
        }
        finally { (config.SigmaMin, config.SigmaMax) = (lo, hi); }
        return best!;
    }

    private static double Landed(Ksa6DofSolveResult result) => result.Produced!.Plan!.X[^1];

    // G-FOLD's fuel-optimal descent from the state x as a plan on the solver's points: the
    // craft along the thrust at each point, its thrust along its axis; null when G-FOLD finds none.
    private static Ksa6DofPlan? GfoldSeed(Vehicle vehicle, VehicleAutopilotState state, Ksa6DofGuidance source, double[] x, double now)
    {
        var config = source.Config;
        int n = config.Nodes, nu = config.NU;
        double fuel = LandingGuidanceController.FuelOf(vehicle);
        var parameters = new GfoldParams
        {
            // G-FOLD's axes are (up, east, north).
            R0 = [x[2], x[0], x[1]], V0 = [x[5], x[3], x[4]], Rf = [0, 0, 0],
            R1 = config.ThrottleFloor * config.Tmax, R2 = config.Tmax, Alpha = source.Craft.Alpha,
            WetMass = x[13], FuelMass = fuel, GravityMag = -source.Craft.Gz,
        };
        var options = new GfoldOptions { SolveTimeLimitS = state.GfoldSolveTimeLimitS };
        // Over the guess, or else over the time G-FOLD's own search finds (within the G-FOLD job's budget, 0.6 s).
        var descent = GfoldPlanner.SolveMinFuel(parameters, source.SigmaGuess, n, [0, 0, 0], false, options);
        if (!descent.IsUsable)
            descent = GfoldPlanner.SearchMinFuel(parameters, n, 10, 0.25, 1, 300, options, source.SigmaGuess, 0.6, CancellationToken.None, null).Trajectory;
        if (descent is not { IsUsable: true }) return null;
        double[] xs = new double[n * Dynamics6Dof.NX], us = new double[n * nu];
        for (int k = 0; k < n; k++)
        {
            double3 At(double[] values) => new(values[3 * k + 1], values[3 * k + 2], values[3 * k]);
            double3 push = At(descent.ThrustAccel);
            State(At(descent.Position), At(descent.Velocity), push.LengthSquared() > 0 ? push : double3.UnitZ, descent.Mass[k])
                .CopyTo(xs, k * Dynamics6Dof.NX);
            us[k * nu + 2] = push.Length() * descent.Mass[k];
        }
        return new Ksa6DofPlan(xs, us, descent.TimeOfFlight, now, n);
    }

    // The state lead seconds on: a held craft's speed dies away at HoldKd; else the acceleration of the thrust along the craft's
    // axis half the lead on (the model's, with the acceleration estimated) holds. The craft turns on at the rates measured (held at
    // its attitude now, each plan started off the craft it was flown from by the turn over the lead, 2-3 deg).
    private static double[] Ahead(Flight f, double[] x, double thrustN, bool held, double lead)
    {
        var turn = new double[Dynamics6Dof.NX];
        Dynamics6Dof.Eval(x, [0, 0, 0, 0, 0, 0, 0], f.Craft, turn);
        double[] Turned(double t)
        {
            var y = (double[])x.Clone();
            double norm = 0;
            for (int i = 6; i < 10; i++) norm += (y[i] += turn[i] * t) * y[i];
            for (int i = 6; i < 10; i++) y[i] /= Math.Sqrt(norm);
            return y;
        }
        var ahead = Turned(lead);
        Span<double> dx = stackalloc double[Dynamics6Dof.NX];
        Dynamics6Dof.Eval(Turned(lead / 2), [0, 0, thrustN, 0, 0, 0, 0], f.Craft, dx);
        double3 a = new double3(dx[3], dx[4], dx[5]) + f.Inputs.AccelBias;
        double[] accel = [a.X, a.Y, a.Z];
        double kept = Math.Exp(-HoldKd * lead);
        for (int i = 0; i < 3; i++)
        {
            ahead[i] += held ? x[i + 3] * (1 - kept) / HoldKd : (x[i + 3] + accel[i] * lead / 2) * lead;
            ahead[i + 3] = held ? x[i + 3] * kept : x[i + 3] + accel[i] * lead;
        }
        ahead[13] += dx[13] * lead;
        return ahead;
    }

    // A state at rest in rotation along a thrust axis: the attitude is the shortest turn of up onto it.
    private static double[] State(double3 r, double3 v, double3 axis, double mass)
    {
        axis = double3.NormalizeOrZero(axis);
        double w = 1 + axis.Z;
        double3 q = double3.Cross(double3.UnitZ, axis);
        if (w < 1e-9) { w = 0; q = double3.UnitX; }
        double n = Math.Sqrt(w * w + q.LengthSquared());
        return [r.X, r.Y, r.Z, v.X, v.Y, v.Z, w / n, q.X / n, q.Y / n, q.Z / n, 0, 0, 0, mass];
    }

    // The craft's inertias about its +X (roll), +Y and +Z axes through the centre of mass, with each
    // part's mass at its place (floored at one square metre times the mass), and the lever of its
    // lowest engine below the centre of mass along +X (at least 1 m).
    private static void Inertias(Vehicle vehicle, out double ixx, out double iyy, out double izz, out double arm)
    {
        var comF = vehicle.CenterOfMassAsmbF;
        var com = new double3(comF.X, comF.Y, comF.Z);
        ixx = iyy = izz = 0;
        arm = 1;
        foreach (var part in vehicle.Parts.Parts)
        {
            double m = part.DryMass + part.Modules.Get<Tank>().ToArray().Sum(t => vehicle.Parts.PropellantOf(t));
            var d = part.PositionVehicleAsmb - com;
            ixx += m * (d.Y * d.Y + d.Z * d.Z);
            iyy += m * (d.X * d.X + d.Z * d.Z);
            izz += m * (d.X * d.X + d.Y * d.Y);
            foreach (var engine in part.Modules.Get<EngineController>())
                if (engine.IsActive) arm = Math.Max(arm, -d.X);
        }
        double floor = vehicle.TotalMass;
        ixx = Math.Max(ixx, floor);
        iyy = Math.Max(iyy, floor);
        izz = Math.Max(izz, floor);
    }
}
