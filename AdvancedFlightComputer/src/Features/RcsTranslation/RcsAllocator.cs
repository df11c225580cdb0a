using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>Active RCS translation allocator.</summary>
internal enum RcsAllocator
{
    /// <summary>Simple chamber-group selection. Requires no RCS CoL/CoM settings.</summary>
    Groups,

    /// <summary>Fuel-weighted bounded LP over the currently enabled chamber list members.</summary>
    Lp,

    /// <summary>The console's name for <see cref="Groups"/>: each group fires at full throttle.</summary>
    DirectThrottle = Groups
}
