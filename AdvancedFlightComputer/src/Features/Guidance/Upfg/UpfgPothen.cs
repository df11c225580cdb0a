/*
 * Stage and vehicle records for powered-flight guidance: each stage carries thrust, mass, throttle
 * and engine data, and a vehicle holds an ordered stage list; neither computes anything.
 */
using System.Collections.Generic;
using KSA;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance.Upfg;

public sealed class UpfgStage
{
    public int Mode = 1;
    public int Seq = -1;
    public double Thrust;
    public double Isp;
    public double MassTotal;
    public double MassDry;
    public bool Throttleable = true;
    public double GLim;
    public int Engines;
    public double[] PressureGrid;
    public double[] ThrustAtPressure;

    /// <summary>
    /// This is the one internal field, so only code in this assembly can set it.
    /// </summary>
    internal StageThrottleLimits.Phase? DrainThrottle;
}

public sealed class UpfgVehicle
{
    public List<UpfgStage> Stages { get; } = new();
    /// <summary>
    /// Starts at 1.0; nothing in these classes changes it.
    /// </summary>
    public double BurningStageThrustRatio = 1.0;
}
