/*
 * Attitude pilots to choose from: stock, AFC, and three rate-named variants.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Which attitude pilot flies the vehicle.</summary>
public enum AfcPilot
{
    Stock,
    Afc,
    Rate30,
    Rate50,
    Rate80,
}
