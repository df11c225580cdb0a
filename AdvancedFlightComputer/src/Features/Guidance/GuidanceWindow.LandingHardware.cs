/*
 * The landing hardware's driver. A landing mode's commit (TOUCHDOWN, RETRO BURN, G-FOLD, HOVER)
 * first lights the chosen engine group of the craft's set (EngineGroups under the root's address,
 * LandingEngineGroups.Chosen): its engines on, the others off; a group that no longer resolves
 * leaves the lit engines as they are. Each vehicle tick, while such a landing flies and guidance
 * holds the craft, LegsRules decides the legs: they deploy once, when the first clock (the
 * touchdown plan's end or the fall if sooner, the G-FOLD plan's end, the predicted impact, the fall) comes down to the
 * legs' stroke plus BUFFER, and rearm when the landing lets go.
 */
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    // Whether the legs fired in the landing that flies now.
    private sealed class LegsFired { public bool Fired; }

    private static readonly ConditionalWeakTable<Vehicle, LegsFired> _legs = new();

    // The modes that fly a landing and so light the landing engine group.
    private static bool IsLanding(GuidanceModeId mode)
        => mode is GuidanceModeId.SixDofHere or GuidanceModeId.EntryHere or GuidanceModeId.GfoldHere or GuidanceModeId.Hover;

    /// <summary>Lights the craft's chosen landing engine group; false when it has none that resolves.</summary>
    internal static bool LightLandingGroup(Vehicle vehicle)
    {
        Part root = vehicle.Parts.Root;
        if (!VehicleAutopilotState.For(vehicle).EngineGroups.TryGetValue(LandingEngineGroups.PartAddress(root, root), out var set)
            || set.Chosen is not { } group
            || !LandingEngineGroups.Resolve(group, LandingEngineGroups.Controllers(vehicle, root), out var engines)) return false;
        LandingEngineGroups.Activate(vehicle, engines);
        return true;
    }

    /// <summary>One vehicle tick of the legs: deployed once a flying landing's time to go reaches their moment.</summary>
    internal static void TickLandingLegs(Vehicle vehicle)
    {
        if (!VehicleAutopilotState.TryGet(vehicle, out var state)) return;
        CraftActivity a = ReadMode(vehicle, state).Activity;
        bool flies = LandSolvers.Live(a.SixDofEngaged, a.RegisteredModeLive == GuidanceModeId.EntryHere, a.HoverLive,
            a.LandingMachineLive, false) != LiveLanding.None;
        var legs = _legs.GetOrCreateValue(vehicle);
        if (!flies && !legs.Fired) return;
        bool holds = VehicleControlOwnership.HolderOf(vehicle) == ControlClaimant.Guidance;
        double now = Universe.GetElapsedSeconds();
        double3 r = vehicle.PositionCci;
        double fall = LegsRules.FallSeconds(GroundHeightM(vehicle), -double3.Dot(vehicle.VelocityCci, double3.NormalizeOrZero(r)),
            vehicle.Parent.Mu / r.LengthSquared());
        // A re-solved touchdown plan's end recedes (each lasts at least its shortest burn): the fall bounds it.
        double touchdown = SixDofTouchdownController.FlightOf(vehicle) is { Phase: "TOUCHDOWN", Guidance.Plan: { } p }
            ? Math.Min(LegsRules.PlanToGo(p.SolveTime + p.Duration, now), fall) : double.NaN;
        double gfold = LandingGuidanceController.FlightOf(vehicle) is { Phase: LandingGuidanceController.Phase.Gfold, Plan: { } plan } f
            ? LegsRules.PlanToGo(f.PlanStart + plan.TimeOfFlight, now) : double.NaN;
        var clocks = new LegsClocks(touchdown, double.NaN, gfold, double.NaN, ImpactSeconds(vehicle, true), fall);
        double deployAt = LegsRules.DeployAtS(KsaLandingLegs.DeploySeconds(vehicle), state.LegsDeployBufferS);
        switch (LegsRules.Decide(state.LegsAutoDeploy, flies, holds, legs.Fired, vehicle.Situation != VehicleSituation.Flying,
            LegsRules.ToGo(in clocks, out _), deployAt))
        {
            case LegsStep.Deploy:
                legs.Fired = true;
                KsaLandingLegs.DeployAll(vehicle);
                break;
            case LegsStep.Rearm:
                legs.Fired = false;
                break;
        }
    }
}
