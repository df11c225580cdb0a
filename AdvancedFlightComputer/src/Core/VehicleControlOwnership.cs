/*
 * Records, per vehicle, who holds the primary attitude command: RCS translation, guidance or hand
 * flying. A claim is granted when nobody holds the vehicle or the claimant already does; a release
 * clears the vehicle only for the claimant that holds it. The table is weak, so a vehicle that
 * leaves the game takes its entry with it.
 */
using System.Runtime.CompilerServices;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>The one owner of each vehicle's primary attitude command.</summary>
internal static class VehicleControlOwnership
{
    private sealed class Holder
    {
        public ControlClaimant Claimant;
    }

    private static readonly ConditionalWeakTable<Vehicle, Holder> _holders = new();

    /// <summary>Who holds the vehicle; None when nobody does.</summary>
    internal static ControlClaimant HolderOf(Vehicle vehicle)
        => _holders.TryGetValue(vehicle, out var holder) ? holder.Claimant : ControlClaimant.None;

    /// <summary>Takes the vehicle for <paramref name="claimant"/>; false when another claimant holds it.</summary>
    internal static bool Claim(Vehicle vehicle, ControlClaimant claimant)
    {
        Holder holder = _holders.GetOrCreateValue(vehicle);
        if (holder.Claimant != ControlClaimant.None && holder.Claimant != claimant) return false;
        holder.Claimant = claimant;
        return true;
    }

    /// <summary>Lets go of the vehicle if <paramref name="claimant"/> holds it; another holder keeps it.</summary>
    internal static void Release(Vehicle vehicle, ControlClaimant claimant)
    {
        if (_holders.TryGetValue(vehicle, out var holder) && holder.Claimant == claimant)
            holder.Claimant = ControlClaimant.None;
    }

    /// <summary>The vehicles <paramref name="claimant"/> holds.</summary>
    internal static List<Vehicle> HeldBy(ControlClaimant claimant)
    {
        var held = new List<Vehicle>();
        foreach (var pair in _holders)
            if (pair.Value.Claimant == claimant) held.Add(pair.Key);
        return held;
    }

    /// <summary>The holder as the console names it to the player.</summary>
    internal static string Describe(ControlClaimant claimant) => claimant switch
    {
        ControlClaimant.RcsTranslation => "RCS translation",
        ControlClaimant.Guidance => "AFC guidance",
        ControlClaimant.HandFlying => "Hand flying",
        _ => "Nobody",
    };
}
