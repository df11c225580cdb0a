/*
 * Decides from vis-viva specific energies whether an ascent should cut thrust because the craft
 * has escaped or overshot a very low-energy target. It only computes, returning both energies
 * through out parameters.
 */
namespace AdvancedFlightComputer.Features.Guidance.Upfg;

/// <summary>
/// Guards the cut-and-coast cutoff against a vis-viva escape transient; pure functions, no side
/// effects.
/// </summary>
internal static class AscentEscapeGuard
{
    /// <summary>
    /// The target energy must lie below this fraction of −mu/r before a bound orbit can be cut
    /// as an overrun.
    /// </summary>
    internal const double LowEnergyCutoffRadiusFactor = 0.05;

    /// <summary>
    /// A bound orbit counts as an overrun once its energy is above this fraction of the target
    /// energy.
    /// </summary>
    internal const double LowEnergyOverrunFraction = 0.25;

    /// <summary>
    /// True when the vehicle's specific energy is already non-negative (escape), or when the
    /// target energy lies well below −mu/r times <see cref="LowEnergyCutoffRadiusFactor"/> and
    /// the current energy has passed <see cref="LowEnergyOverrunFraction"/> of it. The target
    /// energy comes from the semi-major axis of the peri/apoapsis pair in kilometres above the
    /// body radius. Returns false for non-positive or non-finite inputs.
    /// </summary>
    internal static bool ShouldCutForEscape(
        double bodyRadius, double peKm, double apKm, double mu,
        double rMag, double vSq, out double targetE, out double curE)
    {
        targetE = double.NaN;
        curE = double.NaN;
        if (!(mu > 0.0) || !(bodyRadius > 0.0) || !(rMag > 0.0)
            || !double.IsFinite(vSq) || vSq < 0.0)
            return false;

        // Semi-major axis in metres: the radius plus half the summed altitudes, where 500 converts
        // km to m and halves in one step. Example: radius 600000 m, Pe 80 km and Ap 120 km give a
        // = 700000 m.
        double a = bodyRadius + 500.0 * (peKm + apKm);
        // The clamp keeps negative altitudes from pulling a below the body radius or toward zero.
        targetE = -0.5 * mu / Math.Max(a, bodyRadius);
        curE = 0.5 * vSq - mu / rMag;
        if (!double.IsFinite(targetE) || !double.IsFinite(curE) || targetE >= 0.0) return false;
        // Non-negative energy means the path is already unbound, so the cut is immediate.
        if (curE >= 0.0) return true;

        // Example: mu 3.5e12, r 7e5 makes mu/r 5e6 and the threshold -2.5e5; a = 7e5 gives targetE
        // -2.5e6, which qualifies, so any curE above -6.25e5 cuts.
        return targetE < -LowEnergyCutoffRadiusFactor * mu / rMag
            && curE > LowEnergyOverrunFraction * targetE;
    }
}
