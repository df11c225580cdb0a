/*
 * The transfer passes on the map and in the world: the previewed (or running) passes' forecasts
 * drawn by the game as flight plans, the last one bright, and the last pass's markers.
 */
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static partial class HohmannMultiPassUI
{
    /// <summary>The last pass's markers in the world view.</summary>
    public static void RenderMarkers(IGameViewport viewport, Vehicle vehicle)
    {
        PassPreview[] passes = Shown(vehicle);
        if (passes.Length == 0 || passes[^1].FlightPlan is not { Patches.Count: > 0 } plan)
            return;
        var context = new Astronomical.UiContext(viewport, vehicle, preciseColor: Brutal.Numerics.Color.Green,
            startTrueAnomaly: TrueAnomaly.Zero, endTrueAnomaly: new TrueAnomaly(Math.PI * 2),
            targetOrbiter: Transfer.TransferSession.Destination);
        plan.DrawUi(viewport, context, physicsTimeDebugOnTop: true);
    }

    /// <summary>The passes' orbit lines on the map.</summary>
    public static void RenderOrbits(IViewport viewport, Vehicle vehicle)
    {
        PassPreview[] passes = Shown(vehicle);
        for (int i = 0; i < passes.Length; i++)
        {
            if (passes[i].FlightPlan is { Patches.Count: > 0 } plan)
                plan.AddLineInstances(viewport, vehicle, i == passes.Length - 1, false, null, true, true);
        }
    }

    // the preview, or the passes the craft's running transfer has left
    private static PassPreview[] Shown(Vehicle vehicle)
        => MultiPassRegistry.TryGet(vehicle.Id, out MultiPassExecution? run) && run.Intent is HohmannTransferIntent
            ? MultiPassUI.RunningPasses(vehicle, run)
            : PreviewPasses;
}
