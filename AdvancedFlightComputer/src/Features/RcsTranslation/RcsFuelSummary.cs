/*
 * Holds one RCS fuel tally that the caller fills and keeps; a zero-initialized value has Valid
 * false and every figure at zero.
 */
namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>Caller-owned RCS fuel fields.</summary>
internal struct RcsFuelSummary
{
    public bool Valid;
    public double TotalKg;
    public double TranslationKg;
    public double SlewKg;
    public double CoastKg;
    public double AttitudeKg;
    public double EffectiveVeMs;
    public double DvAngleDeg;
    public double ElapsedSec;
}
