/*
 * Fits text to a column counted in characters: Cut keeps one line and marks the loss with "...",
 * while Split keeps every word across as many lines as it needs.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Fitting a line to a column: either cut to a length with an ellipsis, or
/// split into full lines at word boundaries.
/// </summary>
internal static class ShortLines
{
    /// <summary>The default wrap width for hints, in characters.</summary>
    public const int Max = 70;

    /// <summary>
    /// The single fallback for callers without a width of their own. Cuts the
    /// text to <paramref name="max"/> characters, the last three of them an
    /// ellipsis, with trailing spaces before the ellipsis removed.
    /// </summary>
    public static string Cut(string text, int max)
    {
        text ??= "";
        if (text.Length <= max) return text;
        // Example: Cut("Hello world", 9) takes "Hello " and trims it, giving "Hello..." of eight
        // characters.
        return text[..Math.Max(0, max - 3)].TrimEnd() + "...";
    }

    /// <summary>
    /// Prose split into full lines at word boundaries, every line at most
    /// <paramref name="width"/> long. A word longer than the width is split
    /// where the width ends.
    /// </summary>
    public static List<string> Split(string text, int width)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;
        width = Math.Max(1, width);
        int start = 0;
        while (start < text.Length && text[start] == ' ') start++;
        while (start < text.Length)
        {
            int len = Math.Min(width, text.Length - start);
            if (start + len < text.Length)
            {
                // The backward search covers start+1 through start+len, so a space just past a
                // full row still breaks there: "abc def" at width 3 gives "abc", then "def".
                int space = text.LastIndexOf(' ', start + len, len);
                if (space > start) len = space - start;
            }
            lines.Add(text.Substring(start, len).TrimEnd());
            start += len;
            while (start < text.Length && text[start] == ' ') start++;
        }
        return lines;
    }
}
