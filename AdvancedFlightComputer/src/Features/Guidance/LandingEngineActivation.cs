/*
 * Holds one landing engine group's activation: its engines, their rockets, a deadline, and mutable
 * progress flags, parts and refusal text.
 */
using System.Collections.Generic;
using System.Linq;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal sealed class LandingEngineActivation(LandingEngineGroup group, EngineController[] engines, double deadline)
{
    internal readonly LandingEngineGroup Group = group;
    internal readonly EngineController[] Engines = engines;
    /// <summary>
    /// Filled at construction; the HashSet keeps a rocket once even if two controllers list it.
    /// </summary>
    internal HashSet<Rocket> SuppliedRockets = engines.SelectMany(engine => engine.Rockets).ToHashSet();
    internal readonly double Deadline = deadline;
    internal bool Sent;
    internal bool Ready;
    internal bool IgnitionRecorded;
    internal PartTree Tree;
    internal Part[] Parts = [];
    internal string Refusal = "";
    internal bool Fallback;
}
