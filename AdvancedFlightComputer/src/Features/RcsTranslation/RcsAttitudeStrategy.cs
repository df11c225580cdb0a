using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

/// <summary>Attitude scheduling for draggable RCS translation jobs.</summary>
internal enum RcsAttitudeStrategy
{
    /// <summary>Flip to braking only when retained braking reaches the configured tilt threshold.</summary>
    Auto,

    /// <summary>Keep the initial attitude for the whole translation.</summary>
    Hold,

    /// <summary>Prepare braking attitude immediately while continuing to fire acceleration.</summary>
    Align
}
