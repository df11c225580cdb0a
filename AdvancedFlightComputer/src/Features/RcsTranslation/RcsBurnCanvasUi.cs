/*
 * Harmony postfix on BurnCanvasHost.Draw that adds the RCS gauge panel once the stock canvas has
 * drawn, only for the active burn when it is not a departure child and the canvas is not detached;
 * drawing errors are logged once per exception type instead of thrown.
 */
using System;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.RcsTranslation;

// Draws the RCS gauge panel on the active burn's canvas.
[HarmonyPatch(typeof(BurnCanvasHost), nameof(BurnCanvasHost.Draw), typeof(GaugeCanvas), typeof(float2), typeof(float2))]
internal static class RcsBurnCanvasUi
{
    private static void Postfix(GaugeCanvas canvas, float2 canvasMinPixels, float2 canvasSizePixels)
    {
        var burn = Program.ActiveBurn;
        if (burn == null || burn.ParentDepartureBurn) return;
        var vehicle = burn.Vehicle;
        if (canvas.Detached) return;
        try
        {
            RcsGaugePanel.Draw(burn, vehicle, vehicle.FlightComputer, canvasMinPixels, canvasSizePixels);
        }
        catch (Exception e)
        {
            LogHelper.WarnOnce(
                "rcs-burn-canvas:" + e.GetType().Name,
                $"[AFC] RcsBurnCanvasUi failed for vehicle='{vehicle.Id}': {e}");
        }
    }
}
