/*
 * Distinguishes whether a staging delay waits on an engine or on a decoupler.
 */
namespace AdvancedFlightComputer.Features.AutoStage;

/// <summary>Which kind of part a staging delay waits for.</summary>
internal enum DelayKind
{
    Engine,
    Decoupler,
}
