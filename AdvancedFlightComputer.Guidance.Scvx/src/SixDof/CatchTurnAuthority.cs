using System;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// The one share the whole catch commits its turn authority at.
/// </summary>
public static class CatchTurnAuthority {
    /// <summary>
    /// The largest share of the hull's torque criterion the planner may command.
    /// </summary>
    public const double TorqueShare = 0.6;

    /// <summary>
    /// The planner's torque box's share of its vehicle's torque criterion: the given share when it is below
    /// <see cref="TorqueShare" />, else <see cref="TorqueShare" /> (also when the share is not finite).
    /// </summary>
    public static double PlanTorqueShare( double share ) => Math.Min( double.IsFinite( share ) ? share : TorqueShare, TorqueShare );
}
