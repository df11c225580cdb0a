/*
 * Turns the game's staged drain simulation into the guidance vehicle: one UPFG stage per drain
 * phase, with its thrust, exhaust velocity, masses and the throttle limits the drain recorded for
 * it. The parts whose engines burn in each stage are handed back through the caller's dictionary.
 */
using AdvancedFlightComputer.Features.Guidance.Upfg;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Builds an <see cref="UpfgVehicle"/> from a game vehicle's performance sequences.</summary>
internal static class KsaVehicleAdapter
{
    private const double G0 = 9.80665;

    /// <summary>
    /// One stage per phase of the vehicle's last drain simulation (the caller recomputes it at
    /// <paramref name="pressure"/>). Each stage's thrust is given at every pressure of
    /// <paramref name="grid"/>; the game's drain reports one thrust per phase, so the grid repeats it.
    /// Inside a <see cref="StageThrottleLimits"/> capture each stage carries its phase's recorded
    /// minimum throttle, and a stage with solids or engines that ignore the throttle is not
    /// throttleable. <paramref name="stageParts"/> receives, per stage, the parts whose engines are lit
    /// in it: the engines lit now plus those of every staging row fired before the stage begins.
    /// </summary>
    internal static UpfgVehicle Build(Vehicle vehicle, float pressure, double[] grid,
        Dictionary<UpfgStage, HashSet<Part>> stageParts)
    {
        var tree = vehicle.Parts;
        var vehicleOut = new UpfgVehicle();
        var phases = tree.PerformanceSequences.Phases as List<SequencePhaseInfo> ?? [.. tree.PerformanceSequences.Phases];
        var rows = tree.SequenceList.Sequences.ToArray();
        int nextRow = tree.SequenceList.ActiveSequence + 1;

        var lit = new HashSet<Part>();
        foreach (var part in tree.Parts)
            foreach (var engine in part.Modules.Get<EngineController>())
                if (engine.IsActive) lit.Add(part);

        for (int i = 0; i < phases.Count; i++)
        {
            var phase = phases[i];
            // The drain fires rows before the first phase of a craft with nothing lit, and after
            // each phase that ends with staging, until an engine burns again.
            if (lit.Count == 0 || i > 0 && phases[i - 1].EndsWithStaging)
            {
                bool lights = false;
                while (!lights && nextRow < rows.Length) lights = Fire(rows[nextRow++], lit);
            }

            double flow = phase.MassFlowRate;
            double burned = double.IsFinite(phase.Duration) ? flow * phase.Duration : 0.0;
            var drain = StageThrottleLimits.Read(phases, i);
            var stage = new UpfgStage
            {
                Seq = i,
                Thrust = phase.Thrust,
                Isp = flow > 0 ? phase.Thrust / (flow * G0) : 0.0,
                MassTotal = phase.StartMass,
                MassDry = phase.StartMass - burned,
                Throttleable = drain is not { } d || d.FollowsThrottle && !d.HasSolids,
                Engines = lit.Count,
                PressureGrid = (double[])grid.Clone(),
                ThrustAtPressure = grid.Select(_ => phase.Thrust).ToArray(),
                DrainThrottle = drain,
            };
            vehicleOut.Stages.Add(stage);
            stageParts[stage] = [.. lit];
        }
        return vehicleOut;
    }

    // Fires one staging row: its engine parts light and its decouplers drop the parts they hold;
    // true when an engine lit.
    private static bool Fire(Sequence row, HashSet<Part> lit)
    {
        bool lights = false;
        foreach (var part in row.Parts)
        {
            if (part.Modules.Get<EngineController>().Length > 0) lights |= lit.Add(part);
            if (part.Modules.Get<Decoupler>().Length == 0) continue;
            foreach (var child in part.TreeChildren)
                foreach (var dropped in child.Subtree()) lit.Remove(dropped);
        }
        return lights;
    }
}
