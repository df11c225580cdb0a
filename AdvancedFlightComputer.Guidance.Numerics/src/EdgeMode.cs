/*
 * Declares three edge modes, Linear, Clamp and Native, numbered 0 to 2.
 */
namespace AdvancedFlightComputer.Guidance.Numerics;

public enum EdgeMode
{
    Linear,
    Clamp,
    Native,
}
