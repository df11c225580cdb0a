/*
 * The console window's height range while it is not flying: from the floor to the first panel that
 * docks below it, or the pilot's own height when she set one.
 */
using System.Collections.Generic;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console
{
    internal static partial class Dock
    {
        /// <summary>
        /// The range the window's height may take: <see cref="DockLayout.HeightRange"/> over the window's place,
        /// the work area's bottom, the panels below it that show now, and the pilot's stored height.
        /// </summary>
        public static (float minHeight, float maxHeight) HeightRange(string key, in ConsoleLayout layout, float rows)
        {
            ImGuiViewportPtr vp = ImGui.GetMainViewport();
            float left = layout.WindowPos.X;
            float right = left + layout.WindowSize.X;
            float vpBottom = vp.WorkPos.Y + vp.WorkSize.Y;

            var panels = new List<DockRect>(PanelsBelow.Length);
            foreach (string id in PanelsBelow)
            {
                if (Panel(id, false) is { } panel)
                {
                    panels.Add(panel);
                }
            }

            float pilotMax = UiConfig.GetFloat(key + ".h", float.NaN);
            return DockLayout.HeightRange(layout.WindowPos.Y, left, right, vpBottom, ImGuiHelper.InterfaceScale,
                panels.ToArray(), pilotMax, rows);
        }
    }
}
