/*
 * Plans a retrograde deorbit burn that keeps the burn direction horizontal and lowers periapsis to
 * the requested entry radius. Plan searches for a departure time: on an eccentric orbit it uses
 * the next apoapsis, and it makes up to four passes to leave room for preparation and for the
 * burn's lead. PlanAt and PlanAtVelocity instead check a departure time chosen by the operator,
 * and both pass through Finish for the propellant, lead and arrival checks. TryLowered builds the
 * horizontal-velocity entry orbit used by several entry points. InterfaceTime bisects that orbit
 * to find when it crosses the atmosphere radius.
 */
using Brutal.Numerics;
using KSA;
using System;
using System.Diagnostics.CodeAnalysis;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Supplied engines acting together, with their published throttle.</summary>
internal readonly record struct DeorbitEngine(double Throttle, double Thrust, double MassFlow);

/// <summary>The mission as commanded and searched: a retrograde burn whose prediction is lowered to the requested entry point.</summary>
internal sealed record DeorbitPlan(double DepartureTime, double ArrivalTime, double3 DeparturePosition, double3 DepartureVelocity, double3 DeltaV, double3 ArrivalPosition, double3 ArrivalVelocity, double BrakingDistance, double Clearance, double CutoffMass);

/// <summary>Command/lead geometry for a deorbit burn that lowers periapsis to the requested entry altitude.</summary>
internal static class EntryDeorbitPlanner
{
    /// <summary>
    /// Returns an empty string when the altitude can be used, and otherwise a message. For example,
    /// with a mean radius of 600 km and an atmosphere radius of 670 km, any target altitude at or
    /// above 70 km is refused with "BELOW 70.0 km". The negated comparisons also refuse NaN values.
    /// </summary>
    internal static string Refusal(IParentBody parent, double altitude)
    {
        var atmosphere = parent.GetAtmosphereRadius();
        if (!(atmosphere > parent.MeanRadius)) return "DEORBIT ONLY NEEDS AN ATMOSPHERE.";
        var target = parent.MeanRadius + altitude;
        return !double.IsFinite(target) || target <= 0 || target >= atmosphere
            ? $"SET ENTRY PERIAPSIS BELOW {(atmosphere - parent.MeanRadius) / 1000:F1} km." : "";
    }

