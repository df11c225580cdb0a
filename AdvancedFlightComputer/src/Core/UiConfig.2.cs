/*
 * Keeps AFC's interface preferences as raw TOML value text in a static dictionary, loaded once
 * from a file under the documents folder and written back whole. The typed getters parse that text
 * on each call and fall back when a value is missing or unparsable; the setters encode the value,
 * compare it with what is stored and mark the store dirty. Tick saves at most once a second while
 * dirty, and Flush saves at once. Both go through Save, which writes nothing after a failed load
 * or before Load has run.
 */
using System.Globalization;
using System.Text;
using Brutal.Logging;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// AFC's UI preferences, kept in
/// <c>Documents/mods/AdvancedFlightComputer/ui.toml</c>.
///
/// The writer is deliberately this small. It handles only top-level
/// <c>key = value</c> lines whose values are strings, booleans or numbers.
/// Any other value is kept as its raw text and written back as it was; a
/// line without a key and value makes the whole file unreadable.
/// </summary>
internal static class UiConfig
{
    /// <summary>Show what a click will do (ConsolePalette.DrawTooltip).</summary>
    internal const string KeyShowDiagnostics = "show_diagnostics";

    /// <summary>The VCR numpad popup opens on hover rather than on a click.</summary>
    internal const string KeyHoverNumpad = "hover_numpad";

    /// <summary>
    /// Tick compares this with the UTC seconds elapsed since the last save.
    /// </summary>
    private const double SaveIntervalSeconds = 1.0;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Values exactly as read and exactly as the next save writes them, so a
    /// key this build does not know and a hand edit both survive untouched.
    /// Comments are lost: resaving rewrites the file.
    /// Ordinal rather than invariant, because TOML keys are case-sensitive
    /// and a file with both spellings of a key holds two values.
    /// </summary>
    private static readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <summary>Empty until <see cref="Load"/> has run.</summary>
    private static string _path = string.Empty;

    /// <summary>
    /// Set when Load throws; Save then skips writing until Reset or a later successful Load clears
    /// it.
    /// </summary>
    private static bool _loadFailed;
    private static bool _dirty;
    /// <summary>
    /// MinValue makes the first Tick after a change save at once.
    /// </summary>
    private static DateTime _lastSave = DateTime.MinValue;

    // ---------------------------------------------------------- lifecycle

    public static void Load()
    {
        // All state is cleared before the path is set, so a reload starts fresh.
        _values.Clear();
        _loadFailed = false;
        _dirty = false;

        _path = Path.Combine(Constants.DocumentsFolderPath, "mods", "AdvancedFlightComputer", "ui.toml");

        if (!File.Exists(_path))
        {
            // With no file present, Save writes just the header, creating the folder, so the file
            // exists from the first run.
            Save();
            return;
        }

        try
        {
            int n = 0;
            foreach (string raw in File.ReadAllLines(_path))
            {
                n++;
                // The comment is cut before trimming, so "a = 1 # x" yields the value "1".
                string line = StripComment(raw).Trim();
                if (line.Length == 0)
                    continue;

                int eq = line.IndexOf('=');
                // eq < 1 catches both a missing '=' (-1) and a line that starts with '=' (0).
                if (eq < 1)
                    throw new FormatException($"line {n} has no key = value");

                string key = line[..eq].Trim();
                // Splits at the first '=', so the value may contain more: "k = a=b" gives key "k"
                // and value "a=b".
                string value = line[(eq + 1)..].Trim();
                if (key.Length == 0 || value.Length == 0)
                    throw new FormatException($"line {n} has an empty key or value");

                // A string is kept in its quoted form, so it is written back
                // exactly as read; here it is only checked to be well formed.
                if (value[0] == '"')
                {
                    if (!TryUnquote(value, out _))
                        throw new FormatException($"line {n} has an unterminated string");
                }

                // A later duplicate key overwrites an earlier one, and unquoted values such as 1.5
                // or true are stored without any check.
                _values[key] = value;
            }
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            // Values read before the failing line are discarded too, so no part of a bad file is
            // used.
            _values.Clear();
            DefaultCategory.Log.Warning($"[AFC] Could not read {_path}, so the UI uses its defaults " +
                $"and does not write the file this session: {ex.Message}");
        }
    }

    /// <summary>
    /// Written once a second has passed since the last save, never per change,
    /// so a value that changes every frame of a drag does not write the file
    /// every frame.
    /// </summary>
    public static void Tick()
    {
        // Example: a change made 0.3 s after the last save waits for the first Tick at least 1.0 s
        // after that save.
        if (_dirty && (DateTime.UtcNow - _lastSave).TotalSeconds >= SaveIntervalSeconds)
            Save();
    }

    /// <summary>Saves a change that has not reached its debounce yet.</summary>
    public static void Flush()
    {
        if (_dirty)
            Save();
    }

    /// <summary>
    /// Drops every value and clears the failed-load flag, so the next save
    /// writes the defaults.
    /// </summary>
    public static void Reset()
    {
        // Leaves _path and _lastSave alone, so the next save still goes to the loaded path.
        _values.Clear();
        _dirty = false;
        _loadFailed = false;
    }

