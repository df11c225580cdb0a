/*
 * Postfix on the system's pre-render: the moment the game hands the map and the world view their
 * orbit lines. Here the AFC previews add theirs: the TRANSFER page's lines (its passes, its flyby
 * preview or the selected transfer) and the MANEUVER preview (its passes or the orbit after the
 * burn). Each of those chooses its own owner, so the pass lines (MultiPassUI.Render) and the flyby
 * preview (HohmannFlybyUI.RenderPreview) draw through them. Applied says whether the patch went in:
 * without it the pages' SHOW IN WORLD switches stay off and say why.
 */
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Core;

[HarmonyPatch(typeof(CelestialSystem), nameof(CelestialSystem.OnPreRender))]
internal static class Patch_CelestialSystem_OnPreRender
{
    /// <summary>Whether the patch applied (set by the entry class).</summary>
    internal static bool Applied { get; set; }

    private static void Postfix(IViewport viewport)
    {
        try
        {
            TransferPage.RenderLines(viewport);
            OrbitToolsPanel.RenderOrbitPreview(viewport);
        }
        catch (Exception ex)
        {
            // The key holds only the exception type's name, so each kind of failure is logged once,
            // not every frame.
            LogHelper.WarnOnce("map-lines:" + ex.GetType().Name, $"[AFC] Map lines failed: {ex}");
        }
    }
}
