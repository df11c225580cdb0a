/*
 * Declares edge modes and an ODE derivative contract over Dual values.
 */
namespace AdvancedFlightComputer.Guidance.Numerics;

public enum EdgeMode
{
    Linear = 0,
    Clamp = 1,
    Native = 2,
}

public interface IOdeSystem
{
    void Derivative(Dual t, ReadOnlySpan<Dual> x, Span<Dual> dx);
}
