/*
 * Keeps UI preferences as key = value lines in a ui.toml under the documents folder, holding every
 * value as its raw text in one ordinal dictionary. Load must run first: it sets the path and
 * writes a new file when none exists, but on any malformed line it drops everything and blocks
 * writing for the session. The typed getters parse the raw text on each read and fall back when it
 * is absent or unreadable. The setters store canonical text and mark the store dirty only when
 * that text changes. Tick writes a dirty store at most once per second, Flush writes it at once,
 * and both rewrite the whole file through Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static KSA.Constants;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// A durable store for small UI preferences - mode, chosen panel, sort order - so they
/// survive a restarted game and relaunches. They are kept in a file that belongs to this mod alone.
/// </summary>
internal static class UiConfig
{
    internal const string KeyShowDiagnostics = "show_diagnostics";
    internal const string KeyHoverNumpad = "hover_numpad";
    /// <summary>
    /// The gap is measured from the last save rather than the last change, so a steady stream of
    /// changes is written about once a second.
    /// </summary>
    private const double SaveIntervalSeconds = 1.0;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Values are kept exactly as they stand after '=', quotes and escapes included. Keys compare
    /// case-sensitively, so Mode and mode are two preferences.
    /// </summary>
    private static readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private static string _path = string.Empty;
    /// <summary>
    /// MinValue lets the first dirty Tick save at once after a Load that found the file.
    /// </summary>
    private static DateTime _lastSave = DateTime.MinValue;
    private static bool _loadFailed;
    private static bool _dirty;

    public static void Load()
    {
        _values.Clear();
        _loadFailed = false;
        _dirty = false;
        _path = Path.Combine(DocumentsFolderPath, "mods", "AdvancedFlightComputer", "ui.toml");
        if (!File.Exists(_path))
        {
            // First run: create the file right away instead of waiting for the first change.
            Save();
            return;
        }

        try
        {
            int n = 0;
            foreach (string raw in File.ReadAllLines(_path))
            {
                n++;
                // The comment is stripped before trimming. A line like panel = "A # 1" # note
                // keeps the value "A # 1", and a comment-only line becomes empty and is skipped.
                string line = StripComment(raw).Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int e = line.IndexOf('=');
                // e < 1 covers both a line with no '=' (IndexOf gives -1) and a line starting with
                // '=', which has no key.
                if (e < 1)
                {
                    throw new FormatException($"line {n} has no key = value");
                }

                string key = line[..e].Trim();
                string val = line[(e + 1)..].Trim();
                if (key.Length == 0 || val.Length == 0)
                {
                    throw new FormatException($"line {n} has an empty key or value");
                }

                // Only quoted values are checked here, and the unquoted text is discarded. Bare
                // values such as true or 0.5 are stored unchecked and judged later by the getter
                // that reads them.
                if (val[0] == '"' && !TryUnquote(val, out string u))
                {
                    throw new FormatException($"line {n} has an unterminated string");
                }

                _values[key] = val;
            }
        }
        catch (Exception e)
        {
            // The file existed but could not be read. Save checks _loadFailed and
            // refuses to write, so the file is kept for a human instead of being
            // replaced with a copy holding only the defaults.
            _loadFailed = true;
            // Values already read from earlier lines are dropped too, so the session runs wholly
            // on defaults rather than on half a file.
            _values.Clear();
            Brutal.Logging.DefaultCategory.Log.Warning($"[AFC] Could not read {_path}, so the UI uses its defaults and does not write the file this session: {e.Message}");
        }
    }

    /// <summary>
    /// Flush a pending change once it has been quiet for a moment. Called every frame,
    /// so it must stay a comparison and nothing else in the steady state.
    /// </summary>
    public static void Tick()
    {
        if (_dirty && (DateTime.UtcNow - _lastSave).TotalSeconds >= SaveIntervalSeconds)
        {
            Save();
        }
    }

    /// <summary>For a clean shutdown, so a change not yet saved survives.</summary>
    public static void Flush()
    {
        if (_dirty)
        {
            Save();
        }
    }

    /// <summary>Forget everything loaded, so the next Load starts clean.</summary>
    public static void Reset()
    {
        _values.Clear();
        _dirty = false;
        _loadFailed = false;
    }

    /// <summary>
    /// bool.TryParse accepts true or false in any letter case; anything else, a quoted string
    /// included, yields the fallback.
    /// </summary>
    public static bool GetBool(string key, bool fallback)
        => _values.TryGetValue(key, out string? v) && bool.TryParse(v, out bool r) ? r : fallback;

    /// <summary>
    /// The invariant culture makes 0.5 read the same on every locale. NaN or Infinity in the file
    /// gives the fallback.
    /// </summary>
    public static float GetFloat(string key, float fallback)
        => _values.TryGetValue(key, out string? v)
            && float.TryParse(v, NumberStyles.Float, Inv, out float r)
            && float.IsFinite(r)
                ? r
                : fallback;

    public static string GetString(string key, string fallback)
        => _values.TryGetValue(key, out string? v) && TryUnquote(v, out string r) ? r : fallback;

    /// <summary>
    /// Store a preference.
    /// </summary>
    public static void Set(string key, bool value) => SetRaw(key, value ? "true" : "false");

    public static void Set(string key, float value)
    {
        if (float.IsFinite(value))
        {
            // R with the invariant culture writes text that parses back to the same float, always
            // with '.' as the decimal point. A NaN or infinite value is ignored and the stored one
            // kept.
            SetRaw(key, value.ToString("R", Inv));
        }
    }

    public static void Set(string key, string value) => SetRaw(key, Quote(value));

    /// <summary>
    /// Write <paramref name="value"/> only when no preference is stored for the key yet.
    /// </summary>
    public static void SetDefault(string key, bool value)
    {
        if (!_values.ContainsKey(key))
        {
            Set(key, value);
        }
    }

    public static void SetDefault(string key, string value)
    {
        if (!_values.ContainsKey(key))
        {
            Set(key, value);
        }
    }

    /// <summary>For migrations: tell a preference the user set apart from the field's own default.</summary>
    public static bool Has(string key) => _values.ContainsKey(key);

    /// <summary>
    /// For migrations: forget the old location's copy once the new one holds the
    /// value, so two copies cannot quietly disagree later.
    /// </summary>
    public static void Remove(string key)
    {
        // Only removing a key that was present dirties the store, so removing a missing key never
        // causes a write.
        if (_values.Remove(key))
        {
            _dirty = true;
        }
    }

    private static void SetRaw(string key, string raw)
    {
        // The check compares stored text, so setting 0.5 twice yields the same R text and leaves
        // the store clean.
        if (_values.TryGetValue(key, out string? cur) && cur == raw)
        {
            return; // ImGui writes on every toggle-wrap, including unchanged state: do not dirty the disk
        }

        _values[key] = raw;
        _dirty = true;
    }

    private static void Save()
    {
        // Dirty is cleared and the time stamped before the checks, so a skipped or failed write is
        // not retried every frame; it waits for the next change.
        _dirty = false;
        _lastSave = DateTime.UtcNow;
        // Nothing is written after a failed load, nor before Load has set the path.
        if (_loadFailed || _path.Length == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            StringBuilder sb = new();
            sb.AppendLine("# AdvancedFlightComputer UI preferences. Written by the mod; unknown keys are kept.");
            // Ordinal key order keeps the file stable from save to save. Every stored key is
            // written, even ones this code never reads, but comments and blank lines from the old
            // file are not kept.
            foreach (string key in _values.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                sb.Append(key).Append(" = ").AppendLine(_values[key]);
            }

            File.WriteAllText(_path, sb.ToString());
        }
        catch (Exception e)
        {
            // The once-key includes the exception type, so a repeating failure logs one warning
            // while a different kind of failure still gets its own.
            LogHelper.WarnOnce("ui-config-save:" + e.GetType().Name, $"[AFC] Failed to save {_path}: {e.Message}");
        }
    }

    // '#' starts a comment only outside a string, so a value containing one (a callsign or
    // a path) survives: walk the line, track quotes and the backslash escape
    private static string StripComment(string line)
    {
        bool inStr = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Outside a string a backslash is plain text. Inside one, skipping the next character
            // keeps an escaped quote from toggling inStr.
            if (c == '\\' && inStr)
            {
                i++; // the escaped character belongs to the string, there as anywhere else

                continue;
            }

            if (c == '"')
            {
                inStr = !inStr;
            }
            else if (c == '#' && !inStr)
            {
                return line[..i];
            }
        }

        return line;
    }

    // Only `\"` and `\\` are written: everything else passes through whole, so hand-edited
    // text and anything read back round-trips unchanged
    private static string Quote(string value)
    {
        // Example: the value a"b\c is written as "a\"b\\c", which TryUnquote turns back into
        // a"b\c.
        StringBuilder sb = new(value.Length + 2);
        sb.Append('"');
        foreach (char c in value)
        {
            if (c == '"' || c == '\\')
            {
                sb.Append('\\');
            }

            // A control character (a newline above all) would break the line it is
            // saved on and make the next load reject the whole file, so it is left out.
            if (c >= ' ')
            {
                sb.Append(c);
            }
        }

        sb.Append('"');
        return sb.ToString();
    }

    // A backslash makes the character after it part of the string as it stands
    private static bool TryUnquote(string raw, out string value)
    {
        value = string.Empty;
        if (raw.Length < 2 || raw[0] != '"' || raw[^1] != '"')
        {
            return false;
        }

        StringBuilder sb = new(raw.Length);
        // Only the characters between the outer quotes are walked. For example, "x\"y" gives x"y,
        // and "\q" gives q, since any escaped character is kept as it stands.
        for (int i = 1; i < raw.Length - 1; i++)
        {
            char c = raw[i];
            if (c == '\\')
            {
                if (i + 1 >= raw.Length - 1)
                {
                    return false; // a trailing backslash would escape the closing quote
                }

                c = raw[++i];
            }
            else if (c == '"')
            {
                return false; // an unescaped quote ends the string early
            }

            sb.Append(c);
        }

        value = sb.ToString();
        return true;
    }
}
