// Stand-in for the game: space weather. Storms are scheduled intervals with a particle flux; the
// S-level grows by one per decade of flux above 10 (as NOAA's solar radiation storm scale).
using Brutal.Numerics;

namespace KSA;

public static class SpaceWeatherAlerts
{
    /// <summary>Scheduled storms: from, until (seconds) and flux (pfu).</summary>
    public static List<(double FromS, double UntilS, double Flux)> Storms { get; } = new();

    public static double ComputeStormFlux(double3 positionEcl, double nowS) =>
        Storms.Where(s => nowS >= s.FromS && nowS < s.UntilS).Select(s => s.Flux).DefaultIfEmpty(0).Max();

    public static int GetSLevel(double flux) => flux < 10 ? 0 : Math.Min(5, 1 + (int)Math.Floor(Math.Log10(flux / 10)));
}
