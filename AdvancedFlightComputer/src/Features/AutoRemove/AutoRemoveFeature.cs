/*
 * Auto-remove: while the switch is on, a planned burn whose time has passed and that the flight
 * computer is not flying leaves the vehicle's flight plan on the next tick, so the burn list holds
 * only the burns still ahead. The switch is drawn on the BURNS page.
 */
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.AutoRemove;

/// <summary>Removes planned burns that are behind the vehicle.</summary>
internal static class AutoRemoveFeature
{
    /// <summary>Whether passed burns are removed.</summary>
    internal static bool Enabled;

    /// <summary>The switch row.</summary>
    internal static void DrawSwitch() =>
        ConsoleUi.Switch("AUTO-REMOVE", "##AfcAutoRemove", ref Enabled, "Removes each planned burn once its time has passed.");

    /// <summary>Per vehicle tick: drops the passed burns the flight computer does not hold.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!Enabled) return;
        FlightComputer fc = vehicle.FlightComputer;
        UniverseTime now = Universe.GetElapsedTime();
        // From the last index down, so a removal does not move the burns still to be read.
        for (int i = fc.BurnPlan.BurnCount - 1; i >= 0; i--)
        {
            if (fc.BurnPlan.TryGetBurn(i, out Burn burn) && burn.Time < now && !StockBurnIdentity.IsLoaded(fc.Burn, burn))
                fc.RemoveBurn(burn);
        }
    }
}
