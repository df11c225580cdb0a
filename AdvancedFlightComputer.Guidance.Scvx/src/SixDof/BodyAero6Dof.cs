/*
 * Computes aerodynamic force and torque with forward-mode Dual values, so every output carries
 * both a value and a D part. Wrench is the entry point. It rotates the velocity into body and then
 * table axes and splits the flow direction among engine, band, belly and sphere table sets with
 * smooth weights. AddCoefficients then sums each set's base table and per-fin increments from
 * FinCoefficients. The summed coefficients are scaled by dynamic pressure and a low-speed fade,
 * and the moments are adjusted for centre-of-mass shift, damping, limiting and bias.
 */
using System;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// Body aerodynamics for the six-degree-of-freedom simulation.
/// Engine, band, belly and sphere tables are blended by flow direction, and each
/// set adds its signed fin increments. The force coefficients are scaled by
/// dynamic pressure and reference area; the moment coefficients are also scaled by reference length.
/// </summary>
public sealed class BodyAero6Dof
{
    /// <summary>
    /// Degrees-to-radians factor used for the blend-window limits and the tilt defaults.
    /// </summary>
    private const double Deg = Math.PI / 180d;

    public required AtmosphereModel Atmosphere { get; init; }

    public required BodyAeroTable Force { get; init; }

    /// <summary>
    /// Optional; when null, or when ReferenceLength is not positive, the engine set adds no base
    /// moment coefficients.
    /// </summary>
    public BodyAeroTable? Moment { get; init; }

    public BodyAeroTable? SphereForce { get; init; }

    public BodyAeroTable? SphereMoment { get; init; }

    public BodyAeroTable? BellyForce { get; init; }

    public BodyAeroTable? BellyMoment { get; init; }

    public BodyAeroTable? BandForce { get; init; }

    public BodyAeroTable? BandMoment { get; init; }

    /// <summary>
    /// Constant moment bias per pascal of dynamic pressure, scaled by the speed fade
    /// and added to the resulting torque.
    /// </summary>
    public double MomentBiasXPerPa { get; set; }

    public double MomentBiasYPerPa { get; set; }

    public double MomentBiasZPerPa { get; set; }

    /// <summary>
    /// MemberwiseClone shares reference-type members such as ModelToTable, Fins and the tables with
    /// the original, so only the settable bias and limiter values can diverge safely.
    /// </summary>
    public BodyAero6Dof ShallowClone() => (BodyAero6Dof)MemberwiseClone();

    public required double ReferenceArea { get; init; }

    /// <summary>
    /// A value of zero or less drops all coefficient moments in Wrench, leaving only
    /// centre-of-mass, damping and bias torque.
    /// </summary>
    public double ReferenceLength { get; init; }

    /// <summary>
    /// Offset of the centre of mass from the table reference point, in table axes.
    /// </summary>
    public double ComShiftX { get; init; }

    public double ComShiftY { get; init; }

    public double ComShiftZ { get; init; }

