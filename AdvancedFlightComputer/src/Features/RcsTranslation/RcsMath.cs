/*
 * Holds plain per-thruster-group constants with a usability check and a derived exhaust velocity.
 * It also holds a sortable record of one group's available force and its minimum pulse width.
 */
using System;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>One thruster group's integration constants.</summary>
internal struct RcsAxisGroup
{
    /// <summary>Group force, N.</summary>
    public float ForceN;
    /// <summary>Group mass flow, kg/s.</summary>
    public float MassFlowKgS;
    /// <summary>Minimum impulse, N·s.</summary>
    public float MinImpulseNs;
    /// <summary>Minimum correcting impulse, N·s.</summary>
    public float MinCorrectingImpulseNs;
    /// <summary>Group torque.</summary>
    public float3 TorqueNm;

    /// <summary>
    /// Only force, mass flow and minimum correcting impulse are checked; MinImpulseNs and TorqueNm
    /// may hold any value. For example, 100 N over 0.5 kg/s gives an AxisVeMs of 200 m/s.
    /// </summary>
    public readonly bool IsUsable => float.IsFinite(ForceN) && ForceN > 0 &&
                                     float.IsFinite(MassFlowKgS) && MassFlowKgS > 0 &&
                                     float.IsFinite(MinCorrectingImpulseNs);

    /// <summary>Axial exhaust velocity, <see cref="ForceN"/> / <see cref="MassFlowKgS"/>.
    /// Zero when the mass flow is not positive.</summary>
    public readonly float AxisVeMs => MassFlowKgS > 0 ? ForceN / MassFlowKgS : 0;
}

/// <summary>One group's available impulse with its minimum pulse width.</summary>
internal struct RcsPulseContribution : IComparable<RcsPulseContribution>
{
    public int GroupIndex;
    public float ForceN;
    public float MinimumPulseTimeSec;

    /// <summary>
    /// Sorts by group index, then by shorter minimum pulse first; ForceN is never compared, so
    /// entries equal in both keys sort as equal.
    /// </summary>
    public int CompareTo(RcsPulseContribution other)
    {
        int index = GroupIndex.CompareTo(other.GroupIndex);
        return index != 0 ? index : MinimumPulseTimeSec.CompareTo(other.MinimumPulseTimeSec);
    }
}
