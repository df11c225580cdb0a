/*
 * What the console's frame and head read of guidance besides the modes: the engine as the failure
 * band words it, the warp that runs while a live mode waits (with its STOP WARP), the entry's take-over
 * to TOUCHDOWN, whether the craft already flies the goal orbit of its settings, and the landing's
 * marks drawn in the game's view after the console.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>The engine now: left to STOCK AUTO, burning, or off.</summary>
    internal static EngineNow EngineNowOf(Vehicle? vehicle)
    {
        if (vehicle is null) return EngineNow.Off;
        if (vehicle.FlightComputer.BurnMode == FlightComputerBurnMode.Auto) return EngineNow.StockAuto;
        return ConsoleFrame.EnginePercent(vehicle) is > 0 ? EngineNow.On : EngineNow.Off;
    }

    /// <summary>A warp runs while the console craft's live mode waits: the head then offers STOP WARP.</summary>
    internal static bool HeadWarpPending
        => _subject is { } vehicle && Universe.IsAutoWarpActive && ReadMode(vehicle).Tone == ModeTone.Waiting;

    /// <summary>The head's STOP WARP: ends the warp so the waiting mode goes on at 1x.</summary>
    internal static void DrawHeadWarp(Vehicle vehicle, float room, bool lit)
    {
        const string verb = "STOP WARP";
        bool pressed = lit ? ConsoleWidgets.PrimaryButton(verb, "AfcHeadWarp") : ConsoleWidgets.Button(verb, "AfcHeadWarp");
        ConsoleUi.NoteItem("AfcHeadWarp");
        if (pressed) Universe.AutoWarpStop(true);
    }

    /// <summary>The entry card's override: ends the entry guidance and starts TOUCHDOWN.</summary>
    internal static CommitAction EntryTakeOver(Vehicle vehicle)
        => new(PageText.TakeOverTouchdown, "", PageText.TakeOverTouchdownTip,
            () => CommitMode(vehicle, GuidanceModeId.SixDofHere, StopTarget.Registered, takeOver: true, pressEnds: false,
                registered: GuidanceModeId.EntryHere));

    /// <summary>Whether the console craft already flies the goal orbit of its settings.</summary>
    internal static bool GoalOrbitHolds(in SituationFacts f)
        => f.Where == CraftSituation.Orbit && _subject is { } vehicle && VehicleAutopilotState.TryGet(vehicle, out var state)
           && PageText.GoalReached(f.PeKm, f.ApKm, Math.Min(state.PeKm, state.ApKm), Math.Max(state.ApKm, state.PeKm));

    /// <summary>
    /// After the console: while a landing mode flies the craft, its fall is marked in the view
    /// through the stock flight plan, as the MANEUVER preview draws its orbit.
    /// </summary>
    internal static void DrawTrailing(IGameViewport viewport, Vehicle vehicle)
    {
        CraftActivity activity = ReadMode(vehicle).Activity;
        if (!(activity.DescentLive || activity.LandingMachineLive || activity.HoverLive || activity.SixDofEngaged)) return;
        var context = new Astronomical.UiContext(viewport, vehicle, preciseColor: Brutal.Numerics.Color.Green,
            startTrueAnomaly: TrueAnomaly.Zero, endTrueAnomaly: new TrueAnomaly(Math.PI * 2), targetOrbiter: null);
        vehicle.FlightPlan.DrawUi(viewport, context, physicsTimeDebugOnTop: false);
    }
}
