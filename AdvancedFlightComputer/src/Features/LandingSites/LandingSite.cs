/*
 * Reads landing sites from a TOML-like text, one line at a time, and turns each [[site]] table
 * into a LandingSite. For every line or site it skips or questions, it adds a note with the source
 * and line number. Parse walks the lines, strips comments, splits key = value pairs with TrySplit
 * and gathers one site's keys in a dictionary. Flush then checks that dictionary, builds the
 * record and appends it to the caller's list. Both lists belong to the caller, so calls that reuse
 * them add to them, and an id already in the list keeps any later site with that id out.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// One accepted site. LonDeg is already wrapped into -180 to 180, HeightM stays NaN unless Fixed is
/// true, and Source is the source text given to Parse.
/// </summary>
internal sealed record LandingSite(
    string Id,
    string Name,
    string Group,
    string System,
    string Body,
    double LatDeg,
    double LonDeg,
    bool Fixed,
    double HeightM,
    double UsableRadiusM,
    string Source);

internal static class LandingSiteFile
{
    public const string FileName = "AfcLandingSites.toml";

    public const string HeightTerrain = "terrain";
    public const string HeightFixed = "fixed";

    public const double DefaultUsableRadiusM = 20.0;
    public const double MaxUsableRadiusM = 500.0;

    /// <summary>
    /// Keys that Flush reads, compared case-sensitively. Any other key in an accepted site is named
    /// in a note but does not stop the site.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> KnownKeys = new(System.StringComparer.Ordinal)
    {
        "id", "name", "group", "system", "body", "latitude", "longitude",
        "height", "heightAboveMeanRadius", "usableRadius"
    };

    public static void Parse(
        System.Collections.Generic.IReadOnlyList<string> lines,
        string source,
        System.Collections.Generic.List<LandingSite> into,
        System.Collections.Generic.List<string> notes)
    {
        // Stays null before the first [[site]] header and after any other table header, so keys in
        // those places are not gathered.
        System.Collections.Generic.Dictionary<string, (string Value, bool Quoted)> entry = null;
        var entryLine = 0;
        var ignoring = false;

        for (var index = 0; index < lines.Count; index++)
        {
            // Cutting the comment before trimming lets a line such as "# note" end up empty and be
            // skipped.
            var line = StripComment(lines[index]).Trim();
            var lineNumber = index + 1;
            if (line.Length == 0)
            {
                continue;
            }

            // Whitespace is removed before the comparison, so "[[ site ]]" also starts a new site.
            if (line.Replace(" ", "").Replace("\t", "") == "[[site]]")
            {
                // Each new header first closes the site gathered so far, so sites are checked in
                // file order.
                Flush(entry, entryLine, source, into, notes);
                entry = new(System.StringComparer.Ordinal);
                entryLine = lineNumber;
                ignoring = false;
                continue;
            }

            // Any other header ends the current site and sets ignoring, which skips every key
            // until the next [[site]].
            if (line[0] == '[')
            {
                Flush(entry, entryLine, source, into, notes);
                entry = null;
                ignoring = true;
                notes.Add($"{source}:{lineNumber}: the table '{line}' is not [[site]], so its keys are ignored.");
                continue;
            }

            if (ignoring)
            {
                continue;
            }

            if (entry == null)
            {
                notes.Add($"{source}:{lineNumber}: a key outside any [[site]] table is ignored.");
                continue;
            }

            if (!TrySplit(line, out var key, out var value, out var quoted))
            {
                notes.Add($"{source}:{lineNumber}: '{line}' is not key = value, so it is ignored.");
                continue;
            }

            if (entry.ContainsKey(key))
            {
                notes.Add($"{source}:{lineNumber}: '{key}' is given twice in one site, the last value counts.");
            }

            // Assigning by index rather than Add keeps the last value for a repeated key instead
            // of throwing.
            entry[key] = (value, quoted);
        }

        // Closes the last site, which has no following header to trigger Flush.
        Flush(entry, entryLine, source, into, notes);
    }

    private static void Flush(
        System.Collections.Generic.Dictionary<string, (string Value, bool Quoted)> entry,
        int line,
        string source,
        System.Collections.Generic.List<LandingSite> into,
        System.Collections.Generic.List<string> notes)
    {
        if (entry == null)
        {
            return;
        }

        var where = $"{source}:{line}";
        var id = Text(entry, "id");
        var describe = id.Length > 0 ? $"site '{id}'" : "a site";
        // All problems are collected before deciding, so one note lists every reason a site is
        // left out.
        var problems = new System.Collections.Generic.List<string>();

        var name = Text(entry, "name");
        var system = Text(entry, "system");
        var body = Text(entry, "body");

        if (id.Length == 0)
        {
            problems.Add("no id");
        }

        if (name.Length == 0)
        {
            problems.Add("no name");
        }

        if (body.Length == 0)
        {
            problems.Add("no body");
        }

        var latDeg = Number(entry, "latitude", problems);
        var lonDeg = Number(entry, "longitude", problems);
        // The range check runs only on finite values, because Number has already reported a
        // missing or unreadable latitude as NaN.
        if (double.IsFinite(latDeg) && System.Math.Abs(latDeg) > 90.0)
        {
            problems.Add("a latitude outside -90 to 90");
        }

        if (double.IsFinite(lonDeg) && System.Math.Abs(lonDeg) > 360.0)
        {
            problems.Add("a longitude outside -360 to 360");
        }

        // A missing height means terrain, and in that case heightM stays NaN.
        var height = entry.TryGetValue("height", out var heightEntry) ? heightEntry.Value.Trim() : HeightTerrain;
        var fixedHeight = height == HeightFixed;
        var heightM = double.NaN;
        if (!fixedHeight && height != HeightTerrain)
        {
            problems.Add($"height '{height}', which is neither '{HeightTerrain}' nor '{HeightFixed}'");
        }
        else if (fixedHeight)
        {
            if (!entry.ContainsKey("heightAboveMeanRadius"))
            {
                problems.Add("height 'fixed' with no heightAboveMeanRadius");
            }
            else
            {
                heightM = Number(entry, "heightAboveMeanRadius", problems);
            }
        }

        // Without usableRadius the site gets 20 m. A given value must satisfy 0 < r <= 500, so 0
        // or 600 leaves the site out.
        var usable = DefaultUsableRadiusM;
        if (entry.ContainsKey("usableRadius"))
        {
            usable = Number(entry, "usableRadius", problems);
            if (double.IsFinite(usable) && (usable <= 0.0 || usable > MaxUsableRadiusM))
            {
                problems.Add($"a usableRadius that is not above zero and at most {MaxUsableRadiusM:F0} m");
            }
        }

        if (problems.Count > 0)
        {
            notes.Add($"{where}: {describe} is left out because it has {string.Join(", ", problems)}.");
            return;
        }

        // These notes, and the one below, are added only for sites that pass every check.
        var extra = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(entry.Keys, k => !KnownKeys.Contains(k)));
        if (extra.Count > 0)
        {
            notes.Add($"{where}: {describe} has keys that AFC does not read: {string.Join(", ", extra)}.");
        }

        if (!fixedHeight && entry.ContainsKey("heightAboveMeanRadius"))
        {
            notes.Add($"{where}: {describe} has height 'terrain', so its heightAboveMeanRadius is not used.");
        }

        // Sites already in the list, including ones from an earlier call with the same list, win
        // over a later site with the same id.
        if (into.Exists(s => s.Id == id))
        {
            notes.Add($"{where}: {describe} is left out because an earlier site has the same id.");
            return;
        }

        into.Add(new(
            id,
            name,
            Text(entry, "group"),
            system,
            body,
            latDeg,
            NormalizeLonDeg(lonDeg),
            fixedHeight,
            heightM,
            usable,
            source));
    }

    /// <summary>
    /// A missing key gives an empty string, which Flush treats as absent for id, name and body.
    /// </summary>
    private static string Text(System.Collections.Generic.Dictionary<string, (string Value, bool Quoted)> entry, string key)
    {
        return entry.TryGetValue(key, out var found) ? found.Value.Trim() : "";
    }

    private static double Number(
        System.Collections.Generic.Dictionary<string, (string Value, bool Quoted)> entry,
        string key,
        System.Collections.Generic.List<string> problems)
    {
        if (!entry.TryGetValue(key, out var found))
        {
            problems.Add($"no {key}");
            return double.NaN;
        }

        // A quoted value is rejected even if its text is numeric. Underscores are removed first,
        // so 1_000 reads as 1000, and the invariant culture keeps '.' as the decimal point. Text
        // such as "Infinity" parses but fails the finite check.
        if (found.Quoted
            || !double.TryParse(found.Value.Replace("_", ""),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var number)
            || !double.IsFinite(number))
        {
            problems.Add($"{key} '{found.Value}', which is not a number");
            return double.NaN;
        }

        return number;
    }

    /// <summary>
    /// Maps any longitude into [-180, 180). For example, 190 becomes 370 % 360 = 10, then -170. For
    /// -190, the remainder is -10, which becomes 350 and then 170. 180 itself becomes -180.
    /// </summary>
    public static double NormalizeLonDeg(double lonDeg)
    {
        var wrapped = (lonDeg + 180.0) % 360.0;
        if (wrapped < 0.0)
        {
            wrapped += 360.0;
        }

        return wrapped - 180.0;
    }

    /// <summary>
    /// Tracks whether the scan is inside a single- or double-quoted string, so a # inside quotes is
    /// kept. For example, name = "A#1" # x keeps name = "A#1". A backslash skips the next character
    /// only inside double quotes, so \" does not close the string.
    /// </summary>
    internal static string StripComment(string line)
    {
        var quote = '\0';
        for (var index = 0; index < line.Length; index++)
        {
            var c = line[index];
            if (quote == '"' && c == '\\')
            {
                index++;
                continue;
            }

            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            if (c == '"' || c == '\'')
            {
                quote = c;
            }
            else if (c == '#')
            {
                return line.Substring(0, index);
            }
        }

        return line;
    }

    internal static bool TrySplit(string line, out string key, out string value, out bool quoted)
    {
        key = value = "";
        quoted = false;

        var split = line.IndexOf('=');
        // A result below 1 means there is no '=' or the line starts with it; both are rejected.
        if (split < 1)
        {
            return false;
        }

        key = line.Substring(0, split).Trim();
        if (key.Length >= 2 && key[0] == '"' && key[key.Length - 1] == '"')
        {
            key = key.Substring(1, key.Length - 2);
        }

        var rest = line.Substring(split + 1).Trim();
        if (key.Length == 0 || rest.Length == 0)
        {
            return false;
        }

        // Single-quoted values are taken literally with no escapes, but they still count as
        // quoted, so Number rejects them.
        if (rest[0] == '\'')
        {
            if (rest.Length < 2 || rest[rest.Length - 1] != '\'')
            {
                return false;
            }

            value = rest.Substring(1, rest.Length - 2);
            quoted = true;
            return true;
        }

        // An unquoted value is returned as written, after trimming, for Number to parse.
        if (rest[0] != '"')
        {
            value = rest;
            return true;
        }

        if (rest.Length < 2 || rest[rest.Length - 1] != '"')
        {
            return false;
        }

        var text = new System.Text.StringBuilder();
        for (var i = 1; i < rest.Length - 1; i++)
        {
            var c = rest[i];
            // A bare double quote inside the string means the value does not end at the final
            // quote, so the line is rejected.
            if (c == '"')
            {
                return false;
            }

            if (c != '\\')
            {
                text.Append(c);
                continue;
            }

            if (++i >= rest.Length - 1)
            {
                return false;
            }

            // Only \", \\, \n and \t are understood. Any other escape rejects the whole line.
            switch (rest[i])
            {
                case '"':
                    text.Append('"');
                    break;
                case '\\':
                    text.Append('\\');
                    break;
                case 'n':
                    text.Append('\n');
                    break;
                case 't':
                    text.Append('\t');
                    break;
                default:
                    return false;
            }
        }

        value = text.ToString();
        quoted = true;
        return true;
    }
}
