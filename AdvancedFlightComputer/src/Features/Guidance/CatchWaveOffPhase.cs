/*
 * A catch wave-off runs as two phases: it climbs first, then diverts.
 */
namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Phase of a catch wave-off.</summary>
internal enum CatchWaveOffPhase
{
    Climb,
    Divert,
}
