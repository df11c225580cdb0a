/*
 * Reduces an ordered, bottom-first stage list to the two thrust-to-weight figures the launch
 * countdown speaks, each being thrust over mass times gravity. The bottom stage alone sets the
 * liftoff ratio. The scan then climbs the stages that burn a liftoff engine, stops at the first
 * that does not, and keeps the smallest readable ratio with its index. LaunchTwrFacts turns the
 * result into Shows and CannotLiftOff.
 */
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One vehicle stage: its launch thrust, its total mass with the
/// stages above it attached, and whether it lights its engines lifting the
/// craft off.</summary>
internal readonly record struct TwrStage(double ThrustN, double MassKg, bool BurnsLiftoffEngine);

/// <summary>
/// Thrust-to-weight facts the launch countdown speaks: the liftoff ratio and
/// the lowest ratio once a later stage lights.
/// </summary>
internal readonly record struct LaunchTwrFacts(double LiftoffTwr, double LowestTwr, int LowestStage)
{
    /// <summary>Whether the liftoff ratio is a number.</summary>
    public bool Known => double.IsFinite(LiftoffTwr);

    /// <summary>Whether the liftoff ratio is real and short of lifting off.</summary>
    public bool CannotLiftOff => Known && LiftoffTwr < 1.0;

    /// <summary>
    /// Whether the countdown must speak of thrust at all: a sub-1.0 liftoff
    /// ratio, or a lowest later-stage ratio that falls below.
    /// </summary>
    public bool Shows => CannotLiftOff || (Known && LowestStage > 0 && LowestTwr < 1.0);
}

/// <summary>
/// The thrust-to-weight reduction, with no game state in it: the bottom
/// stage gives the liftoff ratio, and the stages above it that burn a
/// liftoff engine, up to the first that does not, give the lowest ratio.
/// The caller reads the game and passes the numbers.
/// </summary>
internal static class LaunchTwr
{
    /// <summary>Nothing readable: the countdown says nothing about thrust.</summary>
    public static readonly LaunchTwrFacts Unknown = new(double.NaN, double.NaN, -1);

    /// <summary>The reduction of an ordered stage list, bottom first.</summary>
    public static LaunchTwrFacts Of(IReadOnlyList<TwrStage> stages, double gravity)
    {
        // The negated test sends NaN gravity to Unknown as well as zero or negative gravity.
        if(stages.Count == 0 || !(gravity > 0.0))
            return Unknown;

        // The bottom stage is the liftoff ratio, whatever it lights.
        double liftoff = Ratio(stages[0], gravity);
        if(!double.IsFinite(liftoff))
            return Unknown;

        // Starting at NaN lets the first finite ratio in, because every comparison with NaN is
        // false; after that only a strictly smaller ratio replaces it.
        double lowest = double.NaN;
        int lowestStage = -1;
        // A stage that burns no liftoff engine ends the scan, so the stages beyond it are never
        // read.
        for(int i = 1; i < stages.Count && stages[i].BurnsLiftoffEngine; i++)
        {
            double twr = Ratio(stages[i], gravity);
            if(double.IsFinite(twr) && !(twr >= lowest)) // first occurrence wins ties
            {
                lowest = twr;
                lowestStage = i;
            }
        }

        // With no qualifying stage the result keeps NaN and -1, and Shows then rests on liftoff
        // alone. Example: 200000 N over 15000 kg at 9.81 gives about 1.36.
        return new LaunchTwrFacts(liftoff, lowest, lowestStage);
    }

    /// <summary>Thrust over weight, or NaN for a stage that reads no thrust.</summary>
    private static double Ratio(in TwrStage s, double gravity)
        => s.MassKg > 0.0 && s.ThrustN >= 0.0 ? s.ThrustN / (s.MassKg * gravity) : double.NaN;
}
