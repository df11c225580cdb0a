/*
 * Keeps a time window per key object for each contact kind 1 to MaxKind, during which a report
 * counts as standing. Report opens or renews a window, Holds tests a time against it, Consume
 * closes one kind and Clear drops the key. All of these share one lock. Keys are held weakly, so a
 * key's entries go away with the key.
 */
using System;
using System.Runtime.CompilerServices;

namespace AdvancedFlightComputer.Api;

/// <summary>
/// One vehicle's standing contact reports.
/// </summary>
internal sealed class ContactBook<TKey> where TKey : class
{
    public const double MaxValidForS = 5.0;
    public const int MaxKind = ExternalContact.KindsKnown;

    public bool Report(TKey key, int kind, double now, double validForS)
    {
        // An out-of-range kind or a non-finite or non-positive span is refused with false, and
        // nothing is stored.
        if (key is null || kind is < 1 or > MaxKind
            || !double.IsFinite(now) || !double.IsFinite(validForS) || validForS <= 0) return false;
        lock (_gate)
        {
            var e = _entries.GetOrCreateValue(key);
            e.At[kind] = now;
            // Example: a report at now 10 with validForS 8 is capped to 5, so Holds is true from
            // 10 through 15 and false at 15.1.
            e.Until[kind] = now + Math.Min(validForS, MaxValidForS);
        }
        return true;
    }

    public bool Holds(TKey key, int kind, double now)
    {
        if (key is null || kind is < 1 or > MaxKind) return false;
        lock (_gate)
        {
            // A NaN start, from a fresh entry or from Consume, always reads as not held. The 1e-9
            // slack lets a check a hair before the report time still pass.
            return _entries.TryGetValue(key, out var e)
                && double.IsFinite(e.At[kind]) && now >= e.At[kind] - 1e-9 && now <= e.Until[kind];
        }
    }

    public void Clear(TKey key)
    {
        if (key is null) return;
        lock (_gate) _entries.Remove(key);
    }

    /// <summary>End one report now rather than at its horizon, so an acknowledged wave-off cannot read as another.</summary>
    public void Consume(TKey key, int kind)
    {
        if (key is null || kind is < 1 or > MaxKind) return;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var e)) e.At[kind] = e.Until[kind] = double.NaN;
        }
    }

    private sealed class Entry
    {
        /// <summary>
        /// The arrays are indexed by kind directly, so slot 0 is never used. NaN means no report.
        /// </summary>
        public readonly double[] At = { double.NaN, double.NaN, double.NaN, double.NaN };
        public readonly double[] Until = { double.NaN, double.NaN, double.NaN, double.NaN };
    }

    private readonly ConditionalWeakTable<TKey, Entry> _entries = new();
    private readonly object _gate = new();
}
