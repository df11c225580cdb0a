/*
 * The BOOSTBACK controller: the controller behind the Boostback mode. A commit reads the falling
 * booster's predicted impact (ImpactPredictor, from its state) against its landing site (the craft's
 * SiteLatDeg/SiteLonDeg). A miss within GLIDE ONLY WITHIN flies no burn: the booster glides (or, on a
 * body without air, falls) at once. A larger miss is a boostback: BoostbackShooter solves, off the
 * host thread, the finite burn (pitch, yaw, duration) whose coast ends on the site; a miss beyond
 * LARGE BOOSTBACK FROM first SETTLES (engine off until CLEARANCE AT SEPARATION from the craft it
 * separated from, the nearest at the commit, then a settling burn of SETTLING BURN seconds on the lit engine),
 * a smaller one turns with the engine off. The SLEW turns the pointing at SLEW RATE onto the
 * burn's first direction, the solve being renewed from the state the craft has while it turns;
 * the BURN flies the solved steering by its clock and cuts once the predicted impact reaches the
 * site (on it, or just past it), not at the solved duration: a burn that lit off its direction
 * goes on until its impact comes back. Then the booster GLIDEs engine first (FALL without air) and the mode
 * ends when it rests on the ground; with air, the retro burn that follows (EntryHere) is
 * committed through the hub once the falling booster meets AT DYNAMIC PRESSURE or AT IMPACT T-. The prediction is drag-free: the stand-in
 * and the solve carry no aero model of the booster. Each tick's phase, throttle and pointing are
 * kept for the page and the run to print.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>What the boostback commanded on one tick: its phase, throttle, thrust direction and attitude.</summary>
internal readonly record struct BoostbackCommand(string Phase, double Throttle, double3 DirectionCci, doubleQuat Attitude, double MissM);

internal static class BoostbackController
{
    // Throttle share of the settling burn and of a large boostback's turn on the lit engine's gimbal.
    private const double SettleThrottle = 0.1;
    // The turn ends, and the burn lights, once the pointing is this close to the burn's direction (deg).
    private const double AlignedDeg = 1.0;
    // The burn cuts once its predicted impact is this close to the site (m): the shooter's own tolerance.
    private const double OnSiteM = 25.0;

    private sealed class Flight
    {
        public required VehicleAutopilotState State;
        public string Phase = "SETTLE";
        public double PhaseStart;
        public bool HasAir;
        public bool Large;
        public double3 SiteCcf;
        public double3 Pointing;
        public Task<Solved>? Solve;
        public Solved? Burn;
        public double BurnStart;
        public double MissM = double.NaN;
        /// <summary>The drag-free predicted time to the impact (s), as Miss last found it.</summary>
        public double ImpactInS = double.NaN;
        /// <summary>The craft the booster separated from (the nearest at the commit), which it coasts clear of before settling.</summary>
        public Vehicle? Stage;
        public bool HandOverTried;
        public BoostbackCommand Last;
        public double LastTime = double.NaN;
    }

    // A solved burn: the shooter's answer with the frame it was solved in.
    private sealed record Solved(BoostbackShooter.SolveResult Result, BoostbackShooter.Frame Frame);

    private static readonly Dictionary<Vehicle, Flight> _flights = new();

    /// <summary>The Boostback mode's hooks, for GuidanceWindow.RegisterMode.</summary>
    internal static GuidanceModeHooks Hooks() => new(
        GuidanceModeId.Boostback,
        IsLive: state => _flights.Values.Any(f => f.State == state),
        PhaseLabel: state => _flights.Values.FirstOrDefault(f => f.State == state)?.Phase ?? "",
        Commit: (vehicle, _, body) => Commit(vehicle, body),
        Stop: Stop,
        Diagnostics: GuidanceWindow.DiagnosticsOf(GuidanceModeId.Boostback, TuneDiagnostics.Boostback),
        Readout: (vehicle, _) => _flights.TryGetValue(vehicle, out var f)
            ? new ModeLiveReadout(f.Phase == "BURN" && f.Burn is { } b ? b.Result.Parameters.Duration - (Universe.GetElapsedSeconds() - f.BurnStart) : double.NaN,
                "BURN", Array.Empty<HeadValue>(), f.Phase is "SETTLE" or "SLEW" && f.Burn is null)
            : new ModeLiveReadout(double.NaN, "", Array.Empty<HeadValue>(), false));

    /// <summary>The last tick's command of the vehicle's boostback; null when none flies.</summary>
    internal static BoostbackCommand? Last(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f.Last : null;

    /// <summary>The burn the vehicle's boostback flies, as last solved; null before its first solve or when none flies.</summary>
    internal static BoostbackShooter.SolveResult? BurnOf(Vehicle vehicle) => _flights.TryGetValue(vehicle, out var f) ? f.Burn?.Result : null;

    internal static void Reset() => _flights.Clear();

    private static void Commit(Vehicle vehicle, IParentBody body)
    {
        var state = VehicleAutopilotState.For(vehicle);
        if (vehicle.Situation != VehicleSituation.Flying) throw new InvalidOperationException("NOT IN FLIGHT");
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        if (!(perf.Thrust > 0) || !(perf.MassFlowRate > 0)) throw new InvalidOperationException("NO LIT ENGINE");
        var site = LandingGuidanceController.FrameAt(body, state.SiteLatDeg, state.SiteLonDeg);
        double now = Universe.GetElapsedSeconds();
        var f = new Flight
        {
            State = state, PhaseStart = now, HasAir = body.GetPhysicalAtmosphere() is not null,
            SiteCcf = site.Origin.Transform(body.GetCci2Ccf()), Pointing = double3.UnitX.Transform(vehicle.Attitude),
            Stage = Universe.CurrentSystem?.All.OfType<Vehicle>().Where(o => o != vehicle && !o.IsDisposed && o.Parent == vehicle.Parent)
                .MinBy(o => (o.PositionCci - vehicle.PositionCci).Length()),
        };
        f.MissM = Miss(vehicle, f);
        if (f.MissM <= state.BoostbackGlideMissKm * 1000)
            f.Phase = f.HasAir ? "GLIDE" : "FALL";
        else
        {
            f.Large = f.MissM > state.BoostbackLargeMissKm * 1000;
            f.Phase = f.Large ? "SETTLE" : "SLEW";
            f.Solve = StartSolve(vehicle, f, null);
        }
        _flights[vehicle] = f;
    }

    private static void Stop(Vehicle vehicle)
    {
        if (!_flights.Remove(vehicle)) return;
        vehicle.Throttle = 0f;
        AttitudeController.Release(vehicle);
    }

    /// <summary>One vehicle tick: the boostback's phase steps on and commands throttle and pointing.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!_flights.TryGetValue(vehicle, out var f)) return;
        double now = Universe.GetElapsedSeconds();
        double dt = double.IsFinite(f.LastTime) ? now - f.LastTime : 0.1;
        f.LastTime = now;
        if (vehicle.Situation != VehicleSituation.Flying && f.Phase is not ("SETTLE" or "SLEW" or "BURN"))
        {
            End(vehicle, release: true);
            return;
        }

        // A finished solve is taken; while the craft still turns, the next one starts from where it is now.
        if (f.Solve is { IsCompleted: true } task)
        {
            f.Solve = null;
            if (task.IsCompletedSuccessfully && task.Result.Result.Converged) f.Burn = task.Result;
            else if (f.Burn is null && task.Exception is null)
            {
                // No burn reaches the site: the booster falls from where it is.
                f.Phase = f.HasAir ? "GLIDE" : "FALL";
                f.PhaseStart = now;
            }
            if (f.Phase is "SETTLE" or "SLEW") f.Solve = StartSolve(vehicle, f, f.Burn?.Result.Parameters);
        }

        double throttle = 0;
        switch (f.Phase)
        {
            case "SETTLE":
                // Engine off until CLEARANCE AT SEPARATION from the stage, then the settling burn for SETTLING BURN.
                if (f.Stage is { IsDisposed: false } stage && (stage.PositionCci - vehicle.PositionCci).Length() < f.State.BoostbackClearanceM)
                {
                    f.PhaseStart = now;
                    break;
                }
                throttle = SettleThrottle;
                if (now - f.PhaseStart >= f.State.BoostbackSeparationS) Next(f, "SLEW", now);
                break;
            case "SLEW":
                throttle = f.Large ? SettleThrottle : 0;
                if (f.Burn is { } aimed)
                {
                    BoostbackShooter.SteeringAt(aimed.Frame, aimed.Result.Parameters, 0, out double dx, out double dy, out double dz);
                    var aim = new double3(dx, dy, dz);
                    f.Pointing = Turn(f.Pointing, aim, f.State.BoostbackSlewDegS * Math.PI / 180 * Math.Max(dt, 0));
                    if (Angle(f.Pointing, aim) <= AlignedDeg * Math.PI / 180)
                    {
                        // The burn flies the last solve, in the frame it was solved in, by its own clock from now.
                        f.BurnStart = now;
                        f.MissM = Miss(vehicle, f);
                        Next(f, "BURN", now);
                    }
                }
                break;
            case "BURN":
                {
                    var solved = f.Burn!;
                    double tau = now - f.BurnStart;
                    BoostbackShooter.SteeringAt(solved.Frame, solved.Result.Parameters, tau, out double dx, out double dy, out double dz);
                    f.Pointing = new double3(dx, dy, dz);
                    double before = f.MissM;
                    f.MissM = Miss(vehicle, f);
                    // The impact reaches the site: within the tolerance or half the last tick's step (a tick moves it
                    // further than the tolerance), or past it, where the miss grows again, once within GLIDE ONLY WITHIN
                    // or past the solved duration.
                    bool passed = f.MissM > before && (before <= f.State.BoostbackGlideMissKm * 1000 || tau >= solved.Result.Parameters.Duration);
                    if (f.MissM <= Math.Max(OnSiteM, (before - f.MissM) / 2) || passed || !vehicle.LitRockets().Any())
                        Next(f, f.HasAir ? "GLIDE" : "FALL", now);
                    else
                        throttle = 1;
                    break;
                }
            default:
                {
                    // GLIDE / FALL: engine off, engine first against the motion over the ground.
                    double3 relative = vehicle.VelocityCci - double3.Cross(new double3(0, 0, ((IParentBody)vehicle.Parent).GetAngularVelocity()), vehicle.PositionCci);
                    if (relative.Length() > 1) f.Pointing = -double3.Normalize(relative);
                    f.MissM = Miss(vehicle, f);
                    double q = f.State.ThreeDofEngageQkPa;
                    if (f.HasAir && !f.HandOverTried && double3.Dot(vehicle.VelocityCci, vehicle.PositionCci) < 0
                        && (q > 0 && vehicle.ComputeDynamicPressure() >= q * 1000 || f.ImpactInS <= f.State.ThreeDofEngageTgoS))
                    {
                        // The retro burn takes the falling booster down at AT DYNAMIC PRESSURE or AT IMPACT T-, whichever comes first,
                        // when its controller is loaded.
                        f.HandOverTried = true;
                        if (GuidanceWindow.CommitMode(vehicle, GuidanceModeId.EntryHere, StopTarget.None, false, false))
                        {
                            End(vehicle, release: false);
                            return;
                        }
                    }
                    break;
                }
        }
        if (f.Phase is "GLIDE" or "FALL") throttle = 0;
        vehicle.Throttle = (float)throttle;
        var attitude = Vehicle.PointingAlong(f.Pointing);
        AttitudeController.Steer(vehicle, attitude, double3.Zero, AttitudeController.Settings.Default with { UseGimbals = throttle > 0 });
        f.Last = new BoostbackCommand(f.Phase, throttle, f.Pointing, attitude, f.MissM);
    }

    private static void Next(Flight f, string phase, double now)
    {
        f.Phase = phase;
        f.PhaseStart = now;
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

    // The shooter's answer from the vehicle's state now, on a worker: the site is where the ground
    // carries it at the solve's start. The first guess burns back along the track for as long as
    // the horizontal speed takes at full thrust.
    private static Task<Solved> StartSolve(Vehicle vehicle, Flight f, BurnParameters? guess)
    {
        IParentBody body = vehicle.Parent;
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        double3 r = vehicle.PositionCci, v = vehicle.VelocityCci;
        double mass = vehicle.TotalMass;
        double fuel = 0;
        foreach (var phase in vehicle.FlightComputer.GetFullThrottlePhases()) fuel += phase.MassFlowRate * phase.Duration;
        double3 site = SiteCci(body, f.SiteCcf);
        var template = new PoweredBurnSystem
        {
            Mu = body.Mu, OmegaZ = body.GetAngularVelocity(), MeanRadius = body.MeanRadius,
            Thrust = perf.Thrust, MassFlow = perf.MassFlowRate,
        };
        double up = double3.Dot(v, double3.Normalize(r));
        double horizontal = Math.Sqrt(Math.Max(v.LengthSquared() - up * up, 0));
        var first = guess ?? new BurnParameters
        {
            PitchDeg = Math.Max(f.State.BoostbackPitchDeg, 0), Duration = Math.Max(1, 2 * horizontal * mass / perf.Thrust),
        };
        double minPitch = f.State.BoostbackPitchDeg, maxDuration = fuel / perf.MassFlowRate, siteRadius = site.Length();
        double[] x0 = [r.X, r.Y, r.Z, v.X, v.Y, v.Z];
        double[] target = [site.X, site.Y, site.Z];
        return Task.Run(() =>
        {
            var scratch = new Dual[BoostbackShooter.ScratchLength];
            var options = ImpactOptions.Default(siteRadius);
            var result = BoostbackShooter.Solve(template, x0, mass, target, first, options, scratch,
                minPitch, maxDuration, searchRates: false, maxSweeps: 4);
            return new Solved(result, BoostbackShooter.Frame.FromState(x0));
        });
    }

    // The distance from the drag-free predicted impact to the site, both on the ground as it is now (m).
    private static double Miss(Vehicle vehicle, Flight f)
    {
        IParentBody body = vehicle.Parent;
        double3 site = SiteCci(body, f.SiteCcf);
        var coast = new DragCoastSystem { Mu = body.Mu, OmegaZ = body.GetAngularVelocity(), MeanRadius = body.MeanRadius };
        double3 r = vehicle.PositionCci, v = vehicle.VelocityCci;
        Span<Dual> x0 = [r.X, r.Y, r.Z, v.X, v.Y, v.Z];
        Span<Dual> scratch = new Dual[ImpactPredictor.ScratchLength];
        var prediction = ImpactPredictor.Predict(coast, x0, ImpactOptions.Default(site.Length()), scratch, Span<double>.Empty);
        f.ImpactInS = prediction.Status == ImpactStatus.Impact ? prediction.TimeOfFlight.V : double.PositiveInfinity;
        if (prediction.Status != ImpactStatus.Impact) return double.PositiveInfinity;
        return (new double3(prediction.Fx.V, prediction.Fy.V, prediction.Fz.V) - site).Length();
    }

    private static double3 SiteCci(IParentBody body, double3 siteCcf) => siteCcf.Transform(doubleQuat.Inverse(body.GetCci2Ccf()));

    private static double Angle(double3 a, double3 b)
        => Math.Atan2(double3.Cross(a, b).Length(), double3.Dot(a, b));

    // The direction turned from <from> towards <to> by at most <step> radians.
    private static double3 Turn(double3 from, double3 to, double step)
    {
        double angle = Angle(from, to);
        if (angle <= step || angle < 1e-9) return to;
        double3 axis = double3.Cross(from, to);
        axis = axis.Length() > 1e-12 ? double3.Normalize(axis) : double3.Normalize(double3.Cross(from, Math.Abs(from.Z) < 0.9 ? double3.UnitZ : double3.UnitX));
        return double3.Normalize(from.Transform(doubleQuat.CreateFromAxisAngle(axis, step)));
    }
}