    // -------------------------------------------------------- typed access

    public static bool GetBool(string key, bool fallback)
        => _values.TryGetValue(key, out string? raw)
           && bool.TryParse(raw, out bool b)
            ? b : fallback;

    /// <summary>
    /// A parsed NaN or infinity also falls back, matching Set, which never stores one.
    /// </summary>
    public static float GetFloat(string key, float fallback)
        => _values.TryGetValue(key, out string? raw)
           && float.TryParse(raw, NumberStyles.Float, Inv, out float f)
           && float.IsFinite(f)
            ? f : fallback;

    /// <summary>
    /// Only quoted text reads as a string; an unquoted value such as 5 gives the fallback.
    /// </summary>
    public static string GetString(string key, string fallback)
        => _values.TryGetValue(key, out string? raw) && TryUnquote(raw, out string value)
            ? value : fallback;

    public static void Set(string key, bool value) => SetRaw(key, value ? "true" : "false");

    public static void Set(string key, float value)
    {
        if (!float.IsFinite(value))
            return;
        // The "R" format gives round-trip text, so GetFloat reads back the same float.
        SetRaw(key, value.ToString("R", Inv));
    }

    public static void Set(string key, string value) => SetRaw(key, Quote(value));

    /// <summary>
    /// Writes a value only when the file has none, so a value already stored
    /// keeps its text.
    /// </summary>
    public static void SetDefault(string key, bool value)
    {
        if (!_values.ContainsKey(key))
            Set(key, value);
    }

    public static void SetDefault(string key, string value)
    {
        if (!_values.ContainsKey(key))
            Set(key, value);
    }

    public static bool Has(string key) => _values.ContainsKey(key);

    /// <summary>
    /// Removes a key. The remaining keys are written back untouched.
    /// </summary>
    public static void Remove(string key)
    {
        if (_values.Remove(key))
            _dirty = true;
    }

    /// <summary>Stores an already-encoded value, so a read value is written back as it was.</summary>
    private static void SetRaw(string key, string raw)
    {
        // An unchanged value leaves _dirty alone, so setting the same value every frame causes no
        // save.
        if (_values.TryGetValue(key, out string? current) && current == raw)
            return;
        _values[key] = raw;
        _dirty = true;
    }

    // ------------------------------------------------------------ writer

    private static void Save()
    {
        // Cleared and time-stamped before the guard, so a refused or failed write is not retried
        // on every Tick.
        _dirty = false;
        _lastSave = DateTime.UtcNow;

        // A file that did not parse was not loaded, and overwriting it now
        // would replace whatever the player hand-edited with defaults.
        if (_loadFailed || _path.Length == 0)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var sb = new StringBuilder();
            sb.AppendLine("# AdvancedFlightComputer UI preferences. Written by the mod; unknown keys are kept.");
            // Sorted so the file keeps a stable key order.
            foreach (string key in _values.Keys.OrderBy(static k => k, StringComparer.Ordinal))
                sb.Append(key).Append(" = ").AppendLine(_values[key]);
            File.WriteAllText(_path, sb.ToString());
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce($"ui-config-save:{ex.GetType().Name}",
                $"[AFC] Failed to save {_path}: {ex.Message}");
        }
    }

    // ------------------------------------------------------------ values

    /// <summary>
    /// Cuts a trailing comment, leaving a <c>#</c> alone when it sits inside a
    /// quoted string, which is how a typed value can contain one.
    /// </summary>
    private static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside quotes a backslash skips the next character, so an escaped quote does not end
            // the string and a later '#' is kept.
            if (c == '\\' && quoted)
                i++;
            else if (c == '"')
                quoted = !quoted;
            else if (c == '#' && !quoted)
                return line[..i];
        }
        return line;
    }

    private static string Quote(string value)
    {
        var sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (char c in value)
        {
            // This escaping is what TryUnquote undoes: a"b is written as "a\"b".
            if (c == '"' || c == '\\')
                sb.Append('\\');
            // Controls never come from a text field; dropping them keeps the
            // line one line, which is the whole format.
            if (c >= ' ')
                sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }

    private static bool TryUnquote(string raw, out string value)
    {
        value = string.Empty;
        // Needs an opening and a closing quote; a lone '"' fails on length.
        if (raw.Length < 2 || raw[0] != '"' || raw[^1] != '"')
            return false;

        var sb = new StringBuilder(raw.Length);
        for (int i = 1; i < raw.Length - 1; i++)
        {
            char c = raw[i];
            if (c == '\\')
            {
                // A backslash right before the closing quote escapes it, so
                // the string is never closed.
                if (i + 1 >= raw.Length - 1)
                    return false;
                // Any escaped character is taken literally, so \n reads back as the letter n, not
                // a newline.
                c = raw[++i];
            }
            else if (c == '"')
            {
                // An unescaped quote before the end means text follows a closed string, as in
                // "a"b".
                return false;
            }
            sb.Append(c);
        }
        value = sb.ToString();
        return true;
    }
}
