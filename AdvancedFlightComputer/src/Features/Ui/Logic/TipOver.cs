/*
 * Models a landed craft as a body pivoting on the rim of a circular footprint and compares two
 * energies. One is the potential barrier to lift the centre of mass over the rim; the other is the
 * rotational energy that a touchdown's side speed and roll rate carry about that rim. Share
 * divides impact by barrier, and LimitGain turns the same quantities into a largest rim angular
 * momentum for a given share. Inputs are SI units with angles in radians. Degenerate inputs give
 * 0, infinity or NaN instead of an exception.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Bottom-heavy craft read as a cylinder on its bottom footprint tip over the rim: the energy
/// barrier E = m·g·sqrt(R²+h²)·(1 − cos(atan(R/h) − theta)) is zero at the balance tilt and
/// shrinks with the COM height, while a sideways velocity or a roll rate at touchdown brings
/// an impact energy about the rim. Vehicle-agnostic: the limits follow the measured mass,
/// inertia and footprint circle. Pure math.
/// </summary>
public static class TipOver
{
    /// <summary>Default fraction of the barrier an impact may use.</summary>
    public const double AcceptShare = 0.8;

    /// <summary>
    /// Where a footprint CIRCLE of radius R over COM height h is on its edge - atan(R/h),
    /// which passes 45° at h == R. CONTRACT: a circular footprint only. An inscribed 3- or
    /// 4-point footprint tips one notch less than its circle.
    /// </summary>
    public static double BalanceTiltRad(double radiusM, double heightM)
    {
        // Radius is clamped at zero and height at 1e-6, so a zero height gives a tilt near π/2
        // rather than a division edge case. Example: R = 2 m, h = 2 m gives π/4; R = 1 m, h = 4 m
        // gives about 0.245 rad.
        return Math.Atan2(
            Math.Max(radiusM, 0.0),
            Math.Max(heightM, 1e-6));
    }

    /// <summary>
    /// Energy barrier to go over the rim from <paramref name="tiltRad"/> - zero at or past the
    /// balance tilt.
    /// </summary>
    public static double BarrierJ(double massKg, double radiusM, double heightM, double gravity, double tiltRad)
    {
        // Distance from the rim to the centre of mass, which is the radius of the arc the COM
        // swings through.
        double pendulum = Math.Sqrt((radiusM * radiusM) + (heightM * heightM));
        // The sign of the tilt is ignored, so leaning either way uses up the same slack.
        double slack = BalanceTiltRad(radiusM, heightM) - Math.Abs(tiltRad);
        // !(slack > 0) also maps NaN to 0. Example: m = 1000 kg, g = 9.81, R = h = 2 m, tilt 0
        // gives 9810 · 2.828 · (1 − cos 0.785), about 8127 J.
        return !(slack > 0.0) ? 0.0 : massKg * gravity * pendulum * (1.0 - Math.Cos(slack));
    }

    /// <summary>
    /// Rotational energy about the rim right after touchdown: the angular momentum of the
    /// sideways velocity at COM height plus the roll rate, over the rim inertia
    /// I + m·(R²+h²).
    /// </summary>
    public static double ImpactJ(double massKg, double inertiaKgM2, double radiusM, double heightM, double sideMs, double rateRadS)
    {
        // Side momentum acts on the COM height as lever arm, and the spin term is added. Absolute
        // values make both terms add rather than cancel.
        double momentum = (massKg * Math.Abs(sideMs) * heightM) + (inertiaKgM2 * Math.Abs(rateRadS));
        // Parallel-axis shift of the inertia to the rim.
        double rimInertia = inertiaKgM2 + (massKg * ((radiusM * radiusM) + (heightM * heightM)));
        if (!(rimInertia > 0.0))
        {
            // A zero, negative or NaN rim inertia reports no impact energy.
            return 0.0;
        }

        // Example: m = 1000 kg, I = 4000 kg·m², R = h = 2 m, side 0.5 m/s, no roll gives L = 1000
        // and rim inertia 12000, so E = 1e6 / 24000, about 41.7 J.
        return momentum * momentum / (2.0 * rimInertia);
    }

    /// <summary>Share of the barrier the impact uses - infinite when no barrier is left.</summary>
    public static double Share(
        double massKg,
        double inertiaKgM2,
        double radiusM,
        double heightM,
        double gravity,
        double sideMs,
        double rateRadS,
        double tiltRad)
    {
        double barrier = BarrierJ(massKg, radiusM, heightM, gravity, tiltRad);
        double impact = ImpactJ(massKg, inertiaKgM2, radiusM, heightM, sideMs, rateRadS);
        // No barrier left gives infinity, so any comparison against an accepted share fails. With
        // the numbers above the share is 41.7 / 8127, about 0.005.
        if (!(barrier > 0.0))
        {
            return double.PositiveInfinity;
        }

        return impact / barrier;
    }

    /// <summary>
    /// The rim angular momentum sqrt(share·(I + m·(R²+h²))·m·g·sqrt(R²+h²)) the craft may carry -
    /// NaN when the footprint has no radius or the result is not a positive number.
    /// </summary>
    public static double LimitGain(
        double massKg,
        double inertiaKgM2,
        double radiusM,
        double heightM,
        double gravity,
        double share = AcceptShare)
    {
        double pendulum = Math.Sqrt((radiusM * radiusM) + (heightM * heightM));
        double rimInertia = inertiaKgM2 + (massKg * pendulum * pendulum);
        // A negative share is clamped to zero. Example: share 0.8, I = 4000, m = 1000 kg, g =
        // 9.81, R = h = 2 m gives sqrt(0.8 · 12000 · 9810 · 2.828), about 16,300 kg·m²/s.
        double gain = Math.Sqrt(Math.Max(share, 0.0) * rimInertia * massKg * gravity * pendulum);
        // NaN rather than zero marks an unusable limit, so callers can test it with double.IsNaN.
        if (!(radiusM > 0.0) || !double.IsFinite(gain) || !(gain > 0.0))
        {
            return double.NaN;
        }

        return gain;
    }
}
