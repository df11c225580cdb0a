/*
 * Publishes, for each vehicle, the latest planned-arc buffer and the time it was last confirmed.
 * Confirm rebuilds the buffer only when the source object changes but always restamps the time.
 * Get hands the buffer out only while Fresh accepts that stamp against the current time, and
 * Withdraw clears it. Slots are held weakly per vehicle.
 */
using KSA;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using static AdvancedFlightComputer.Api.PlannedTrajectoryLayout;

namespace AdvancedFlightComputer.Api;

/// <summary>
/// The arcs this mod has most recently committed to fly, for consumers to draw.
/// </summary>
public static class PlannedTrajectories
{
    public const int SchemaVersion = 1;
    public const double StaleAfterS = 0.5;

    public static ReadOnlyMemory<double> Get(Vehicle vehicle)
    {
        if (vehicle is null || !Slots.TryGetValue(vehicle, out var slot) || slot.Buffer is not { } buffer) return default;
        return Fresh(BitConverter.Int64BitsToDouble(Interlocked.Read(ref slot.ConfirmedBits)), Universe.GetElapsedSeconds())
            ? buffer : null;
    }

    internal static void Confirm(Vehicle vehicle, object source, double now, Func<long, double[]?> build)
    {
        var slot = Slots.GetOrCreateValue(vehicle);
        // A rebuild happens only for a new source object, and each build gets a fresh id from the
        // shared counter. A null build leaves Source empty, so the next Confirm tries again.
        if (!ReferenceEquals(slot.Source, source))
        {
            var built = build(Interlocked.Increment(ref _lastId));
            slot.Source = built is null ? null : source;
            slot.Buffer = built;
        }
        // The time is stored as raw bits so it can be written and read atomically as a long.
        Interlocked.Exchange(ref slot.ConfirmedBits, BitConverter.DoubleToInt64Bits(now));
    }

    internal static void Withdraw(Vehicle vehicle)
    {
        if (vehicle is null || !Slots.TryGetValue(vehicle, out var slot)) return;
        // The stamp is left as it is; a null Buffer alone makes Get return empty.
        slot.Buffer = null;
        slot.Source = null;
    }

    private sealed class Slot
    {
        public volatile double[]? Buffer;
        public object? Source;
        /// <summary>
        /// Starts as NaN bits, meaning the slot has never been confirmed.
        /// </summary>
        public long ConfirmedBits = BitConverter.DoubleToInt64Bits(double.NaN);
    }

    private static long _lastId;

    private static readonly ConditionalWeakTable<Vehicle, Slot> Slots = new();
}
