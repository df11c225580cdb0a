/*
 * Assigns display hues and labels to the stages of the stage block. Stack and left lists hold one
 * sequence number per stage, and a run is a stretch of equal neighbouring values; RunOf and Runs
 * supply those runs to every other method. Of maps each stage left to a hue, and HuesOf reads one
 * sequence's hues back out of such a mapping. Tag, KeyOf and ShortTag build the "SEQ" labels, with
 * KeyOf also marking runs that were dropped or overtaken.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One sequence's place in the run: its first hue, how many stages it fires, and the hue
/// of its second stage. <see cref="None"/> is the one for a sequence the run will not fire.</summary>
internal readonly record struct StageHueRange(int First, int Count, int Second)
{
    /// <summary>
    /// No stage fires that sequence. <see cref="Second"/> also reads as <see cref="First"/>, so
    /// <see cref="TwoHues"/> is false.
    /// </summary>
    public static readonly StageHueRange None = new(-1, 0, -1);

    /// <summary>False for <see cref="None"/>.</summary>
    public bool Any => Count > 0;

    /// <summary>True where the sequence's second stage takes a different hue than its first.</summary>
    public bool TwoHues => Second != First;
}

/// <summary>
/// The hues and names of the stage block's stages.
/// </summary>
internal static class StageNumbers
{
    /// <summary>The word for sequences dropped from the run.</summary>
    public const string DroppedWord = "DROPPED";

    /// <summary>The hue of each stage of <paramref name="left"/>. Where left has more runs than
    /// <paramref name="stack"/>, each new run takes the next hue; otherwise left's runs are matched
    /// to the stack's from the end, each stage taking its run's first place in the stack plus its
    /// offset, no higher than the last place still open.</summary>
    public static int[] Of(System.ReadOnlySpan<int> stack, System.ReadOnlySpan<int> left)
    {
        // Each entry is a hue for the stage at the same place in left; an empty left gives an
        // empty result.
        var result = new int[left.Length];

        // More runs than the stack has: number the runs in order.
        if (Runs(left) > Runs(stack))
        {
            // Example: left [5,5,7,7,9] gives [0,0,1,1,2]; result[0] keeps its default of 0.
            for (int c = 1; c < left.Length; c++)
                result[c] = left[c] == left[c - 1] ? result[c - 1] : result[c - 1] + 1;
            return result;
        }

        // Walks both lists backwards one run at a time, pairing left's last run with the stack's
        // last run regardless of their values. Since left has no more runs than the stack here, e
        // never falls below 0 while runs remain. Example: stack [3,3,2,1] with left [2,1] gives
        // [2,3].
        int e = stack.Length - 1;
        for (int r = left.Length - 1; r >= 0;)
        {
            RunOf(left, r, out int first, out _);
            RunOf(stack, e, out int shown, out _);
            for (int c = first; c <= r; c++)
                result[c] = Math.Min(shown + (c - first), e);
            r = first - 1;
            e = shown - 1;
        }
        return result;
    }

    /// <summary>Whether <paramref name="left"/> has no more runs than <paramref name="stack"/>.</summary>
    public static bool Fits(System.ReadOnlySpan<int> stack, System.ReadOnlySpan<int> left)
        => Runs(left) <= Runs(stack);

    /// <summary>
    /// What to call a stage: "SEQ n" for the sequence that fires it, with a letter after the
    /// number where several stages in a row share that sequence, in the stack's own order — "SEQ 100b"
    /// the second. A stage outside the stack or without a sequence is "S" and its place.
    /// </summary>
    public static string Tag(System.ReadOnlySpan<int> stack, int index)
    {
        // Example: place 4 holding -1 in a five-stage stack gives "S5".
        if (index < 0 || index >= stack.Length || stack[index] < 0)
            return "S" + (index + 1).ToString(Fmt.Inv);

        int sequence = stack[index];
        RunOf(stack, index, out int first, out int last);
        string tag = "SEQ " + sequence.ToString(Fmt.Inv);
        // Example: stack [100,100,90] gives "SEQ 100a", "SEQ 100b" and "SEQ 90"; a run longer than
        // 26 stages reuses 'z'.
        return last <= first ? tag
            : tag + (char)('a' + Math.Min(index - first, 25));
    }

    /// <summary>
    /// Whether a planning pass keeps the run's stack.
    /// </summary>
    public static bool KeepsStack(bool hasStack, bool fits, bool flies,
                                  bool flew, bool hasPlan, bool samePlan, bool hadPlan)
    {
        // Precedence: no stack or too many runs rejects it, flying keeps it, a current plan keeps
        // it only when unchanged, and with no plan it is kept only if none existed before and the
        // run flew.
        if (!hasStack || !fits) return false;
        if (flies) return true;
        if (hasPlan) return samePlan;
        return !hadPlan && flew;
    }

    /// <summary>The hues one sequence wears in <paramref name="left"/>: its first hue, how many
    /// stages it has there and the hue of its second. A sequence with no stage left takes the hue
    /// after those shed so far, one higher for each earlier engine group no longer in left; one
    /// outside <paramref name="engines"/> is <see cref="StageHueRange.None"/>.</summary>
    public static StageHueRange HuesOf(System.ReadOnlySpan<int> left,
                                        System.ReadOnlySpan<int> numbers,
                                        System.ReadOnlySpan<int> engines, int sequence)
    {
        // Shed ends as one more than the highest hue met before the match, or over all of left
        // when nothing matches.
        int shed = 0;
        for (int i = 0; i < left.Length && i < numbers.Length; i++)
        {
            if (left[i] == sequence)
            {
                int count = 1;
                while (i + count < left.Length && i + count < numbers.Length
                       && left[i + count] == sequence) count++;
                // The second hue is the next stage's where the run has two or more stages, else
                // the first hue again, so a single stage never has two hues.
                return new StageHueRange(numbers[i], count,
                                         numbers[i + Math.Min(count - 1, 1)]);
            }
            shed = Math.Max(shed, numbers[i] + 1);
        }

        // No stage of this sequence is left: place it by its engine group.
        int group = engines.IndexOf(sequence);
        if (group < 0) return StageHueRange.None;
        int hue = shed;
        for (int j = 0; j < group; j++)
            if (!left.Contains(engines[j])) hue++;
        return new StageHueRange(hue, 1, hue);
    }

    /// <summary>
    /// The stage a card's "SEQ n" keys on: the stage's own tag, as
    /// <see cref="Tag(ReadOnlySpan{int}, int)"/> writes it; <see cref="DroppedWord"/> where none of
    /// its run's places is left in <paramref name="numbers"/>; and the tag followed by what now
    /// leads <paramref name="left"/> where another sequence has taken the lead within its run.
    /// </summary>
    public static string KeyOf(System.ReadOnlySpan<int> stack, System.ReadOnlySpan<int> left,
                               System.ReadOnlySpan<int> numbers, int stage)
    {
        string tag = Tag(stack, stage);
        // Out-of-range stages, stages without a sequence, or empty lists keep the plain tag.
        if (stage < 0 || stage >= stack.Length || stack[stage] < 0
            || left.Length == 0 || numbers.Length == 0)
            return tag;

        int sequence = stack[stage];
        RunOf(stack, stage, out int first, out int last);

        // None of the stage's run is kept: it was shed.
        bool kept = false;
        // The values in numbers are compared with the stack places of the stage's run, from first
        // to last.
        foreach (int n in numbers)
            kept |= n >= first && n <= last;
        if (!kept) return DroppedWord;

        // The new leader is added only when the first kept place lies in this run but left leads
        // with another sequence. Example: stack [100,100,90], stage 0, left [80] and numbers [1]
        // give "SEQ 100a, NOW 80".
        if (numbers[0] < first || numbers[0] > last || left[0] == sequence) return tag;
        return tag + ", NOW " + ShortTag(Tag(left, 0));
    }

    /// <summary>The tag without its "SEQ " prefix.</summary>
    public static string ShortTag(string tag) => tag.StartsWith("SEQ ", StringComparison.Ordinal)
        ? tag[4..] : tag;

    /// <summary>The first and last place of the run of equal values in <paramref name="list"/> that holds <paramref name="index"/>.</summary>
    private static void RunOf(System.ReadOnlySpan<int> list, int index, out int first, out int last)
    {
        // Widens from index in both directions while the neighbours equal its value.
        first = last = index;
        while (first > 0 && list[first - 1] == list[index]) first--;
        while (last < list.Length - 1 && list[last + 1] == list[index]) last++;
    }

    private static int Runs(System.ReadOnlySpan<int> list)
    {
        // Counts one run, plus one more for each change of value; an empty list has none. Example:
        // [3,3,2,1] has 3 runs.
        int runs = list.Length > 0 ? 1 : 0;
        for (int i = 1; i < list.Length; i++)
            if (list[i] != list[i - 1]) runs++;
        return runs;
    }
}
