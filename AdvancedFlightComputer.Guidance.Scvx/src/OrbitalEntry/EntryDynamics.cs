/*
 * Converts the reentry state between normalized and dimensional units, evaluates the planar
 * equations of motion with energy as the independent variable, and steps them with fourth-order
 * Runge-Kutta. Every physical quantity comes from EntryModel: the helpers turn a radius and energy
 * into altitude and speed, query the model, and divide by surface gravity or the speed unit.
 * FloorRadius, Violation and EquilibriumGlideRadius search radius at a fixed energy for corridor
 * and glide boundaries, and LeastPeakHeating samples the glide boundary across an energy span. The
 * class holds no mutable state of its own beyond the model reference.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

/// <summary>3-DoF unpowered planar reentry dynamics in non-dimensional form.</summary>
/// <remarks>
/// Normalized units: radius in body radii, speed in sqrt(mu/r0), accelerations in surface gravity.
/// Independent variable is e = 1/r - v^2/2 (increasing through reentry).
/// State x = [r, gamma, s]: radius, flight-path angle, downrange angle.
/// Control u = (L/D)·cos(bank).
/// dr/de     = sin(gamma) / D
/// dgamma/de = (u·D + (v^2 - 1/r)·cos(gamma)/r) / (D·v^2)
/// ds/de     = -cos(gamma) / (r·D)
/// With body rotation, D in the denominators is reduced by the rotational v_dot term and the
/// rotational v·gamma_dot term is added to the numerator of dgamma/de.
/// </remarks>
public sealed class EntryDynamics
{
    /// <summary>
    /// State vector length, and the slots of radius, flight-path angle and downrange angle in the
    /// x, dx and propagated spans.
    /// </summary>
    public const int NX = 3, IR = 0, IG = 1, IS = 2;

    /// <summary>Floor on drag in normalized units, keeping the derivatives finite.</summary>
    public const double DragFloor = 1.0e-5;

    public EntryModel Model { get; }

    public EntryDynamics(EntryModel model) => Model = model;

    /// <summary>Body radius [m]; normalized radius r equals 1 + h / r0.</summary>
    public double R0 => Model.BodyRadius;

    /// <summary>Surface gravity [m/s^2]; drag deceleration equals drag accel / G0.</summary>
    public double G0 => Model.G0;

    /// <summary>Characteristic speed sqrt(mu/r0) [m/s]; normalized speed equals speed / Vs.</summary>
    public double Vs => Model.SpeedUnit;

    /// <summary>
    /// Maps normalized radius back to metres above the surface; r = 1 is zero altitude and r below
    /// 1 gives a negative altitude.
    /// </summary>
    public double Altitude(double r) => (r - 1.0) * R0;

    public static double Speed(double e, double r)
    {
        // Inverts e = 1/r - v^2/2 as v = sqrt(2(1/r - e)); for example r = 1.02 and e = 0.9 give
        // kr = 2(0.98039 - 0.9) = 0.16078 and v ≈ 0.401. A state at or beyond the zero-speed
        // radius 1/e returns 0 rather than NaN.
        var kr = 2.0 * (1.0 / r - e);
        return kr > 0.0 ? Math.Sqrt(kr) : 0.0;
    }

    /// <summary>
    /// Inverse of Speed at the same r: Speed(Energy(r, v), r) gives back v for v ≥ 0, up to
    /// rounding.
    /// </summary>
    public static double Energy(double r, double v) => 1.0 / r - 0.5 * v * v;

    public double Drag(double e, double r)
    {
        var v = Speed(e, r);
        return Model.DragAccel(Altitude(r), v * Vs) / G0;
    }

    /// <summary>
    /// Uses the model's Ld, so the LiftToDragScale is already applied.
    /// </summary>
    public double LiftToDrag(double e, double r)
    {
        var v = Speed(e, r);
        return Model.Ld(Model.Mach(Altitude(r), v * Vs));
    }

    /// <summary>Right-hand side d x / d e for the control u = (L/D)·cos(bank).</summary>
    public void F(double e, ReadOnlySpan<double> x, double u, Span<double> dx)
    {
        var r = x[0];
        var g = x[1];
        // Speed is floored at 1e-4 so the division by v^2 in the gamma equation stays finite when
        // the state sits at the zero-speed radius.
        var v = Math.Max(Speed(e, r), 1.0e-4);
        var v2 = v * v;
        // Above the atmosphere top Rho is zero, so model drag is zero and this floor alone sets D
        // there.
        var d = Math.Max(Drag(e, r), DragFloor);
        var cg = Math.Cos(g);
        // Both rotation terms come back zero when the model's Omega is zero, which reduces the
        // equations to the nonrotating form.
        Model.RotationTerms(r, v, g, out var rot, out var rotGamma);

        // Drag net of the rotational term, floored to avoid dividing by zero.
        var dEff = Math.Max(d - rot, DragFloor);
        dx[IR] = Math.Sin(g) / dEff;
        // The lift term uses the raw drag d; only the denominator carries the rotation-reduced
        // dEff.
        dx[IG] = (u * d + (v2 - 1.0 / r) * cg / r + rotGamma) / (dEff * v2);
        dx[IS] = -cg / (r * dEff);
    }

    /// <summary>Classical RK4 over [e0, e1] in subSteps steps with a linearly interpolated control.</summary>
    /// <remarks>
    /// After each sub-step the radius is clamped just below 1/e, where the speed would vanish.
    /// </remarks>
    public void Propagate(double e0, double e1, ReadOnlySpan<double> x0, double u0, double u1, int subSteps, Span<double> x1)
    {
        // The work copy lets x0 and x1 refer to the same storage, because x1 is written only after
        // every sub-step is done.
        Span<double> x = stackalloc double[NX];
        Span<double> k1 = stackalloc double[NX], k2 = stackalloc double[NX], k3 = stackalloc double[NX], k4 = stackalloc double[NX];
        Span<double> tmp = stackalloc double[NX];
        x0.CopyTo(x);
        // A negative h integrates backward in energy; with subSteps of zero or less the loop is
        // skipped and x1 receives x0 unchanged.
        var h = (e1 - e0) / subSteps;
        for (var i = 0; i < subSteps; i++)
        {
            var ea = e0 + i * h;
            // The control is linear in e over the whole interval, so each sub-step samples it at
            // its start, midpoint and end; for subSteps = 4 and i = 1 the weights are 0.25, 0.375
            // and 0.5.
            var w0 = (double)i / subSteps;
            var wm = (i + 0.5) / subSteps;
            var w1 = (i + 1.0) / subSteps;
            var ua = u0 + (u1 - u0) * w0;
            var um = u0 + (u1 - u0) * wm;
            var ub = u0 + (u1 - u0) * w1;
            // k2 and k3 share the midpoint control um, as both are evaluated at the half step.
            F(ea, x, ua, k1);
            for (var j = 0; j < NX; j++) tmp[j] = x[j] + 0.5 * h * k1[j];
            F(ea + 0.5 * h, tmp, um, k2);
            for (var j = 0; j < NX; j++) tmp[j] = x[j] + 0.5 * h * k2[j];
            F(ea + 0.5 * h, tmp, um, k3);
            for (var j = 0; j < NX; j++) tmp[j] = x[j] + h * k3[j];
            F(ea + h, tmp, ub, k4);
            for (var j = 0; j < NX; j++) x[j] += h / 6.0 * (k1[j] + 2.0 * k2[j] + 2.0 * k3[j] + k4[j]);
            // The clamp uses the sub-step's end energy, floored at 1e-9 so e near zero cannot
            // divide by zero; e = 0.9 gives rMax ≈ 1.1111100, pulling an overshoot back to where
            // Speed stays positive.
            var rMax = 1.0 / Math.Max(ea + h, 1.0e-9) * (1.0 - 1.0e-6);
            if (x[IR] > rMax) x[IR] = rMax;
        }
        x.CopyTo(x1);
    }

    /// <summary>Lowest radius at energy e, above the altitude floor, at which no corridor limit is exceeded.</summary>
    public double FloorRadius(double e, EntryConfig cfg)
    {
        // The search interval runs from the altitude floor up to the lower of the atmosphere top
        // and the zero-speed radius 1/e, shrunk by one part in a million.
        var rFloor = 1.0 + cfg.AltitudeFloor / R0;
        var rTop = 1.0 + Model.AtmosphereTop / R0;
        var rAtmo = e > 1.0e-9 ? Math.Min(rTop, 1.0 / e * (1.0 - 1.0e-6)) : rTop;
        // An empty interval, or a floor that already meets every limit, returns the floor; if even
        // the highest radius violates, the highest radius is returned.
        if (rAtmo <= rFloor) return rFloor;
        if (Violation(e, rFloor, cfg) < 1.0) return rFloor;
        if (Violation(e, rAtmo, cfg) >= 1.0) return rAtmo;
        // A coarse scan steps down from the top in 64 equal steps to find the first violating
        // radius, with safe holding the last passing radius above it.
        var safe = rAtmo;
        var bad = rAtmo;
        for (var i = 1; i <= 64; i++)
        {
            // For a floor of 1.01 and a top of 1.02, i = 1 gives rp = 1.02 - 0.01/64 = 1.01984375.
            var rp = rAtmo - (rAtmo - rFloor) * i / 64;
            if (Violation(e, rp, cfg) >= 1.0) { bad = rp; break; }
            safe = rp;
            bad = rp;
        }
        // Bisection assumes one crossing between safe and bad; it returns the passing side, so any
        // band that passes again below the first violation is not reached.
        for (var k = 0; k < 40; k++)
        {
            var mid = 0.5 * (bad + safe);
            if (Violation(e, mid, cfg) >= 1.0) bad = mid; else safe = mid;
        }
        return safe;
    }

    /// <summary>Worst corridor usage at (e, r): max of heating rate, dynamic pressure and load factor over their limits — &gt; 1 means exceeded.</summary>
    public double Violation(double e, double r, EntryConfig cfg)
    {
        var altitude = Altitude(r);
        var speed = Speed(e, r) * Vs;
        var worst = 0.0;
        // A limit of zero or less turns that check off, and with all three off the result is 0 so
        // every radius passes; heating at 80% and pressure at 120% of their limits return 1.2.
        if (cfg.HeatingRateMax > 0.0)
            worst = Math.Max(worst, Model.HeatingRate(altitude, speed) / cfg.HeatingRateMax);
        if (cfg.DynamicPressureMax > 0.0)
            worst = Math.Max(worst, Model.DynamicPressure(altitude, speed) / cfg.DynamicPressureMax);
        if (cfg.LoadFactorMax > 0.0)
            worst = Math.Max(worst, Model.LoadFactor(altitude, speed) / cfg.LoadFactorMax);
        return worst;
    }

    /// <summary>Equilibrium-glide radius for a given constant cos(bank): Lift·cos(bank) balances weight+centrifugal.</summary>
    /// <remarks>
    /// Solves Ld·cos(bank)·D = 1/r·(1/r − v²) − rotational term for r in [floor, atmosphere limit] by bisection,
    /// evaluated for horizontal flight (gamma = 0). If the lift suffices even at the atmosphere limit, returns that
    /// radius; if it falls short even at the floor, returns the floor radius.
    /// </remarks>
    public double EquilibriumGlideRadius(double e, double cosBank, EntryConfig cfg)
    {
        // Balance is lift times cos(bank) minus the net of gravity, centrifugal and rotation
        // terms, evaluated for horizontal flight.
        double Balance(double r)
        {
            var v = Speed(e, r);
            // Only the v·gamma_dot output is used, because it is the term that adds to the
            // vertical balance.
            Model.RotationTerms(r, v, 0.0, out _, out var rot);
            var centrifugal = 1.0 / r * (1.0 / r - v * v) - rot;
            return LiftToDrag(e, r) * cosBank * Drag(e, r) - centrifugal;
        }
        var rFloor = 1.0 + cfg.AltitudeFloor / R0;
        var rTop = 1.0 + Model.AtmosphereTop / R0;
        // The upper end lies just inside the air, where the drag (and so the range it allows) is
        // not zero yet.
        var rInner = (e > 1.0e-9 ? Math.Min(rTop, 1.0 / e) : rTop) * (1.0 - 1.0e-6);
        if (rInner <= rFloor) return rFloor;
        // Past these two checks Balance is negative at rInner and positive at rFloor, so the
        // bisection below has a sign change to close on.
        if (Balance(rInner) >= 0.0) return rInner;
        if (Balance(rFloor) <= 0.0) return rFloor;
        var lo = rFloor;
        var hi = rInner;
        for (var it = 0; it < 50; it++)
        {
            var mid = 0.5 * (lo + hi);
            // A positive midpoint means the root lies higher, so lo moves up; 50 halvings shrink
            // the bracket by a factor of about 1e15.
            if (Balance(mid) > 0.0) lo = mid; else hi = mid;
        }
        return 0.5 * (lo + hi);
    }

    /// <summary>Peak heating rate [W/m^2] along the equilibrium glide at the least bank (BankMinDeg), and the speed [m/s] at that peak.</summary>
    public (double PeakRate, double VAtPeak) LeastPeakHeating(double e0, double ef, EntryConfig cfg)
    {
        // The cosine of the least bank is the largest vertical share of lift that the
        // configuration allows.
        var cosBank = Math.Cos(cfg.BankMinDeg * Math.PI / 180.0);
        var rTop = 1.0 + Model.AtmosphereTop / R0;
        // For normalized mu = 1, 0.5/rTop is the energy of a circular orbit at the atmosphere top,
        // so sampling never starts faster than circular speed there.
        e0 = Math.Max(e0, 0.5 / rTop);
        var peak = 0.0;
        var vAtPeak = 0.0;
        // Written as a negated comparison, so a NaN endpoint also returns zeros.
        if (!(ef > e0)) return (peak, vAtPeak);
        const int samples = 400;
        // 401 samples include both ends; because peak starts at zero, a run with no positive rate
        // returns (0, 0).
        for (var i = 0; i <= samples; i++)
        {
            var e = e0 + (ef - e0) * i / samples;
            var r = EquilibriumGlideRadius(e, cosBank, cfg);
            var v = Speed(e, r) * Vs;
            var q = Model.HeatingRate(Altitude(r), v);
            if (q > peak) { peak = q; vAtPeak = v; }
        }
        return (peak, vAtPeak);
    }

    /// <summary>Heating-to-energy-loss proxy 1 / (Cd·sqrt(rho)) at (e, r).</summary>
    public double HeatPerEnergy(double e, double r)
    {
        var altitude = Altitude(r);
        // Density is floored at 1e-12 so the square root and the reciprocal stay finite above the
        // atmosphere top, where Rho returns zero.
        var rho = Math.Max(Model.Rho(altitude), 1.0e-12);
        // The drag coefficient at the state's Mach number is floored at 1e-6 for the same reason.
        var cd = Math.Max(Model.DragCoefficient(Model.Mach(altitude, Speed(e, r) * Vs)), 1.0e-6);
        return 1.0 / (cd * Math.Sqrt(rho));
    }
}
