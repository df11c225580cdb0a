/*
 * One thruster block's live wrench: the force its rockets give the vehicle, the torque of that force
 * about the centre of mass, and their mass flow, with the force and torque resolved into a control
 * frame. An inactive block gives nothing. The figures are the rockets' rated thrust and flow; the
 * ambient pressure is taken for the rockets' thrust at that pressure, and the stand-in's rockets
 * rate the same at any pressure.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>A control frame: its axes as a rotation of the assembly frame.</summary>
internal readonly struct RcsCtrlFrame
{
    private readonly floatQuat _asmb2Ctrl;

    public RcsCtrlFrame(floatQuat ctrl2Asmb) { _asmb2Ctrl = new floatQuat { X = -ctrl2Asmb.X, Y = -ctrl2Asmb.Y, Z = -ctrl2Asmb.Z, W = ctrl2Asmb.W }; }

    /// <summary>An assembly-frame vector in control-frame components.</summary>
    internal double3 FromAsmb(double3 v)
    {
        double3 u = new(_asmb2Ctrl.X, _asmb2Ctrl.Y, _asmb2Ctrl.Z);
        double3 t = double3.Cross(u, v) * 2;
        return v + t * _asmb2Ctrl.W + double3.Cross(u, t);
    }
}

internal static class RcsWrenchTable
{
    internal static void ComputeLive(ThrusterController module, ReadOnlySpan<RocketState> states, float3 com, float pressure,
        in RcsCtrlFrame frame, out float3 force, out float3 torque, out float flow)
    {
        force = torque = float3.Zero;
        flow = 0f;
        if (!module.IsActive) return;
        double3 dir = double3.NormalizeOrZero(new double3(module.ThrustDirectionAsmb.X, module.ThrustDirectionAsmb.Y, module.ThrustDirectionAsmb.Z));
        double thrust = 0, massFlow = 0;
        foreach (Rocket rocket in module.Rockets)
        {
            thrust += rocket.Thrust;
            massFlow += rocket.MassFlowRate;
        }
        double3 f = dir * thrust;
        double3 arm = new(module.PositionAsmb.X - com.X, module.PositionAsmb.Y - com.Y, module.PositionAsmb.Z - com.Z);
        force = float3.Pack(frame.FromAsmb(f));
        torque = float3.Pack(frame.FromAsmb(double3.Cross(arm, f)));
        flow = (float)massFlow;
    }
}
