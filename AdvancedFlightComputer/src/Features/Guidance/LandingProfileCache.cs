/*
 * Groups immutable landing-engine records, with one option's naming, part keys and recommendation
 * wrapping a value record of its descent figures.
 */
namespace AdvancedFlightComputer.Features.Guidance;

internal readonly record struct LandingEngineStats(
    int Engines,
    double ThrustMaxN,
    double ThrustMinN,
    double VeMs,
    double TwrMinDry,
    double TwrMaxDry,
    double TwrMaxLoaded,
    double OffsetM,
    int Gimbals,
    LandingEngineVerdict Verdict);

/// <summary>
/// Record equality compares Keys by array reference, so options with equal but separate key arrays
/// are unequal.
/// </summary>
internal sealed record LandingEngineOption(
    string Name,
    string[] Keys,
    LandingEngineStats Stats,
    bool Recommended);