    /// <summary>
    /// Returns null with refusal set on failure. Each check first sets its message, so refusal
    /// always names the step that failed. A scheduleFrom later than the epoch moves the earliest
    /// time forward.
    /// </summary>
    internal static DeorbitPlan? Plan(DeorbitRequest request, out string refusal, double measuredPreparation = 0, double? scheduleFrom = null)
    {
        // EntryPeriapsis must hold a value here; the ! only silences nullability analysis.
        var target = request.Parent.MeanRadius + request.Settings.EntryPeriapsis!.Value;
        var atmosphere = request.Parent.GetAtmosphereRadius();
        var mu = request.Parent.Mu;
        refusal = "DEORBIT ONLY NEEDS A BOUND PARKING ORBIT ABOVE THE ATMOSPHERE.";
        if (!request.Source.IsBound()) return null;
        var minimumTime = Math.Max(request.Epoch, scheduleFrom ?? request.Epoch);
        var state = request.Source.GetStateVectorsAt(new UniverseTime(minimumTime));
        // Both the current position and the periapsis must lie outside the atmosphere radius.
        // Written as negated comparisons, these checks also reject NaN.
        if (!(state.PositionCci.Length() > atmosphere) || !(request.Source.GetPeriapsisPositionOrb().Length() > atmosphere)) return null;
        refusal = "NO SUPPLIED ENGINE FOR DEORBIT.";
        if (request.Engines.Length == 0) return null;
        var engine = request.Engines[0];
        // Only the first engine is used. Exhaust velocity is thrust divided by mass flow: for
        // example, 30,000 N at 10 kg/s gives 3000 m/s.
        var exhaust = engine.MassFlow > 0 ? engine.Thrust / engine.MassFlow : double.NaN;
        if (!(exhaust > 0) || engine.MassFlow <= 0) return null;

        var preparation = Math.Max(request.StockPreparation, measuredPreparation);
        // The earliest departure is the larger of stock and measured preparation, plus a fixed 45
        // s margin.
        var departure = minimumTime + preparation + 45;
        for (var iteration = 0; iteration < 4; iteration++)
        {
            var cutoff = new UniverseTime(departure);
            // An eccentric orbit burns at its next apoapsis after the departure time; a
            // near-circular orbit burns at the departure time itself.
            if (request.Source.Eccentricity > 1e-6)
            {
                if (request.Source.GetNextApoapsisTime(cutoff) is not { } apoapsis) { refusal = "NO FUTURE APOAPSIS FOR THE ENTRY BURN."; return null; }
                cutoff = apoapsis;
            }
            var source = request.Source.GetStateVectorsAt(cutoff);
            var radius = source.PositionCci.Length();
            var radial = source.PositionCci / radius;
            // Removing the radial part of the velocity leaves the horizontal velocity. A
            // horizontal burn makes the current radius the apoapsis of the lowered ellipse.
            var tangential = source.VelocityCci - double3.Dot(source.VelocityCci, radial) * radial;
            var semiMajor = (radius + target) * 0.5;
            // Vis-viva speed at the current radius on an ellipse whose apsides are that radius and
            // the target. For example, a radius of 700 km and a target of 630 km give a semi-major
            // axis of 665 km.
            var speed = Math.Sqrt(mu * (2 / radius - 1 / semiMajor));
            var velocity = Double3Ex.NormalizeOrZero(tangential) * speed;
            var dv = velocity - source.VelocityCci;
            // The new speed must be below the current horizontal speed, which makes the burn
            // retrograde.
            if (!(radius > atmosphere && speed < tangential.Length() && DeorbitPlanner.Finite(dv))) { refusal = "NO RETROGRADE BURN TO THAT ENTRY PERIAPSIS."; return null; }

            // Rocket equation: 10,000 kg with 100 m/s of delta-v at an exhaust velocity of 3000
            // m/s leaves about 9672 kg. The dry mass of stage 0 is the lowest mass allowed.
            var cutoffMass = request.Mass * Math.Exp(-dv.Length() / exhaust);
            if (request.Model.Stages.Count == 0 || cutoffMass < request.Model.Stages[0].MassDry) { refusal = "INSUFFICIENT PROPELLANT FOR THE ENTRY BURN."; return null; }
            // Burn time is the propellant used divided by mass flow: 328 kg at 10 kg/s takes 32.8
            // s.
            var burn = (request.Mass - cutoffMass) / engine.MassFlow;
            // 60% of the burn time is counted as lead before the cutoff time. If the cutoff comes
            // too early, departure moves to one second past that point and the pass repeats.
            var delayed = minimumTime + preparation + 45 + burn * 0.6;
            if (cutoff.Seconds() < delayed) { departure = delayed + 1; continue; }
            var lowered = Orbit.CreateFromStateCci(request.Parent, cutoff, source.PositionCci, velocity, request.Source.OrbitLineColor);
            var arrivalSeconds = InterfaceTime(lowered, cutoff, atmosphere);
            // Entry must come later than half the burn plus stock preparation after cutoff. A NaN
            // arrival also fails this test.
            if (!(arrivalSeconds > cutoff.Seconds() + burn * 0.5 + request.StockPreparation)) { refusal = "ENTRY STARTS TOO CLOSE TO THE STOCK BURN."; return null; }
            var arrival = lowered.GetStateVectorsAt(new UniverseTime(arrivalSeconds));
            refusal = "";
            // BrakingDistance is always 0 here, and Clearance is the atmosphere's height above the
            // mean radius.
            return new DeorbitPlan(cutoff.Seconds(), arrivalSeconds, source.PositionCci, velocity, dv, arrival.PositionCci, arrival.VelocityCci, 0, atmosphere - request.Parent.MeanRadius, cutoffMass);
        }
        // Reached only when all four passes found a cutoff that was too early.
        refusal = "NO ENTRY BURN WITH TIME TO PREPARE.";
        return null;
    }

    /// <summary>Apply the same lead/mass/KSA-window constraints to an operator-aimed departure clock.</summary>
    internal static DeorbitPlan? PlanAt(DeorbitRequest request, double departureSeconds, out string refusal, double measuredPreparation = 0)
    {
        if (!request.Source.IsBound()) { refusal = "DEORBIT ONLY NEEDS A BOUND PARKING ORBIT ABOVE THE ATMOSPHERE."; return null; }
        // This checks request.ExhaustVelocity, but Finish recomputes the exhaust velocity from the
        // first engine and checks it again.
        if (request.Engines.Length == 0 || !(request.ExhaustVelocity > 0)) { refusal = request.Engines.Length == 0 ? "NO SUPPLIED ENGINE FOR THE ENTRY BURN: THE ENGINE MODEL HAS NO THROTTLE CONTROL (ACTIVE, FUELLED LIQUID ENGINES NEEDED)." : "NO EXHAUST VELOCITY FOR THE ENTRY BURN."; return null; }
        if (!TryLowered(request, departureSeconds, out var state, out var velocity, out var dv, out var lowered, out refusal)) return null;
        return Finish(request, departureSeconds, state, velocity, dv, lowered, measuredPreparation, out refusal);
    }

