using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Numerics;
using KSA;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AdvancedFlightComputer.Features.Ui.Console;

/// <summary> The messages panel's memory: the most recent status lines and alerts, per craft. </summary>
internal static class ConsoleMessages
{
    private const int Capacity = 16;

    // The same event for the same craft is toasted at most once every
    // thirty seconds.
    private const double ToastIntervalS = 30;

    private static readonly List<Entry> _entries = new();
    private static readonly HashSet<string> _current = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _previous = new(StringComparer.Ordinal);
    private static readonly StringBuilder _shape = new();
    private static readonly Dictionary<string, DateTime> _toasted = new(StringComparer.Ordinal);

    public static IReadOnlyList<Entry> Entries => _entries;

    // Only warnings and errors become toasts.
    public static void Observe(IReadOnlyList<StatusLine> lines, string craftId, bool consoleShown)
    {
        _current.Clear();

        foreach (StatusLine line in lines)
        {
            if (string.IsNullOrEmpty(line.Text)) continue;

            string key = craftId + "\n" + ((int)line.Severity).ToString() + "\n" + line.Text;
            if (!_current.Add(key) || _previous.Contains(key)) continue;

            Record(line, craftId, fromStatus: true);

            // The console on screen shows its own line.
            if (!consoleShown && line.Severity is Severity.Warning or Severity.Error)
            {
                Toast(line, craftId);
            }
        }

        _previous.Clear();
        _previous.UnionWith(_current);
    }

    public static void RecordAlert(string text, string craftId, bool warning)
        => Record(new StatusLine(warning ? Severity.Warning : Severity.Info, text, "", ""),
            craftId, fromStatus: false);

    private static void Record(StatusLine line, string craftId, bool fromStatus)
    {
        string shape = Shape(line.Text);

        // Most recent is the one to show. Saying it again moves it to the top
        // instead of burying it half-way down beside itself.
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].CraftId != craftId || _entries[i].Shape != shape)
            {
                continue;
            }
            if (line.Severity == Severity.Info && _entries[i].Text == line.Text)
            {
                return;
            }
            _entries.RemoveAt(i);
            break;
        }

        DateTime now = DateTime.UtcNow;
        if (fromStatus && _entries.Count > 0 && _entries[0].FromStatus
            && StatusSelector.SameEvent(_entries[0].Severity, line.Severity,
                _entries[0].CraftId == craftId, (now - _entries[0].AtUtc).TotalSeconds))
        {
            _entries.RemoveAt(0);
        }

        _entries.Insert(0, new Entry(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            line.Severity, line.Text, craftId, shape, now, fromStatus));

        if (_entries.Count > Capacity)
        {
            _entries.RemoveAt(_entries.Count - 1);
        }
    }

    // One cooldown per craft and shape: an event repeated with only the
    // figures changing is one event.
    private static void Toast(StatusLine line, string craftId)
    {
        string key = craftId + "\n" + Shape(line.Text);
        DateTime now = DateTime.UtcNow;
        if (_toasted.TryGetValue(key, out DateTime last) && (now - last).TotalSeconds < ToastIntervalS)
        {
            return;
        }

        _toasted[key] = now;
        string text = craftId.Length > 0 ? $"{craftId}: {line.Text}" : line.Text;
        if (line.Severity == Severity.Error)
        {
            TimedAlert.CreateWarning(text, 5);
        }
        else
        {
            TimedAlert.Create(text, Color.Yellow, 5);
        }
    }

    // Digits vanish, so "CUTOFF IN 4s" and "CUTOFF IN 5s" are one event.
    private static string Shape(string text)
    {
        _shape.Clear();
        bool inDigits = false;
        foreach (char ch in text)
        {
            if (char.IsAsciiDigit(ch))
            {
                if (!inDigits) _shape.Append('#');
                inDigits = true;
                continue;
            }
            inDigits = false;
            _shape.Append(ch);
        }
        return _shape.ToString();
    }

    public static void Reset()
    {
        _entries.Clear();
        _current.Clear();
        _previous.Clear();
        _toasted.Clear();
    }

    internal readonly record struct Entry(string Time, Severity Severity, string Text,
        string CraftId, string Shape, DateTime AtUtc, bool FromStatus);
}
