/*
 * One burn step a pass step factory returns: the impulsive time, the delta-v in the velocity-local
 * frame and the goal the finite burn keeps.
 */
using AdvancedFlightComputer.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>One step of a split burn, before the finite burn is laid on the plan.</summary>
internal readonly record struct PassStep(UniverseTime BurnTime, double3 DvVlf, FiniteBurnGoal Goal);
