namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>The recovery figures of one stage: propellant held back and needed, the boostback and
/// landing impulses, and when the stage separates.</summary>
public readonly record struct AscentRecoveryResult(int Stage, double ReserveKg, double RequiredKg, double BoostbackDv, double LandingDv, double SeparationTime);