    /// <summary>
    /// Coefficient increments of one fin at the given deflection, interpolated across its deflection knots.
    /// </summary>
    public static void FinCoefficients(
        FinTable fin,
        bool moment,
        Dual deg,
        Dual mach,
        Dual alpha,
        Dual beta,
        out Dual c0,
        out Dual c1,
        out Dual c2,
        FinSet set = FinSet.Engine)
    {
        // All three outputs stay zero whenever the early return below is taken.
        c0 = c1 = c2 = default;
        double[] deflection = fin.DeflectionDeg;
        // Any set value other than Belly, Band or Sphere uses the engine Force/Moment arrays. The
        // per-set arrays default to empty, so a fin without data for a set fails the length check
        // and contributes nothing.
        var tables = set switch
        {
            FinSet.Belly => moment ? fin.BellyMoment : fin.BellyForce,
            FinSet.Band => moment ? fin.BandMoment : fin.BandForce,
            FinSet.Sphere => moment ? fin.SphereMoment : fin.SphereForce,
            _ => moment ? fin.Moment : fin.Force,
        };
        int n = deflection.Length;
        // A deflection that is exactly zero with zero D part is treated as no increment, so a
        // zero-deflection table is never read.
        if (n < 2 || tables.Length != n || deg.V == 0.0 && deg.D == 0.0)
            return;

        double clamped = Math.Clamp(deg.V, deflection[0], deflection[n - 1]);
        int lower = 0;
        // Finds the segment holding the clamped value, capped at n-2. Example: knots [-10,0,10]
        // and 5 deg give lower=1, then share=(5-0)/10=0.5.
        while (lower + 2 < n && clamped > deflection[lower + 1])
            lower++;
        int knot = -1;
        // An exact hit on an interior knot is handled separately, because the one-sided slope
        // would jump there.
        for (int i = 1; i + 1 < n; i++)
            if (Math.Abs(clamped - deflection[i]) <= 1e-9)
                knot = i;
        // Mach is clamped to the first table's range for every table, and clamping drops its D
        // part.
        Dual m = Clamp(mach, tables[0].MachMin, tables[0].MachMax);
        if (knot >= 0)
        {
            tables[knot - 1].Coefficients(m, alpha, beta, out Dual b0, out Dual b1, out Dual b2);
            tables[knot].Coefficients(m, alpha, beta, out Dual a0, out Dual a1, out Dual a2);
            tables[knot + 1].Coefficients(m, alpha, beta, out Dual u0, out Dual u1, out Dual u2);
            double left = deflection[knot] - deflection[knot - 1];
            double right = deflection[knot + 1] - deflection[knot];
            Dual d = deg - deflection[knot];
            // At the knot d is near zero, so the value equals the knot table while the slope is
            // the mean of the left and right segment slopes.
            c0 = a0 + d * 0.5 * ((a0 - b0) / left + (u0 - a0) / right);
            c1 = a1 + d * 0.5 * ((a1 - b1) / left + (u1 - a1) / right);
            c2 = a2 + d * 0.5 * ((a2 - b2) / left + (u2 - a2) / right);
            return;
        }
        tables[lower].Coefficients(m, alpha, beta, out Dual l0, out Dual l1, out Dual l2);
        tables[lower + 1].Coefficients(m, alpha, beta, out Dual h0, out Dual h1, out Dual h2);
        double invWidth = 1.0 / (deflection[lower + 1] - deflection[lower]);
        // Outside the knot range share is held at 0 or 1. Within 1e-6 of an end the end segment's
        // slope is kept in D; farther out D is zero.
        Dual share = deg.V <= deflection[0] ? deg.V >= deflection[0] - 1e-6 ? new Dual(0.0, deg.D * invWidth) : new Dual(0.0, 0.0)
                   : deg.V >= deflection[n - 1] ? deg.V <= deflection[n - 1] + 1e-6 ? new Dual(1.0, deg.D * invWidth) : new Dual(1.0, 0.0)
                   : (deg - deflection[lower]) * invWidth;
        c0 = l0 + share * (h0 - l0);
        c1 = l1 + share * (h1 - l1);
        c2 = l2 + share * (h2 - l2);
    }

    /// <summary>Rotational damping about the table axes, scaled by half the density, the airspeed and the blend weight.</summary>
    public double RotDampX { get; init; }

    public double RotDampY { get; init; }

    public double RotDampZ { get; init; }

    /// <summary>
    /// Flat moment divisor 1 + k*q in per-pascal units.
    /// Zero disables it.
    /// </summary>
    public double MomentLimiterPerPa { get; set; }

    /// <summary>
    /// Moment divisor terms 1 + q*(stiffness + damping/V); when either is positive
    /// they replace the flat divisor.
    /// </summary>
    public double MomentLimiterStiffnessPerPa { get; set; }

    public double MomentLimiterDampingPerPaMs { get; set; }

    public static void ComputeMomentLimiterTerms(
        double invInertiaNorm,
        double dtS,
        double stiffnessBound,
        double dampingBound,
        out double stiffPerPa,
        out double dampPerPaMs)
    {
        // Example: invInertiaNorm 0.01, dtS 0.1 and stiffnessBound 2 give 0.5*0.01*0.01*2 = 1e-4;
        // dampingBound 3 gives 0.01*0.1*3 = 3e-3.
        stiffPerPa = 0.5 * invInertiaNorm * dtS * dtS * stiffnessBound;
        dampPerPaMs = invInertiaNorm * dtS * dampingBound;
    }

