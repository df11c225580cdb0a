/*
 * The pass preview the MANEUVER page shows (kept until the next preview or a reset), and the
 * craft's staged burn as stages for the burn budget. The stages come from the game's staged burn
 * at full throttle (SequencePerformanceList: the lit engines, then each sequence fired in turn),
 * also before launch when nothing is lit yet: consecutive phases are one stage until the mass
 * drops between them (a decoupler let parts go), and the k-th stage is credited to the k-th
 * sequence from the one burning now (the first to fire when none has). A phase that never ends
 * gives no stage: the fuel of an unbounded burn is not known. The stages are kept per craft until
 * its mass or its active sequence changes.
 */
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class MultiPassPreviewCache
{
    // A mass step below this share of the mass is rounding, not a drop.
    private const double DropFraction = 1e-6;

    /// <summary>The passes of the last preview; empty when there is none.</summary>
    public static PassPreview[] PreviewPasses { get; private set; } = Array.Empty<PassPreview>();

    /// <summary>The last preview's whole result.</summary>
    public static PassPreviewResult? Last { get; private set; }

    /// <summary>Keeps <paramref name="result"/> as the preview.</summary>
    public static void Store(in PassPreviewResult result)
    {
        Last = result;
        PreviewPasses = result.Passes ?? Array.Empty<PassPreview>();
    }

    public static void Reset()
    {
        Last = null;
        PreviewPasses = Array.Empty<PassPreview>();
        _stages.Clear();
    }

    private const int MaxPhases = 32;

    // the stages per craft, with what they were read for
    private sealed class Stages
    {
        public PartTree? Tree;
        public double Mass = double.NaN;
        public int Active = int.MinValue;
        public SequenceBurnState State = SequenceBurnState.Empty;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Vehicle, Stages> _stages = new();

    /// <summary>The craft's staged burn from now on, stage by stage.</summary>
    public static SequenceBurnState GetSequenceState(Vehicle vehicle)
    {
        PartTree tree = vehicle.Parts;
        if (tree is null)
            return SequenceBurnState.Empty;
        Stages kept = _stages.GetOrCreateValue(vehicle);
        double mass = vehicle.TotalMass;
        int active = tree.SequenceList.ActiveSequence;
        if (ReferenceEquals(kept.Tree, tree) && kept.Mass == mass && kept.Active == active)
            return kept.State;
        var performance = new SequencePerformanceList(tree);
        performance.RecomputeForFlight(vehicle.FlightComputer.AmbientPressure);
        var buffer = new FiniteBurnPhase[MaxPhases];
        int count = performance.FillStagedBurn(true, buffer);
        kept.Tree = tree;
        kept.Mass = mass;
        kept.Active = active;
        kept.State = Read(vehicle, buffer.AsSpan(0, count));
        return kept.State;
    }

    private static SequenceBurnState Read(Vehicle vehicle, ReadOnlySpan<FiniteBurnPhase> phases)
    {
        if (phases.IsEmpty)
            return SequenceBurnState.Empty;

        ReadOnlySpan<Sequence> rows = vehicle.Parts.SequenceList.Sequences;
        int row = Math.Max(0, vehicle.Parts.SequenceList.ActiveSequence);
        var stages = new List<SequenceInfo>();
        double startMass = double.NaN, fuel = 0.0, impulse = 0.0, endMass = double.NaN;
        for (int i = 0; i < phases.Length; i++)
        {
            FiniteBurnPhase p = phases[i];
            if (!double.IsFinite(p.Duration) || p.MassFlowRate <= 0 || p.Thrust <= 0)
                break;
            bool dropped = !double.IsNaN(endMass) && p.StartMass < endMass - DropFraction * endMass;
            if (dropped)
            {
                stages.Add(Stage(rows, row++, startMass, fuel, impulse));
                startMass = double.NaN;
                fuel = impulse = 0.0;
            }
            if (double.IsNaN(startMass))
                startMass = p.StartMass;
            double burnt = p.MassFlowRate * p.Duration;
            fuel += burnt;
            impulse += p.Thrust * p.Duration;
            endMass = p.StartMass - burnt;
        }
        if (fuel > 0)
            stages.Add(Stage(rows, row, startMass, fuel, impulse));
        return new SequenceBurnState(stages);
    }

    private static SequenceInfo Stage(ReadOnlySpan<Sequence> rows, int row, double startMass, double fuel, double impulse)
        => new(row < rows.Length ? rows[row].Number : row, startMass, fuel, fuel > 0 ? impulse / fuel : 0.0);
}
