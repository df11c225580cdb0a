/*
 * The ORBITAL ENTRY controller: the OrbitalEntry mode, registered with the guidance hub through
 * GuidanceWindow.RegisterMode and flown on every vehicle tick; all it keeps between ticks is an
 * OrbitalEntryState. SWEEP: the craft is measured belly first (a KsaAeroSweep job off the stepping
 * thread, belly axis from OrbitalEntryBellyAxis, with 5 the one of the most lift over drag of four
 * sweeps) and the entry's trim read from it: ENTRY AoA at every Mach, or with TRIM AoA the
 * pitch-trim angle (EntryTrim over the BellySweep rows). ENTRY: 001's
 * EntryPlanner plans from the state (coasted to the planning drag first when the air is still thin)
 * to the hand-over at HAND-OVER MACH, re-solved warm every RE-SOLVE EVERY on a Ksa3DofWorker, and
 * EntryTracker banks to hold the plan's drag, reversing the bank when the site leaves the reversal
 * band; the plan flown is published (PlannedTrajectoryPublisher) until the hand-over. From
 * BELLYFLOP FROM MACH bellyflop solves in the background (with FLIP AFTER ENTRY), each answer taken by
 * the time the next solve is due, never before (waited for if not back), and
 * takes over at its first plan that reaches the site, or at the hand-over. Without the flip the
 * hand-over commits RETRO BURN; if it refuses, HOLD keeps the entry attitude (chutes armed where
 * the craft has them). BELLYFLOP: 001's BellyflopPlanner over the model KsaBellyflopSetup builds from
 * the sweep, with the AFC_XBF_ overrides (BellyflopExperiment.Apply) on every solve; the craft flies
 * the plan's flow angles and yaw, and TOUCHDOWN is committed TOUCHDOWN FROM seconds before the plan
 * ends, the bellyflop flying on until 5 s before the ignition of TOUCHDOWN's plan (it coasts, engine off, to its burn). A commit already past the hand-over skips the entry and starts at BELLYFLOP; on a body
 * without air the mode stays inert with its reason. Each run is logged (OrbitalEntryLog).
 */
using AdvancedFlightComputer.Api;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;
using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;
using Brutal.Numerics;
using KSA;
using Phase = AdvancedFlightComputer.Features.Guidance.GuidanceWindow.OrbitalEntryPhase;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The ORBITAL ENTRY controller: sweep, entry, hold or bellyflop.</summary>
internal static partial class OrbitalEntryController
{
    /// <summary>What the orbital entry commanded on one tick.</summary>
    internal readonly record struct Command(string Phase, double AlphaDeg, double BankDeg, double YawDeg, doubleQuat Attitude,
        double Mach, double RangeM, double HeadingErrorDeg);

    /// <summary>One vehicle's orbital entry.</summary>
    internal sealed class Flight
    {
        public required VehicleAutopilotState State;
        public required OrbitalEntryState Entry;
        public bool NoAir;
        public double3 SiteCci;
        public double SiteRadius;
        public KsaFrameBridge.SiteFrame Site;
        public LandingGuidanceController.GroundFrame Ground;
        public double3 BellyBody = double3.UnitZ;
        /// <summary>With BELLY AXIS 5, the four belly axes' sweeps until the best is picked.</summary>
        public List<(string Name, double3 Body, KsaAeroSweep.Job Job)>? Candidates;
        public EntryModel? Model;
        public EntryConfig? Config;
        public BellyflopConfig? BellyConfig;
        public readonly EntryPlanner Planner = new();
        /// <summary>From an orbit above the air: the deorbit burn's request, and the burn put on the flight plan.</summary>
        public DeorbitRequest? AimRequest;
        public Burn? AimBurn;
        public double3 PrevVelocityCci;
        public double PrevTime = double.NaN;
        public Command Last;
    }

    private static readonly Dictionary<Vehicle, Flight> _flights = new();

    private const double Deg = Math.PI / 180.0;
    // The bellyflop's plan turns its flow angles at up to 5 deg/s (BellyflopConfig.AngleRateDegS) while the flow
    // turns under them as the fall steepens: a capture capped at that rate never catches the plan up.
    private const double BellyflopCaptureRateDegS = 12.0;

    /// <summary>The OrbitalEntry mode's hooks, for GuidanceWindow.RegisterMode.</summary>
    internal static GuidanceModeHooks Hooks() => new(
        GuidanceModeId.OrbitalEntry,
        IsLive: state => _flights.Values.Any(f => f.State == state),
        PhaseLabel: state => _flights.Values.FirstOrDefault(f => f.State == state) is { } f ? PhaseOf(f) : "",
        Commit: (vehicle, _, body) => Commit(vehicle, body),
        Stop: Stop,
        Readout: (vehicle, _) => Readout(vehicle),
        StopText: state => OrbitalEntryGuidance.StopText(_flights.Values.FirstOrDefault(f => f.State == state) is { } f
            ? StageOf(f.Entry) : OrbitalEntryStage.Requested));