    public static double EvaluateMomentLimiterDivisor(
        double qPa,
        double speedMs,
        double stiffPerPa,
        double dampPerPaMs) =>
        speedMs > 1.0 && qPa > 0.0
            ? 1.0 + qPa * (stiffPerPa + dampPerPaMs / speedMs)
            : 1.0;

    public void Wrench(Dual altitude, Dual vx, Dual vy, Dual vz,
        Dual r00, Dual r01, Dual r02, Dual r10, Dual r11, Dual r12, Dual r20, Dual r21, Dual r22,
        out Dual fx, out Dual fy, out Dual fz, out Dual tx, out Dual ty, out Dual tz, out Dual weight,
        ReadOnlySpan<Dual> finDeg = default, Dual wx = default, Dual wy = default, Dual wz = default)
    {
        // Every output is zero on each early return, including weight.
        weight = tz = ty = tx = fz = fy = fx = default;
        Dual v2 = vx * vx + vy * vy + vz * vz;
        // Written negated so that a NaN speed also returns zero.
        if (!(v2.V > FadeSpeedLowMs * FadeSpeedLowMs))
            return;
        Dual v = Dual.Sqrt(v2);
        // Multiplies by the transpose of r; the force is taken back to the outer frame with r
        // itself below.
        Dual bx = r00 * vx + r10 * vy + r20 * vz;
        Dual by = r01 * vx + r11 * vy + r21 * vz;
        Dual bz = r02 * vx + r12 * vy + r22 * vz;
        double[] m = ModelToTable;
        // u is the unit flow direction in table axes. The division is safe because v exceeds
        // FadeSpeedLowMs here, provided that value is not negative.
        Dual ux = (m[0] * bx + m[1] * by + m[2] * bz) / v;
        Dual uy = (m[3] * bx + m[4] * by + m[5] * bz) / v;
        Dual uz = (m[6] * bx + m[7] * by + m[8] * bz) / v;
        // Cosine of the angle between the flow and the table -x axis.
        Dual drag = -ux;
        double cosEnd = Math.Cos(FadeTiltEndRad);
        double cosStart = Math.Cos(FadeTiltStartRad);
        bool hasSphere = SphereForce is not null;
        // w0 is 1 up to FadeTiltStartRad, smoothly 0 by FadeTiltEndRad; the remainder w1 is passed
        // on in turn to band, belly and sphere.
        Dual w0 = drag.V > cosEnd ? SmoothStep((drag - cosEnd) / (cosStart - cosEnd)) : new Dual(0.0, 0.0);
        Dual w1 = 1.0 - w0;
        Dual belly = default, band = default, sa = default, sb = default, alphaVb = default, betaVb = default;
        if (BandForce is not null && w1.V > 0.0)
        {
            var frame = BandForce.Frame;
            BodyAeroTable.SphereAngles(frame, ux, uy, uz, out sa, out sb);
            var wb = BandWeight(sa, sb);
            // Band takes its share of what the engine left, and belly then sees only the rest.
            band = w1 * wb;
            w1 *= 1.0 - wb;
        }
        if (BellyForce is not null && w1.V > 0.0)
        {
            var frame = BellyForce.Frame;
            if (BellyAngles(frame, ux, uy, uz, out alphaVb, out betaVb))
            {
                Dual wv = BellyWeight(alphaVb, betaVb);
                belly = w1 * wv;
                w1 *= 1.0 - wv;
            }
        }
        // Without sphere tables the leftover weight is dropped, so the set weights can sum to less
        // than 1.
        Dual w2 = hasSphere ? w1 : new Dual(0.0, 0.0);
        if (w0.V <= 0.0 && belly.V <= 0.0 && band.V <= 0.0 && !hasSphere)
            return;
        // Example with the 5 and 15 m/s defaults: 10 m/s gives s=0.5 and fade 0.5.
        Dual fade = SmoothStep((v - FadeSpeedLowMs) / (FadeSpeedHighMs - FadeSpeedLowMs));
        weight = (w0 + band + belly + w2) * fade;
        Dual mach = Atmosphere.Mach(v, altitude);
        Dual scale = 0.5 * Atmosphere.Density(altitude) * v2 * ReferenceArea * fade;
        Dual cx = default, cy = default, cz = default, cl = default, cm = default, cn = default;
        // Fins or deflections beyond the shorter of the two sequences are ignored.
        int fins = Math.Min(Fins.Length, finDeg.Length);
        if (w0.V > 0.0)
        {
            // Engine tables use angles measured from -x toward z and toward y.
            Dual a0 = Dual.Atan2(uz, -ux);
            Dual b0 = Dual.Atan2(uy, -ux);
            AddCoefficients(Force, Moment, FinSet.Engine, w0, mach, a0, b0, fins, finDeg,
                ref cx, ref cy, ref cz, ref cl, ref cm, ref cn);
        }
        if (band.V > 0.0)
        {
            AddCoefficients(BandForce!, BandMoment, FinSet.Band, band, mach, sa, sb, fins, finDeg,
                ref cx, ref cy, ref cz, ref cl, ref cm, ref cn);
        }
        if (belly.V > 0.0)
        {
            AddCoefficients(BellyForce!, BellyMoment, FinSet.Belly, belly, mach, alphaVb, betaVb, fins, finDeg,
                ref cx, ref cy, ref cz, ref cl, ref cm, ref cn);
        }
        if (w2.V > 0.0)
        {
            var frame = SphereForce!.Frame;
            BodyAeroTable.SphereAngles(frame, ux, uy, uz, out Dual sa2, out Dual sb2);
            AddCoefficients(SphereForce!, SphereMoment, FinSet.Sphere, w2, mach, sa2, sb2, fins, finDeg,
                ref cx, ref cy, ref cz, ref cl, ref cm, ref cn);
        }
        Dual fvx = scale * cx, fvy = scale * cy, fvz = scale * cz;
        // Multiplies by the transpose of ModelToTable to go from table axes back to body axes.
        Dual fbx = m[0] * fvx + m[3] * fvy + m[6] * fvz;
        Dual fby = m[1] * fvx + m[4] * fvy + m[7] * fvz;
        Dual fbz = m[2] * fvx + m[5] * fvy + m[8] * fvz;
        fx = r00 * fbx + r01 * fby + r02 * fbz;
        fy = r10 * fbx + r11 * fby + r12 * fbz;
        fz = r20 * fbx + r21 * fby + r22 * fbz;
        // Cross product of the table-axis force with the ComShift offset, giving the moment about
        // the shifted centre of mass.
        Dual mvx = ComShiftZ * fvy - ComShiftY * fvz;
        Dual mvy = ComShiftX * fvz - ComShiftZ * fvx;
        Dual mvz = ComShiftY * fvx - ComShiftX * fvy;
        if (ReferenceLength > 0.0)
        {
            Dual length = scale * ReferenceLength;
            mvx += length * cl;
            mvy += length * cm;
            mvz += length * cn;
        }
        if (RotDampX > 0.0 || RotDampY > 0.0 || RotDampZ > 0.0)
        {
            Dual pb = m[0] * wx + m[1] * wy + m[2] * wz;
            Dual qb = m[3] * wx + m[4] * wy + m[5] * wz;
            Dual rb = m[6] * wx + m[7] * wy + m[8] * wz;
            // Uses airspeed, not its square, and includes the blend weight and fade; the rates wx,
            // wy, wz are in body axes.
            Dual k = 0.5 * Atmosphere.Density(altitude) * v * weight;
            mvx -= k * RotDampX * pb;
            mvy -= k * RotDampY * qb;
            mvz -= k * RotDampZ * rb;
        }
        // The stiffness/damping form takes precedence; the flat MomentLimiterPerPa applies only
        // when both of its terms are zero or less.
        if (MomentLimiterStiffnessPerPa > 0.0 || MomentLimiterDampingPerPaMs > 0.0)
        {
            // Denominator = 1 + q*(a + b/V).
            Dual q = 0.5 * Atmosphere.Density(altitude) * v2;
            Dual divisor = 1.0 + q * (MomentLimiterStiffnessPerPa + MomentLimiterDampingPerPaMs / v);
            mvx /= divisor;
            mvy /= divisor;
            mvz /= divisor;
        }
        else if (MomentLimiterPerPa > 0.0)
        {
            Dual divisor = 1.0 + MomentLimiterPerPa * (0.5 * Atmosphere.Density(altitude) * v2);
            mvx /= divisor;
            mvy /= divisor;
            mvz /= divisor;
        }
        // Torque is returned in body axes and, unlike the force, is not rotated by r.
        tx = m[0] * mvx + m[3] * mvy + m[6] * mvz;
        ty = m[1] * mvx + m[4] * mvy + m[7] * mvz;
        tz = m[2] * mvx + m[5] * mvy + m[8] * mvz;
        if (MomentBiasXPerPa != 0.0 || MomentBiasYPerPa != 0.0 || MomentBiasZPerPa != 0.0)
        {
            // The bias is added after the limiter, so it is never divided down.
            Dual k = 0.5 * Atmosphere.Density(altitude) * v2 * fade;
            tx += MomentBiasXPerPa * k;
            ty += MomentBiasYPerPa * k;
            tz += MomentBiasZPerPa * k;
        }
    }

