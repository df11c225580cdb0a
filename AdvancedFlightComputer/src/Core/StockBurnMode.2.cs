/*
 * Switches a vehicle's flight computer between manual and auto burn mode and keeps its nav ball
 * frame in step with the mode. HoldManual drops an auto burn to manual. GiveBackAuto later rearms
 * the same target, but only if the computer still holds that exact object and the vehicle can be
 * controlled; otherwise it refuses. Both change state only through Write, which sets the frame
 * before the mode.
 */
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// Moves an AFC burn between stock's manual and auto burn modes, setting the
/// nav ball frame along with the mode.
/// </summary>
internal static partial class StockBurnMode
{
    /// <summary>Switches an auto burn to manual. False when the mode was not auto.</summary>
    internal static bool HoldManual(KSA.Vehicle vehicle)
    {
        if (vehicle.FlightComputer.BurnMode != FlightComputerBurnMode.Auto)
            return false;

        Write(vehicle, FlightComputerBurnMode.Manual);
        return true;
    }

    /// <summary>
    /// Puts a held target back in auto mode. Refused when the mode is not
    /// manual, when the flight computer no longer holds that target, or when
    /// the vehicle cannot be controlled; also, unless
    /// <paramref name="takesStopBack"/> is set, when the burn would stop at
    /// once, which raises a warning alert instead.
    /// True on arm.
    /// </summary>
    internal static bool GiveBackAuto(KSA.Vehicle vehicle, KSA.BurnTarget heldTarget,
        bool takesStopBack = false)
    {
        KSA.FlightComputer fc = vehicle.FlightComputer;
        // ReferenceEquals rather than value equality, so a target object rebuilt since the hold is
        // refused even if it describes the same burn.
        if (fc.BurnMode != FlightComputerBurnMode.Manual
            || heldTarget is null
            || !ReferenceEquals(fc.Burn, heldTarget)
            || !vehicle.IsControllable)
            return false;

        if (!takesStopBack && WouldStopAtOnce(vehicle, heldTarget))
        {
            // The alert names the vehicle by Id only when it is not the vehicle the player is
            // controlling.
            string message = !ReferenceEquals(vehicle, KSA.Program.ControlledVehicle)
                ? KSA.LStrings.AlertAutoBurnStoppedVehicle.Format(vehicle.Id)
                : KSA.LStrings.AlertAutoBurnStopped.Format();
            AfcAlerts.Warning(message, vehicle);
            return false;
        }

        // Reached only after every refusal check has passed.
        Write(vehicle, FlightComputerBurnMode.Auto);
        return true;
    }

    private static void Write(KSA.Vehicle vehicle, FlightComputerBurnMode mode)
    {
        // Auto points the nav ball at the burn target, Manual at the vehicle's
        // region frame.
        vehicle.SetNavBallFrame(mode == FlightComputerBurnMode.Auto
            ? VehicleReferenceFrame.BurnTarget
            : KSA.VehicleRegionEx.GetVehicleReferenceFrame(vehicle.VehicleRegion));
        vehicle.FlightComputer.BurnMode = mode;
    }
}
