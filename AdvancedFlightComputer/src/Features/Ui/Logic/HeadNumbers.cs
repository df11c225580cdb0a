/*
 * Fits a row of head values into a pixel width. Forms decides for each value whether it is
 * dropped, shown short or shown long. Cells lays out the values that remain from left to right,
 * and Fit and Card turn that layout into text. Every width comes from the caller's measure
 * function applied to HeldWidthText, so a value that keeps three or fewer digits measures the same
 * as it ticks. WordX carries a laid-out row on for one more word.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One numbers-head value. When the row runs over, the value with the highest Rank
/// gives up its room first. Short, when not empty, is the form the value takes while the
/// row is tight.</summary>
/// <param name="Tone">Ink that says good, noted, or bad. Plain keeps the row's own ink.</param>
internal readonly record struct HeadValue(string Text, int Rank = 0, string Short = "", PlanTone Tone = PlanTone.Plain)
{
    /// <summary>The short form, or the long form when the value has none.</summary>
    public string ShortText => Short.Length > 0 ? Short : Text;
}

/// <summary>One word of a row at the x it starts.</summary>
internal readonly record struct HeadCell(string Text, float X, PlanTone Tone);

/// <summary>The fitting that fits one stretch of a numbers run into its room. Widths are
/// measured with their digits held, so the joins sit in the same columns while the values
/// change. Pulled out so the rule is the same one however it is drawn.</summary>
internal static class HeadNumbers
{
    /// <summary>The space the cursor adds between two words.</summary>
    public const string Gap = "   ";

    /// <summary>
    /// One byte per value in the form span. Forms starts every value at ShortForm and only ever
    /// moves it to Gone or to LongForm.
    /// </summary>
    private const byte Gone = 0;
    private const byte ShortForm = 1;
    private const byte LongForm = 2;

    /// <summary>The whole row as one line, fitted into <paramref name="room"/> pixels. The
    /// drawn row places the same cells one at a time instead.</summary>
    public static string Fit(IReadOnlyList<HeadValue> values, Func<string, float> measure, float room) =>
        string.Join(Gap, Cells(values, measure, room).ConvertAll(c => c.Text));

    /// <summary>The faces that fit into <paramref name="room"/> pixels, each at the x its
    /// left edge draws at.</summary>
    public static List<HeadCell> Cells(IReadOnlyList<HeadValue> values, Func<string, float> measure, float room)
    {
        // A null or empty list gives an empty row without calling measure.
        var cells = new List<HeadCell>(values?.Count ?? 0);
        int count = values?.Count ?? 0;
        if (count == 0)
        {
            return cells;
        }

        // 0 gone, 1 short form, 2 long form.
        Span<byte> form = count <= 16 ? stackalloc byte[16] : new byte[count];
        form = form.Slice(0, count);
        Forms(values, measure, room, form);

        float gap = measure(Gap);
        float x = 0f;
        for (int i = 0; i < count; i++)
        {
            if (form[i] == Gone)
            {
                continue;
            }
            string face = form[i] == LongForm ? values[i].Text : values[i].ShortText;
            cells.Add(new HeadCell(face, x, values[i].Tone));
            // The next x is this face's held width plus one gap, the same sum Width adds, so the
            // cells fill exactly the width Forms checked against room. Example: faces measuring 40
            // and 30 with a 10-pixel gap start at 0 and 50.
            x += measure(HeldWidthText(face)) + gap;
        }
        return cells;
    }

    /// <summary>The x for <paramref name="word"/> after a run's cells — the cursor's — or
    /// -1 where it would not fit into <paramref name="room"/>. Pixels, left to right from
    /// zero.</summary>
    public static float WordX(
        IReadOnlyList<HeadCell> cells,
        string word,
        Func<string, float> measure,
        float room)
    {
        // With no cells the word starts at zero, and it is not checked against room.
        if (cells.Count == 0)
        {
            return 0f;
        }
        HeadCell last = cells[cells.Count - 1];
        float x = last.X + measure(HeldWidthText(last.Text)) + measure(HeadNumbers.Gap);
        // Example: last cell at 50, 30 wide, gap 10 gives x 90; a 25-pixel word fits a room of 115
        // but not one of 110, which returns -1.
        return x + measure(word) <= room ? x : -1f;
    }

    /// <summary>The faces that fit into <paramref name="room"/> pixels, into
    /// <paramref name="form"/> — one byte per value, filled here. Short first, the
    /// highest-ranked value dropping until it fits; then each value with a short form gets
    /// its long form back where the room allows.</summary>
    private static void Forms(
        IReadOnlyList<HeadValue> values,
        Func<string, float> measure,
        float room,
        Span<byte> form)
    {
        int count = values.Count;
        form.Fill(ShortForm);
        float gap = measure(Gap);
        float width = Width(values, form, measure, gap);
        while (width > room)
        {
            int worst = -1;
            for (int i = 0; i < count; i++)
            {
                // Keeps the highest Rank still shown. Equal ranks do not skip, so the last value
                // of a tie is dropped first. If every value is already gone the method returns
                // with all of them gone.
                if (form[i] == Gone || (worst >= 0 && values[i].Rank < values[worst].Rank))
                {
                    continue;
                }
                worst = i;
            }
            if (worst < 0)
            {
                return;
            }
            form[worst] = Gone;
            width = Width(values, form, measure, gap);
        }

        // What the room still has, given back as long forms to the lowest-ranked values
        // first.
        int top = 0;
        for (int i = 0; i < count; i++)
        {
            top = Math.Max(top, values[i].Rank);
        }
        // Ranks run from zero up to the highest, so every lower-ranked value is tried in its long
        // form before any higher one. Each try is undone if the whole row then overflows, and
        // dropped values never come back here.
        for (int rank = 0; rank <= top; rank++)
        {
            for (int i = 0; i < count; i++)
            {
                if (values[i].Rank != rank || form[i] != ShortForm || values[i].Short.Length == 0)
                {
                    continue;
                }
                form[i] = LongForm;
                if (Width(values, form, measure, gap) > room)
                {
                    form[i] = ShortForm;
                }
            }
        }
    }

    /// <summary>The face with its first run of digits padded with zeros to three, so the
    /// measured width steps only between digit counts above that and the joins stay put.</summary>
    public static string HeldWidthText(string text)
    {
        int digits = 0;
        while (digits < text.Length && !char.IsAsciiDigit(text[digits]))
        {
            digits++;
        }
        int end = digits;
        while (end < text.Length && char.IsAsciiDigit(text[end]))
        {
            end++;
        }
        int pad = 3 - (end - digits);
        // Example: "7 km" is measured as "007 km" and "12.5" as "012.5", while "1234" or text with
        // no digits is measured unchanged.
        return digits >= text.Length || pad <= 0
            ? text
            : text.Substring(0, digits) + new string('0', pad) + text.Substring(digits);
    }

    /// <summary>What the card under a trimmed row shows: the values not already in the
    /// shown row, one per line, followed by <paramref name="card"/>.</summary>
    public static string Card(IReadOnlyList<HeadValue> values, string shown, string card)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < (values?.Count ?? 0); i++)
        {
            // An ordinal substring test against the long Text, so a value shown only in its short
            // form is still listed here.
            if (shown.Contains(values[i].Text, StringComparison.Ordinal))
            {
                continue;
            }
            if (text.Length > 0)
            {
                text.Append('\n');
            }
            text.Append(values[i].Text);
        }
        // A blank line separates the listed values from the card text, and either part may be
        // empty.
        if (card.Length > 0)
        {
            if (text.Length > 0)
            {
                text.Append("\n\n");
            }
            text.Append(card);
        }
        return text.ToString();
    }

    /// <summary>The width the run takes with each value in its <paramref name="form"/>, at
    /// the digits it is held to.</summary>
    private static float Width(
        IReadOnlyList<HeadValue> values,
        ReadOnlySpan<byte> form,
        Func<string, float> measure,
        float gap)
    {
        float width = 0f;
        bool first = false;
        for (int i = 0; i < values.Count; i++)
        {
            if (form[i] == Gone)
            {
                continue;
            }
            // The gap is added before every shown value but the first: widths 40, 30 and 20 with a
            // 10-pixel gap sum to 110.
            width += measure(HeldWidthText(form[i] == LongForm ? values[i].Text : values[i].ShortText))
                + (first ? gap : 0f);
            first = true;
        }
        return width;
    }
}
