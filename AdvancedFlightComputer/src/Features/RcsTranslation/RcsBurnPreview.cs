/*
 * Supplies RCS estimates for a burn, taking the running execution's figures when they belong to it
 * and otherwise computing a preview.
 */
using System.Runtime.CompilerServices;
using KSA;
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsBurnPreview
{
    /// <summary>
    /// One BurnTarget per burn, released with the burn because the table does not keep its keys
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Burn, BurnTarget> Targets = new();

    // Uses the active execution's estimates when they belong to this burn, otherwise
    // computes a preview against a per-burn target.
    internal static bool TryGetEstimates(Burn burn, Vehicle vehicle, FlightComputer fc, RcsExecution exec,
        out RcsEstimates estimates, out bool currentVehicle)
    {
        // True when the burn is not the first executable one or the execution has no estimates for
        // it; then a preview is computed instead.
        currentVehicle = !ReferenceEquals(burn, fc.BurnPlan.FindFirstExecutableBurn())
            || !RcsBurnUi.HasEstimatesFor(burn, fc.Burn, exec);
        if (!currentVehicle)
        {
            estimates = exec.Estimates;
            return true;
        }

        var target = Targets.GetValue(burn, _ => new BurnTarget());
        target.UpdateFromBurn(burn);
        var snapshot = RcsExecutor.ProbeCached(vehicle);
        estimates = RcsExecutor.ComputeEstimates(vehicle, target, in snapshot);
        return estimates.Valid;
    }
}
