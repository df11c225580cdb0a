namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One number shown in the plane head, worth from <c>Rank</c> 0 down, possibly cut to <c>Short</c>.</summary>
internal readonly record struct HeadValue(string Text, int Rank = 0, string Short = "", PlanTone Tone = PlanTone.Plain)
{
    /// <summary>The cut form, or the word itself when the word is as short as it gets.</summary>
    public string ShortText => Short.Length > 0 ? Short : Text;
}

/// <summary>A number with where its coloured text starts.</summary>
internal readonly record struct HeadCell(string Text, float X, PlanTone Tone);

/// <summary>
/// Fits head and readout numbers into the room there is: the least worth numbers are dropped
/// until the rest fit in their short form, then numbers are given their full form, most worth
/// first, as long as they still fit.
/// </summary>
internal static class HeadNumbers
{
    /// <summary>Between numbers.</summary>
    public const string Gap = "   ";

    private const byte Gone = 0;
    private const byte ShortForm = 1;
    private const byte LongForm = 2;

    /// <summary>The numbers that fit, joined by the gap.</summary>
    public static string Fit(IReadOnlyList<HeadValue> values, Func<string, float> measure, float room)
        => string.Join(Gap, Cells(values, measure, room).ConvertAll(c => c.Text));

    /// <summary>Each number that fits with where its coloured text starts, so its figure keeps its colour.</summary>
    public static List<HeadCell> Cells(IReadOnlyList<HeadValue> values, Func<string, float> measure, float room)
    {
        var cells = new List<HeadCell>(values?.Count ?? 0);
        int count = values?.Count ?? 0;
        if (count == 0)
            return cells;
        Span<byte> form = count <= 16 ? stackalloc byte[16] : new byte[count];
        form = form[..count];
        Forms(values!, measure, room, form);
        float gap = measure(Gap);
        float x = 0f;
        for (int i = 0; i < count; i++)
        {
            if (form[i] == Gone)
                continue;
            var text = form[i] == LongForm ? values![i].Text : values![i].ShortText;
            cells.Add(new HeadCell(text, x, values[i].Tone));
            x += measure(HeldWidthText(text)) + gap;
        }
        return cells;
    }

    /// <summary>
    /// Where a word would start if it followed the readouts, or -1 when it would not fit the room
    /// beside them.
    /// </summary>
    public static float WordX(IReadOnlyList<HeadCell> cells, string word, Func<string, float> measure, float room)
    {
        if (cells.Count == 0)
            return 0f;
        var last = cells[^1];
        float x = last.X + measure(HeldWidthText(last.Text)) + measure(Gap);
        return x + measure(word) <= room ? x : -1f;
    }

    /// <summary>
    /// The forms that fit: all short first, dropping the least worth number while that is too
    /// wide; then, rank by rank from the most worth, each number in full where it still fits.
    /// </summary>
    private static void Forms(IReadOnlyList<HeadValue> values, Func<string, float> measure, float room, Span<byte> form)
    {
        int count = values.Count;
        form.Fill(ShortForm);
        float gap = measure(Gap);
        float width = Width(values, form, measure, gap);
        while (width > room)
        {
            int drop = -1;
            for (int i = 0; i < count; i++)
                if (form[i] != Gone && (drop < 0 || values[i].Rank >= values[drop].Rank))
                    drop = i;
            if (drop < 0)
                return; // nothing to drop: say what there is
            form[drop] = Gone;
            width = Width(values, form, measure, gap);
        }
        int worst = 0;
        for (int i = 0; i < count; i++)
            worst = Math.Max(worst, values[i].Rank);
        for (int rank = 0; rank <= worst; rank++)
            for (int i = 0; i < count; i++)
                if (values[i].Rank == rank && form[i] == ShortForm && values[i].Short.Length != 0)
                {
                    form[i] = LongForm;
                    if (Width(values, form, measure, gap) > room)
                        form[i] = ShortForm;
                }
    }

    /// <summary>
    /// The text as wide as it is held on screen: a first figure of fewer than three digits is
    /// padded with leading zeros, so the width does not jump as the figure changes.
    /// </summary>
    public static string HeldWidthText(string text)
    {
        int digit = 0;
        while (digit < text.Length && !char.IsAsciiDigit(text[digit]))
            digit++;
        int digits = digit;
        while (digits < text.Length && char.IsAsciiDigit(text[digits]))
            digits++;
        int held = 3 - (digits - digit);
        return digit >= text.Length || held <= 0 ? text : text[..digit] + new string('0', held) + text[digit..];
    }

    /// <summary>
    /// What a card holds: the numbers not already in the shown text, one per line, then the
    /// card's own text after a blank line.
    /// </summary>
    public static string Card(IReadOnlyList<HeadValue> values, string shown, string card)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < (values?.Count ?? 0); i++)
            if (!shown.Contains(values![i].Text, StringComparison.Ordinal))
            {
                if (text.Length > 0)
                    text.Append('\n');
                text.Append(values![i].Text);
            }
        if (card.Length > 0)
        {
            if (text.Length > 0)
                text.Append("\n\n");
            text.Append(card);
        }
        return text.ToString();
    }

    private static float Width(IReadOnlyList<HeadValue> values, ReadOnlySpan<byte> form, Func<string, float> measure, float gap)
    {
        float width = 0f;
        bool any = false;
        for (int i = 0; i < values.Count; i++)
            if (form[i] != Gone)
            {
                width += measure(HeldWidthText(form[i] == LongForm ? values[i].Text : values[i].ShortText)) + (any ? gap : 0f);
                any = true;
            }
        return width;
    }
}
