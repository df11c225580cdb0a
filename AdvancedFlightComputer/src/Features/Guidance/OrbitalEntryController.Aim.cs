/*
 * ORBITAL ENTRY's aim-seek stage, flown first when the entry is committed from an orbit that stays above
 * the air. The deorbit burn is DEORBIT + LAND's horizontal retrograde burn to BRAKING START ALTITUDE
 * (EntryDeorbitPlanner.PlanAt), timed so that where the lowered orbit comes into the air the site sits at
 * AIM IN CORRIDOR of the entry's corridor there (0 its short end, 1 its long end), on the first pass within
 * AIM HORIZON whose ground track comes within AIM MAX CROSSRANGE of the site; with AIM AT SITE off it burns
 * at the first chance. Search runs on the AimWorker; Check waits for the flight plan to hold the burn; Ready
 * is the stock auto-burn flying it. Once it is flown the entry coasts to the air and plans as from any fall.
 */
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;
using Brutal.Numerics;
using KSA;
using AimSteps = AdvancedFlightComputer.Features.Guidance.OrbitalEntryState.AimSteps;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class OrbitalEntryController
{
    // Departure times sampled over a turn of the parking orbit.
    private const int AimSamples = 120;

    // Whether the craft's orbit stays above the air, so that the entry needs a deorbit burn first.
    private static bool AboveTheAir(Vehicle vehicle) => vehicle.Orbit is { } orbit && orbit.IsBound()
        && orbit.GetPeriapsisPositionOrb().Length() > ((IParentBody)vehicle.Parent).GetAtmosphereRadius();

    // AIM: the search on the worker, the burn put on the flight plan, then flown by the stock auto-burn.
    private static void Aim(Vehicle vehicle, Flight f, double now)
    {
        var e = f.Entry;
        switch (e.AimStage)
        {
            case AimSteps.Search:
                if (f.AimRequest is null) StartAimSearch(vehicle, f, now);
                else if (e.AimWorker is { Busy: false } && e.AimTries == 1) PlaceAimedBurn(vehicle, f);
                break;
            case AimSteps.Check:
                if (vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(f.AimBurn!) >= 0) e.AimStage = AimSteps.Ready;
                break;
            case AimSteps.Ready:
                var fc = vehicle.FlightComputer;
                if (fc.BurnPlan.TryGetBurnIndex(f.AimBurn!) >= 0)
                {
                    if (fc.Burn?.Burn == f.AimBurn && fc.BurnMode != FlightComputerBurnMode.AutoBurn) fc.BurnMode = FlightComputerBurnMode.AutoBurn;
                    break;
                }
                // Flown: the entry coasts to the air from here.
                f.AimBurn = null;
                e.DisposeAim();
                e.SetStatus("PLANNING THE ENTRY");
                break;
        }
    }

    private static void StartAimSearch(Vehicle vehicle, Flight f, double now)
    {
        var e = f.Entry;
        var s = f.State;
        var perf = vehicle.FlightComputer.ActiveEnginePerformanceMax;
        if (!(perf.Thrust > 0) || !(perf.MassFlowRate > 0))
        {
            e.SetStatus("NO DEORBIT BURN: NO LIT ENGINE", warn: true);
            return;
        }
        IParentBody body = vehicle.Parent;
        double periapsis = s.BrakingAltitudeKm * 1000;
        var settings = new DeorbitSettings(s.SiteLatDeg, Math.IEEERemainder(s.SiteLonDeg, 360), periapsis, s.LandingVerticalGateM,
            0, s.DescentRate, s.DownrangeFactor, null, periapsis);
        var model = StageThrottleLimits.BuildForConvex(vehicle, (float)vehicle.AmbientPressure, [vehicle.AmbientPressure], []);
        var request = new DeorbitRequest(body, vehicle.Orbit!, [new DeorbitEngine(1, perf.Thrust, perf.MassFlowRate)], 0,
            vehicle.TotalMass, model, now, settings, 1);
        f.AimRequest = request;
        var (entryModel, cfg, site, spin) = (f.Model!, f.Config!, double3.Normalize(f.SiteCci), body.GetAngularVelocityCci());
        var aim = (s.OrbitalEntryAimDeorbit, s.OrbitalEntryAimFraction, s.OrbitalEntryAimMaxCrossKm * 1000, s.OrbitalEntryAimHorizonH * 3600);
        e.AimTries = 1;
        e.AimWorker ??= new Ksa3DofWorker();
        e.AimWorker.TryRun(e, _ => AimSearch(e, request, entryModel, cfg, site, spin, aim));
    }

    // The departure whose lowered orbit brings the site to the aimed share of the corridor where the air begins
    // (the first chance without AIM AT SITE); NaN in AimDeparture with the reason in LastRefusal when none does.
    private static void AimSearch(OrbitalEntryState e, DeorbitRequest request, EntryModel model, EntryConfig cfg, double3 site,
        double3 spin, (bool AtSite, double Fraction, double MaxCrossM, double HorizonS) aim)
    {
        e.AimDeparture = double.NaN;
        e.LastRefusal = "NO RETROGRADE BURN TO THE ENTRY PERIAPSIS";
        var source = request.Source;
        if (!EntryDeorbitPlanner.TryHorizontalBurn(request, request.Epoch, out var dv0) || !(source.Period > 0)) return;
        // The burn's lead (six tenths of it, as the planner counts it) and the stock's preparation come first.
        double burn = request.Mass * (1 - Math.Exp(-dv0.Length() / request.ExhaustVelocity)) / request.Engines[0].MassFlow;
        double step = source.Period / AimSamples, first = request.Epoch + request.StockPreparation + 46 + burn * 0.6;
        double R = model.BodyRadius, prevT = double.NaN, prevMiss = double.NaN;
        e.LastRefusal = aim.AtSite ? "NO PASS WITHIN AIM HORIZON BRINGS THE SITE INTO THE CORRIDOR" : "NO ENTRY FROM THE BURN";
        for (double t = first; t <= request.Epoch + aim.HorizonS; t += step)
        {
            double miss = double.NaN;
            if (EntryDeorbitPlanner.TryArrival(request, t, out double arrival, out var at))
            {
                double3 r = at.PositionCci, rHat = double3.Normalize(r), hHat = double3.Normalize(double3.Cross(r, at.VelocityCci));
                double3 siteThen = Turned(site, spin, arrival - request.Epoch);
                double cross = Math.Asin(Math.Clamp(double3.Dot(siteThen, hHat), -1, 1)) * R;
                double ahead = Math.Atan2(double3.Dot(siteThen, double3.Cross(hHat, rHat)), double3.Dot(siteThen, rHat));
                double3 air = at.VelocityCci - double3.Cross(spin, r);
                double gamma = Math.Asin(Math.Clamp(double3.Dot(air, rHat) / air.Length(), -1, 1));
                if (Math.Abs(cross) <= aim.MaxCrossM
                    && EntryPlanner.PredictStart(model, cfg, r.Length(), air.Length(), gamma, ahead < 0 ? ahead + 2 * Math.PI : ahead) is { } start)
                {
                    var (shortM, longM) = EntryPlanner.Corridor(model, cfg, start.Item1, start.Item2);
                    double target = shortM + aim.Fraction * (longM - shortM);
                    miss = start.Item2[2] * R - target;
                    // Later departures come into the air nearer the site: the aim lies where the miss turns from long to short.
                    if (!aim.AtSite || prevMiss > 0 && miss <= 0)
                    {
                        double share = aim.AtSite ? prevMiss / (prevMiss - miss) : 1;
                        e.AimDeparture = aim.AtSite ? prevT + (t - prevT) * share : t;
                        (e.AimShortM, e.AimLongM, e.AimTargetM, e.AimCrossM) = (shortM, longM, target, cross);
                        e.AimStartRangeM = start.Item2[2] * R;
                        e.LastRefusal = "";
                        return;
                    }
                }
            }
            (prevT, prevMiss) = (t, miss);
        }
    }

    // The site's direction turned with the body for the given seconds.
    private static double3 Turned(double3 site, double3 spin, double seconds)
    {
        double rate = spin.Length();
        if (rate < 1e-15) return site;
        double3 axis = spin / rate;
        var (sin, cos) = Math.SinCos(rate * seconds);
        return site * cos + double3.Cross(axis, site) * sin + axis * (double3.Dot(axis, site) * (1 - cos));
    }

    // The search is in: the burn is sized at its departure and put on the flight plan for the stock auto-burn.
    private static void PlaceAimedBurn(Vehicle vehicle, Flight f)
    {
        var e = f.Entry;
        var request = f.AimRequest!;
        e.AimTries = 2;
        string refusal = e.LastRefusal;
        var plan = double.IsFinite(e.AimDeparture) ? EntryDeorbitPlanner.PlanAt(request, e.AimDeparture, out refusal) : null;
        if (plan is not null)
        {
            var at = request.Source.GetStateVectorsAt(new UniverseTime(plan.DepartureTime));
            var dvVlf = Double3Ex.Transform(plan.DeltaV, QuaternionEx.Inverse(at.GetVlf2ParentCci().OrIdentity()));
            f.AimBurn = MultiPassCommitter.QueueAddBurn(vehicle, new UniverseTime(plan.DepartureTime), dvVlf, null);
            if (f.AimBurn is null) refusal = "NO FLIGHT-PLAN PATCH AT THE DEORBIT BURN";
        }
        if (f.AimBurn is null)
        {
            e.Refusals++;
            e.LastRefusal = refusal;
            e.SetStatus("NO DEORBIT BURN: " + refusal, warn: true);
            return;
        }
        e.AimStage = AimSteps.Check;
        e.SetStatus(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"DEORBIT BURN: SITE {e.AimStartRangeM / 1000:F0} KM AT THE AIR"));
    }

    // A deorbit burn the stock has not flown leaves the flight plan with the entry.
    private static void DropAimedBurn(Vehicle vehicle, Flight f)
    {
        if (f.AimBurn is not { } burn) return;
        f.AimBurn = null;
        if (vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(burn) >= 0)
            InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { Burn = burn, FlightComputer = vehicle.FlightComputer, DeleteBurn = true });
        else
            InputEvents.BurnUpdateBuffer.RemoveAll(u => ReferenceEquals(u.Burn, burn) && u.AddBurn);
    }
}
