/*
 * Writes a warning to the game log once per key, so a failure that repeats every frame is reported
 * once. Keys usually carry the failing place and the exception type, so a different kind of failure
 * at the same place is still reported.
 */
using System.Collections.Concurrent;
using Brutal.Logging;

namespace AdvancedFlightComputer.Core;

/// <summary>Once-per-key warnings to the game log.</summary>
internal static class LogHelper
{
    private static readonly ConcurrentDictionary<string, byte> _warned = new(StringComparer.Ordinal);

    /// <summary>Logs <paramref name="message"/> as a warning unless a warning with <paramref name="key"/> was logged before.</summary>
    internal static void WarnOnce(string key, string message)
    {
        if (_warned.TryAdd(key, 0))
            DefaultCategory.Log.Warning(message);
    }
}