    /// <summary>Flow angles in the belly frame; false when the flow has no positive component along its L axis.</summary>
    private static bool BellyAngles(in BodyAeroFrame f, Dual ux, Dual uy, Dual uz,
        out Dual alpha, out Dual beta)
    {
        Dual chi = ux * f.LX + uy * f.LY + uz * f.LZ;
        alpha = beta = default;
        // Negated test so a NaN component also gives false; near-zero chi would make the angles
        // unstable.
        if (!(chi.V > 1e-6)) return false;
        alpha = Dual.Atan2(ux * f.AX + uy * f.AY + uz * f.AZ, chi);
        beta = Dual.Atan2(ux * f.BX + uy * f.BY + uz * f.BZ, chi);
        return true;
    }

    /// <summary>Belly blend weight: alpha -20..80 deg and |beta| below 45 deg, with smoothed edges.</summary>
    private static Dual BellyWeight(Dual alpha, Dual beta)
    {
        Dual b = beta.V < 0 ? -beta : beta;
        double low = 20.0 * Deg, band = 8.0 * Deg, splitHigh = 80.0 * Deg, edge = 10.0 * Deg, sideHigh = 45.0 * Deg;
        // Example: alpha -16 deg gives (-16+20)/8 = 0.5 in the first factor, so that factor is
        // 0.5. The factors fade in over -20..-12 deg alpha, out over 70..80 deg alpha and over
        // 35..45 deg |beta|.
        return SmoothStep((alpha + low) / band) * SmoothStep((splitHigh - alpha) / edge) * SmoothStep((sideHigh - b) / edge);
    }

