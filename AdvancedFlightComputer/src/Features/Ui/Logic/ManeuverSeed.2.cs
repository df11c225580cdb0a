namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Values the Orbit tool screens show before anyone has typed anything. The pilot shouldn't start by reading numbers — the screens open at these values, and the mouse still steps from any value they're at.
/// </summary>
internal static class ManeuverSeed
{
    /// <summary>
    /// Smallest altitude step, 10 km.
    /// </summary>
    const double MinStepKm = 10;

    const double IncStepDeg = 5;

    /// <summary>How far from the target the craft can be and still show it reached. Under a tenth of a kilometer — this runs every frame against a looping orbit, where any comparison that can miss will.</summary>
    public const double AtTargetKm = 0.1;

    /// <summary>The same mark for an angle — 0.06°, about 100 m. A looping orbit's angle scatters by thousandths, so the comparison needs the wide margin too.</summary>
    public const double AtTargetDeg = 0.06;

    // Where the craft is, mapped to what the screen should show first.
    public static SeedPhase PhaseOf(CraftSituation where)
    {
        switch (where)
        {
            case CraftSituation.Ground:
                return SeedPhase.Ground;
            case CraftSituation.Orbit:
                return SeedPhase.Orbit;
            case CraftSituation.CoastingUp:
            case CraftSituation.FallingAir:
            case CraftSituation.FallingNoAir:
                return SeedPhase.Suborbital;
            case CraftSituation.Escaping:
                return SeedPhase.Escaping;
            default:
                return SeedPhase.Unknown;
        }
    }

    /// <summary>
    /// True when the target apse keeps a margin from the other apse: a periapsis below the apoapsis, an apoapsis above the periapsis.
    /// </summary>
    public static bool ApseFits(bool setPeriapsis, double targetKm, double peKm, double apKm, double marginKm)
    {
        return setPeriapsis ? targetKm < apKm - marginKm : targetKm > peKm + marginKm;
    }

    /// <summary>
    /// True once the apse being set already sits at the target value.
    /// </summary>
    public static bool AtApse(bool setPeriapsis, double targetKm, double peKm, double apKm)
    {
        var current = setPeriapsis ? peKm : apKm;
        return Math.Abs(targetKm - current) < AtTargetKm;
    }

    /// <summary>
    /// True once the orbit's inclination already sits at the target value.
    /// </summary>
    public static bool AtInclination(double targetDeg, double currentDeg)
    {
        return Math.Abs(targetDeg - currentDeg) < AtTargetDeg;
    }

    /// <summary>
    /// Apoapsis opened at: the next even step above the current apoapsis, and above the periapsis plus the margin.
    /// </summary>
    public static double ApoapsisKm(double peKm, double apKm, double marginKm)
    {
        return NextEvenAbove(Math.Max(apKm, peKm + marginKm));
    }

    /// <summary>
    /// Periapsis opened at: a step that stays below the apoapsis less the margin — the next even step above the current periapsis if it fits, else the next one below, never below zero.
    /// </summary>
    public static double PeriapsisKm(double peKm, double apKm, double marginKm)
    {
        var ceiling = apKm - marginKm;
        var start = peKm < MinStepKm
            ? Step(Math.Max(0, apKm))
            : NextEvenAbove(peKm);
        if (start < ceiling) return start;
        var below = NextEvenBelow(peKm);
        return below < ceiling ? below : Math.Max(0, ceiling);
    }

    /// <summary>
    /// Inclination opened at: the next multiple of 5 degrees above the current one, at least one degree away.
    /// Past 180 degrees it takes the multiple below instead.
    /// </summary>
    public static double InclinationDeg(double currentDeg)
    {
        var cur = double.IsFinite(currentDeg) ? Math.Clamp(currentDeg, 0, 180) : 0;
        var above = (Math.Floor(cur / IncStepDeg) + 1) * IncStepDeg;
        if (above - cur < 1) above += IncStepDeg;   // too close to an exact step: go one full step away
        if (above <= 180) return above;
        var below = (Math.Ceiling(cur / IncStepDeg) - 1) * IncStepDeg;
        return below;
    }

    /// <summary>The nearest step multiple strictly above <paramref name="km"/> — within a tenth of a step below a multiple, one more step up is taken.</summary>
    public static double NextEvenAbove(double km)
    {
        var v = double.IsFinite(km) ? Math.Max(0, km) : 0;
        var step = Step(v);
        var next = (Math.Floor(v / step) + 1) * step;
        return next - v < step * AtTargetKm ? next + step : next;
    }

    /// <summary>The nearest step multiple strictly below <paramref name="km"/>, clamped at zero.</summary>
    public static double NextEvenBelow(double km)
    {
        var v = double.IsFinite(km) ? Math.Max(0, km) : 0;
        var step = Step(v);
        return Math.Max(0, (Math.Ceiling(v / step) - 1) * step);
    }

    /// <summary>
    /// Ten to the floor of the log of the value. A value below <see cref="MinStepKm"/> gets the minimum step, so the divisions above never see a zero step.
    /// </summary>
    static double Step(double km) => km < MinStepKm ? MinStepKm : Math.Pow(10, Math.Floor(Math.Log10(km)));
}
