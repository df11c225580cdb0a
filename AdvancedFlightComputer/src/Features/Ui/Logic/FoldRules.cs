using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// One part of a foldable panel: its name, whether it is listed this frame, its draw, and
// an optional summary that stands for the name on a closed fold's line.
internal readonly record struct FoldPart(
    string Name,
    bool Shows,
    System.Action Draw = null,
    string Summary = "");

// What the fold rules decide once the panel list is computed: which parts are listed,
// the line a closed fold shows, and how a line too wide for its panel is shortened.
internal static class FoldRules
{
    // Whether any named part is listed at all.
    public static bool HasRows(ReadOnlySpan<FoldPart> parts)
    {
        foreach (var part in parts)
        {
            if (part.Shows && part.Name.Length > 0)
            {
                return true;
            }
        }

        return false;
    }

    // What a closed fold shows: the listed parts' summaries, or their names where they
    // have none, lower-cased and joined by commas.
    public static string Contents(ReadOnlySpan<FoldPart> parts)
    {
        var taken = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            if (part.Shows && part.Name.Length > 0)
            {
                taken.Add((part.Summary.Length > 0 ? part.Summary : part.Name).ToLowerInvariant());
            }
        }

        return string.Join(", ", taken);
    }

    // The label a closed fold reads by: the name, then the Contents and a count of
    // changed settings.
    public static string Label(string name, ReadOnlySpan<FoldPart> parts, int changed = 0)
    {
        var content = Contents(parts);
        var count = changed > 0 ? $"{changed.ToString(Fmt.Inv)} CHANGED" : "";
        var taken = content.Length > 0 && count.Length > 0 ? $"{content} ({count})" : $"{content}{count}";
        return taken.Length > 0 ? $"{name}: {taken.ToUpperInvariant()}" : name;
    }

    // The detail part of the fold's text, shortened until it fits the room: whole list
    // items are dropped from the end first, keeping a trailing changed count, then whole
    // words. If not even one word fits, the result is empty.
    public static string FitSummary(string detail, float room, Func<string, float> width)
    {
        if (width(detail) <= room)
        {
            return detail;
        }

        var count = "";
        var core = detail;
        var changed = detail.LastIndexOf(" (", StringComparison.Ordinal);
        if (changed > 0 && detail.EndsWith(" CHANGED)", StringComparison.Ordinal))
        {
            count = detail[changed..];
            core = detail[..changed];
        }

        var comma = core.LastIndexOf(", ", StringComparison.Ordinal);
        while (comma > 0)
        {
            core = core[..comma];
            if (width($"{core}{count}") <= room)
            {
                return $"{core}{count}";
            }

            comma = core.LastIndexOf(", ", StringComparison.Ordinal);
        }

        var space = core.LastIndexOf(' ');
        while (space > 0)
        {
            core = core[..space];
            if (width(core) <= room)
            {
                return core;
            }

            space = core.LastIndexOf(' ');
        }

        return width(core) <= room ? core : "";
    }

    // The whole text if it fits the room, otherwise nothing at all.
    public static string WholeOrNone(string detail, float room, Func<string, float> width) =>
        width(detail) <= room ? detail : "";

    // A heading line halved back into the run-in and summary it was built from.
    public static (string Name, string Summary) Split(string label)
    {
        var cut = label.IndexOf(": ", StringComparison.Ordinal);
        if (cut <= 0)
        {
            return (label, "");
        }

        // A lower-case letter before the colon marks a plain sentence, not a heading.
        for (var i = 0; i < cut; i++)
        {
            if (char.IsLower(label[i]))
            {
                return (label, "");
            }
        }

        return (label[..cut], Fmt.Sentence(label[(cut + 2)..]));
    }
}
