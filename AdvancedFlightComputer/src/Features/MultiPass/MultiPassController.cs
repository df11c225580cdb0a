/*
 * Runs split burns. Start plans pass 1 of the MANEUVER tool's goal from the craft's orbit, puts
 * its burn node on the stock flight plan and registers the run. Each pass is a stock burn: when
 * stock's auto-burn reports the current pass's node done (the shared burn-end hook) the run moves
 * to the next pass and its node is cleared; on the craft's next tick the next pass is planned
 * forward from the orbit the last one left and its node queued, or, once every pass has flown or
 * the goal is reached, the run ends. A pass node that leaves the plan without completing (deleted,
 * or out of propellant) ends the run, as does the craft leaving the game. Cancel (the STOP button's
 * STOP PASSES) deletes the waiting node and ends the run.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class MultiPassController
{
    /// <summary>
    /// Starts the split burn of the MANEUVER tool <paramref name="toolKey"/>, with the pass count and
    /// split the pass row holds. Nothing starts when the passes are unavailable, a run is already
    /// going, or pass 1 cannot be planned; an alert says why.
    /// </summary>
    public static void Start(Vehicle vehicle, string toolKey)
    {
        if (!SharedVehicleHooks.MultiPassEnabled)
        {
            AfcAlerts.Warning("Passes are unavailable because their game hooks did not load.", vehicle);
            return;
        }
        if (MultiPassRegistry.Has(vehicle.Id))
            return;
        if (IntentFor(vehicle, toolKey) is not { } intent)
        {
            AfcAlerts.Warning("Passes not started: the tool has no goal to split.", vehicle);
            return;
        }
        Begin(vehicle, intent, MultiPassUI.PassCount, MultiPassUI.ExecutionMode, out _);
    }

    /// <summary>
    /// Plans pass 1 of <paramref name="passCount"/> toward <paramref name="intent"/>, queues its node and
    /// registers the run. False, with the reason, when pass 1 cannot be planned or placed; nothing is
    /// registered then.
    /// </summary>
    internal static bool Begin(Vehicle vehicle, IManeuverIntent intent, int passCount, SplitMode mode, out string refusal)
    {
        var execution = new MultiPassExecution
        {
            SaveId = SaveLoadObserver.CurrentSaveId,
            VehicleId = vehicle.Id,
            Intent = intent,
            Mode = mode,
            PassCountTotal = passCount,
            PassIndex = 0,
        };
        PassPlanResult planned = intent.RecomputePass(vehicle, 0, passCount, mode);
        if (planned.Pass is not { } pass)
        {
            refusal = planned.FailureReason ?? "PASS 1 COULD NOT BE PLANNED";
            AfcAlerts.Warning("Passes not started: " + refusal, vehicle);
            return false;
        }
        if (MultiPassCommitter.QueueAddBurn(vehicle, pass.BurnTime, pass.DvVlf, null) is not { } burn)
        {
            refusal = "PASS 1 IS NOT ON THE TRAJECTORY";
            AfcAlerts.Warning("Passes not started: " + refusal, vehicle);
            return false;
        }
        execution.AssignCurrentBurn(burn);
        MultiPassRegistry.Add(execution);
        refusal = "";
        Log(vehicle, execution, pass, "started");
        return true;
    }

    /// <summary>Ends the craft's run: its waiting pass node leaves the plan.</summary>
    public static void Cancel(Vehicle vehicle)
    {
        if (!MultiPassRegistry.TryGet(vehicle.Id, out MultiPassExecution? execution))
            return;
        DeleteNode(vehicle, execution);
        MultiPassRegistry.Remove(vehicle.Id);
        AfcAlerts.Info("Passes stopped.", Brutal.Numerics.Color.Yellow, 4.0, vehicle);
    }

    /// <summary>The shared burn-end hook: a pass node that stock flew to the end moves the run on.</summary>
    internal static void OnBurnCompleted(Vehicle vehicle, Burn burn)
    {
        if (!MultiPassRegistry.TryGet(vehicle.Id, out MultiPassExecution? execution)
            || !ReferenceEquals(burn, execution.CurrentBurn))
            return;
        execution.PassIndex++;
        execution.AssignCurrentBurn(null);
    }

    /// <summary>The shared per-vehicle tick: queues the next pass, or ends the run.</summary>
    internal static void Tick(Vehicle vehicle)
    {
        if (!SharedVehicleHooks.MultiPassEnabled
            || !MultiPassRegistry.TryGet(vehicle.Id, out MultiPassExecution? execution))
            return;

        if (execution.CurrentBurn is { } current)
        {
            // The node is still in the plan, or still on its way there.
            if (vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(current) >= 0 || Queued(current))
                return;
            MultiPassRegistry.Remove(vehicle.Id);
            AfcAlerts.Warning(string.Create(Fmt.Inv,
                $"Passes ended: pass {execution.PassIndex + 1} left the flight plan before it was flown."), vehicle);
            return;
        }

        if (execution.PassIndex >= execution.PassCountTotal || execution.Intent.IsSatisfied(vehicle))
        {
            MultiPassRegistry.Remove(vehicle.Id);
            AfcAlerts.Info(PageText.PassesDone, Brutal.Numerics.Color.Green, 5.0, vehicle);
            if (execution.Intent is HohmannTransferIntent) TransferSession.OnTransferPassesCompleted(vehicle.Id);
            else OrbitToolsPanel.OnMultiPassCompleted();
            return;
        }

        PassPlanResult planned = execution.Intent.RecomputePass(vehicle, execution.PassIndex, execution.PassCountTotal, execution.Mode);
        Burn? burn = planned.Pass is { } pass
            ? MultiPassCommitter.QueueAddBurn(vehicle, pass.BurnTime, pass.DvVlf, null)
            : null;
        if (burn is null)
        {
            MultiPassRegistry.Remove(vehicle.Id);
            AfcAlerts.Warning(string.Create(Fmt.Inv,
                $"Passes ended: pass {execution.PassIndex + 1} could not be planned. {planned.FailureReason}"), vehicle);
            return;
        }
        execution.AssignCurrentBurn(burn);
        if (execution.Intent is HohmannTransferIntent) TransferSession.OnPassBurn(burn);
        Log(vehicle, execution, planned.Pass!.Value, "queued");
    }

    /// <summary>The craft leaves the game: its run ends with it.</summary>
    internal static void OnVehicleDisposed(Vehicle vehicle) => MultiPassRegistry.Remove(vehicle.Id);

    /// <summary>The goal of a MANEUVER tool, from the tool's form; null for a tool without one.</summary>
    internal static IManeuverIntent? IntentFor(Vehicle vehicle, string toolKey)
    {
        double parentRadius = vehicle.Parent?.MeanRadius ?? 0.0;
        switch (toolKey)
        {
            case OrbitToolCatalog.KeySetApoapsis:
                return new ApseIntent(true, parentRadius + OrbitToolForm.TargetAltitude);
            case OrbitToolCatalog.KeySetPeriapsis:
                return new ApseIntent(false, parentRadius + OrbitToolForm.TargetAltitude);
            case OrbitToolCatalog.KeyCircularizeApoapsis:
                return new CircularizeIntent(true);
            case OrbitToolCatalog.KeyCircularizePeriapsis:
                return new CircularizeIntent(false);
            case OrbitToolCatalog.KeySetInclination:
                return new SetInclinationIntent(OrbitToolForm.TargetInclinationRad, OrbitToolForm.UseDescendingNode,
                    OrbitToolForm.InclinationRef);
            case OrbitToolCatalog.KeyMatchInclination:
                return OrbitToolForm.GetSelectedTargetOrbiter() is { } target
                    ? new MatchInclinationIntent(target, OrbitToolForm.UseDescendingNode)
                    : null;
            default:
                return null;
        }
    }

    // The waiting pass node leaves the plan (through the game's burn queue).
    private static void DeleteNode(Vehicle vehicle, MultiPassExecution execution)
    {
        if (execution.CurrentBurn is not { } burn)
            return;
        InputEvents.BurnUpdateBuffer.RemoveAll(u => ReferenceEquals(u.Burn, burn) && u.AddBurn);
        if (vehicle.FlightComputer.BurnPlan.TryGetBurnIndex(burn) >= 0)
        {
            InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData
            {
                Burn = burn,
                FlightComputer = vehicle.FlightComputer,
                DeleteBurn = true,
            });
        }
        execution.AssignCurrentBurn(null);
    }

    private static bool Queued(Burn burn)
    {
        foreach (InputEvents.BurnUpdateData update in InputEvents.BurnUpdateBuffer)
        {
            if (update.AddBurn && ReferenceEquals(update.Burn, burn))
                return true;
        }
        return false;
    }

    private static void Log(Vehicle vehicle, MultiPassExecution execution, in PassPreview pass, string what)
    {
        if (!MultiPassDebug.Enabled)
            return;
        Brutal.Logging.DefaultCategory.Log.Debug(string.Create(Fmt.Inv,
            $"[AFC] MultiPass: {what} pass {execution.PassIndex + 1} of {execution.PassCountTotal} for vehicle={vehicle.Id} "
            + $"t={pass.BurnTime.Seconds():F0}s dv={pass.DvVlf.Length():F1}m/s."));
    }
}
