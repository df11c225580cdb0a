/*
 * Holds the settings for flying a spent lower-stage booster back to a landing site: its propellant
 * reserve, dry mass, exhaust velocities, landing and boost-back factors, aerodynamic tables,
 * atmosphere and site position. Every value is set once through init accessors. WithInitialReserve
 * builds a new instance with only the reserve changed, and it shares the same SiteCci array and
 * table objects by reference. LandingVe falls back to ExhaustVelocity unless
 * LandingExhaustVelocity is positive and finite, which its NaN default never is. Validate checks
 * these settings against an AscentProblem and returns the first problem it finds as text.
 */
using System.Linq;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>Recovers one lower stage: the parent ships a fixed <see cref="InitialReserveKg"/> of
/// the stage's propellant, and the booster uses it to return to a landing site.</summary>
public sealed class AscentRecovery
{
    /// <summary>The index of the recovered lower stage.</summary>
    
    public required int Stage { get; init; }

    /// <summary>The number of equal boosters at the recovered stage.</summary>
    public int BoostersOnStage { get; init; } = 1;

    /// <summary>The fraction of the lower stage's thrust the recovered booster carries — 1 for
    /// a whole (single-booster) stage; a side booster only part of the core's flow.</summary>
    public double FlowShare { get; init; } = 1.0;

    /// <summary>The initial propellant mass held for recovery, in kilograms.</summary>
    public required double InitialReserveKg { get; init; }

    /// <summary>The booster's empty mass, in kilograms.</summary>
    
    public required double BoosterDryKg { get; init; }

    /// <summary>True for an unconstrained optimal return.</summary>
    public bool OptimalReturn { get; init; }

    /// <summary>The exhaust velocity during recovery, in m/s.</summary>
    public required double ExhaustVelocity { get; init; }

    /// <summary>The landing engines' exhaust velocity, in m/s. Defaults to
    /// <see cref="ExhaustVelocity"/>.</summary>
    public double LandingVe { get => LandingExhaustVelocity > 0 && double.IsFinite(LandingExhaustVelocity) ? LandingExhaustVelocity : ExhaustVelocity; }
    public double LandingExhaustVelocity { get; init; } = double.NaN;

    /// <summary>The landing thrust factor.</summary>
    public double LandingFactor { get; init; } = 1.3;

    /// <summary>The landing acceleration.</summary>
    public double LandingAccel { get; init; } = double.NaN;

    /// <summary>The landing margin.</summary>
    public double LandingMargin { get; init; } = 1.1;

    /// <summary>The boost-back margin.</summary>
    public double BoostbackMargin { get; init; } = 1.25;

    /// <summary>The landing site's position, in meters.</summary>
    
    public required double[] SiteCci { get; init; }

    /// <summary>The recovered stage's reference area, in square meters.</summary>
    
    public required double ReferenceArea { get; init; }

    /// <summary>The recovered stage's drag table.</summary>
    
    public required AeroTable Drag { get; init; }

    /// <summary>The recovered stage's lift table.</summary>
    
    public AeroTable Lift { get; init; } = null!;

    /// <summary>The recovered stage's incidence in radians.</summary>
    public double Alpha { get; init; }

    /// <summary>The atmosphere model.</summary>
    
    public required AtmosphereModel Air { get; init; }

    /// <summary>The correction burn's velocity change, in meters per second.</summary>
    public double CorrectionDv { get; init; }

    /// <summary>The burn delay, in seconds.</summary>
    public double BurnDelayS { get; init; } = 15.0;

    /// <summary>A copy of this recovery whose booster holds a different reserve.</summary>
    public AscentRecovery WithInitialReserve(double initialReserveKg) =>
        new()
        {
            Stage = Stage, InitialReserveKg = initialReserveKg, BoosterDryKg = BoosterDryKg,
            BoostersOnStage = BoostersOnStage, FlowShare = FlowShare, OptimalReturn = OptimalReturn,
            ExhaustVelocity = ExhaustVelocity, LandingExhaustVelocity = LandingExhaustVelocity, LandingAccel = LandingAccel,
            LandingMargin = LandingMargin,
            CorrectionDv = CorrectionDv,
            BurnDelayS = BurnDelayS, SiteCci = SiteCci, ReferenceArea = ReferenceArea, Drag = Drag, Lift = Lift, Alpha = Alpha, Air = Air, LandingFactor = LandingFactor, BoostbackMargin = BoostbackMargin
        };

    /// <summary>Why this recovery cannot be flown on the ascent <paramref name="p"/> (empty when
    /// it can).</summary>
    public string Validate(AscentProblem p)
    {
        // Stage must have another stage above it, so the valid range is 0 to Stages.Length - 2.
        // For example, with three stages only 0 and 1 pass. This bound also keeps the Stages[Stage
        // + 1] read further down in range.
        if (Stage < 0 || Stage >= p.Stages.Length - 1) return "the recovered stage is not a lower stage";
        // The comparisons are negated so that NaN fails them: NaN > 0 is false, so the booster is
        // rejected. A reserve of exactly zero is allowed, while a zero dry mass, exhaust velocity
        // or area is not.
        if (!(BoosterDryKg > 0) || !(ExhaustVelocity > 0) || !(ReferenceArea > 0) || !(InitialReserveKg >= 0))
            return "the recovered booster is not valid";
        // The pattern rejects both a null array and a length other than 3 before All runs, so All
        // never sees null. All then rejects any NaN or infinite coordinate.
        if (SiteCci is not { Length: 3 } || !SiteCci.All(double.IsFinite)) return "the landing site is not valid";
        // FlowShare must lie in the half-open range (0, 1], and the negated form rejects NaN as
        // well. For example, 0.5 and 1 pass, while 0 and 1.2 fail.
        if (!(FlowShare > 0) || !(FlowShare <= 1)) return "the booster's flow share is not in (0, 1]";
        // Only a share below 1, which marks a side booster, needs the stage above to carry liquid
        // propellant. A whole stage with share 1 skips this test.
        if (FlowShare < 1.0 && !p.Stages[Stage + 1].HasLiquid)
            return "a side booster's core has no liquid to burn on in the next stage";
        // The checks run in order and return at the first failure, so a caller sees one reason at
        // a time. The empty string is the only result that means the recovery can be flown.
        return "";
    }
}
