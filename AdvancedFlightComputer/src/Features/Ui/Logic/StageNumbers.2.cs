using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// A band of hues for the entries tied to one stage: the first hue, how
// many entries it covers, and the hue of its second entry.
internal readonly record struct StageHueRange(
    int First,
    int Count,
    int Second)
{
    public static readonly StageHueRange None = new(-1, 0, -1);
    public bool Any => Count > 0;

    public bool TwoHues => Second != First;
}

// The numbering of flown stage entries: adjacent entries sharing a number
// form one run under one stage.
internal static class StageNumbers
{
    // The word for a stage whose entries are all gone.
    public const string DroppedWord = "DROPPED";

    // One stack's numbering against the drawn stack: walking both from
    // their ends run by run, each run of `left` takes the indices of the
    // matching run of `stack`, counting up within the run and held at the
    // drawn run's last index. When `left` has more runs than `stack`, the
    // runs are simply numbered upward from zero.
    public static int[] Of(System.ReadOnlySpan<int> stack, System.ReadOnlySpan<int> left)
    {
        var result = new int[left.Length];
        if (Runs(left) > Runs(stack))
        {
            for (int i = 1; i < left.Length; i++)
            {
                result[i] = left[i] == left[i - 1] ? result[i - 1] : result[i - 1] + 1;
            }
            return result;
        }
        int drawn = stack.Length - 1;
        int n = left.Length - 1;
        while (n >= 0)
        {
            RunOf(left, n, out int lo, out _);
            RunOf(stack, drawn, out int lod, out _);
            for (int i = lo; i <= n; i++)
            {
                result[i] = Math.Min(lod + (i - lo), drawn);
            }
            n = lo - 1;
            drawn = lod - 1;
        }
        return result;
    }

    // Whether the drawn stack can number a new list: it must have at least
    // as many runs.
    public static bool Fits(System.ReadOnlySpan<int> stack, System.ReadOnlySpan<int> left)
    {
        return Runs(left) <= Runs(stack);
    }

    // A stage tag: "SEQ" and the entry's number, with a letter for its
    // place in the run when the run holds more than one entry. An entry
    // without a number is named by its serial, "S" and its position.
    public static string Tag(System.ReadOnlySpan<int> stack, int index)
    {
        if (index < 0 || index >= stack.Length || stack[index] < 0)
            return "S" + (index + 1).ToString(Fmt.Inv);
        int key = stack[index];
        RunOf(stack, index, out int lo, out int hi);
        string tag = "SEQ " + key.ToString(Fmt.Inv);
        return hi <= lo
            ? tag
            : string.Concat(tag.AsSpan(), ((char)('a' + Math.Min(index - lo, 25))).ToString());
    }

    // Whether a refresh keeps the flown stack instead of the computed
    // numbering: only while there is one that still fits; always while it
    // flies; with a plan, when it is the same plan; without one, when the
    // stack was flown and no plan was there before.
    public static bool KeepsStack(bool hasStack, bool fits, bool flies,
        bool flew, bool hasPlan, bool samePlan, bool hadPlan)
    {
        return hasStack && fits && (flies || (hasPlan ? samePlan : !hadPlan && flew));
    }

    // The band of hues carried by one stage's entries: the separation
    // numbers of its run in `left`, or, for a stage not in the list, a hue
    // derived from the engine order past the highest number seen.
    public static StageHueRange HuesOf(
        System.ReadOnlySpan<int> left,
        System.ReadOnlySpan<int> numbers,
        System.ReadOnlySpan<int> engines,
        int sequence)
    {
        int first = 0;
        int index = 0;
        while (index < left.Length && index < numbers.Length)
        {
            if (left[index] == sequence)
            {
                int run = 1;
                while (index + run < left.Length
                    && index + run < numbers.Length
                    && left[index + run] == sequence)
                {
                    run++;
                }
                return new StageHueRange(
                    numbers[index],
                    run,
                    numbers[index + Math.Min(run - 1, 1)]);
            }
            first = Math.Max(first, numbers[index] + 1);
            index++;
        }
        int engineIndex = engines.IndexOf(sequence);
        if (engineIndex < 0)
        {
            return StageHueRange.None;
        }
        int derived = first;
        for (int i = 0; i < engineIndex; i++)
        {
            if (!left.Contains(engines[i]))
            {
                derived++;
            }
        }
        return new StageHueRange(derived, 1, derived);
    }

    // The key an entry's state is tracked under: its tag; the dropped word
    // when no number falls within its run; and its tag with the current
    // first entry's tag appended when the first number falls within its
    // run but the first entry now belongs to another stage.
    public static string KeyOf(
        System.ReadOnlySpan<int> stack,
        System.ReadOnlySpan<int> left,
        System.ReadOnlySpan<int> numbers,
        int stage)
    {
        string key = Tag(stack, stage);
        if (stage < 0 || stage >= stack.Length
            || stack[stage] < 0 || left.Length == 0 || numbers.Length == 0) return key;
        int sequence = stack[stage];
        RunOf(stack, stage, out int lo, out int hi);
        bool any = false;
        foreach (int n in numbers)
        {
            any |= n >= lo && n <= hi;
        }
        if (!any) return DroppedWord;
        return numbers[0] >= lo && numbers[0] <= hi && left[0] != sequence
            ? key + ", NOW " + ShortTag(Tag(left, 0)) : key;
    }

    // A tag without its leading "SEQ ".
    public static string ShortTag(string tag) =>
        tag.StartsWith("SEQ ", StringComparison.Ordinal) ? tag[4..] : tag;

    private static void RunOf(
        System.ReadOnlySpan<int> list,
        int index,
        out int first,
        out int last)
    {
        first = last = index;
        while (first > 0 && list[first - 1] == list[index])
            first--;
        while (last < list.Length - 1 && list[last + 1] == list[index])
            last++;
    }

    private static int Runs(System.ReadOnlySpan<int> list)
    {
        int n = list.Length > 0 ? 1 : 0;
        for (int i = 1; i < list.Length; i++)
            if (list[i] != list[i - 1])
                n++;
        return n;
    }
}
