// Stand-in for the game: an engine gimbal. It holds the gimbal's geometry (its pivot, the thrust
// direction and offset at neutral, its two axes' travel) and the command it was last given; the
// stand-in vehicle's engines push along the commanded direction (Motion.cs).
using Brutal.Numerics;

namespace KSA;

/// <summary>The two axes of a gimbal and how the deflection turns the gimbal frame.</summary>
public sealed class Gimbal
{
    public GimbalAxis AxisY { get; init; } = new(0.1);
    public GimbalAxis AxisZ { get; init; } = new(0.1);
    /// <summary>Commands are held inside the unit circle rather than the unit square.</summary>
    public bool ConstrainToCircle { get; init; } = true;

    /// <summary>The gimbal frame turned by <paramref name="angleY"/> about Y, then <paramref name="angleZ"/> about Z (radians).</summary>
    public static doubleQuat ComputeGimbal2Asmb(double angleY, double angleZ) =>
        doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(double3.UnitY, angleY), doubleQuat.CreateFromAxisAngle(double3.UnitZ, angleZ));
}

/// <summary>One gimbal axis: its largest deflection (radians).</summary>
public sealed record GimbalAxis(double MaxAngle);

/// <summary>A gimbal's fixed data, in the vehicle's assembly frame.</summary>
public sealed class GimbalData
{
    /// <summary>The gimbal frame to the vehicle's assembly frame.</summary>
    public floatQuat Gimbal2VehicleAsmb = floatQuat.Identity;
    /// <summary>The thrust direction at neutral, gimbal frame.</summary>
    public float3 InitialDirGimbal = new(1, 0, 0);
    /// <summary>Where the thrust acts relative to the pivot, gimbal frame (m).</summary>
    public float3 ThrustOffsetGimbal;
    /// <summary>The pivot, vehicle assembly frame (m).</summary>
    public float3 PivotPosVehicleAsmb;
    /// <summary>The summed vacuum thrust of the nozzles it swings (N).</summary>
    public double MaximumThrust;
    public List<RocketNozzle> Nozzles = new();
}

/// <summary>The module that swings an engine's nozzles.</summary>
public sealed class GimbalController : ModuleBase
{
    public GimbalController(GimbalData data) { Data = data; }
    public GimbalData Data { get; }
    public Gimbal Gimbal { get; init; } = new();
    /// <summary>The last command (Y, Z) in [-1, 1], as the mod set it.</summary>
    public float2 Command { get; set; }
}