    /// <summary>
    /// Uses a post-burn velocity supplied by the caller instead of the horizontal one. There is no
    /// retrograde check, only a finite delta-v and a position above the atmosphere.
    /// </summary>
    internal static DeorbitPlan? PlanAtVelocity(DeorbitRequest request, double departureSeconds, double3 velocity, out string refusal, double measuredPreparation = 0)
    {
        if (!request.Source.IsBound()) { refusal = "DEORBIT ONLY NEEDS A BOUND PARKING ORBIT ABOVE THE ATMOSPHERE."; return null; }
        if (request.Engines.Length == 0 || !(request.ExhaustVelocity > 0)) { refusal = request.Engines.Length == 0 ? "NO SUPPLIED ENGINE FOR THE ENTRY BURN: THE ENGINE MODEL HAS NO THROTTLE CONTROL (ACTIVE, FUELLED LIQUID ENGINES NEEDED)." : "NO EXHAUST VELOCITY FOR THE ENTRY BURN."; return null; }
        var instant = new UniverseTime(departureSeconds);
        var state = request.Source.GetStateVectorsAt(instant);
        var dv = velocity - state.VelocityCci;
        if (!DeorbitPlanner.Finite(dv) || !(state.PositionCci.Length() > request.Parent.GetAtmosphereRadius())) { refusal = "NO ENTRY BURN TO THE AIMED ENTRY POINT."; return null; }
        var lowered = Orbit.CreateFromStateCci(request.Parent, instant, state.PositionCci, velocity, request.Source.OrbitLineColor);
        return Finish(request, departureSeconds, state, velocity, dv, lowered, measuredPreparation, out refusal);
    }

    /// <summary>
    /// Shared tail of PlanAt and PlanAtVelocity. Lead is measured from request.Epoch, so there is
    /// no scheduleFrom offset here.
    /// </summary>
    private static DeorbitPlan? Finish(DeorbitRequest request, double departureSeconds, StateVectors state, double3 velocity, double3 dv, Orbit lowered, double measuredPreparation, out string refusal)
    {
        var engine = request.Engines[0];
        var exhaust = engine.MassFlow > 0 ? engine.Thrust / engine.MassFlow : double.NaN;
        if (!(exhaust > 0)) { refusal = "NO EXHAUST VELOCITY FOR THE ENTRY BURN."; return null; }
        var cutoffMass = request.Mass * Math.Exp(-dv.Length() / exhaust);
        if (request.Model.Stages.Count == 0 || cutoffMass < request.Model.Stages[0].MassDry) { refusal = "INSUFFICIENT PROPELLANT FOR THE ENTRY BURN."; return null; }
        var burn = (request.Mass - cutoffMass) / engine.MassFlow;
        var preparation = Math.Max(request.StockPreparation, measuredPreparation);
        // With an epoch of 1000 s, 60 s of preparation and a 32.8 s burn, the earliest accepted
        // departure is 1000 + 60 + 45 + 19.68 = 1124.68 s.
        if (departureSeconds < request.Epoch + preparation + 45 + burn * 0.6) { refusal = "THE AIMED ENTRY BURN IS TOO SOON TO PREPARE."; return null; }
        var cutoff = new UniverseTime(departureSeconds);
        var atmosphere = request.Parent.GetAtmosphereRadius();
        var arrivalSeconds = InterfaceTime(lowered, cutoff, atmosphere);
        if (!(arrivalSeconds > departureSeconds + burn * 0.5 + request.StockPreparation)) { refusal = "ENTRY STARTS TOO CLOSE TO THE STOCK BURN."; return null; }
        var arrival = lowered.GetStateVectorsAt(new UniverseTime(arrivalSeconds));
        refusal = "";
        return new DeorbitPlan(departureSeconds, arrivalSeconds, state.PositionCci, velocity, dv, arrival.PositionCci, arrival.VelocityCci, 0, atmosphere - request.Parent.MeanRadius, cutoffMass);
    }

