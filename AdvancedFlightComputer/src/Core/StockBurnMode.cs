/*
 * Switches the stock flight computer between auto-burn and manual mode, so auto-burn can be held
 * and later handed back. HoldManual acts only when the mode is AutoBurn. GiveBackAuto requires
 * Manual mode, the same held target still loaded, and a controllable vehicle.
 */
using KSA;

namespace AdvancedFlightComputer.Core;

internal static partial class StockBurnMode
{
    internal static bool HoldManual(Vehicle vehicle)
    {
        if (vehicle.FlightComputer.BurnMode != FlightComputerBurnMode.AutoBurn) return false;
        Write(vehicle, FlightComputerBurnMode.Manual);
        return true;
    }

    internal static bool GiveBackAuto(Vehicle vehicle, BurnTarget? heldTarget, bool takesStopBack = false)
    {
        FlightComputer fc = vehicle.FlightComputer;
        if (fc.BurnMode != FlightComputerBurnMode.Manual || heldTarget == null || fc.Burn != heldTarget
            || !vehicle.IsControllable)
            return false;
        // Unless the caller accepts an immediate stop, a burn that would end at once is refused
        // and a warning is raised instead.
        if (!takesStopBack && WouldStopAtOnce(vehicle, heldTarget))
        {
            string text = vehicle == Program.ControlledVehicle ? LStrings.AlertAutoBurnStopped.Format()
                : LStrings.AlertAutoBurnStoppedVehicle.Format(vehicle.Id);
            AfcAlerts.Warning(text, vehicle);
            return false;
        }
        Write(vehicle, FlightComputerBurnMode.AutoBurn);
        return true;
    }

    /// <summary>
    /// The navball frame follows the mode: velocity for auto-burn, and the region's own frame for
    /// manual.
    /// </summary>
    private static void Write(Vehicle vehicle, FlightComputerBurnMode mode)
    {
        vehicle.SetNavBallFrame(mode == FlightComputerBurnMode.AutoBurn
            ? VehicleReferenceFrame.Velocity : vehicle.VehicleRegion.GetVehicleReferenceFrame());
        vehicle.FlightComputer.BurnMode = mode;
    }

    /// <summary>
    /// Stock ends an auto-burn at once when the held burn has nothing left to deliver (the delta-v
    /// to go no longer points along the target) or no engine can still burn.
    /// </summary>
    internal static bool WouldStopAtOnce(Vehicle vehicle, BurnTarget? heldTarget)
    {
        if (heldTarget == null) return true;
        return Brutal.Numerics.double3.Dot(heldTarget.DeltaVToGoCci, heldTarget.DeltaVTargetCci) <= 0
            || !VehiclePropellant.AnyUsable(vehicle, includeRcs: false);
    }
}
