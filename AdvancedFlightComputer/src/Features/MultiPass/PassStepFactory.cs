using KSA;
using AdvancedFlightComputer.Features.ManeuverTools;

namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>
/// Abstraction over "compute one burn step" so <see cref="MultiPassPlanner.ComputeSplitPlan" />
/// doesn't need to know about target altitudes, target planes, or any other goal-specific state.
/// </summary>
/// <param name="currentOrbit">Orbit of the vehicle at the start of this step.</param>
/// <param name="dvCapacityMs">Capacity passed directly to the maneuver computer (escape ceiling or user cap).</param>
/// <param name="earliestTime">
/// Earliest absolute ingame time the maneuver may fire. The factory must return a <c>TManUni</c>
/// greater than this value. Used by the level-to-level runtime planner so pass N+1 can wait for
/// either the vehicle to come around to a node periapsis (EqualBurnTime mode) or accumulate
/// enough Δv over a transfer orbit to clear the capacity floor (EqualDv mode). Defaults to 0
/// (no constraint) for prep-time callers that want "fire immediately".
/// </param>
internal delegate PassStep? PassStepFactory(Orbit currentOrbit, double dvCapacityMs, UniverseTime earliestTime);
