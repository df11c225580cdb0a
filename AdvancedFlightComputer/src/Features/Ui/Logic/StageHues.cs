/*
 * The hue each staging sequence wears on the console, read from the craft's staged burn
 * (MultiPassPreviewCache.GetSequenceState). The stages of the first burn seen are kept per craft as
 * its stack, so a sequence keeps its hue while the stages before it are shed; a burn with more runs
 * than the stack (a new layout) becomes the new stack. StageNumbers does the numbering: Of gives the
 * hues of the stages left, HuesOf one sequence's, with a sequence that burns nothing placed by its
 * engine group (the sequences holding engines, in firing order).
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Features.MultiPass;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The stage hues of a craft's sequences.</summary>
internal static class StageHues
{
    // The stack each craft's hues are numbered against.
    private sealed class Kept
    {
        public int[] Stack = Array.Empty<int>();
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Vehicle, Kept> _kept = new();

    /// <summary>The hues of sequence <paramref name="sequence"/>; <see cref="StageHueRange.None"/>
    /// where it neither burns nor holds an engine.</summary>
    public static StageHueRange Of(Vehicle vehicle, int sequence)
    {
        int[] left = Left(MultiPassPreviewCache.GetSequenceState(vehicle));
        int[] numbers = Numbers(vehicle, left);
        return StageNumbers.HuesOf(left, numbers, Engines(vehicle), sequence);
    }

    /// <summary>
    /// The parts of sequence <paramref name="sequence"/>: for each of its stages, in firing order,
    /// its share of the sequence's delta-v in <paramref name="shares"/> and its hue in
    /// <paramref name="hues"/>. Returns how many were written (no more than either span holds);
    /// zero when the sequence burns nothing.
    /// </summary>
    public static int Rows(Vehicle vehicle, int sequence, Span<float> shares, Span<int> hues)
    {
        SequenceBurnState state = MultiPassPreviewCache.GetSequenceState(vehicle);
        int[] left = Left(state);
        int[] numbers = Numbers(vehicle, left);
        double total = state.DeltaVOf(sequence);
        int rows = 0;
        for (int i = 0; i < left.Length && rows < shares.Length && rows < hues.Length; i++)
        {
            if (left[i] != sequence) continue;
            double dv = state.Sequences[i].DeltaVMs;
            shares[rows] = total > 0 ? (float)(dv / total) : 0f;
            hues[rows] = numbers[i];
            rows++;
        }
        // A sequence without delta-v splits evenly.
        if (total <= 0)
            for (int r = 0; r < rows; r++) shares[r] = 1f / rows;
        return rows;
    }

    // The sequence number of each stage left, in firing order.
    private static int[] Left(SequenceBurnState state)
    {
        var left = new int[state.Sequences.Count];
        for (int i = 0; i < left.Length; i++)
            left[i] = state.Sequences[i].Number;
        return left;
    }

    // The hues of the stages left, against the craft's kept stack; a burn that does not fit the
    // stack becomes it.
    private static int[] Numbers(Vehicle vehicle, int[] left)
    {
        Kept kept = _kept.GetOrCreateValue(vehicle);
        if (kept.Stack.Length == 0 || !StageNumbers.Fits(kept.Stack, left))
            kept.Stack = left;
        return StageNumbers.Of(kept.Stack, left);
    }

    // The sequences that hold an engine, in firing order.
    private static int[] Engines(Vehicle vehicle)
    {
        if (vehicle.Parts is null) return Array.Empty<int>();
        var engines = new List<int>();
        foreach (Sequence seq in vehicle.Parts.SequenceList.Sequences)
        {
            foreach (Part part in seq.Parts)
            {
                if (part.Modules.Get<EngineController>().Length == 0) continue;
                engines.Add(seq.Number);
                break;
            }
        }
        return engines.ToArray();
    }
}
