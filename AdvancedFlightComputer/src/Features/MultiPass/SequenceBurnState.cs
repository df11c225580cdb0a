/*
 * The craft's staged burn from now on, stage by stage in firing order, and the delta-v each
 * staging sequence holds. A sequence that burns nothing holds zero.
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>The stages of a craft's staged burn.</summary>
internal sealed class SequenceBurnState
{
    public static readonly SequenceBurnState Empty = new(System.Array.Empty<SequenceInfo>());

    public SequenceBurnState(IReadOnlyList<SequenceInfo> sequences) { Sequences = sequences; }

    /// <summary>The stages in firing order.</summary>
    public IReadOnlyList<SequenceInfo> Sequences { get; }

    /// <summary>The delta-v of the stages of sequence <paramref name="number"/>, m/s.</summary>
    public double DeltaVOf(int number)
    {
        double sum = 0.0;
        foreach (SequenceInfo s in Sequences)
        {
            if (s.Number == number)
                sum += s.DeltaVMs;
        }
        return sum;
    }

    /// <summary>The delta-v of every stage, m/s.</summary>
    public double TotalDeltaVMs
    {
        get
        {
            double sum = 0.0;
            foreach (SequenceInfo s in Sequences)
                sum += s.DeltaVMs;
            return sum;
        }
    }
}
