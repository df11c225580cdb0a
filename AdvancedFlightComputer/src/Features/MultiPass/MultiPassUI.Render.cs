/*
 * The previewed passes on the map and in the world: each pass's forecast drawn by the game as a
 * flight plan (the passes before the last dimmed), and the markers of the last pass's orbit.
 */
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static partial class MultiPassUI
{
    /// <summary>The passes' orbit lines on the map.</summary>
    public static void Render(IViewport viewport, Vehicle? vehicle)
    {
        if (vehicle is null || !HasMultiPassPreview)
            return;
        PassPreview[] passes = MultiPassPreviewCache.PreviewPasses;
        for (int i = 0; i < passes.Length; i++)
        {
            if (passes[i].FlightPlan is not { Patches.Count: > 0 } plan)
                continue;
            bool last = i == passes.Length - 1;
            plan.AddLineInstances(viewport, vehicle, last, false, null, true, true);
        }
    }

    /// <summary>The last pass's markers (apsides, the burn point) in the world view.</summary>
    public static void RenderMarkers(IGameViewport viewport, Vehicle? vehicle)
    {
        if (vehicle is null || LastPassFlightPlan is not { Patches.Count: > 0 } plan)
            return;
        var context = new Astronomical.UiContext(viewport, vehicle, preciseColor: Brutal.Numerics.Color.Green,
            startTrueAnomaly: TrueAnomaly.Zero, endTrueAnomaly: new TrueAnomaly(Math.PI * 2), targetOrbiter: null);
        plan.DrawUi(viewport, context, physicsTimeDebugOnTop: true);
    }
}
