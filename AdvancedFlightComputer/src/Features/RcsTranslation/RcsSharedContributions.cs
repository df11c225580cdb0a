/*
 * Stores per-engine mass flow and torque inline in 27 fixed slots, indexed 0 to 26, with no heap
 * array behind it.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>One engine's current mass flow and torque.</summary>
internal struct RcsSharedContribution
{
    public float MassFlowKgS;
    public float3 TorqueNm;
}

[System.Runtime.CompilerServices.InlineArray(27)]
internal struct RcsSharedContributions
{
    private RcsSharedContribution _first;
}
