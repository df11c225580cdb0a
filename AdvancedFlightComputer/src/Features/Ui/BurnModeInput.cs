/*
 * Turns the player's burn-button presses into entries on the game's input and burn-update buffers,
 * and answers the interface's questions about the next burn. Fly, stop and warp requests only go
 * through for the controlled vehicle. Refusal checks are layered: the RCS reason for the next node
 * comes first when that node resolves to RCS, then the control-ownership check. Per-node RCS
 * options come from the vehicle's last registered RCS execution, matched by node time and delta-v
 * magnitude. An empty string means nothing blocks the burn.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Ui;

/// <summary>Routes Fly/Stop/warp player input for burns to the stock FlightComputer and reports why a burn cannot fly.</summary>
internal static class BurnModeInput
{
    public static void FlyWithAuto(Vehicle vehicle)
    {
        // Any vehicle other than the controlled one returns without queuing anything.
        if(vehicle != Program.ControlledVehicle) return;
        // Toggle false sets the mode to Auto outright rather than flipping it, so pressing again
        // keeps Auto.
        InputEvents.FlightComputerInputBuffer.Add(new InputEvents.FlightComputerInputData { Vehicle = vehicle, Toggle = false, EnumValue = FlightComputerBurnMode.Auto });
    }

    /// <summary>Why Fly+Engine cannot fly now; empty when it can.</summary>
    public static string FlyRefusal(Vehicle vehicle) => VehicleControlOwnership.HolderOf(vehicle) == ControlClaimant.Guidance ? "AFC: GUIDANCE" : "";

    /// <summary>Why Fly on the next node cannot fly; empty when it can. A node that resolves to RCS reports its RCS refusal first.</summary>
    public static string FlyNextRefusal(Vehicle vehicle)
    {
        if(SharedVehicleHooks.RcsEnabled && NextNode(vehicle) is { } next)
        {
            // This returns early only for a node that resolves to RCS and has a non-empty RCS
            // reason. An engine node, or an RCS node with nothing to refuse, falls through to the
            // guidance check.
            if(RcsExecutor.ResolveMode(vehicle, OptionsOf(vehicle, next)) == RcsExecutionMode.Rcs && RcsRefusal(vehicle, next) is { Length: > 0 } rcs) return rcs;
        }

        return FlyRefusal(vehicle);
    }

    /// <summary>Why this node cannot be flown on RCS now: RCS off, nothing that translates, or not enough propellant to finish the burn.</summary>
    public static string RcsRefusal(Vehicle vehicle, Burn node)
    {
        // When the registry has no entry, last is null, so options is null and rcsOnly is false.
        // The no-translation wording then becomes the engine-and-RCS variant.
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution last);
        RcsBurnOptions options = last?.FindOptions(node.Time.Seconds(), node.DeltaVVlf.Length());
        bool rcsOnly = options?.Mode == RcsExecutionMode.Rcs;
        // Propellant is never checked when nothing can translate.
        if(!CanTranslate(vehicle)) return RcsRefusal(false, rcsOnly, false, 0, 0);

        // If no estimates are produced, needKg stays 0, so the shortfall test below cannot fire.
        // The attitude falls back to Auto when no options were stored.
        bool estimates = RcsBurnPreview.TryGetEstimates(node, vehicle, vehicle.FlightComputer, last, out RcsEstimates est, out _);
        double needKg = estimates ? est.RequiredPropellantKg(options?.Attitude ?? RcsAttitudeStrategy.Auto) : 0;
        return RcsRefusal(true, rcsOnly, estimates, needKg, RcsExecutor.AvailablePropellantCached(vehicle));
    }

    /// <summary>The refusal's words.</summary>
    public static string RcsRefusal(bool canTranslate, bool rcsOnly, bool estimates, double needKg, double availableKg)
    {
        // Example: 12 kg needed against 10 kg available gives "PROPELLANT SHORT". An equal or
        // smaller need gives an empty string.
        if(canTranslate) return estimates && needKg > availableKg ? "PROPELLANT SHORT" : "";
        // rcsOnly only selects the wording. Both branches refuse the burn.
        return rcsOnly ? "NO RCS TRANSLATION" : "NO ENGINE, NO RCS TRANSLATION";
    }

    /// <summary>True when RCS is enabled, the ship has at least one thruster, and the probe finds any translation authority.</summary>
    public static bool CanTranslate(Vehicle vehicle) => SharedVehicleHooks.RcsEnabled && vehicle.Parts.Modules.Get<ThrusterController>().Length > 0 && RcsExecutor.ProbeCached(vehicle).HasAnyTranslation;

    /// <summary>
    /// This is the same options lookup RcsRefusal makes. It yields null when the registry holds no
    /// execution for the vehicle.
    /// </summary>
    private static RcsBurnOptions OptionsOf(Vehicle vehicle, Burn node)
    {
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution last);
        return last?.FindOptions(node.Time.Seconds(), node.DeltaVVlf.Length());
    }

    public static void StopAuto(Vehicle vehicle)
    {
        if(vehicle != Program.ControlledVehicle) return;
        // The None mode clears Auto, and the same controlled-vehicle gate as Fly applies.
        InputEvents.FlightComputerInputBuffer.Add(new InputEvents.FlightComputerInputData { Vehicle = vehicle, Toggle = false, EnumValue = FlightComputerBurnMode.None });
    }

    /// <summary>True when the stock warp control is being offered for the flight.</summary>
    public static bool WarpOffered(Vehicle vehicle) => vehicle == Program.ControlledVehicle && !vehicle.IsFlightComputerDisabled(FlightComputerAction.AutoWarp);

    /// <summary>True when stock auto-warp is running toward the loaded burn's ignition time.</summary>
    public static bool WarpingToBurn(Vehicle vehicle) => Universe.IsAutoWarpActive && vehicle.FlightComputer.Burn is { } burn && Universe.AutoWarpTime == burn.IgnitionTime;

    public static void ToggleWarpToBurn(Vehicle vehicle)
    {
        if(vehicle != Program.ControlledVehicle) return;
        // Toggle true flips auto-warp, so one button both starts and stops the warp to the burn.
        InputEvents.FlightComputerInputBuffer.Add(new InputEvents.FlightComputerInputData { Vehicle = vehicle, Toggle = true, EnumValue = FlightComputerAction.AutoWarp });
    }

    public static void DeleteNode(Vehicle vehicle, Burn burn)
    {
        // Deletion skips the controlled-vehicle check. A null vehicle, flight computer or burn
        // queues nothing.
        if(vehicle?.FlightComputer is null || burn is null) return;
        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { Burn = burn, FlightComputer = vehicle.FlightComputer, DeleteBurn = true });
    }

    public static Burn NextNode(Vehicle vehicle) => vehicle?.FlightComputer?.BurnPlan.FindFirstExecutableBurn();

    /// <summary>True when the stock computer flies the node on engines: AUTO mode with a burn loaded, unless RCS translation holds the vehicle.</summary>
    public static bool StockAutoOnNode(Vehicle vehicle) => vehicle?.FlightComputer is { BurnMode: FlightComputerBurnMode.Auto } fc && fc.Burn is not null && VehicleControlOwnership.HolderOf(vehicle) != ControlClaimant.RcsTranslation;

    /// <summary>Seconds until this node ignites by the loaded burn's ignition time; the node's scheduled time stands in when no burn for this node is loaded or its ignition time is not set.</summary>
    public static double SecondsToIgnition(Vehicle vehicle, Burn node)
    {
        UniverseTime now = Universe.GetElapsedTime();
        BurnTarget target = vehicle.FlightComputer?.Burn;
        // Example: now 100 s, node time 160 s, loaded ignition 150 s gives 50 s. If another node
        // is loaded or the ignition time is end-of-time, it gives 60 s.
        return target is null || !StockBurnIdentity.IsLoaded(target, node) || target.IgnitionTime.IsEndOfTime() ? (node.Time - now).Seconds() : (target.IgnitionTime - now).Seconds();
    }

    /// <summary>True when the burn of <paramref name="vehicle"/> will be flown at ignition: stock AUTO on its node, or RCS translation holding the vehicle.</summary>
    public static bool BurnFlies(Vehicle vehicle) => StockAutoOnNode(vehicle) || VehicleControlOwnership.HolderOf(vehicle) == ControlClaimant.RcsTranslation;

    /// <summary>True when the next burn of <paramref name="vehicle"/> would fly on RCS now.</summary>
    public static bool ResolvesToRcs(Vehicle vehicle)
    {
        // With RCS off or no executable node, the answer is always false.
        if(!SharedVehicleHooks.RcsEnabled || NextNode(vehicle) is not { } next) return false;
        RcsBurnOptions options = OptionsOf(vehicle, next);
        // This passes the stored RCS-only choice, the resolver's verdict and the translation
        // capability to BurnList.RcsTakes, which makes the decision.
        return BurnList.RcsTakes(false, options?.Mode == RcsExecutionMode.Rcs, RcsExecutor.ResolveMode(vehicle, options) == RcsExecutionMode.Rcs, CanTranslate(vehicle));
    }
}
