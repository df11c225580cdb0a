using System.Numerics;

namespace AdvancedFlightComputer.Features.Guidance.Upfg;

/// <summary>
/// State kept between calls of the conic state extrapolation.
/// </summary>
public struct CseState
{
    public double Dtcp;
    public double Xcp;
    public double A;
    public double D;
    public double E;

    public static CseState Zero => default;
}
