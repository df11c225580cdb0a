using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// Breaks prose where a measure function says it is wide. The caller passes its width
// function. Line breaks are honoured, and a paragraph never ends on a lone word.
internal static class SentenceWrap
{
    public static string Break(string text, float width, Func<string, float> measure)
    {
        if (text.Length == 0 || (text.IndexOf('\n') < 0 && measure(text) <= width)) return text;
        var rows = new List<string>();
        foreach (string para in text.Split('\n'))
        {
            int first = rows.Count;
            string row = "";
            foreach (string word in para.Split(' '))
            {
                string join = row.Length == 0 ? word : row + " " + word;
                if (row.Length > 0 && measure(join) > width) { rows.Add(row); row = word; }
                else row = join;
            }
            rows.Add(row);
            KeepCompany(rows, first, width, measure);
        }
        return string.Join("\n", rows);
    }

    // The last row of broken text.
    public static string LastRow(string broken)
    {
        int at = broken.LastIndexOf('\n');
        return at < 0 ? broken : broken.Substring(at + 1);
    }

    // Carries the last word back onto the row above while the pair still fits; a
    // paragraph never hangs a single word of its own.
    private static void KeepCompany(List<string> rows, int first, float width, Func<string, float> measure)
    {
        int last = rows.Count - 1;
        if (last <= first || rows[last].IndexOf(' ') >= 0) return;
        string above = rows[last - 1];
        int space = above.LastIndexOf(' ');
        if (space <= 0 || above.IndexOf(' ') == space) return;
        string joined = above.Substring(space + 1) + " " + rows[last];
        if (measure(joined) > width) return;
        rows[last - 1] = above.Substring(0, space);
        rows[last] = joined;
    }
}
