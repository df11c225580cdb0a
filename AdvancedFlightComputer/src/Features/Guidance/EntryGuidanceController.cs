/*
 * The RETRO BURN controller: the EntryHere mode, registered with the guidance hub through
 * GuidanceWindow.RegisterMode and flown on every vehicle tick. A commit cuts a lit engine, sweeps
 * the craft's aero engine first (the attitude controller steers its fins on it) and starts the glide. The glide falls engine first with the engine off, holding the roll it started with about the airflow,
 * at GlideNominalAoaDeg with the lift up, as its impact is predicted; to carry that impact onto the
 * set site (SiteLatDeg, SiteLonDeg) it tilts the thrust axis further by an angle of attack
 * from the miss as seen from the craft (GlideKp on it, GlideKi on its integral, GlideKd on its rate; together at most GlideMaxAoaDeg), turned about
 * the airflow (the bank) so the lift points at the site. The landing burn is lit where the burn
 * at ThreeDofBurnCeiling of the engines' thrust stops the fall at the ground (on a steep path sooner, once later would leave the site
 * beyond its tilt's reach; the air's drag then counts in its braking); it then brakes
 * along the airflow, holding gravity, and throttles to stop at the ground, tilted (at most TRACK MAX TILT) to carry its stop onto the site, both through COMMAND SMOOTHING's low-pass (ThreeDofSmoothTau). With AT BURN LEFT (ThreeDofSixDofTimeS)
 * over zero, TOUCHDOWN is committed once that much burn is left and flies the rest once its first plan is ready (the burn flies on until then); while it
 * refuses, the burn goes on and asks again each second. Without air there is no plan: the
 * engine is held off and nothing is steered. Each run is logged to the entry CSV (EntryLog).
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AeroControl;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;
using KSA.Aero;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The RETRO BURN controller: glide engine off, the landing burn, then TOUCHDOWN.</summary>
internal static class EntryGuidanceController
{
    /// <summary>What the retro burn commanded on one tick: the glide's angle of attack and bank, the throttle and the attitude.</summary>
    internal readonly record struct Command(string Phase, double AlphaDeg, double BankDeg, double Throttle, double3 ThrustAxisCci,
        doubleQuat Attitude, double HeightM, double SpeedMs, double MissM, double IgnitionHeightM);

    /// <summary>One vehicle's retro burn.</summary>
    internal sealed class Flight
    {
        public required VehicleAutopilotState State;
        public EntryStage Stage = EntryStage.Requested;
        public bool NoAir;
        public bool Done;
        public LandingGuidanceController.GroundFrame Site;
        public Command Last;
        public string Status = "";
        /// <summary>The last refusal of the TOUCHDOWN take-over; empty while none stands.</summary>
        public string Handoff = "";
        public double HandoffRetryAt = double.NegativeInfinity;
        public int Refusals;
        /// <summary>TOUCHDOWN is committed and solving its first plan: the burn flies on until that plan is ready.</summary>
        public bool Standby;
        public double LastTime = double.NaN;
        /// <summary>The craft's aero swept engine first at the commit: the attitude controller's fins fly on it.</summary>
        public KsaAeroSweep.Result? Aero;
        /// <summary>The glide's miss as seen from the craft (rad) integrated over time, and its last value.</summary>
        public double SeenIntegral, SeenLast = double.NaN;
        /// <summary>The roll the glide holds: the body +Z axis's angle about the airflow from lift-up, + to the right (rad), as its first tick found it.</summary>
        public double RollRad = double.NaN;
        /// <summary>The landing burn was lit above the ceiling's height, its stop otherwise out of its tilt's reach (OutOfReach).</summary>
        public bool LitEarly;
    }

    private static readonly Dictionary<Vehicle, Flight> _flights = new();

    /// <summary>The EntryHere mode's hooks, for GuidanceWindow.RegisterMode.</summary>
    internal static GuidanceModeHooks Hooks() => new(
        GuidanceModeId.EntryHere,
        IsLive: state => _flights.Values.Any(f => f.State == state && !f.Done),
        PhaseLabel: state => _flights.Values.FirstOrDefault(f => f.State == state) is { } f ? PhaseOf(f) : "",
        Commit: (vehicle, _, body) => Commit(vehicle, body),
        Stop: Stop,
        Readout: (vehicle, _) => Readout(vehicle),
        StopText: state => _flights.Values.FirstOrDefault(f => f.State == state) is { } f
            ? EntryGuidance.StopText(f.Stage, f.Stage != EntryStage.Requested)
            : EntryGuidance.StopText(EntryStage.Requested, false));

    /// <summary>The vehicle's retro burn, if one flies it.</summary>
    internal static Flight? FlightOf(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f : null;

    internal static void Reset()
    {
        foreach (var state in _flights.Values.Select(f => f.State)) EntryLog.Stop(state);
        _flights.Clear();
    }

    private static string PhaseOf(Flight f)
        => f.NoAir ? "NO PLAN, ENGINE OFF"
            : f.Done ? EntryGuidance.Phases[3]
            : f.Stage switch
            {
                EntryStage.Glide => EntryGuidance.Phases[1],
                EntryStage.Burn => EntryGuidance.Phases[2],
                _ => EntryGuidance.Phases[0],
            };

    private static ModeLiveReadout Readout(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f))
            return new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), false);
        var word = f.Status.Length > 0 ? new PlanWord(f.Status, Warns: true) : default;
        return new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), f.NoAir, word, HeightShown: true);
    }

    /// <summary>Starts the retro burn: a lit engine goes off, the glide begins; without air it holds the engine off with no plan.</summary>
    internal static void Commit(Vehicle vehicle, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (_flights.Remove(vehicle, out var old)) EntryLog.Stop(old.State);
        var flight = new Flight
        {
            State = state,
            Site = LandingGuidanceController.FrameAt(body, state.SiteLatDeg, state.SiteLonDeg),
            NoAir = body.GetPhysicalAtmosphere() is null,
            Aero = KsaAeroSweep.Sweep(vehicle, BodyAeroFrame.TailFirst),
        };
        _flights[vehicle] = flight;
        vehicle.Throttle = 0f;
        if (flight.NoAir)
        {
            flight.Stage = EntryStage.Glide;
            flight.Status = EntryGuidance.NoAirText;
            return;
        }
        flight.Stage = EntryStage.Glide;
        EntryLog.Start(state, vehicle.Id, body.Id);
    }

    /// <summary>Ends the retro burn: AFC stops steering; in the landing burn the engine stays lit at its last throttle, in the glide it is cut.</summary>
    internal static void Stop(Vehicle vehicle)
    {
        if (!_flights.Remove(vehicle, out var flight)) return;
        if (flight.Stage != EntryStage.Burn) vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
        EntryLog.Stop(flight.State);
    }

    /// <summary>One vehicle tick: the glide, the landing burn, or the hand-over to TOUCHDOWN.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f) || f.Done) return;
        double now = Universe.GetElapsedSeconds();
        double dt = double.IsFinite(f.LastTime) ? now - f.LastTime : 0.0;
        if (dt < 0) return;
        f.LastTime = now;
        if (f.NoAir)
        {
            vehicle.Throttle = 0f;
            return;
        }

        var body = vehicle.Parent;
        var state = f.State;
        double3 r = vehicle.PositionCci;
        double3 up = double3.Normalize(r);
        double3 vAir = vehicle.VelocityCci - double3.Cross(((IParentBody)body).GetAngularVelocityCci(), r);
        double speed = vAir.Length();
        double g = body.Mu / r.LengthSquared();
        double ground = KsaSurfaceHeight.At(body, up.Transform(body.GetCci2Ccf()));
        double height = r.Length() - body.MeanRadius - ground;
        var atmosphere = KsaAeroSweep.AtmosphereOf(body);
        double altitude = r.Length() - body.MeanRadius;

        if (vehicle.Situation != VehicleSituation.Flying)
        {
            Finish(vehicle, f);
            return;
        }

        double full = vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
        double aMax = full / vehicle.TotalMass * Math.Clamp(state.ThreeDofBurnCeiling, 0.1, 1.0);
        double3 vHat = speed > 1e-6 ? vAir / speed : -up;
        // The burn that stops the fall at the ground: along the airflow down the path the burn's throttle law flies,
        // gravity's share along it taken off the braking; lit where that law asks for the ceiling.
        double sinDown = Math.Max(-double3.Dot(vHat, up), 0.1);
        double brake = Math.Max(aMax - g * sinDown, 1e-3);
        double ignitionHeight = speed * speed * sinDown / (2 * brake);

        if (f.Stage == EntryStage.Glide && full > 0 && (height <= ignitionHeight || (f.LitEarly = sinDown > 0.8 && OutOfReach(f, r, vAir, up, height, sinDown, g))))
            f.Stage = EntryStage.Burn;

        Command command;
        if (f.Stage == EntryStage.Glide)
        {
            command = Glide(vehicle, f, r, vAir, up, height, ignitionHeight, dt);
            vehicle.Throttle = 0f;
            f.Status = full > 0 ? "" : "NO ENGINE FOR THE LANDING BURN";
        }
        else if (f.Standby && !SixDofTouchdownController.AwaitsFirstPlan(state))
        {
            // TOUCHDOWN's plan is ready: it flies the craft from here, the retro burn ends without touching the engine or the attitude.
            _flights.Remove(vehicle);
            EntryLog.Stop(state);
            return;
        }
        else
        {
            // Braking along the airflow, throttled to stop at the ground; once TOUCHDOWN is committed, until its plan is ready.
            double3 push = BurnLaw(f, r, vAir, up, height, sinDown, g, out double wanted, out double burnLeft);
            // Lit early, high in the air, the air's drag brakes along the airflow too: the engine gives only the rest.
            double drag = Math.Min(f.LitEarly && f.Aero is { } aero ? 0.5 * atmosphere.Density(Math.Max(altitude, 0)) * speed * speed * aero.ReferenceArea / vehicle.TotalMass
                * Across(vehicle, aero, vehicle.Attitude, vHat, -vHat, out _) : 0, wanted - g * sinDown);
            double most = (wanted - drag) * Math.Tan(Math.Clamp(state.ThreeDofTrackTiltDeg, 0, 89) * Math.PI / 180);
            if (push.Length() > most) push *= most / push.Length();
            // Gravity is held whole, so that the path stays the straight line the stop above lies on (its part across the path bent it down, short of that stop).
            double3 thrust = up * g - vHat * (wanted - g * sinDown - drag) + push;
            double3 axis = double3.Normalize(thrust);
            wanted = thrust.Length();
            double throttle = full > 0 ? Math.Clamp(wanted * vehicle.TotalMass / full, 0, 1) : 0;
            // COMMAND SMOOTHING: from the burn's first command on, the throttle and the axis follow the law's through a low-pass of that time constant.
            if (state.ThreeDofSmoothTau > 0 && f.Last.Phase == EntryGuidance.Phases[2])
            {
                double share = dt / (state.ThreeDofSmoothTau + dt);
                throttle = f.Last.Throttle + (throttle - f.Last.Throttle) * share;
                axis = double3.NormalizeOrZero(f.Last.ThrustAxisCci + (axis - f.Last.ThrustAxisCci) * share);
            }
            var attitude = LandingGuidanceController.Pointing(vehicle.Attitude, axis);
            command = new Command(PhaseOf(f), 0, 0, throttle, axis, attitude, height, speed, double.NaN, ignitionHeight);
            vehicle.Throttle = (float)throttle;
            Steer(vehicle, attitude, f.Aero);

            if (state.ThreeDofSixDofTimeS > 0 && burnLeft <= state.ThreeDofSixDofTimeS && now >= f.HandoffRetryAt && !f.Standby)
            {
                f.Last = command;
                if (GuidanceWindow.CommitMode(vehicle, GuidanceModeId.SixDofHere, StopTarget.None, takeOver: false, pressEnds: false))
                    f.Standby = true;
                else
                {
                    f.Handoff = GuidanceWindow.RefusedLine;
                    f.Refusals++;
                    f.HandoffRetryAt = now + 1.0;
                }
            }
        }
        f.Last = command;
        LogRow(vehicle, f, now, altitude, speed, atmosphere);
    }

    // Whether the landing burn lit now could still carry its stop onto the site: the burn's law (below) from here, its push at
    // most TRACK MAX TILT off its braking over the whole burn left. Past that the glide cannot wait for the ceiling's height
    // (asked only on a path steeper than 53 deg, where the burn's straight line down the airflow holds).
    private static bool OutOfReach(Flight f, double3 r, double3 vAir, double3 up, double height, double sinDown, double g)
        => BurnLaw(f, r, vAir, up, height, sinDown, g, out double wanted, out _).Length()
            >= wanted * Math.Tan(Math.Clamp(f.State.ThreeDofTrackTiltDeg, 0, 89) * Math.PI / 180);

    // The landing burn's law from here: braking along the airflow, throttled to stop at the ground (wanted, m/s²), and the push
    // across the ground that carries its stop onto the site.
    private static double3 BurnLaw(Flight f, double3 r, double3 vAir, double3 up, double height, double sinDown, double g,
        out double wanted, out double burnLeft)
    {
        double speed = vAir.Length();
        double along = Math.Max(height, 1.0) / sinDown;
        wanted = speed * speed / (2 * along) + g * sinDown;
        // TOUCHDOWN takes the last AT BURN LEFT seconds of the burn once it accepts the craft: the law's steady braking stops it in twice the path over the speed.
        burnLeft = 2 * along / Math.Max(speed, 1e-3);
        // Steered onto the site: where the law stops the craft (half the burn left at its speed) misses the site by this across the ground;
        // the push that carries that miss away over the burn left, at most TRACK MAX TILT off the airflow.
        double3 miss = f.Site.Origin - (r + vAir * (burnLeft / 2));
        miss -= up * double3.Dot(miss, up);
        return miss * (6 / (burnLeft * burnLeft));
    }

    // The engine-off glide: the thrust axis against the airflow, tilted by the angle of attack that
    // turns the lift towards the site's side of the predicted impact.
    private static Command Glide(Vehicle vehicle, Flight f, double3 r, double3 vAir, double3 up, double height, double ignitionHeight, double dt)
    {
        double speed = vAir.Length();
        double3 vHat = speed > 1e-6 ? vAir / speed : -up;
        // The bank: the lift's angle about the airflow from lift-up, + to the right.
        double3 upAcross = double3.NormalizeOrZero(up - vHat * double3.Dot(up, vHat));
        if (upAcross == double3.Zero) upAcross = double3.NormalizeOrZero(double3.Cross(vHat, double3.Cross(up, vHat)));
        double3 right = double3.Cross(vHat, upAcross);
        // The roll is held where the glide found it, about the airflow from lift-up (it drifted with every unpaired jet pulse).
        double3 z = double3.UnitZ.Transform(vehicle.Attitude);
        if (double.IsNaN(f.RollRad)) f.RollRad = Math.Atan2(double3.Dot(z, right), double3.Dot(z, upAcross));
        double3 held = upAcross * Math.Cos(f.RollRad) + right * Math.Sin(f.RollRad);
        double3[] planes = [held, double3.Cross(vHat, held)];
        double Push(int i, double a, out double trimmed)
        {
            trimmed = 1;
            return f.Aero is { } aero ? Across(vehicle, aero, Posed(vehicle.Attitude, double3.Normalize(-vHat * Math.Cos(a) - planes[i] * Math.Sin(a)), double3.UnitZ, held), vHat, planes[i], out trimmed) : 0;
        }

        // The fall through the air to the ground at GLIDE PLAN AoA, its lift up the path: where the craft comes down if nothing else steers it.
        // Its lift is the craft's at the roll it holds, tilted in each plane as the glide tilts it below (the lift's part in a plane over the
        // push there, c and s: 1 / sqrt((c / p0)^2 + (s / p1)^2) per unit q S), not its four sides' mean (BOOSTBACK's booster, 1.0 and 0.13 a side).
        double3 v = vehicle.VelocityCci;
        Span<Dual> x0 = [r.X, r.Y, r.Z, v.X, v.Y, v.Z];
        Span<Dual> scratch = stackalloc Dual[ImpactPredictor.ScratchLength];
        var fall = DeorbitLandController.Fall(vehicle, f.Aero!);
        double nominal = f.State.GlideNominalAoaDeg * Math.PI / 180, share = 0;
        for (int i = 0; i < 2 && f.Aero is not null && nominal > 0; i++)
        {
            double part = double3.Dot(upAcross, planes[i]), push = Push(i, nominal, out _);
            share += part * part < 1e-12 ? 0 : push == 0 ? double.PositiveInfinity : part * part / (push * push);
        }
        var (drag, lifting) = KsaAeroSweep.TiltedTables(KsaAeroSweep.Tilted(vehicle.Parts.Parts), fall.AreaOverMass.V * vehicle.TotalMass,
            share > 0 ? f.Aero!.ReferenceArea / Math.Sqrt(share) : double.NaN, f.State.GlideNominalAoaDeg);
        fall = fall with { Alpha = nominal, Table = drag, LiftTable = lifting };
        var p = ImpactPredictor.Predict(fall, x0, ImpactOptions.Default(f.Site.Origin.Length()), scratch, Span<double>.Empty);
        double3 impact = p.Hit ? new double3(p.Fx.V, p.Fy.V, p.Fz.V) : r;
        double3 miss = f.Site.Origin - impact;
        miss -= up * double3.Dot(miss, up);
        double missM = miss.Length();
        double3 toImpact = impact - r;

        // The angle of attack: GLIDE PLAN AoA with the lift up, as the fall is predicted, and towards the site GlideKp times the miss as
        // seen from the craft, GlideKi its integral and GlideKd its rate; together held to GlideMaxAoaDeg.
        double seen = Math.Atan2(missM, Math.Max(toImpact.Length(), 1.0));
        f.SeenIntegral += seen * dt;
        double seenRate = double.IsFinite(f.SeenLast) && dt > 0 ? (seen - f.SeenLast) / dt : 0;
        f.SeenLast = seen;
        double pid = f.State.GlideKp * seen + f.State.GlideKi * f.SeenIntegral + f.State.GlideKd * seenRate;
        double3 asked = upAcross * f.State.GlideNominalAoaDeg + double3.NormalizeOrZero(miss - vHat * double3.Dot(miss, vHat)) * Math.Max(pid * 180 / Math.PI, 0);
        double3 lift = double3.NormalizeOrZero(asked);
        if (lift == double3.Zero) lift = upAcross;
        double bankDeg = Math.Atan2(double3.Dot(lift, right), double3.Dot(lift, upAcross)) * 180 / Math.PI;
        double alphaDeg = Math.Clamp(asked.Length(), 0, Math.Max(f.State.GlideMaxAoaDeg, 0));
        double alpha = alphaDeg * Math.PI / 180;
        // Engine first, the axis tilted off the airflow so that the craft's aero pushes it towards the lift. A tilt towards the held roll
        // and one across it push the craft each to its own side and by its own amount (BOOSTBACK's booster, 7.5 deg off: 1.0 and -0.13
        // per unit q S), so the lift's part in each plane is divided by the push a tilt there gives. A tilt the fins cannot trim is not
        // one the craft's aero gives (it departs): each plane's part of the tilt is held to the share of the trim the fins give there.
        double3 tilt = double3.Zero;
        double[] hold = [1.0, 1.0];
        for (int i = 0; i < 2; i++)
        {
            double push = Push(i, alpha, out hold[i]);
            tilt += planes[i] * (double3.Dot(lift, planes[i]) / (push != 0 ? push : 1));
        }
        tilt = double3.Normalize(tilt);
        tilt = planes[0] * Math.Clamp(double3.Dot(tilt, planes[0]), -hold[0], hold[0]) + planes[1] * Math.Clamp(double3.Dot(tilt, planes[1]), -hold[1], hold[1]);
        double3 axis = double3.Normalize(-vHat * Math.Cos(alpha) - tilt * Math.Sin(alpha));
        var attitude = Posed(vehicle.Attitude, axis, double3.UnitZ, held);
        Steer(vehicle, attitude, f.Aero, glide: true);
        return new Command(EntryGuidance.Phases[1], alphaDeg, bankDeg, 0, axis, attitude, height, speed, missM, ignitionHeight);
    }

    // The aero force (per unit dynamic pressure and area) along lift that the craft feels holding attitude, moving along vHat: read from
    // the craft's own aero model there, as the sweep reads it (its tables, 20 deg apart in sideslip, are too coarse at a few degrees off the airflow),
    // its surfaces at neutral, plus their push at the deflections that cancel its moment there (the attitude controller's allocator on each
    // surface's increments at the sweep's deflections, in newtons as the controller reads them), not where the controller left them;
    // trimmed, the share of that moment the fins cancel.
    private static double Across(Vehicle vehicle, KsaAeroSweep.Result aero, doubleQuat attitude, double3 vHat, double3 lift, out double trimmed)
    {
        double3 u = vHat.Transform(doubleQuat.Inverse(attitude));
        aero.BodyForce.Angles(u.X, u.Y, u.Z, out double alpha, out double beta);
        var model = new Aerodynamics(vehicle.Parts.Parts);
        foreach (var s in aero.Surfaces) model.Pose(s.Part, 0);
        KsaAeroSweep.Coefficients(model, aero, aero.Frame, alpha, beta, out double3 force, out double3 moment);
        double qs = Math.Max(vehicle.ComputeDynamicPressure(), 1) * aero.ReferenceArea, qsl = qs * aero.ReferenceLength;
        var fins = new AeroTorqueAllocator(aero.Surfaces.Count);
        for (int i = 0; i < fins.Count; i++)
        {
            var s = aero.Surfaces[i];
            double[] torque = new double[3 * s.DeflectionDeg.Length], push = new double[torque.Length];
            for (int j = 0; j < s.DeflectionDeg.Length; j++)
            {
                model.Pose(s.Part, s.DeflectionDeg[j]);
                KsaAeroSweep.Coefficients(model, aero, aero.Frame, alpha, beta, out double3 f, out double3 m);
                (push[3 * j], push[3 * j + 1], push[3 * j + 2]) = ((f.X - force.X) * qs, (f.Y - force.Y) * qs, (f.Z - force.Z) * qs);
                (torque[3 * j], torque[3 * j + 1], torque[3 * j + 2]) = ((m.X - moment.X) * qsl, (m.Y - moment.Y) * qsl, (m.Z - moment.Z) * qsl);
            }
            model.Pose(s.Part, 0);
            fins.SetSurface(i, s.DeflectionDeg, torque, push);
        }
        var trim = fins.Allocate(-moment.X * qsl, -moment.Y * qsl, -moment.Z * qsl, [1.0, 1.0, 1.0], new double[fins.Count]);
        trimmed = moment != double3.Zero ? Math.Clamp(1 - trim.ShortfallNm / (moment.Length() * qsl), 0, 1) : 1;
        return double3.Dot((force + new double3(trim.ForceX, trim.ForceY, trim.ForceZ) / qs).Transform(attitude), lift);
    }

    /// <summary>
    /// The attitude whose body +X axis lies along <paramref name="nose"/> and whose body axis
    /// <paramref name="bodyAxis"/> (across X) lies as near <paramref name="toward"/> as the nose allows.
    /// </summary>
    internal static doubleQuat Posed(doubleQuat current, double3 nose, double3 bodyAxis, double3 toward)
    {
        doubleQuat pointed = LandingGuidanceController.Pointing(current, nose);
        double3 n = double3.Normalize(nose);
        double3 have = bodyAxis.Transform(pointed);
        double3 want = double3.NormalizeOrZero(toward - n * double3.Dot(toward, n));
        if (want == double3.Zero) return pointed;
        double angle = Math.Atan2(double3.Dot(double3.Cross(have, want), n), double3.Dot(have, want));
        return doubleQuat.Concatenate(pointed, doubleQuat.CreateFromAxisAngle(n, angle));
    }

    // The glide under NEW ATTITUDE CONTROL: the RCS by the phase-plane law within GLIDE RCS DEAD BAND.
    private static void Steer(Vehicle vehicle, doubleQuat attitude, KsaAeroSweep.Result? aero, bool glide = false)
    {
        var state = VehicleAutopilotState.For(vehicle);
        AttitudeController.Steer(vehicle, attitude, double3.Zero, AttitudeController.Settings.Default with
        {
            UseGimbals = state.LandingGimbalSteers,
            PhasePlaneRcs = glide && state.ThreeDofNewAttitude,
            RcsAngleBandDeg = state.ThreeDofRcsDeadbandDeg,
        }, aero);
    }

    // On the ground: the engine goes off, the craft is let go and the run's log closes.
    private static void Finish(Vehicle vehicle, Flight f)
    {
        f.Done = true;
        vehicle.Throttle = 0f;
        f.Last = f.Last with { Phase = EntryGuidance.Phases[3], Throttle = 0 };
        AttitudeController.Release(vehicle);
        VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
        EntryLog.Stop(f.State);
        _flights.Remove(vehicle);
    }

    // One row of the entry CSV a RowIntervalS: what the retro burn commanded and what the attitude controller did.
    private static void LogRow(Vehicle vehicle, Flight f, double now, double altitude, double speed, AtmosphereModel atmosphere)
    {
        if (!EntryLog.Due(f.State, now)) return;
        double h = Math.Max(altitude, 0);
        double sound = atmosphere.SpeedOfSoundAt(h);
        var c = f.Last;
        var a = AttitudeController.Last(vehicle);
        var row = BlankRow;
        row.T = now;
        row.Phase = c.Phase;
        row.OnPlan = !f.NoAir;
        row.Alt = altitude;
        row.Speed = speed;
        row.Mach = sound > 0 ? speed / sound : double.NaN;
        row.Q = 0.5 * atmosphere.Density(h) * speed * speed;
        row.AlphaAsked = row.AlphaSent = c.AlphaDeg;
        row.Throttle = c.Throttle;
        row.RollDeg = c.BankDeg;
        row.Refusals = f.Refusals;
        row.OwnAtt = true;
        row.AcErrDeg = a.ErrorDeg;
        row.AcRateErrDegS = a.RateErrorDegS;
        row.AcDeadband = a.InDeadband;
        row.AcAirKnown = a.AirKnown;
        row.AcDemand = a.DemandNm;
        row.AcAir = a.AirNm;
        row.AcSurf = a.SurfacesNm;
        row.AcRcsAsk = a.RcsAskedNm;
        row.AcRcs = a.RcsNm;
        row.AcRcsFlowKgS = a.RcsFlowKgS;
        row.AcInt = a.IntegralNm;
        row.FinCommandDeg = a.FinCommandDeg;
        row.FinNowDeg = a.FinNowDeg;
        row.Solver = f.Stage == EntryStage.Burn ? "landing burn" : "glide";
        EntryLog.Row(f.State, in row);
    }

    // A row with every number not measured here left empty (NaN) rather than written as zero.
    private static readonly EntryLog.EntryRow BlankRow = Blank();

    private static EntryLog.EntryRow Blank()
    {
        object row = new EntryLog.EntryRow();
        foreach (var field in typeof(EntryLog.EntryRow).GetFields())
            if (field.FieldType == typeof(double)) field.SetValue(row, double.NaN);
        return (EntryLog.EntryRow)row;
    }
}
