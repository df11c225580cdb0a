/*
 * The share of a burn's delta-v lost to burning it over an arc instead of at a point. The thrust
 * holds one inertial direction while the flight direction turns with the orbit, so only the cosine
 * of the angle between them counts. A burn centred on the burn point that lasts a fraction f of
 * the orbital period sweeps about 2·pi·f of the orbit (exact on a circular orbit), and the mean of
 * the cosine over that arc is sin(pi·f)/(pi·f): the loss is one less that.
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>The finite-burn (cosine) loss of a burn, by its length against the orbit's period.</summary>
internal static class MultiPassLoss
{
    /// <summary>
    /// The fraction of the delta-v lost by a burn lasting <paramref name="burnOverPeriod"/> of the
    /// orbital period: 1 - sin(pi·f)/(pi·f), zero for no burn, one for a burn of a whole period or more.
    /// </summary>
    public static double FiniteBurnLossFraction(double burnOverPeriod)
    {
        if (!(burnOverPeriod > 0))
            return 0.0;
        if (burnOverPeriod >= 1.0)
            return 1.0;
        double x = System.Math.PI * burnOverPeriod;
        // Below 1e-4 the series keeps its digits where the difference would lose them.
        return x < 1e-4 ? x * x / 6.0 : 1.0 - System.Math.Sin(x) / x;
    }
}
