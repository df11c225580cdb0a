namespace AdvancedFlightComputer.Features.MissionPlanner;

/// <summary>Two-body geometry of a transfer from a craft's orbit out to a moon.</summary>
internal static class LunarTransferGeometry
{
    /// <summary>
    /// Half the period of the ellipse from radius <paramref name="r1"/> out to the moon's
    /// semi-major axis <paramref name="a"/>: π·sqrt(((r1 + a) / 2)³ / mu).
    /// </summary>
    internal static double HohmannTime(double mu, double r1, double a)
    {
        double transfer = 0.5 * (r1 + a);
        return Math.PI * Math.Sqrt(transfer * transfer * transfer / mu);
    }
}
