using System.Buffers;

namespace AdvancedFlightComputer.Guidance.Numerics;

/// <summary>A system of ordinary differential equations evaluated in dual arithmetic.</summary>
public interface IOdeSystem
{
    void Derivative(Dual t, ReadOnlySpan<Dual> x, Span<Dual> dx);
}
