/*
 * Holds one shot's outcome: validity and failure flags, dual-valued miss and cutoff quantities,
 * and the coast time.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

public struct ShotResult
{
    public bool Valid;
    public Dual MissX, MissY, MissZ, MissDownrange, MissCrossrange;
    public Dual Fx, Fy, Fz;
    public Dual CutoffAltitude, CutoffSpeed, PropellantUsed;
    public double CoastTime;
    public bool Infeasible, OutOfPropellant, FlewIntoGround;
}
