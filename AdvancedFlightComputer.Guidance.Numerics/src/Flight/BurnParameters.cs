/*
 * Holds the five values BoostbackShooter solves for: pitch, yaw, their rates and duration.
 */
namespace AdvancedFlightComputer.Guidance.Numerics.Flight;

public struct BurnParameters
{
    public double PitchDeg;
    public double YawDeg;
    public double PitchRateDegS;
    public double YawRateDegS;
    public double Duration;
}
