/*
 * Puts one burn node on a vehicle's stock flight plan. The burn is built on the patch of the plan
 * that holds its time (the forecast after the last planned burn when a plan is given, else the
 * vehicle's own trajectory) and queued through the game's burn update buffer with AddBurn set, as
 * every burn the mod makes is, rather than written straight into the burn plan. The burn's gizmo is
 * turned off like the other builders' burns.
 */
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class MultiPassCommitter
{
    /// <summary>
    /// Queues a stock burn at <paramref name="time"/> with <paramref name="dvVlf"/> on
    /// <paramref name="plan"/> (the vehicle's flight plan when null). Returns the queued burn, or
    /// null when no patch of the plan holds the time.
    /// </summary>
    public static Burn? QueueAddBurn(Vehicle vehicle, UniverseTime time, double3 dvVlf, FlightPlan? plan)
    {
        PatchedConic? patch = (plan ?? vehicle.FlightPlan).TryFindPatch(time);
        if (patch is null)
            return null;

        Burn burn = Burn.Create(patch.Orbit.GetPointAt(time), time.Seconds(), dvVlf, patch, vehicle);
        burn.IsGizmoActive = false;
        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData
        {
            Burn = burn,
            FlightComputer = vehicle.FlightComputer,
            AddBurn = true,
        });
        return burn;
    }
}