    /// <summary>Band blend weight: lambda -15..100 deg and |mu| below 45 deg, with smoothed edges.</summary>
    private static Dual BandWeight(Dual lambda, Dual mu)
    {
        Dual m = mu.V < 0 ? -mu : mu;
        double low = 15.0 * Deg, high = 100.0 * Deg, band = 10.0 * Deg, highBand = 15.0 * Deg, flank = 45.0 * Deg;
        // Fades in over -15..-5 deg lambda, out over 85..100 deg lambda and over 35..45 deg |mu|.
        return SmoothStep((lambda + low) / band) * SmoothStep((high - lambda) / highBand) * SmoothStep((flank - m) / band);
    }

    private void AddCoefficients(BodyAeroTable force, BodyAeroTable? moment, FinSet set, Dual share, Dual mach,
        Dual a, Dual b, int fins, ReadOnlySpan<Dual> finDeg,
        ref Dual cx, ref Dual cy, ref Dual cz, ref Dual cl, ref Dual cm, ref Dual cn)
    {
        // Base tables get a clamped Mach, while fins receive the raw Mach and clamp it themselves.
        force.Coefficients(Clamp(mach, force.MachMin, force.MachMax), a, b,
            out Dual fxC, out Dual fyC, out Dual fzC);
        Dual mxC = default, myC = default, mzC = default;
        for (int i = 0; i < fins; i++)
        {
            FinCoefficients(Fins[i], false, finDeg[i], mach, a, b, out Dual f0, out Dual f1, out Dual f2, set);
            fxC += f0; fyC += f1; fzC += f2;
            // Fin moment increments are summed even without a base moment table, but Wrench uses
            // them only when ReferenceLength is positive.
            FinCoefficients(Fins[i], true, finDeg[i], mach, a, b, out Dual l0, out Dual l1, out Dual l2, set);
            mxC += l0; myC += l1; mzC += l2;
        }
        Dual cmX = default, cmY = default, cmZ = default;
        if (moment is not null && ReferenceLength > 0.0)
        {
            moment.Coefficients(Clamp(mach, moment.MachMin, moment.MachMax), a, b,
                out cmX, out cmY, out cmZ);
            mxC += cmX; myC += cmY; mzC += cmZ;
        }
        cx += share * fxC;
        cy += share * fyC;
        cz += share * fzC;
        cl += share * mxC;
        cm += share * myC;
        cn += share * mzC;
    }

