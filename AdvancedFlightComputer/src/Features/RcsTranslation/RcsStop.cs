/*
 * Ends an RCS burn: the thrusters (and, for ALIGN, the attitude controller) are released, the
 * vehicle is let go and the record no longer flies a burn (the burn stays in the plan). Cancel is the player's stop; RetryCleanup releases
 * the thrusters of a faulted burn whose release failed.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsStop
{
    /// <summary>The player's stop: the vehicle's running RCS burn ends.</summary>
    internal static void Cancel(Vehicle vehicle)
    {
        if (RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec) && exec.IsActive) Stop(vehicle, exec);
    }

    internal static void Stop(Vehicle vehicle, RcsExecution exec)
    {
        exec.End();
        if (exec.ResolvedStrategy == RcsAttitudeStrategy.Align) AttitudeController.Release(vehicle);
        RcsExecutor.ForgetFired(vehicle);
        VehicleControlOwnership.Release(vehicle, ControlClaimant.RcsTranslation);
        RcsCommandChannel.Release(vehicle);
    }

    /// <summary>Releases the thrusters of a stopped burn whose release is still pending.</summary>
    internal static void RetryCleanup(RcsExecution? exec)
    {
        if (exec is not { CleanupPending: true, Vehicle: { } vehicle }) return;
        try
        {
            RcsCommandChannel.Release(vehicle);
            exec.CleanupPending = false;
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("rcs-cleanup-" + vehicle.Id + ":" + ex.GetType().Name, $"[AFC] Releasing the RCS thrusters of '{vehicle.Id}' failed: {ex}");
        }
    }
}
