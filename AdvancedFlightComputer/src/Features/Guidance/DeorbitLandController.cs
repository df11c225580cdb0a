/*
 * The DEORBIT + LAND controller: the controller behind the DeorbitLand mode. A commit in orbit
 * copies the request once (DeorbitRequest: the body, the parking orbit, the lit engines, the mass
 * and staged model, the site and descent settings) and PLANs the deorbit burn, a horizontal
 * retrograde burn that lowers periapsis to the braking height (BRAKING START ALTITUDE):
 * the burn is placed where its periapsis, half the lowered orbit later, comes nearest the site
 * over one turn of the parking orbit (EntryDeorbitPlanner.TryHorizontalBurn at each sampled time):
 *  - with air, the burn is placed instead where the fall from its arrival at the atmosphere comes
 *    down nearest the site (ImpactPredictor, with the craft's drag along its centreline from a
 *    KsaAeroSweep at the commit); EntryDeorbitPlanner.PlanAt sizes the burn at that time; the craft turns retrograde (engine first) the last BrakeReadyS of the
 *    coast, which ends at the atmosphere, and the retro burn (EntryHere) is committed through the hub.
 *  - without air, DeorbitArcCheck walks the arc to that periapsis for terrain.
 * The burn goes on the stock flight plan (NODE PENDING until stock holds it) and stock's auto-burn
 * flies it (DEORBIT BURN). The craft then coasts: without air, BRAKING PLAN finds the time where the
 * ground left to the site is DOWNRANGE FACTOR times the braking distance at full thrust, the coast
 * runs to it (COAST TO BRAKING, BRAKE READY once the craft points retrograde the last seconds), and
 * the BRAKING BURN flies to the gate (AIM ALTITUDE over the site, GATE UPRANGE back along the
 * approach, sinking at DESCENT RATE) until its time to go is DESCENT FROM; G-FOLD then takes the
 * descent (GfoldHere, committed through the hub: its solve, tracking, legs and touchdown are the
 * landing controller's).
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>What the deorbit commanded on one tick: its phase, throttle, thrust direction and attitude.</summary>
internal readonly record struct DeorbitCommand(string Phase, double Throttle, double3 DirectionCci, doubleQuat Attitude);

internal static class DeorbitLandController
{
    // Departure times sampled over one turn of the parking orbit when the burn is placed without air.
    private const int DepartureSamples = 360;
    // The craft turns retrograde this long before the braking burn lights, or before the air (s).
    private const double BrakeReadyS = 30;
    // Step of the coast walk that finds the braking ignition (s).
    private const double BrakingSearchStepS = 1;

    private sealed class Flight
    {
        public required VehicleAutopilotState State;
        public required DeorbitRequest Request;
        public string Phase = "PLANNING";
        public bool HasAir;
        public DragCoastSystem Air;
        public DeorbitPlan? Plan;
        public Burn? Burn;
        public double BrakingIgnition = double.NaN;
        public string Refusal = "";
        public DeorbitCommand Last;
    }

    private static readonly Dictionary<Vehicle, Flight> _flights = new();

    /// <summary>The DeorbitLand mode's hooks, for GuidanceWindow.RegisterMode.</summary>
    internal static GuidanceModeHooks Hooks() => new(
        GuidanceModeId.DeorbitLand,
        IsLive: state => _flights.Values.Any(f => f.State == state),
        PhaseLabel: state => _flights.Values.FirstOrDefault(f => f.State == state)?.Phase ?? "",
        Commit: (vehicle, orbit, body) => Commit(vehicle, orbit, body),
        Stop: Stop,
        Readout: (vehicle, _) => _flights.TryGetValue(vehicle, out var f)
            ? new ModeLiveReadout(SecondsToNext(f), f.Phase is "NODE PENDING" or "DEORBIT BURN" ? "BURN" : "BRAKING",
                Array.Empty<HeadValue>(), f.Phase is "DEORBIT BURN" or "COAST" or "COAST TO BRAKING")
            : new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), false));

    /// <summary>The last tick's command of the vehicle's deorbit; null when none flies.</summary>
    internal static DeorbitCommand? Last(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f.Last : null;

    /// <summary>The deorbit burn the vehicle's deorbit placed on its flight plan; null when none stands.</summary>
    internal static Burn? BurnOf(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f.Burn : null;

    internal static void Reset() => _flights.Clear();

    private static void Commit(Vehicle vehicle, Orbit orbit, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        if (!(perf.Thrust > 0) || !(perf.MassFlowRate > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        double braking = state.BrakingAltitudeKm * 1000;
        var settings = new DeorbitSettings(state.SiteLatDeg, state.SiteLonDeg, braking, state.LandingVerticalGateM,
            state.GateUprangeKm * 1000, state.DescentRate, state.DownrangeFactor,
            state.DeorbitArrivalAngleEnabled ? state.DeorbitArrivalDescentDeg : null, braking);
        if (!settings.IsValid) throw new InvalidOperationException("DEORBIT SETTINGS ARE NOT VALID");
        bool hasAir = body.GetPhysicalAtmosphere() is not null;
        if (hasAir && EntryDeorbitPlanner.Refusal(body, braking) is { Length: > 0 } refusal) throw new InvalidOperationException(refusal);
        var model = StageThrottleLimits.BuildForConvex(vehicle, (float)vehicle.AmbientPressure, [vehicle.AmbientPressure], []);
        var request = new DeorbitRequest(body, orbit, [new DeorbitEngine(1, perf.Thrust, perf.MassFlowRate)], 0,
            vehicle.TotalMass, model, Universe.GetElapsedSeconds(), settings, VehicleRadius(vehicle));
        Drop(vehicle);
        _flights[vehicle] = new Flight { State = state, Request = request, HasAir = hasAir, Air = hasAir ? Fall(vehicle, KsaAeroSweep.Sweep(vehicle, BodyAeroFrame.NoseFirst)) : default };
    }

    private static void Stop(Vehicle vehicle)
    {
        if (!_flights.ContainsKey(vehicle)) return;
        Drop(vehicle);
        vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
    }

    // Forgets the vehicle's deorbit; a burn it placed and stock has not flown leaves the plan.
    private static void Drop(Vehicle vehicle)
    {
        if (!_flights.Remove(vehicle, out var f) || f.Burn is not { } burn) return;
        if (vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(burn) >= 0)
            InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { Burn = burn, FlightComputer = vehicle.FlightComputer, DeleteBurn = true });
        else
            InputEvents.BurnUpdateBuffer.RemoveAll(u => ReferenceEquals(u.Burn, burn) && u.AddBurn);
    }

    /// <summary>One vehicle tick: the deorbit's phase steps on and commands throttle and pointing.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f)) return;
        double now = Universe.GetElapsedSeconds();
        double throttle = 0;
        double3 pointing = Retrograde(vehicle);
        bool steer = false;
        switch (f.Phase)
        {
            case "PLANNING":
                f.Plan = f.HasAir ? PlanEntry(f.Request, f.Air, out f.Refusal) : PlanAirless(f.Request, out f.Refusal);
                if (f.Plan is not { } plan)
                {
                    // A refused plan ends the mode; the head shows why.
                    GuidanceWindow.PendingCommitNote = "DEORBIT + LAND: " + f.Refusal;
                    End(vehicle, release: true);
                    return;
                }
                var at = f.Request.Source.GetStateVectorsAt(new UniverseTime(plan.DepartureTime));
                var dvVlf = Double3Ex.Transform(plan.DeltaV, QuaternionEx.Inverse(at.GetVlf2ParentCci().OrIdentity()));
                f.Burn = MultiPassCommitter.QueueAddBurn(vehicle, new UniverseTime(plan.DepartureTime), dvVlf, null);
                if (f.Burn is null)
                {
                    GuidanceWindow.PendingCommitNote = "DEORBIT + LAND: NO FLIGHT-PLAN PATCH AT THE DEORBIT BURN";
                    End(vehicle, release: true);
                    return;
                }
                f.Phase = "NODE PENDING";
                break;
            case "NODE PENDING":
                if (vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(f.Burn!) < 0) break;
                f.Phase = GuidanceModes.DeorbitBurnStep;
                goto case GuidanceModes.DeorbitBurnStep;
            case GuidanceModes.DeorbitBurnStep:
                // Stock flies its burn: auto-burn once it holds ours; the burn leaves the plan when delivered.
                var fc = vehicle.FlightComputer;
                if (fc.BurnPlan.TryGetBurnIndex(f.Burn!) >= 0)
                {
                    if (fc.Burn?.Burn == f.Burn && fc.BurnMode != FlightComputerBurnMode.AutoBurn) fc.BurnMode = FlightComputerBurnMode.AutoBurn;
                    break;
                }
                f.Burn = null;
                f.Phase = f.HasAir ? "COAST" : "BRAKING PLAN";
                break;
            case "COAST":
                // With air: the coast ends at the atmosphere, where the retro burn takes over once its controller is loaded;
                // the craft turns engine first (retrograde) the last BrakeReadyS before it, so that it meets the air as the glide flies it.
                double above = vehicle.PositionCci.Length() - f.Request.Parent.GetAtmosphereRadius();
                steer = above < -double3.Dot(vehicle.VelocityCci, double3.Normalize(vehicle.PositionCci)) * BrakeReadyS;
                if (above > 0) break;
                if (GuidanceWindow.CommitMode(vehicle, GuidanceModeId.EntryHere, StopTarget.None, false, false)) { End(vehicle, release: false); return; }
                f.Phase = "DONE";
                break;
            case "BRAKING PLAN":
                f.BrakingIgnition = BrakingIgnition(vehicle, f, now);
                if (!double.IsFinite(f.BrakingIgnition))
                {
                    GuidanceWindow.PendingCommitNote = "DEORBIT + LAND: NO BRAKING POINT ON THE ARC";
                    End(vehicle, release: true);
                    return;
                }
                f.Phase = "COAST TO BRAKING";
                break;
            case "COAST TO BRAKING":
                if (now >= f.BrakingIgnition - BrakeReadyS) f.Phase = "BRAKE READY";
                break;
            case "BRAKE READY":
                steer = true;
                if (now >= f.BrakingIgnition) f.Phase = "BRAKING BURN";
                break;
            case "BRAKING BURN":
                {
                    steer = true;
                    var brake = Braking(vehicle, f);
                    if (!(brake.Tgo > f.State.GfoldHandoffTgo) || !vehicle.LitRockets().Any())
                    {
                        // G-FOLD takes the powered descent from here.
                        vehicle.Throttle = 0f;
                        _flights.Remove(vehicle);
                        if (!GuidanceWindow.CommitMode(vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false))
                            End(vehicle, release: true);
                        return;
                    }
                    throttle = brake.Throttle;
                    pointing = brake.Direction;
                    break;
                }
        }
        if (f.Phase == "DONE" || f.Phase != "PLANNING" && vehicle.Situation != VehicleSituation.Flying)
        {
            End(vehicle, release: true);
            return;
        }
        var attitude = Vehicle.PointingAlong(pointing);
        if (steer)
        {
            vehicle.Throttle = (float)throttle;
            AttitudeController.Steer(vehicle, attitude, double3.Zero, AttitudeController.Settings.Default with { UseGimbals = throttle > 0 });
        }
        f.Last = new DeorbitCommand(f.Phase, throttle, pointing, attitude);
    }

    // The mode ends; control is let go unless the next mode took it.
    private static void End(Vehicle vehicle, bool release)
    {
        _flights.Remove(vehicle);
        if (!release) return;
        vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
        VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
    }

    // Without air: the horizontal burn whose periapsis, half the lowered orbit later, comes nearest
    // the site, over one turn of the parking orbit from the earliest time the burn can be prepared;
    // the arc to that periapsis must clear the terrain.
    // With air: the burn whose fall through the air comes down nearest the site, sized and checked by EntryDeorbitPlanner.PlanAt.
    private static DeorbitPlan? PlanEntry(DeorbitRequest request, DragCoastSystem air, out string refusal)
    {
        double t = AimedDeparture(request, air);
        if (double.IsFinite(t)) return EntryDeorbitPlanner.PlanAt(request, t, out refusal);
        refusal = "NO RETROGRADE BURN TO THE BRAKING HEIGHT.";
        return null;
    }

    private static DeorbitPlan? PlanAirless(DeorbitRequest request, out string refusal)
    {
        refusal = "DEORBIT ONLY NEEDS A BOUND PARKING ORBIT ABOVE THE ATMOSPHERE.";
        var source = request.Source;
        if (!source.IsBound() || !(source.Period > 0)) return null;
        var body = request.Parent;
        double mu = body.Mu, target = body.MeanRadius + request.Settings.EntryPeriapsis!.Value;
        double bestTime = AimedDeparture(request);
        refusal = "NO RETROGRADE BURN TO THE BRAKING HEIGHT.";
        if (!double.IsFinite(bestTime) || !EntryDeorbitPlanner.TryHorizontalBurn(request, bestTime, out var deltaV)) return null;
        double exhaust = request.ExhaustVelocity;
        var state = source.GetStateVectorsAt(new UniverseTime(bestTime));
        var velocity = state.VelocityCci + deltaV;
        double cutoffMass = request.Mass * Math.Exp(-deltaV.Length() / exhaust);
        refusal = "INSUFFICIENT PROPELLANT FOR THE DEORBIT BURN.";
        if (!(cutoffMass >= (request.Model.Stages.Count > 0 ? request.Model.Stages[0].MassDry : double.PositiveInfinity))) return null;
        var lowered = Orbit.CreateFromStateCci(body, new UniverseTime(bestTime), state.PositionCci, velocity, source.OrbitLineColor);
        double r0 = state.PositionCci.Length(), semi = (r0 + target) / 2;
        double arrival = bestTime + Math.PI * Math.Sqrt(semi * semi * semi / mu);
        var check = new DeorbitArcCheck(request, lowered, bestTime, arrival);
        while (check.Advance()) { }
        refusal = check.Refusal;
        if (refusal.Length > 0) return null;
        var end = lowered.GetStateVectorsAt(new UniverseTime(arrival));
        return new DeorbitPlan(bestTime, arrival, state.PositionCci, velocity, deltaV, end.PositionCci, end.VelocityCci, 0,
            end.PositionCci.Length() - body.MeanRadius, cutoffMass);
    }

    // The burn time over one turn of the parking orbit whose periapsis, half the lowered orbit later,
    // or with air (a fall given) whose fall through the air, comes nearest the site (NaN when no time
    // has a retrograde burn to the braking height).
    private static double AimedDeparture(DeorbitRequest request, DragCoastSystem? air = null)
    {
        var source = request.Source;
        if (!source.IsBound() || !(source.Period > 0)) return double.NaN;
        var body = request.Parent;
        double mu = body.Mu, target = body.MeanRadius + request.Settings.EntryPeriapsis!.Value;
        double lat = request.Settings.Latitude * Math.PI / 180, lon = request.Settings.Longitude * Math.PI / 180;
        var siteCcf = new double3(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
        double earliest = request.Epoch + request.StockPreparation + 45;
        double best = double.PositiveInfinity, bestTime = double.NaN;
        for (int i = 0; i < DepartureSamples; i++)
        {
            double t = earliest + source.Period * i / DepartureSamples;
            if (!EntryDeorbitPlanner.TryHorizontalBurn(request, t, out var deltaV)) continue;
            // The burn leaves t at apoapsis; the periapsis is opposite it, half the lowered period later.
            double3 burnAt = source.GetStateVectorsAt(new UniverseTime(t)).PositionCci;
            double a = (burnAt.Length() + target) / 2, half = Math.PI * Math.Sqrt(a * a * a / mu);
            var periapsis = -double3.Normalize(burnAt);
            var site = SiteAt(body, siteCcf, request.Epoch, t + half);
            if (air is { } fall) Landing(request, fall with { AreaOverMass = fall.AreaOverMass * Math.Exp(deltaV.Length() / request.ExhaustVelocity) }, siteCcf, t, ref periapsis, ref site);
            double angle = Math.Acos(Math.Clamp(double3.Dot(periapsis, site), -1, 1));
            if (angle < best) { best = angle; bestTime = t; }
        }
        return bestTime;
    }

    // The craft's fall through the air: gravity and its drag along its centreline, from a sweep of its parts.
    internal static DragCoastSystem Fall(Vehicle vehicle, KsaAeroSweep.Result aero)
    {
        aero.BodyForce.Coefficients(aero.BodyForce.MachGrid[0], 0, 0, out double cx, out _, out _);
        IParentBody body = vehicle.Parent;
        return new DragCoastSystem
        {
            Mu = body.Mu, OmegaZ = body.GetAngularVelocity(), MeanRadius = body.MeanRadius, Atmosphere = aero.Atmosphere,
            AreaOverMass = (Dual)(Math.Abs(cx) * aero.ReferenceArea / vehicle.TotalMass),
            Table = new AeroTable([0, 100], [0, 180], [1, 1, 1, 1]),
        };
    }

    // With air: where the burn at t comes down, falling from its arrival at the atmosphere with the mass the
    // burn leaves, and the site then; a fall that does not come down (no drag to bring it below its
    // periapsis) leaves the periapsis aimed.
    private static void Landing(DeorbitRequest request, DragCoastSystem fall, double3 siteCcf, double t, ref double3 landing, ref double3 site)
    {
        if (!EntryDeorbitPlanner.TryArrival(request, t, out double arrival, out var entry)) return;
        Span<Dual> x0 = [entry.PositionCci.X, entry.PositionCci.Y, entry.PositionCci.Z, entry.VelocityCci.X, entry.VelocityCci.Y, entry.VelocityCci.Z];
        Span<Dual> scratch = stackalloc Dual[ImpactPredictor.ScratchLength];
        var p = ImpactPredictor.Predict(fall, x0, ImpactOptions.Default(request.Parent.MeanRadius), scratch, Span<double>.Empty);
        if (!p.Hit) return;
        landing = double3.Normalize(new double3(p.Rx.V, p.Ry.V, p.Rz.V));
        site = SiteAt(request.Parent, siteCcf, request.Epoch, arrival + p.TimeOfFlight.V);
    }

    // The braking ignition: the first time on the vehicle's coast where the ground left to the site
    // is DOWNRANGE FACTOR times the distance a full-thrust burn needs to stop the motion over the ground.
    private static double BrakingIgnition(Vehicle vehicle, Flight f, double now)
    {
        if (vehicle.Orbit is not { } orbit) return double.NaN;
        var body = f.Request.Parent;
        double accel = vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust / vehicle.TotalMass;
        if (!(accel > 0)) return double.NaN;
        double lat = f.Request.Settings.Latitude * Math.PI / 180, lon = f.Request.Settings.Longitude * Math.PI / 180;
        var siteCcf = new double3(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
        double omega = body.GetAngularVelocity();
        double end = f.Plan is { } plan ? Math.Max(plan.ArrivalTime, now) + orbit.Period / 4 : now + orbit.Period;
        for (double t = now; t <= end; t += BrakingSearchStepS)
        {
            var s = orbit.GetStateVectorsAt(new UniverseTime(t));
            var ground = s.VelocityCci - double3.Cross(new double3(0, 0, omega), s.PositionCci);
            double stop = ground.LengthSquared() / (2 * accel);
            var site = SiteAt(body, siteCcf, f.Request.Epoch, t);
            double left = Math.Acos(Math.Clamp(double3.Dot(double3.Normalize(s.PositionCci), site), -1, 1)) * body.MeanRadius;
            if (left <= f.Request.Settings.DownrangeFactor * stop) return t;
        }
        return double.NaN;
    }

    // The braking burn's command: from the state now to the gate (AIM ALTITUDE over the site, GATE UPRANGE
    // back along the approach) with the sink DESCENT RATE, in the time the motion over the ground takes to
    // stop over the distance left at a constant rate (the quadratic law of a fixed time to go); the thrust
    // is what that acceleration needs over gravity, the throttle its share of full thrust.
    private static (double Tgo, double Throttle, double3 Direction) Braking(Vehicle vehicle, Flight f)
    {
        var body = f.Request.Parent;
        var frame = LandingGuidanceController.FrameAt(body, f.Request.Settings.Latitude, f.Request.Settings.Longitude);
        double3 r = frame.ToEnu(vehicle.PositionCci), v = frame.VectorToEnu(SurfaceVelocity(vehicle));
        var across = new double3(r.X, r.Y, 0);
        double3 back = across.Length() > 1e-6 ? double3.Normalize(across) : double3.Zero;
        double3 gate = back * f.Request.Settings.GateUprange + new double3(0, 0, f.State.AimAltKm * 1000);
        var gateVelocity = new double3(0, 0, -f.Request.Settings.SinkRate);
        double horizontal = new double3(v.X, v.Y, 0).Length();
        double tgo = Math.Max(1, 2 * new double3(gate.X - r.X, gate.Y - r.Y, 0).Length() / Math.Max(horizontal, 1e-3));
        double3 accel = (gate - r) * (6 / (tgo * tgo)) - (v * 4 + gateVelocity * 2) / tgo;
        double3 gravity = frame.VectorToEnu(-vehicle.PositionCci * (body.Mu / Math.Pow(vehicle.PositionCci.Length(), 3)));
        double3 thrust = (accel - gravity) * vehicle.TotalMass;
        double full = vehicle.FlightComputer.ActiveEnginePerformanceMax.Thrust;
        double wanted = thrust.Length();
        return (tgo, full > 0 ? Math.Clamp(wanted / full, 0, 1) : 0, wanted > 0 ? frame.VectorFromEnu(thrust / wanted) : Retrograde(vehicle));
    }

    // The site's direction in the inertial frame at time t: the body turns about its z axis from the epoch's orientation.
    private static double3 SiteAt(IParentBody body, double3 siteCcf, double epoch, double t)
    {
        var now = siteCcf.Transform(doubleQuat.Inverse(body.GetCci2Ccf()));
        var (sin, cos) = Math.SinCos(body.GetAngularVelocity() * (t - epoch));
        return new double3(now.X * cos - now.Y * sin, now.X * sin + now.Y * cos, now.Z);
    }

    private static double3 SurfaceVelocity(Vehicle vehicle)
        => vehicle.VelocityCci - double3.Cross(new double3(0, 0, ((IParentBody)vehicle.Parent).GetAngularVelocity()), vehicle.PositionCci);

    // Against the motion over the ground (up when there is none).
    private static double3 Retrograde(Vehicle vehicle)
    {
        var ground = SurfaceVelocity(vehicle);
        return ground.Length() > 1e-3 ? -double3.Normalize(ground) : double3.Normalize(vehicle.PositionCci);
    }

    // Seconds to the next burn: the deorbit burn's node, then the braking ignition.
    private static double SecondsToNext(Flight f)
    {
        double now = Universe.GetElapsedSeconds();
        return f.Phase switch
        {
            "NODE PENDING" or "DEORBIT BURN" when f.Plan is { } plan => plan.DepartureTime - now,
            "COAST TO BRAKING" or "BRAKE READY" => f.BrakingIgnition - now,
            _ => double.NaN,
        };
    }

    // Half the vehicle's length along its thrust axis, from its parts (at least 1 m).
    private static double VehicleRadius(Vehicle vehicle)
    {
        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        foreach (var part in vehicle.Parts.Parts)
        {
            low = Math.Min(low, part.PositionVehicleAsmb.X);
            high = Math.Max(high, part.PositionVehicleAsmb.X);
        }
        return double.IsFinite(high - low) ? Math.Max(1, (high - low) / 2) : 1;
    }
}
