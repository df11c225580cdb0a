/*
 * Wraps text to a width measured by the caller and returns it with newlines at the breaks. Break
 * splits the source at its own newlines, WrapParagraph turns each paragraph into start and length
 * slices of the source, and KeepCompany may rebalance a paragraph's last two slices. Break then
 * joins the slices with newlines. Each measure spans the source including the spaces between
 * words, so width is in whatever unit the measure returns.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System.Text;

/// <summary>
/// Sentence wrap for the text header, and for the places that have to ask
/// how long a wrapped line will be before they draw it.
///
/// The width a line is wrapped at is the same width that decides which lines
/// need the masks, and the same measure answers both. One function, one answer.
///
/// Each paragraph is wrapped greedily: a line is extended word by word while
/// it fits, and started afresh from the word that did not. A paragraph that
/// fits its own wrap is given back as it was. A last line holding a single
/// word takes the previous line's last word with it when the two still fit.
/// </summary>
internal static class SentenceWrap
{
    /// <summary>
    /// These per-thread buffers are created on first use in each thread and cleared by every Break,
    /// so repeated calls allocate only the result string.
    /// </summary>
    [ThreadStatic] private static List<Slice>? _slices;
    [ThreadStatic] private static StringBuilder? _sb;

    /// <summary>
    /// The text with a newline put in place of a space wherever a wrapped line
    /// would pass <paramref name="width"/>. Used to ask how long the line will
    /// be before it is drawn.
    /// </summary>
    public static string Break(string text, float width, Func<string, float> measure)
        => Break(text, width, (ReadOnlySpan<char> span) => measure(span.ToString()));

    /// <summary>
    /// The same answer measured over spans of the source, so no substring is
    /// allocated for each measure.
    /// </summary>
    public static string Break(string text, float width, SpanMeasure measure)
    {
        ReadOnlySpan<char> all = text.AsSpan();
        // Empty text, or a single paragraph that fits whole, comes back as the same instance
        // without touching the buffers.
        if (text.Length is 0 || (all.IndexOf('\n') < 0 && measure(all) <= width)) return text;

        var slices = _slices ??= new(16);
        slices.Clear();

        int pos = 0;
        while (true)
        {
            int nl = text.IndexOf('\n', pos);
            // A doubled or trailing newline gives an empty paragraph, which becomes a zero-length
            // slice and so an empty line in the result.
            WrapParagraph(text, pos, nl >= 0 ? nl : text.Length, width, measure, slices);
            if (nl < 0) break;
            pos = nl + 1;
        }

        // Reached when the one paragraph stayed one row, for instance a single word wider than the
        // width.
        if (slices.Count is 1 && slices[0].Start is 0 && slices[0].Length == text.Length) return text;

        var sb = _sb ??= new(text.Length + slices.Count);
        sb.Clear().EnsureCapacity(text.Length + slices.Count);
        for (int i = 0; i < slices.Count; i++)
        {
            if (i > 0) sb.Append('\n');
            var (start, length) = slices[i];
            if (length > 0) sb.Append(text, start, length);
        }
        return sb.ToString();
    }

    private static void WrapParagraph(string text, int pStart, int pEnd, float width, SpanMeasure measure,
        List<Slice> rows)
    {
        int first = rows.Count;
        int cur = pStart, curLen = 0, word = pStart;
        while (true)
        {
            int sp = text.IndexOf(' ', word, pEnd - word);
            int wordEnd = sp >= 0 ? sp : pEnd;
            int wordLen = wordEnd - word;
            // The first word of a row is taken without measuring, so a word wider than the width
            // sits alone on its row and is never split.
            if (curLen is 0) { cur = word; curLen = wordLen; }
            else
            {
                int w = wordEnd - cur;
                // Example: with a width that holds five characters, "aa bb" fits but "aa bb cc"
                // does not, so (0,5) is stored and "cc" starts the next row.
                if (measure(text.AsSpan(cur, w)) > width) { rows.Add(new(cur, curLen)); cur = word; curLen = wordLen; }
                else curLen = w;
            }
            if (sp < 0) break;
            word = sp + 1;
        }
        rows.Add(new(cur, curLen));
        KeepCompany(text, rows, first, width, measure);
    }

    /// <summary>
    /// The last line of a broken text, or the text itself when it holds no
    /// line break.
    /// </summary>
    public static string LastRow(string broken)
    {
        int nl = broken.LastIndexOf('\n');
        return nl < 0 ? broken : broken[(nl + 1)..];
    }

    private static void KeepCompany(string text, List<Slice> rows, int first, float width, SpanMeasure measure)
    {
        int last = rows.Count - 1;
        if (last <= first) return;
        var lastR = rows[last];
        if (lastR.Length > 0 && text.IndexOf(' ', lastR.Start, lastR.Length) >= 0) return;
        var prev = rows[last - 1];
        if (prev.Length is 0) return;
        int sp = text.LastIndexOf(' ', prev.Start + prev.Length - 1, prev.Length);
        // Returns unless the previous row holds at least two spaces, so giving up its last word
        // still leaves it two words.
        if (sp <= prev.Start || text.IndexOf(' ', prev.Start, prev.Length) == sp) return;
        int ws = sp + 1, joinedLen = lastR.Start + lastR.Length - ws;
        // The last row must also begin exactly one space after the previous row ends.
        if (ws + joinedLen > text.Length || lastR.Start != prev.Start + prev.Length + 1) return;
        if (measure(text.AsSpan(ws, joinedLen)) > width) return;
        rows[last - 1] = new(prev.Start, sp - prev.Start);
        // Example: rows "aa bb cc" and "dd" become "aa bb" and "cc dd" when "cc dd" fits the
        // width.
        rows[last] = new(ws, joinedLen);
    }

    private readonly record struct Slice(int Start, int Length);

    public delegate float SpanMeasure(ReadOnlySpan<char> text);
}
