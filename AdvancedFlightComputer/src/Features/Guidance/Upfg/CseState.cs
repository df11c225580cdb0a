/*
 * Holds five cutoff values carried between solves, with Zero as the all-default start state.
 */
namespace AdvancedFlightComputer.Features.Guidance.Upfg;

/// <summary>
/// The cutoff state carried between solves.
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
