/*
 * Computes the numbers the maneuver page fills its fields with. Altitude seeds snap to rings
 * spaced by Step: ten kilometres below ten, and the decade's power of ten above. Inclination seeds
 * snap to five-degree rings. ApseFits, AtApse and AtInclination then tell the page whether a seed
 * is workable or would change nothing. The ring functions read a non-finite input as zero.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The seeds the maneuver page fills its fields from, with no game state in
/// it: the phase the craft is in, whether a target apse fits the orbit or
/// already sits where the orbit stands, and the even rings to offer.
/// </summary>
internal static class ManeuverSeed
{
    /// <summary>The phase a craft in this situation is in (pure).</summary>
    public static SeedPhase PhaseOf(CraftSituation where) => where switch
    {
        // Any situation not listed here maps to Unknown.
        CraftSituation.Ground => SeedPhase.Ground,
        CraftSituation.Orbit => SeedPhase.Orbit,
        CraftSituation.CoastingUp or CraftSituation.FallingAir or CraftSituation.FallingNoAir
            => SeedPhase.Suborbital,
        CraftSituation.Escaping => SeedPhase.Escaping,
        _ => SeedPhase.Unknown,
    };

    /// <summary>Whether a target apse is workable on the current orbit: a
    /// periapsis below the apoapsis, an apoapsis above the periapsis, each
    /// by the margin (pure).</summary>
    public static bool ApseFits(bool setPeriapsis, double targetKm, double peKm, double apKm, double marginKm)
        => setPeriapsis ? targetKm < apKm - marginKm : targetKm > peKm + marginKm;

    /// <summary>Whether a target apse is already where the orbit stands, so
    /// filling the field changes nothing.</summary>
    public static bool AtApse(bool setPeriapsis, double targetKm, double peKm, double apKm)
        => Math.Abs(targetKm - (setPeriapsis ? peKm : apKm)) < AtTargetKm;

    /// <summary>The sitting-at-target tolerance, km.</summary>
    public const double AtTargetKm = 0.1;

    /// <summary>The degree twin of <see cref="AtTargetKm"/>: an inclination
    /// target within this of the current one is already met.</summary>
    public const double AtTargetDeg = 0.06;

    /// <summary>
    /// Whether an inclination target is already where the orbit stands, so
    /// filling the field burns nothing.
    /// </summary>
    public static bool AtInclination(double targetDeg, double currentDeg)
        => Math.Abs(targetDeg - currentDeg) < AtTargetDeg;

    /// <summary>
    /// The ring spacing for an altitude (pure): ten kilometres below ten,
    /// otherwise the power of ten at or below it.
    /// </summary>
    private static double Step(double km)
    {
        if(km < MinStepKm) return MinStepKm;
        // MinStepKm is also the base of the power, so 437 km gives floor(2.64) = 2 and a 100 km
        // spacing.
        return Math.Pow(MinStepKm, Math.Floor(Math.Log10(km)));
    }

    /// <summary>
    /// This one constant sets both the smallest spacing and the base in Step, so changing it
    /// changes every ring.
    /// </summary>
    private const double MinStepKm = 10.0;

    /// <summary>The spacing of the inclination rings, degrees.</summary>
    private const double IncStepDeg = 5.0;

    /// <summary>The plane target Set fills from: the next five-degree ring
    /// above the current inclination, at least a degree away; the ring below
    /// where that would pass 180.</summary>
    public static double InclinationDeg(double currentDeg)
    {
        double cur = double.IsFinite(currentDeg) ? Math.Clamp(currentDeg, 0.0, 180.0) : 0.0;
        double next = (Math.Floor(cur / IncStepDeg) + 1.0) * IncStepDeg;
        // A ring less than a degree ahead is skipped: 44.5 gives 50, while 43 gives 45.
        if(next - cur < 1.0) next += IncStepDeg;
        // Past 180 the ring below is taken instead: 179.5 and 180 both give 175.
        return next > 180.0 ? (Math.Ceiling(cur / IncStepDeg) - 1.0) * IncStepDeg : next;
    }

    /// <summary>The next ring above the current altitude, skipping one that
    /// lies too close to it.</summary>
    public static double NextEvenAbove(double km)
    {
        double cur = double.IsFinite(km) ? Math.Max(0.0, km) : 0.0;
        double step = Step(cur);
        double next = (Math.Floor(cur / step) + 1.0) * step;
        // The skip uses AtTargetKm as a fraction of the step, so within 10 % of a ring the next
        // one is taken: 195 gives 300, 185 gives 200, and 99.5 gives 110.
        return next - cur < step * AtTargetKm ? next + step : next;
    }

    /// <summary>The nearest ring below the current altitude.</summary>
    public static double NextEvenBelow(double km)
    {
        double cur = double.IsFinite(km) ? Math.Max(0.0, km) : 0.0;
        double step = Step(cur);
        // An altitude sitting on a ring drops a full step, so 200 gives 100; zero clamps to 0
        // rather than -10.
        return Math.Max(0.0, (Math.Ceiling(cur / step) - 1.0) * step);
    }

    /// <summary>Set Apoapsis's seed: the next ring above the apoapsis, or
    /// above the periapsis plus the margin where that is higher.</summary>
    public static double ApoapsisKm(double peKm, double apKm, double marginKm)
        => NextEvenAbove(Math.Max(apKm, peKm + marginKm));

    /// <summary>Set Periapsis's seed: the next ring above the periapsis (from
    /// a periapsis under ten kilometres, the apoapsis's ring spacing) where
    /// it stays under the apoapsis by the margin, else the ring below the
    /// periapsis, else the highest the margin allows.</summary>
    public static double PeriapsisKm(double peKm, double apKm, double marginKm)
    {
        double limit = apKm - marginKm;
        // Under ten kilometres the seed is one ring spacing of the apoapsis: an apoapsis of 250
        // gives 100.
        double above = peKm < MinStepKm ? Step(Math.Max(0.0, apKm)) : NextEvenAbove(peKm);
        if(above < limit)
            return above;

        // Example: periapsis 180, apoapsis 205, margin 10 gives limit 195; 200 fails, so the ring
        // below, 100, is returned.
        double below = NextEvenBelow(peKm);
        // When no ring fits, the limit itself, floored at zero, is the seed.
        return below < limit ? below : Math.Max(0.0, limit);
    }
}
