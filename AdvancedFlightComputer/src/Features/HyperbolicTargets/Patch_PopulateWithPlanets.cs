/*
 * Adds the source vehicle's unbound targets to the transfer planner's candidate list after the
 * stock list is filled, so that targets on escape paths can be chosen.
 */
using AdvancedFlightComputer.Core;
using HarmonyLib;
using KSA;
using System;

namespace AdvancedFlightComputer.Features.HyperbolicTargets
{
    /// <summary>
    /// Postfix on <c>TransferPlanner.PopulateWithPlanets</c> that appends the unbound
    /// targets of the source vehicle to the candidate list after the stock list has been built.
    ///
    /// Only acts when <c>getAll == false</c>.
    /// </summary>
    [HarmonyPatch(typeof(KSA.TransferPlanner),
                  nameof(KSA.TransferPlanner.PopulateWithPlanets),
                  new Type[] { typeof(Span<TransferObject>), typeof(int), typeof(bool) },
                  new[] { ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal })]
    internal static class Patch_PopulateWithPlanets
    {
        private static void Postfix(Span<TransferObject> list, ref int count, bool getAll)
        {
            // When getAll is true, the list is left exactly as the stock code built it.
            if (getAll) return;
            try
            {
                var vehicle = StockPlanner.SourceVehicle;
                // count is passed by ref, so any added entries extend the stock count; with no
                // source vehicle, nothing is added.
                if (vehicle != null) HyperbolicTargets.AddUnboundTargets(vehicle, list, ref count);
            }
            catch (Exception ex)
            {
                // Exceptions are caught so that a failure here never breaks the planner, and the
                // warning key carries the exception type name.
                LogHelper.WarnOnce($"populate-with-planets:{ex.GetType().Name}", $"[AFC] PopulateWithPlanets postfix: {ex}");
            }
        }
    }
}