    /// <summary>Raw commanded delta-v for the same retrograde burn that also constructs an entry orbit; it has no bisection or mass-limited cutoff side effect.</summary>
    internal static bool TryHorizontalBurn(DeorbitRequest request, double departureSeconds, out double3 dv)
    {
        // dv is assigned before TryLowered checks the burn, so it holds a value even when this
        // returns false.
        return TryLowered(request, departureSeconds, out _, out _, out dv, out _, out _);
    }

    /// <summary>Arrival prediction for an already accepted model burn at its exact departure instant.</summary>
    internal static bool TryArrival(DeorbitRequest request, double departureSeconds, out double arrivalSeconds, out StateVectors arrival)
    {
        // Defaults are set first so the out values are defined when the method returns false.
        arrivalSeconds = double.NaN; arrival = default;
        if (!TryLowered(request, departureSeconds, out _, out _, out _, out var lowered, out _)) return false;
        var candidate = InterfaceTime(lowered, new UniverseTime(departureSeconds), request.Parent.GetAtmosphereRadius());
        if (!double.IsFinite(candidate)) return false;
        arrivalSeconds = candidate;
        arrival = lowered.GetStateVectorsAt(new UniverseTime(candidate));
        return true;
    }

    /// <summary>
    /// The same horizontal-burn geometry as one pass of Plan, but at a fixed instant with no
    /// snapping to apoapsis and no mass check.
    /// </summary>
    private static bool TryLowered(DeorbitRequest request, double departureSeconds, out StateVectors state, out double3 velocity, out double3 dv, [NotNullWhen(true)] out Orbit? lowered, out string refusal)
    {
        var target = request.Parent.MeanRadius + request.Settings.EntryPeriapsis!.Value;
        var atmosphere = request.Parent.GetAtmosphereRadius();
        var cutoff = new UniverseTime(departureSeconds);
        state = request.Source.GetStateVectorsAt(cutoff);
        var radius = state.PositionCci.Length();
        var radial = state.PositionCci / radius;
        var tangential = state.VelocityCci - double3.Dot(state.VelocityCci, radial) * radial;
        var semiMajor = (radius + target) * 0.5;
        var speed = Math.Sqrt(request.Parent.Mu * (2 / radius - 1 / semiMajor));
        velocity = Double3Ex.NormalizeOrZero(tangential) * speed;
        dv = velocity - state.VelocityCci;
        // lowered and refusal are preset so that the early return leaves them defined.
        lowered = null; refusal = "NO RETROGRADE BURN TO THAT ENTRY PERIAPSIS.";
        if (!(radius > atmosphere && speed < tangential.Length() && DeorbitPlanner.Finite(dv))) return false;
        lowered = Orbit.CreateFromStateCci(request.Parent, cutoff, state.PositionCci, velocity, request.Source.OrbitLineColor);
        refusal = "";
        return true;
    }

    /// <summary>First time after cutoff, before the next periapsis, at which the lowered orbit descends through the entry radius.</summary>
    internal static double InterfaceTime(Orbit orbit, UniverseTime cutoff, double entry)
    {
        UniverseTime exit;
        // The search needs a bound orbit whose periapsis is below the entry radius and whose
        // cutoff point is above it. The next periapsis, where the radius is at its minimum, then
        // bounds a window that contains a crossing.
        if (orbit.IsBound() && orbit.GetPeriapsisPositionOrb().Length() < entry && orbit.GetStateVectorsAt(cutoff).PositionCci.Length() > entry)
            if (orbit.GetNextPeriapsisTime(cutoff) is { } later) exit = later; else return double.NaN;
        else
            return double.NaN;
        var low = cutoff.Seconds(); var high = exit.Seconds();
        // 48 halvings shrink the window by a factor of 2^48. A 3000 s window ends near 1e-11 s.
        for (var iteration = 0; iteration < 48; iteration++)
        {
            var middle = (low + high) * 0.5;
            var radius = orbit.GetStateVectorsAt(new UniverseTime(middle)).PositionCci.Length();
            // Invariant: low stays above the entry radius, and high stays at or below it.
            if (radius > entry) low = middle; else high = middle;
        }
        // Returning high gives a time at or just inside the entry radius.
        return high;
    }
}

/// <summary>Ignition point of a direct braking burn, or the reason none was found.</summary>
internal sealed record DirectBrakingPlan(double IgnitionTime, double3 Position, double3 Velocity, double Downrange, string Refusal);