    /// <summary>Cubic smooth-step 3s^2 - 2s^3, held at 0 below the interval and at 1 above it.</summary>
    private static Dual SmoothStep(Dual s)
    {
        // NaN input falls to 0, and the clamped ends carry no D part.
        if (!(s.V > 0.0)) return new Dual(0.0, 0.0);
        if (!(s.V < 1.0)) return new Dual(1.0, 0.0);
        return s * s * (3.0 - 2.0 * s);
    }

    private static Dual Clamp(Dual v, double lo, double hi) =>
        v.V < lo ? new Dual(lo, 0.0) : v.V > hi ? new Dual(hi, 0.0) : v;

    /// <summary>Body-axis to table-axis matrix, row-major.</summary>
    public double[] ModelToTable { get; init; } = [1, 0, 0, 0, 1, 0, 0, 0, 1];

    public FinTable[] Fins { get; init; } = [];
    
    /// <summary>Airspeed below which the aerodynamics are off; default 5 m/s.</summary>
    public double FadeSpeedLowMs { get; init; } = 5.0;

    /// <summary>Airspeed at which the aerodynamic fade-in completes; default 15 m/s.</summary>
    public double FadeSpeedHighMs { get; init; } = 15.0;
    
    /// <summary>Flow angle from the table's -x axis inside which only the engine tables apply; default 20 deg.</summary>
    public double FadeTiltStartRad { get; init; } = 20.0 * Deg;

    /// <summary>Flow angle from the table's -x axis beyond which the engine tables no longer apply; default 28 deg.</summary>
    public double FadeTiltEndRad { get; init; } = 28.0 * Deg;

    /// <summary>
    /// Selects which of a fin's table arrays FinCoefficients reads, matching the blend set being
    /// summed.
    /// </summary>
    public enum FinSet
    {
        Engine,
        Belly,
        Band,
        Sphere,
    }

    public sealed class FinTable
    {
        /// <summary>
        /// Knots in ascending order, one Force and one Moment table per knot; a length mismatch
        /// disables the fin for that set.
        /// </summary>
        public required double[] DeflectionDeg { get; init; }

        public required BodyAeroTable[] Force { get; init; }

        public required BodyAeroTable[] Moment { get; init; }

        public double MinDeg { get; init; }

        public double MaxDeg { get; init; }

        public double RateDegS { get; init; }

        public BodyAeroTable[] SphereForce { get; init; } = [];

        public BodyAeroTable[] SphereMoment { get; init; } = [];

        public BodyAeroTable[] BellyForce { get; init; } = [];

        public BodyAeroTable[] BellyMoment { get; init; } = [];

        public BodyAeroTable[] BandForce { get; init; } = [];

        public BodyAeroTable[] BandMoment { get; init; } = [];
    }
}