    /// <summary>The vehicle's orbital entry, if one flies it.</summary>
    internal static Flight? FlightOf(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f : null;

    internal static void Reset()
    {
        foreach (var f in _flights.Values) End(f);
        _flights.Clear();
    }

    private static string PhaseOf(Flight f) => OrbitalEntryGuidance.Phases[(int)f.Entry.Phase];

    private static OrbitalEntryStage StageOf(OrbitalEntryState e) => e.EngagePending ? OrbitalEntryStage.Requested
        : e.Phase switch
        {
            Phase.Sweep => OrbitalEntryStage.Sweeping,
            Phase.Entry => OrbitalEntryStage.Entry,
            Phase.Hold => OrbitalEntryStage.Holding,
            _ => OrbitalEntryStage.Bellyflop,
        };

    private static ModeLiveReadout Readout(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f))
            return new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), false);
        var e = f.Entry;
        bool waiting = f.NoAir || e.Phase == Phase.Sweep || (e.Phase == Phase.Entry && e.Plan is null)
            || (e.Phase == Phase.Bellyflop && e.Bellyflop.Plan is null);
        // The head's plan word, short; beside it on the numbers row the status, of a refusal its reason, where it
        // fits (where only that fits, the reason's first words), else on the row's card.
        var word = e.StatusWarn ? PlanWords.NoPlan : waiting ? PlanWords.Planning : e.Phase == Phase.Hold ? default : PlanWords.OnPlan;
        string reason = e.StatusWarn ? After(e.Status) : e.Status;
        HeadValue[] numbers = e.Status.Length > 0 ? [new HeadValue(reason, 0, reason.Length - After(reason).Length > 2 ? reason[..(reason.Length - After(reason).Length - 2)] : "")] : [];
        // The time to the deorbit burn while it waits on the flight plan, to the air while the craft coasts to it;
        // none once it is there.
        return e.AimStage is OrbitalEntryState.AimSteps.Check or OrbitalEntryState.AimSteps.Ready
            ? new ModeLiveReadout(e.AimDeparture - Universe.GetElapsedSeconds(), "BURN", numbers, waiting, word, HeightShown: true)
            : new ModeLiveReadout(e.PredictedStartS > 0 ? e.PredictedStartS : double.NaN, "TO AIR", numbers, waiting, word, HeightShown: true);
    }

    // What follows a sentence's first colon; all of it without one.
    private static string After(string text) => text.IndexOf(": ", StringComparison.Ordinal) is var at and > 0 ? text[(at + 2)..] : text;

    /// <summary>Starts the orbital entry: the belly-first sweep is queued; without air the mode stays inert with its reason.</summary>
    internal static void Commit(Vehicle vehicle, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (_flights.Remove(vehicle, out var old)) End(old);
        var entry = new OrbitalEntryState();
        var ground = LandingGuidanceController.FrameAt(body, state.SiteLatDeg, state.SiteLonDeg);
        double3 pole = double3.UnitZ.Transform(doubleQuat.Inverse(body.GetCci2Ccf()));
        var flight = new Flight
        {
            State = state,
            Entry = entry,
            SiteCci = ground.Origin,
            SiteRadius = ground.Origin.Length(),
            Site = new KsaFrameBridge.SiteFrame(ground.Origin, pole),
            Ground = ground,
        };
        _flights[vehicle] = flight;
        entry.Phase = Phase.Sweep;
        if (body.GetPhysicalAtmosphere() is null)
        {
            flight.NoAir = true;
            entry.SetStatus(OrbitalEntryGuidance.NoAirText, warn: true);
            return;
        }
        entry.EngagePending = true;
        entry.SetStatus("MEASURING THE CRAFT BELLY FIRST");
        // The AFC_XBF_ overrides are read before the log's header names them.
        BellyflopExperiment.Apply(new BellyflopConfig());
        OrbitalEntryLog.Start(entry, vehicle.Id, body.Id, Setup(state));
    }

    /// <summary>Ends the orbital entry: AFC stops steering; the engine is not touched.</summary>
    internal static void Stop(Vehicle vehicle)
    {
        if (!_flights.Remove(vehicle, out var flight)) return;
        DropAimedBurn(vehicle, flight);
        End(flight);
        PlannedTrajectoryPublisher.Withdraw(vehicle);
        AttitudeController.Release(vehicle);
    }

    private static void End(Flight f)
    {
        OrbitalEntryLog.Stop(f.Entry);
        f.Entry.Reset();
        f.Entry.DisposeAim();
    }

    // The flight hands the craft to another mode: it ends without touching the engine or the attitude.
    private static void HandOver(Vehicle vehicle, Flight f)
    {
        _flights.Remove(vehicle);
        End(f);
        PlannedTrajectoryPublisher.Withdraw(vehicle);
    }

    /// <summary>One vehicle tick: the phase's step.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f) || f.NoAir) return;
        var e = f.Entry;
        var state = f.State;
        var body = vehicle.Parent;
        double now = Universe.GetElapsedSeconds();
        double dt = double.IsFinite(f.PrevTime) ? now - f.PrevTime : 0.0;
        if (dt < 0) return;

        // What the craft does now, against the air.
        double3 r = vehicle.PositionCci;
        double3 up = double3.Normalize(r);
        double3 omega = ((IParentBody)body).GetAngularVelocityCci();
        double3 v = vehicle.VelocityCci - double3.Cross(omega, r);
        double speed = v.Length();
        double3 vHat = speed > 1e-6 ? v / speed : -up;
        double altitude = r.Length() - body.MeanRadius;
        var atmosphere = KsaAeroSweep.AtmosphereOf(body);
        double h = Math.Max(altitude, 0);
        e.AltitudeM = altitude;
        e.SpeedMs = speed;
        e.HdotMs = double3.Dot(v, up);
        // Mach as the aero tables measure it: over the sea-level speed of sound.
        e.Mach = speed / atmosphere.SpeedOfSound;
        // The non-gravitational acceleration, from the change of velocity over the step (engine off: the air's):
        // the step just flown, whose start the clock reads here (dt is the step before it).
        if (dt > 0)
        {
            double3 gravity = -r * (body.Mu / Math.Pow(r.Length(), 3));
            e.AeroAccelCci = (vehicle.VelocityCci - f.PrevVelocityCci) / (FrameClock.SpanS is > 0 and var step ? step : dt) - gravity;
            e.AeroAccelKnown = true;
            e.DragMs2 = Math.Max(-double3.Dot(e.AeroAccelCci, vHat), 0);
        }
        f.PrevVelocityCci = vehicle.VelocityCci;
        f.PrevTime = now;

        // The way to the site: great-circle range, and the heading error (+ the site to the right).
        double3 site = double3.Normalize(f.SiteCci);
        double angle = Math.Acos(Math.Clamp(double3.Dot(up, site), -1, 1));
        e.GreatCircleM = angle * body.MeanRadius;
        e.RangeM = e.GreatCircleM;
        double3 track = double3.NormalizeOrZero(v - up * double3.Dot(v, up));
        double3 toSite = double3.NormalizeOrZero(site - up * double3.Dot(site, up));
        e.HeadingErrorDeg = track == double3.Zero || toSite == double3.Zero ? 0
            : Math.Atan2(double3.Dot(double3.Cross(toSite, track), up), double3.Dot(track, toSite)) / Deg;
        // Crossrange + with the site to the left, as the log counts it.
        e.CrossrangeM = -e.RangeM * Math.Sin(e.HeadingErrorDeg * Deg);

        if (vehicle.Situation != VehicleSituation.Flying)
        {
            e.SetStatus("ON THE GROUND");
            HandOver(vehicle, f);
            AttitudeController.Release(vehicle);
            VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
            return;
        }

        if (e.EngagePending)
        {
            e.EngagePending = false;
            Engage(vehicle, f, speed, altitude);
        }

        switch (e.Phase)
        {
            case Phase.Sweep:
                Sweep(vehicle, f, speed, altitude);
                HoldEntryAttitude(vehicle, f, vHat, up, 0.0);
                break;
            case Phase.Entry when e.AimStage != OrbitalEntryState.AimSteps.None:
                Aim(vehicle, f, now);
                // Held in the entry attitude as through the sweep, so that no jet fires on a command of the past.
                HoldEntryAttitude(vehicle, f, vHat, up, 0.0);
                break;
            case Phase.Entry:
                if (!FlyEntry(vehicle, f, now, dt, r, v, up, speed, altitude)) return;
                break;
            case Phase.Hold:
                Hold(vehicle, f, vHat, up);
                break;
            default:
                if (!FlyBellyflop(vehicle, f, now, r, v)) return;
                break;
        }
        LogRow(vehicle, f, now);
    }

    // The first tick: the sweep is started in the belly frame the settings name, and a commit
    // already past the hand-over goes straight to BELLYFLOP once the sweep is in.
    private static void Engage(Vehicle vehicle, Flight f, double speed, double altitude)
    {
        var e = f.Entry;
        int code = (int)Math.Round(f.State.OrbitalEntryBellyAxis);
        (e.BellyAxisName, f.BellyBody) = Axis(code);
        e.BellyIndex = f.BellyBody.Y != 0 ? 1 : 2;
        if (code == 5)
        {
            // The best of the four: each is swept, the one of the most lift over drag at ENTRY AoA is flown.
            f.Candidates = new[] { 2, 1, 4, 3 }.Select(k => (Axis(k).Name, Axis(k).Body,
                new KsaAeroSweep.Job(vehicle, BodyAeroFrame.Belly(Axis(k).Body.Y, Axis(k).Body.Z)))).ToList();
        }
        else
            e.AeroJob = new KsaAeroSweep.Job(vehicle, BodyAeroFrame.Belly(f.BellyBody.Y, f.BellyBody.Z));
        e.Phase = Phase.Sweep;
        var body = vehicle.Parent;
        double handAlt = f.State.OrbitalEntryHandoverAltKm * 1000;
        var atmosphere = KsaAeroSweep.AtmosphereOf(body);
        double vs = Math.Sqrt(body.Mu / body.MeanRadius);
        double eNow = EntryDynamics.Energy((body.MeanRadius + altitude) / body.MeanRadius, speed / vs);
        double eHand = EntryDynamics.Energy(1 + handAlt / body.MeanRadius,
            f.State.OrbitalEntryHandoverMach * atmosphere.SpeedOfSoundAt(handAlt) / vs);
        e.BellyflopDirect = eNow >= eHand && altitude < body.GetPhysicalAtmosphere()!.Height;
    }

    // The belly axis of a BELLY AXIS code: 0 the craft's own belly (+Z), 1 -Z, 2 +Z, 3 -Y, 4 +Y.
    private static (string Name, double3 Body) Axis(int code) => code switch
    {
        1 => ("-Z", -double3.UnitZ),
        3 => ("-Y", -double3.UnitY),
        4 => ("+Y", double3.UnitY),
        _ => ("+Z", double3.UnitZ),
    };

    // SWEEP: takes the sweep once it is in, reads the trim and builds the entry's model.
    private static void Sweep(Vehicle vehicle, Flight f, double speed, double altitude)
    {
        var e = f.Entry;
        var state = f.State;
        KsaAeroSweep.Result? aero;
        string error = "";
        if (f.Candidates is { } candidates)
        {
            if (!candidates.All(c => c.Job.Done)) return;
            aero = null;
            double best = double.NegativeInfinity;
            foreach (var (name, body, job) in candidates)
            {
                if (!job.TryTake(out var swept, out error) || swept is null) continue;
                var row = KsaAeroSweep.BellySweep.From(swept, body, state.OrbitalEntryAoaDeg, state.OrbitalEntryAoaDeg + 1);
                int top = row.Mach.Length - 1;
                double ld = Math.Abs(row.Cd[top, 0]) > 1e-12 ? row.Cl[top, 0] / row.Cd[top, 0] : double.NegativeInfinity;
                if (!(ld > best)) continue;
                best = ld;
                aero = swept;
                (e.BellyAxisName, f.BellyBody) = (name, body);
                e.BellyIndex = body.Y != 0 ? 1 : 2;
            }
            f.Candidates = null;
        }
        else
        {
            if (e.AeroJob is null || !e.AeroJob.TryTake(out aero, out error)) return;
        }
        e.AeroJob = null;
        if (aero is null)
        {
            e.Refusals++;
            e.LastRefusal = "SWEEP FAILED: " + error;
            e.SetStatus(e.LastRefusal, warn: true);
            return;
        }
        e.Aero = aero;
        double lo = Math.Min(state.OrbitalEntryAoaMinDeg, state.OrbitalEntryAoaMaxDeg);
        double hi = Math.Max(state.OrbitalEntryAoaMinDeg, state.OrbitalEntryAoaMaxDeg);
        if (!state.OrbitalEntryTrimAoa) { lo = hi = state.OrbitalEntryAoaDeg; }
        e.TrimRows = KsaAeroSweep.BellySweep.From(aero, f.BellyBody, lo, hi == lo ? lo + 1 : hi);
        var rows = e.TrimRows;
        e.Trim = state.OrbitalEntryTrimAoa
            ? EntryTrim.Solve(rows.Mach, rows.AlphaDeg, rows.Cm, rows.Cd, rows.Cl, state.OrbitalEntryAoaDeg)
            : FixedTrim(rows);
        e.FlapTrimDone = true;
        e.TablesReady = true;
        f.Model = Model(vehicle, f);
        if (state.EntryFlip) BellyflopReach(vehicle, f);
        f.Config = Config(state, f);
        e.LiftToDrag = e.Trim.LiftToDragAt(e.Mach);
        if (e.BellyflopDirect)
        {
            e.Phase = Phase.Bellyflop;
            e.SetStatus("PAST THE HAND-OVER: BELLYFLOP");
        }
        else
        {
            e.Phase = Phase.Entry;
            // From an orbit that stays above the air, the deorbit burn is aimed and flown first.
            if (AboveTheAir(vehicle)) e.AimStage = OrbitalEntryState.AimSteps.Search;
            e.SetStatus(AboveTheAir(vehicle) ? "AIMING THE DEORBIT BURN" : "PLANNING THE ENTRY");
        }
    }

    // The trim of a fixed angle of attack: the first column of the rows at every Mach.
    private static EntryTrim FixedTrim(KsaAeroSweep.BellySweep rows)
    {
        int n = rows.Mach.Length;
        var alpha = new double[n];
        var cd = new double[n];
        var ld = new double[n];
        for (int i = 0; i < n; i++)
        {
            alpha[i] = rows.AlphaDeg[0];
            cd[i] = rows.Cd[i, 0];
            ld[i] = Math.Abs(cd[i]) > 1e-12 ? rows.Cl[i, 0] / cd[i] : 0.0;
        }
        return new EntryTrim((double[])rows.Mach.Clone(), alpha, cd, ld);
    }

    private static EntryModel Model(Vehicle vehicle, Flight f)
    {
        var body = vehicle.Parent;
        var aero = f.Entry.Aero;
        var trim = f.Entry.Trim;
        var atmosphere = aero.Atmosphere;
        double sound0 = atmosphere.SpeedOfSound;
        return new EntryModel
        {
            BodyRadius = body.MeanRadius,
            Mu = body.Mu,
            Density = atmosphere.Density,
            SpeedOfSound = atmosphere.SpeedOfSoundAt,
            AtmosphereTop = body.GetPhysicalAtmosphere()!.Height,
            // The trim rows are read at the Mach the tables measure: over the sea-level speed of sound.
            DragCoefficient = m => trim.DragCoefficientAt(m * atmosphere.SpeedOfSoundAt(0) / sound0),
            LiftToDrag = m => trim.LiftToDragAt(m * atmosphere.SpeedOfSoundAt(0) / sound0),
            Mass = vehicle.TotalMass,
            ReferenceArea = aero.ReferenceArea,
            NoseRadius = f.State.OrbitalEntryNoseRadiusM,
            Omega = ((IParentBody)body).GetAngularVelocity(),
        };
    }

    private static EntryConfig Config(VehicleAutopilotState s, Flight f) => new()
    {
        DynamicPressureMax = s.OrbitalEntryQMaxKPa * 1000,
        LoadFactorMax = s.OrbitalEntryGMax,
        HeatingRateMax = s.OrbitalEntryHeatMaxKWm2 * 1000,
        BankMinDeg = s.OrbitalEntryBankMinDeg,
        BankMaxDeg = s.OrbitalEntryBankMaxDeg,
        OverbankDeg = s.OrbitalEntryOverbankDeg,
        RollRateDegS = s.OrbitalEntryRollRateDegS,
        TrackRollRateDegS = s.OrbitalEntryTrackRollRateDegS,
        StartDrag = s.OrbitalEntryStartDragMs2,
        EngageInAtmosphere = s.OrbitalEntryEngageInAir,
        HandoverAltitude = s.OrbitalEntryHandoverAltKm * 1000,
        HandoverMach = s.OrbitalEntryHandoverMach,
        TrackOmega = s.OrbitalEntryTrackOmega,
        MeasureSmoothS = s.OrbitalEntryMeasureSmoothS,
        GainDragFloor = s.OrbitalEntryGainDragFloor,
        ReversalBandDeg = s.OrbitalEntryReversalBandDeg,
        CorridorWeight = s.OrbitalEntryCorridorWeight,
        CommandSmoothS = s.OrbitalEntrySmoothS,
        // The hand-over aims short of the site by the ground the fall after it covers: the retro
        // burn's glide, or the middle of bellyflop's reach, the range ending within that reach.
        TerminalRangeM = !s.EntryFlip ? s.OrbitalEntryRetroAimShortKm * 1000
            : f.Entry.Bellyflop is { TerminalShortM: var lo, TerminalLongM: var hi } && double.IsFinite(lo + hi) ? (lo + hi) / 2 : 0.0,
        TerminalRangeShortM = s.EntryFlip ? f.Entry.Bellyflop.TerminalShortM : double.NaN,
        TerminalRangeLongM = s.EntryFlip ? f.Entry.Bellyflop.TerminalLongM : double.NaN,
    };

    // ENTRY: adopts the published plan, queues the next solve, tracks the plan's drag and hands over.
    // False when the flight handed the craft over this tick.
    private static bool FlyEntry(Vehicle vehicle, Flight f, double now, double dt, double3 r, double3 v, double3 up,
        double speed, double altitude)
    {
        var e = f.Entry;
        var model = f.Model!;
        var cfg = f.Config!;
        double R = model.BodyRadius;
        double rn = r.Length() / R, vn = speed / model.SpeedUnit;
        e.Energy = EntryDynamics.Energy(rn, vn);

        // The worker's answer.
        string failed = e.Worker?.TakeError(e) ?? "";
        if (failed.Length > 0) { e.Refusals++; e.LastRefusal = "THE ENTRY SOLVE FAILED"; }
        if (e.Pending is { } result)
        {
            e.Pending = null;
            if (result.Plan is { } plan && result.Why.Length == 0)
            {
                e.Plan = plan;
                OrbitalEntryLog.Plan(e, e.Solves, now, plan);
                e.Solves++;
                e.PlanAt = now;
                e.LastSolveMs = plan.SolveMs;
                e.Tracker ??= new EntryTracker(model, cfg);
                e.SetStatus("FLYING THE ENTRY PLAN");
            }
            else
            {
                e.Refusals++;
                e.LastRefusal = result.Why.ToUpperInvariant();
                if (e.Plan is null) e.SetStatus("NO ENTRY PLAN: " + e.LastRefusal, warn: true);
            }
        }

        // The next solve, warm from the plan flown, from the state now (coasted to the planning drag first).
        e.Worker ??= new Ksa3DofWorker();
        if (now >= e.NextSolveAt && !e.Worker.Busy)
        {
            double gamma = Math.Asin(Math.Clamp(double3.Dot(v, up) / Math.Max(speed, 1e-9), -1, 1));
            double range = e.GreatCircleM / R;
            double e0 = e.Energy;
            double[] x0 = { rn, gamma, range };
            e.PredictedStartS = 0;
            var dyn = new EntryDynamics(model);
            if (dyn.Drag(e0, rn) < cfg.PlanStartDrag / model.G0)
            {
                if (EntryPlanner.PredictStart(model, cfg, r.Length(), speed, gamma, range) is { } start)
                    (e0, x0, e.PredictedStartS) = start;
                else
                {
                    e.Refusals++;
                    e.LastRefusal = "THE COAST SKIPS OUT OR LANDS BEFORE THE AIR";
                    if (e.Plan is null) e.SetStatus("NO ENTRY PLAN: " + e.LastRefusal, warn: true);
                }
            }
            (e.RangeShortM, e.RangeLongM) = EntryPlanner.Corridor(model, cfg, e0, x0);
            e.Reach = range * R < e.RangeShortM ? 1 : range * R > e.RangeLongM ? -1 : 0;
            var planner = f.Planner;
            var warm = e.Plan;
            double eStart = e0;
            double[] xStart = x0;
            e.Worker.TryRun(e, _ => e.Pending = planner.Solve(model, cfg, eStart, xStart, warm));
            e.NextSolveAt = now + Math.Max(f.State.OrbitalEntryResolveS, 0.25);
        }

        // The hand-over: at HAND-OVER MACH, or once the plan is flown out.
        bool handover = e.Mach <= cfg.HandoverMach || (e.Plan is { } flown && e.Energy >= flown.EF);
        if (f.State.EntryFlip && e.Mach <= f.State.OrbitalEntryBellyflopArmMach && altitude < vehicle.Parent.GetPhysicalAtmosphere()!.Height)
        {
            // Bellyflop solves in the background, in the air, and takes over at its first plan that reaches the site.
            if (SolveBellyflop(vehicle, f, now, r, v) && e.Bellyflop.Plan is not null) handover = true;
        }
        if (handover)
        {
            PlannedTrajectoryPublisher.Withdraw(vehicle);
            if (f.State.EntryFlip)
            {
                e.Phase = Phase.Bellyflop;
                e.SetStatus("HAND-OVER: BELLYFLOP");
            }
            else if (GuidanceWindow.CommitMode(vehicle, GuidanceModeId.EntryHere, StopTarget.None, takeOver: false, pressEnds: false))
            {
                HandOver(vehicle, f);
                return false;
            }
            else
            {
                e.Phase = Phase.Hold;
                e.LastRefusal = GuidanceWindow.RefusedLine;
            }
            return true;
        }

        // The bank that holds the plan's drag; lift-up until there is a plan.
        double bankDeg = 0.0;
        if (e.Plan is { } p && e.Tracker is { } tracker)
        {
            e.Last = tracker.Update(p, e.Energy, e.DragMs2, e.HdotMs, speed, altitude, e.HeadingErrorDeg * Deg, dt);
            bankDeg = e.Last.BankCmdDeg;
            PlannedTrajectoryPublisher.ConfirmEntry(vehicle, p, e.PlanAt, now, f.Ground);
            e.Reversals = tracker.Reversals;
            var sample = p.At(e.Energy);
            e.RangeShortM = sample.RangeShortM;
            e.RangeLongM = sample.RangeLongM;
            e.DragModelMs2 = model.DragAccel(altitude, speed);
        }
        double3 vHat = speed > 1e-6 ? v / speed : -up;
        HoldEntryAttitude(vehicle, f, vHat, up, bankDeg);
        return true;
    }

    // HOLD: the entry attitude, lift up, held as latched; the chutes are armed once where the craft has them.
    private static void Hold(Vehicle vehicle, Flight f, double3 vHat, double3 up)
    {
        var e = f.Entry;
        if (!e.ChutesArmed && KsaParachutes.Count(vehicle) > 0)
        {
            KsaParachutes.ArmAll(vehicle);
            e.ChutesArmed = true;
        }
        if (!e.HoldLatched)
        {
            e.HoldLatched = true;
            e.SetStatus(e.ChutesArmed ? "HOLDING THE ENTRY ATTITUDE, CHUTES ARMED" : "HOLDING THE ENTRY ATTITUDE. YOU FLY.", warn: !e.ChutesArmed);
        }
        HoldEntryAttitude(vehicle, f, vHat, up, 0.0);
    }

    // The entry attitude: the craft moves along cos α · nose + sin α · belly, its lift turned by the bank
    // about the airflow from lift-up (+ to the right).
    private static void HoldEntryAttitude(Vehicle vehicle, Flight f, double3 vHat, double3 up, double bankDeg)
    {
        var e = f.Entry;
        double alphaDeg = e.Trim is { } trim ? trim.AlphaDegAt(e.Mach) : f.State.OrbitalEntryAoaDeg;
        double3 upAcross = double3.NormalizeOrZero(up - vHat * double3.Dot(up, vHat));
        if (upAcross == double3.Zero) upAcross = double3.NormalizeOrZero(double3.Cross(vHat, double3.UnitZ));
        double3 right = double3.Cross(vHat, upAcross);
        double b = bankDeg * Deg, a = alphaDeg * Deg;
        double3 lift = upAcross * Math.Cos(b) + right * Math.Sin(b);
        double3 nose = vHat * Math.Cos(a) + lift * Math.Sin(a);
        double3 belly = vHat * Math.Sin(a) - lift * Math.Cos(a);
        var attitude = EntryGuidanceController.Posed(vehicle.Attitude, nose, f.BellyBody, belly);
        e.BankFlownDeg = bankDeg;
        e.AlphaFlownDeg = alphaDeg;
        f.Last = new Command(PhaseOf(f), alphaDeg, bankDeg, double.NaN, attitude, e.Mach, e.RangeM, e.HeadingErrorDeg);
        Steer(vehicle, f, attitude);
    }

    // Queues a bellyflop solve when one is due and adopts a finished one. False while no model can be built.
    private static bool SolveBellyflop(Vehicle vehicle, Flight f, double now, double3 r, double3 v)
    {
        var e = f.Entry;
        var bf = e.Bellyflop;
        var state = f.State;
        // A solve's answer is taken when the next solve is due, waited for if it is not back, never before: the plan flown
        // does not hang on how fast the frames come or the solves run.
        if (now < bf.NextSolveAt) return true;
        bf.Worker?.Wait();
        string failed = bf.Worker?.TakeError(bf) ?? "";
        if (failed.Length > 0) { bf.Refusals++; bf.RefusedInRow++; bf.LastRefusal = "THE BELLYFLOP SOLVE FAILED"; }
        if (bf.Pending is { } result)
        {
            bf.Pending = null;
            // The next solve starts from this one's plan, refused or not.
            bf.Warm = result.Plan ?? bf.Warm;
            if (result.Plan is { } plan && result.Why.Length == 0)
            {
                bf.Plan = plan;
                bf.Model = bf.PendingModel;
                bf.Solves++;
                bf.RefusedInRow = 0;
            }
            else
            {
                bf.Refusals++;
                bf.RefusedInRow++;
                bf.LastRefusal = result.Why.ToUpperInvariant();
            }
        }
        bf.Worker ??= new Ksa3DofWorker();
        if (bf.Worker.Busy) return true;

        double[] x = SiteState(f, r, v);
        if (bf.BearingLocal == double3.Zero)
        {
            // The bearing to the site at the take-over; the craft's own track when it is over the site.
            double3 bearing = double3.NormalizeOrZero(new double3(-x[0], -x[1], 0));
            if (bearing == double3.Zero) bearing = double3.NormalizeOrZero(new double3(x[3], x[4], 0));
            bf.BearingLocal = bearing == double3.Zero ? new double3(1, 0, 0) : bearing;
            bf.AimOffsetLocal = -bf.BearingLocal * state.OrbitalEntryBellyflopAimUprangeM;
        }
        var model = KsaBellyflopSetup.Build(vehicle, vehicle.Parent, f.Site, f.SiteRadius, e.Aero, bf.BearingLocal,
            bf.ForceScale, out string why);
        if (model is null)
        {
            bf.Refusals++;
            bf.LastRefusal = why.ToUpperInvariant();
            bf.NextSolveAt = now + 1.0;
            return false;
        }
        var cfg = BellyConfigOf(state);
        f.BellyConfig = cfg;
        // The fall aims short of the site by BELLYFLOP AIM SHORT: the planner's origin is that point.
        x[0] -= bf.AimOffsetLocal.X;
        x[1] -= bf.AimOffsetLocal.Y;
        var (alphaNow, betaNow, rollNow) = KsaBellyflopSetup.AnglesNow(vehicle, f.Site, model, f.BellyBody, x);
        // The plan starts from the craft's bank held within BELLYFLOP BANK: pinned to a bank past it, the plan
        // widened its limit to it and its first node, which the craft flies, followed the craft's drift.
        betaNow = Math.Clamp(betaNow, -cfg.BankMaxDeg * Deg, cfg.BankMaxDeg * Deg);
        var planner = bf.Planner;
        var warm = bf.Warm;
        bf.Worker.TryRun(bf, _ =>
        {
            bf.PendingModel = model;
            bf.Pending = planner.Solve(model, cfg, x, now, alphaNow, betaNow, rollNow, warm);
        });
        bf.NextSolveAt = now + Math.Max(state.OrbitalEntryBellyflopResolveS, 0.25);
        return true;
    }

    // The scratch overrides (AFC_XBF_*) are re-asserted on every config.
    private static BellyflopConfig BellyConfigOf(VehicleAutopilotState state) => BellyflopExperiment.Apply(new BellyflopConfig
    {
        AngleMaxDeg = state.OrbitalEntryBellyflopAngleMaxDeg,
        PitchUpMaxDeg = state.OrbitalEntryBellyflopPitchUpDeg,
        BankMaxDeg = state.OrbitalEntryBellyflopBankMaxDeg,
    });

    // The bellyflop's reach from the hand-over, level at HAND-OVER MACH: the ground its fall covers belly first (the
    // least) and gliding at BELLYFLOP PITCH UP (the most). The entry ends its range in that band, so that a bellyflop
    // plan reaches the site from anywhere along the entry, however late its first solve comes back.
    private static void BellyflopReach(Vehicle vehicle, Flight f)
    {
        var bf = f.Entry.Bellyflop;
        var model = KsaBellyflopSetup.Build(vehicle, vehicle.Parent, f.Site, f.SiteRadius, f.Entry.Aero, new double3(1, 0, 0), 1.0, out _);
        if (model is null) return;
        var cfg = BellyConfigOf(f.State);
        double alt = f.State.OrbitalEntryHandoverAltKm * 1000;
        double[] x = { 0, 0, alt, f.State.OrbitalEntryHandoverMach * KsaAeroSweep.AtmosphereOf(vehicle.Parent).SpeedOfSoundAt(alt), 0, 0 };
        bf.TerminalShortM = BellyflopPlanner.FallGroundM(model, cfg, x, 0);
        bf.TerminalLongM = BellyflopPlanner.FallGroundM(model, cfg, x, cfg.PitchUpMaxDeg * Deg);
    }

    // BELLYFLOP: solves, flies the plan's flow angles and yaw, and commits TOUCHDOWN near the plan's end.
    private static bool FlyBellyflop(Vehicle vehicle, Flight f, double now, double3 r, double3 v)
    {
        var e = f.Entry;
        var bf = e.Bellyflop;
        if (bf.TouchdownStandby && !SixDofTouchdownController.AwaitsFirstPlan(f.State) && now >= bf.StandbyReadyAt)
        {
            // TOUCHDOWN's plan is 5 s from its ignition: it flies the craft from here.
            HandOver(vehicle, f);
            return false;
        }
        SolveBellyflop(vehicle, f, now, r, v);
        if (bf.Plan is not { } plan || bf.Model is not { } model)
        {
            // The attitude the craft has is held until the first plan.
            e.SetStatus(bf.LastRefusal.Length > 0 ? "NO BELLYFLOP PLAN: " + bf.LastRefusal : "PLANNING THE BELLYFLOP", bf.LastRefusal.Length > 0);
            f.Last = new Command(PhaseOf(f), double.NaN, double.NaN, double.NaN, vehicle.Attitude, e.Mach, e.RangeM, e.HeadingErrorDeg);
            Steer(vehicle, f, vehicle.Attitude);
            return true;
        }
        e.SetStatus("BELLYFLOP ONTO THE SITE");
        double[] x = SiteState(f, r, v);
        x[0] -= bf.AimOffsetLocal.X;
        x[1] -= bf.AimOffsetLocal.Y;
        var (alpha, beta, psi) = plan.ControlAt(now);
        bf.CmdAlpha = alpha / Deg;
        bf.CmdBeta = beta / Deg;
        bf.CmdPsi = psi / Deg;
        bf.CmdAt = now;
        bf.TerminalRangeM = Math.Sqrt(plan.X[plan.X.GetLength(0) - 1, 0] * plan.X[plan.X.GetLength(0) - 1, 0]
            + plan.X[plan.X.GetLength(0) - 1, 1] * plan.X[plan.X.GetLength(0) - 1, 1]);
        var attitude = vehicle.Attitude;
        if (BodyAxes(model, x, alpha, beta, psi, out double3 nose, out double3 belly))
        {
            double3 noseCci = f.Site.East * nose.X + f.Site.North * nose.Y + f.Site.Up * nose.Z;
            double3 bellyCci = f.Site.East * belly.X + f.Site.North * belly.Y + f.Site.Up * belly.Z;
            attitude = EntryGuidanceController.Posed(vehicle.Attitude, noseCci, f.BellyBody, bellyCci);
            bf.PitchDeg = bf.CmdAlpha;
            bf.BankDeg = bf.CmdBeta;
            bf.YawDeg = bf.CmdPsi;
        }
        f.Last = new Command(PhaseOf(f), bf.CmdAlpha, bf.CmdBeta, bf.CmdPsi, attitude, e.Mach, e.RangeM, e.HeadingErrorDeg);
        Steer(vehicle, f, attitude);

        // TOUCHDOWN takes the flip and the landing burn TOUCHDOWN FROM seconds before the plan ends, once its first plan
        // is ready: committed then, it solves that plan on standby while the bellyflop flies on.
        if (plan.EndTime - now <= f.State.OrbitalEntryBellyflopTouchdownS && now >= bf.TouchdownHandoffRetryAt && !bf.TouchdownStandby)
        {
            if (GuidanceWindow.CommitMode(vehicle, GuidanceModeId.SixDofHere, StopTarget.None, takeOver: false, pressEnds: false))
                bf.TouchdownStandby = true;
            else
            {
                bf.TouchdownHandoff = GuidanceWindow.RefusedLine;
                bf.TouchdownHandoffRetryAt = now + 1.0;
            }
        }
        return true;
    }

    // The craft's state in the site frame: the site at the origin, up along z, velocity against the turning body.
    private static double[] SiteState(Flight f, double3 r, double3 v)
    {
        double3 p = f.Site.VecToLocal(r - f.SiteCci), w = f.Site.VecToLocal(v);
        return new[] { p.X, p.Y, p.Z, w.X, w.Y, w.Z };
    }

    // The body's nose and belly at the flow angles and yaw, in the site frame: the wind axes turned so the
    // airstream reads (tan α, tan β, 1) on nose, span and belly, the model's own convention.
    private static bool BodyAxes(BellyflopModel model, double[] x, double alpha, double beta, double psi, out double3 nose, out double3 belly)
    {
        nose = belly = double3.Zero;
        if (!model.Axes(x, alpha, beta, psi, out V3 lift, out V3 side, out V3 drag, out _)) return false;
        double3 e1 = KsaBellyflopSetup.ToDouble3(lift), e2 = KsaBellyflopSetup.ToDouble3(side), e3 = -KsaBellyflopSetup.ToDouble3(drag);
        double ta = Math.Tan(alpha), tb = Math.Tan(beta), m = Math.Sqrt(ta * ta + tb * tb + 1.0);
        double3 wv = new double3(ta / m, tb / m, 1.0 / m);
        double3 k = double3.Cross(wv, double3.UnitZ);
        double sin = k.Length(), cos = wv.Z;
        double3 Rot(double3 a)
        {
            if (sin < 1e-12) return a;
            double3 u = k / sin;
            return a * cos + double3.Cross(u, a) * sin + u * (double3.Dot(u, a) * (1 - cos));
        }
        double3 bn = Rot(double3.UnitX), bb = Rot(double3.UnitZ);
        nose = e1 * bn.X + e2 * bn.Y + e3 * bn.Z;
        belly = e1 * bb.X + e2 * bb.Y + e3 * bb.Z;
        return true;
    }

    private static void Steer(Vehicle vehicle, Flight f, doubleQuat attitude)
    {
        var state = f.State;
        var e = f.Entry;
        if (!state.OrbitalEntryOwnAttitude)
        {
            // Otherwise the stock flight computer holds it, as the ascent hands it over.
            vehicle.Attitude = attitude;
            return;
        }
        e.Attitude = AttitudeController.Steer(vehicle, attitude, double3.Zero, AttitudeController.Settings.Default with
        {
            UseRcs = state.OrbitalEntryUseRcs,
            // RCS DEAD BAND's phase-plane law holds the entry; the bellyflop's flaps hold it with the jets on what they leave (the law took
            // an axis from the flaps wherever their weaker sense fell below the jets', and the bellyflop's pitch swung 10-65 deg).
            PhasePlaneRcs = e.Phase != Phase.Bellyflop,
            RcsAngleBandDeg = state.OrbitalEntryRcsDeadbandDeg,
            RollCaptureRateDegS = Math.Max(state.OrbitalEntryRollRateDegS, 10.0),
            CaptureRateDegS = e.Phase == Phase.Bellyflop ? BellyflopCaptureRateDegS : AttitudeController.Settings.Default.CaptureRateDegS,
        }, e.Aero);
        e.AttitudeOwn = true;
    }

    // Every number the run is flown with, for the log's header.
    private static string Setup(VehicleAutopilotState s) => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"site {s.SiteLatDeg:F4},{s.SiteLonDeg:F4}  qMax {s.OrbitalEntryQMaxKPa} kPa  gMax {s.OrbitalEntryGMax}  heatMax {s.OrbitalEntryHeatMaxKWm2} kW/m2  "
        + $"bank {s.OrbitalEntryBankMinDeg}..{s.OrbitalEntryBankMaxDeg} (tracker {s.OrbitalEntryOverbankDeg})  hand-over {s.OrbitalEntryHandoverAltKm} km M{s.OrbitalEntryHandoverMach}  "
        + $"bellyflop from M{s.OrbitalEntryBellyflopArmMach}  AoA {s.OrbitalEntryAoaDeg} (trim {s.OrbitalEntryTrimAoa})  flip {s.EntryFlip}  overrides [{BellyflopExperiment.Text}]");

    // One row a RowIntervalS, in the order of OrbitalEntryLog.Columns (the status last).
    private static void LogRow(Vehicle vehicle, Flight f, double now)
    {
        var e = f.Entry;
        if (!OrbitalEntryLog.Due(e, now)) return;
        if (double.IsNaN(OrbitalEntryLog.StartMassKg)) OrbitalEntryLog.StartMassKg = vehicle.TotalMass;
        var bf = e.Bellyflop;
        var a = e.Attitude;
        var plan = e.Plan;
        var values = new Dictionary<string, double>
        {
            ["t"] = now, ["phase"] = (int)e.Phase, ["alt"] = e.AltitudeM, ["speed"] = e.SpeedMs, ["mach"] = e.Mach,
            ["q"] = e.AltitudeM < vehicle.Parent.GetPhysicalAtmosphere()!.Height
                ? 0.5 * KsaAeroSweep.AtmosphereOf(vehicle.Parent).Density(Math.Max(e.AltitudeM, 0)) * e.SpeedMs * e.SpeedMs : 0,
            ["gammaDeg"] = Math.Asin(Math.Clamp(e.HdotMs / Math.Max(e.SpeedMs, 1e-9), -1, 1)) / Deg,
            ["energy"] = e.Energy, ["energyF"] = plan?.EF ?? double.NaN,
            ["rangeKm"] = e.RangeM / 1000, ["downKm"] = e.RangeM * Math.Cos(e.HeadingErrorDeg * Deg) / 1000,
            ["crossKm"] = e.CrossrangeM / 1000, ["headingErrDeg"] = e.HeadingErrorDeg, ["reversalBandDeg"] = e.Last.ReversalBandDeg,
            ["rangeShortKm"] = e.RangeShortM / 1000, ["rangeLongKm"] = e.RangeLongM / 1000,
            ["planRangeKm"] = plan is null ? double.NaN : plan.At(e.Energy).S * plan.BodyRadius / 1000, ["reach"] = e.Reach,
            ["drag"] = e.DragMs2, ["dragRef"] = e.Last.DragRefMs2, ["dragModel"] = e.DragModelMs2, ["hdot"] = e.HdotMs,
            ["hdotRef"] = e.Last.HdotRefMs, ["ldModel"] = e.LiftToDrag, ["ldScale"] = e.LiftToDragScale, ["rhoScale"] = e.DensityScale,
            ["uRef"] = e.Last.URef, ["uCmd"] = e.Last.UCmd, ["bankRef"] = e.Last.BankRefDeg, ["bankTarget"] = e.Last.BankTargetDeg,
            ["bankCmd"] = e.Last.BankCmdDeg, ["bankFlown"] = e.BankFlownDeg, ["side"] = e.Last.Side,
            ["reversing"] = e.Last.Reversing ? 1 : 0, ["overbank"] = e.Last.Overbank ? 1 : 0,
            ["liftUp"] = e.Last.LiftUp ? 1 : 0, ["liftDown"] = e.Last.LiftDown ? 1 : 0,
            ["alphaCmd"] = f.Last.AlphaDeg, ["alphaFlown"] = e.AlphaFlownDeg,
            ["attErrDeg"] = a.ErrorDeg, ["attRateErrDegS"] = a.RateErrorDegS, ["ownAtt"] = e.AttitudeOwn ? 1 : 0, ["airKnown"] = a.AirKnown ? 1 : 0,
            ["demandX"] = a.DemandNm.X, ["demandY"] = a.DemandNm.Y, ["demandZ"] = a.DemandNm.Z,
            ["airX"] = a.AirNm.X, ["airY"] = a.AirNm.Y, ["airZ"] = a.AirNm.Z,
            ["surfX"] = a.SurfacesNm.X, ["surfY"] = a.SurfacesNm.Y, ["surfZ"] = a.SurfacesNm.Z,
            ["rcsX"] = a.RcsNm.X, ["rcsY"] = a.RcsNm.Y, ["rcsZ"] = a.RcsNm.Z,
            ["rcsAskX"] = a.RcsAskedNm.X, ["rcsAskY"] = a.RcsAskedNm.Y, ["rcsAskZ"] = a.RcsAskedNm.Z, ["rcsFlowKgS"] = a.RcsFlowKgS,
            ["bfPitchDeg"] = bf.PitchDeg, ["bfBankDeg"] = bf.BankDeg, ["bfYawDeg"] = bf.YawDeg,
            ["bfPlanMissM"] = bf.Plan?.MissM ?? double.NaN, ["bfPlanEndS"] = bf.Plan is { } bp ? bp.EndTime - now : double.NaN,
            ["bfForceScale"] = bf.ForceScale, ["bfCmdPitchDeg"] = bf.CmdAlpha, ["bfCmdBankDeg"] = bf.CmdBeta, ["bfCmdYawDeg"] = bf.CmdPsi,
            ["fins"] = a.FinCommandDeg?.Length ?? 0,
            ["plan"] = plan is null ? 0 : 1, ["planConverged"] = plan is { Converged: true } ? 1 : 0, ["planAgeS"] = now - e.PlanAt,
            ["planMissKm"] = plan is null ? double.NaN : plan.TerminalRangeErrorM / 1000, ["planDefect"] = plan?.MaxDefect ?? double.NaN,
            ["planIter"] = plan?.Iterations ?? double.NaN, ["planMs"] = plan?.SolveMs ?? double.NaN,
            ["solves"] = e.Solves, ["refusals"] = e.Refusals, ["tablesReady"] = e.TablesReady ? 1 : 0,
            ["massDropKg"] = OrbitalEntryLog.StartMassKg - vehicle.TotalMass,
        };
        for (int k = 0; k < 4; k++)
        {
            values["fin" + (k + 1) + "Cmd"] = a.FinCommandDeg is { } c && k < c.Length ? c[k] : double.NaN;
            values["fin" + (k + 1) + "Deg"] = a.FinNowDeg is { } d && k < d.Length ? d[k] : double.NaN;
        }
        var row = new List<double>(OrbitalEntryLog.Columns.Length - 1);
        for (int k = 0; k < OrbitalEntryLog.Columns.Length - 1; k++)
            row.Add(values.TryGetValue(OrbitalEntryLog.Columns[k], out double value) ? value : double.NaN);
        OrbitalEntryLog.Row(e, now, row, e.Status + (e.LastRefusal.Length > 0 ? " | " + e.LastRefusal : ""));
    }
}
