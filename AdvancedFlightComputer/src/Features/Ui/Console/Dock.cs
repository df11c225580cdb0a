using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using System.Collections.Generic;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console
{
    /// <summary>
    /// Where the windows that accompany a console dock. <see cref="Place"/> runs before a window begins;
    /// <see cref="Constrain"/> and <see cref="Record"/> run inside it, while the window is current.
    /// </summary>
    internal static partial class Dock
    {
        // How much of a panel stays on screen, so it can still be grabbed.
        private const float MinVisiblePx = 64f;

        private const string BurnPanelId = "BurnControl";

        private static bool _oldSizeDone;

        private static bool _wideGrowsRight;

        public static void Reset()
        {
            _oldSizeDone = false;
            _wideGrowsRight = false;
            // A reopened console starts from its remembered place again.
            _placedLeft = float.NaN;
        }

        /// <summary>
        /// The window's size in physical pixels; also sets its place for when it appears, or every frame when forced.
        /// The pilot's own size wins over the default width, and no window may leave the work area.
        /// </summary>
        /// <remarks>Must run before <c>ImGui.Begin</c>, because <c>SetNextWindow*</c> left after it are silent nothings.</remarks>
        /// <param name="height">
        /// The capped height, or <c>NaN</c> to keep the default one.
        /// </param>
        public static float2 Place(string key, bool wide, bool force, float height)
        {
            ForgetOldSizeOnce(key);

            float scale = ImGuiHelper.InterfaceScale;
            ImGuiViewportPtr vp = ImGui.GetMainViewport();

            DockRect defaults = DockLayout.Console(vp.Pos.X, vp.Pos.Y, vp.Size.X, vp.Size.Y, scale, false);

            // Narrow-time right edge stays the physical anchor in both modes, so the panel keeps its place.
            float placedRight = UiConfig.GetFloat(key + ".right", defaults.Right);
            float top = UiConfig.GetFloat(key + ".y", defaults.Y);
            float savedNarrow = UiConfig.GetFloat(key + ".w", defaults.W);
            height = float.IsFinite(height) ? height : defaults.H;

            float screenW = vp.Size.X;
            (float minWidth, float maxWidth) = DockLayout.WidthLimits(scale, wide, screenW);

            float savedWide = UiConfig.GetFloat(key + ".ww", 920f * scale);
            float width = Math.Clamp(wide ? savedWide : savedNarrow, minWidth, maxWidth);
            height = Math.Max(200f * scale, height);

            float2 workPos = vp.WorkPos;
            float2 workEnd = vp.WorkPos + vp.WorkSize;

            float left;
            if (wide)
            {
                (float narrowMin, float narrowMax) = DockLayout.WidthLimits(scale, false, screenW);

                float narrowWidth = Math.Clamp(savedNarrow, narrowMin, narrowMax);
                float narrowLeft = placedRight - narrowWidth;

                _wideGrowsRight = DockLayout.WideGrowsRight(narrowLeft, placedRight, workPos.X, workEnd.X);
                left = DockLayout.WideLeft(placedRight, narrowWidth, width, workPos.X, workEnd.X);
            }
            else
            {
                left = Math.Clamp(placedRight - width, workPos.X - width + MinVisiblePx, Math.Max(workPos.X, workEnd.X - MinVisiblePx));
            }

            top = Math.Clamp(top, workPos.Y, Math.Max(workPos.Y, workEnd.Y - MinVisiblePx));

            if (force || !float.IsFinite(_placedLeft))
            {
                _placedLeft = left;
            }

            float2 min = new float2(left, top);
            ImGuiCond pin = force ? ImGuiCond.Always : ImGuiCond.Appearing;
            float2? pivot = default;

            ImGui.SetNextWindowPos(ref min, pin, ref pivot);
            return new float2(width, MathF.Ceiling(height));
        }

        // One-shot cleanup of sizes stored by older versions.
        public static void ForgetOldSizeOnce(string key)
        {
            if (_oldSizeDone)
            {
                return;
            }

            _oldSizeDone = true;

            string maximumKey = key + ".h_is_maximum";
            bool maximumHeight = UiConfig.GetBool(maximumKey, false);
            if (maximumHeight)
            {
                return;
            }

            UiConfig.Remove(key + ".h");

            float width = UiConfig.GetFloat(key + ".w", float.NaN);
            float oldDefault = 460f * ImGuiHelper.InterfaceScale;
            if (MathF.Abs(width - oldDefault) <= 1f)
            {
                UiConfig.Remove(key + ".w");
            }

            UiConfig.Set(maximumKey, true);
        }

        /// <summary>A narrow dock's place on screen, so a panel that hangs beside it aligns with it.</summary>
        public static (float left, float width) NarrowPlace(string key)
        {
            float scale = ImGuiHelper.InterfaceScale;
            ImGuiViewportPtr vp = ImGui.GetMainViewport();

            DockRect defaults = DockLayout.Console(vp.Pos.X, vp.Pos.Y, vp.Size.X, vp.Size.Y, scale, false);
            (float min, float max) = DockLayout.WidthLimits(scale, false, vp.Size.X);

            float width = Math.Clamp(UiConfig.GetFloat(key + ".w", defaults.W), min, max);
            float left = UiConfig.GetFloat(key + ".right", defaults.Right) - width;
            return (left, width);
        }

        /// <summary>Keeps the window's size within the limits of the current mode: a console may shrink after a long
        /// wide dock, and a clean narrow dock must not inherit that size.</summary>
        public static void Constrain(bool wide)
        {
            float scale = ImGuiHelper.InterfaceScale;
            ImGuiViewportPtr vp = ImGui.GetMainViewport();
            (float limitMin, float limitMax) = DockLayout.WidthLimits(scale, wide, vp.Size.X);

            float2 size = ImGui.GetWindowSize();
            float width = Math.Clamp(size.X, limitMin, limitMax);
            float minH = 200f * scale;
            float height = Math.Max(minH, size.Y);
            if (MathF.Abs(width - size.X) > 0.5f || MathF.Abs(height - size.Y) > 0.5f)
            {
                float2 clamped = new float2(width, height);
                ImGui.SetWindowSize(ref clamped, ImGuiCond.None);
            }
        }

        /// <summary>
        /// Stores the place after the user may have moved the window. A wide console keeps its own width; when it
        /// was moved, the narrow right edge is derived from its new place, so the next narrow switch returns the
        /// window to where the pilot left it.
        /// </summary>
        /// <remarks>Runs inside the window, while it is current — see the class summary.</remarks>
        public static void Record(string key, bool wide)
        {
            float2 pos = ImGui.GetWindowPos();
            float2 size = ImGui.GetWindowSize();

            Store(key + ".y", pos.Y);

            if (!wide)
            {
                Store(key + ".right", pos.X + size.X);
                Store(key + ".w", size.X);
                _placedLeft = pos.X;
                return;
            }

            Store(key + ".ww", size.X);
            if (MathF.Abs(pos.X - _placedLeft) <= 1.5f)
            {
                return;
            }

            _placedLeft = pos.X;

            float scale = ImGuiHelper.InterfaceScale;
            (float min, float max) = DockLayout.WidthLimits(scale, false, ImGui.GetMainViewport().Size.X);

            float narrow = Math.Clamp(UiConfig.GetFloat(key + ".w", 520f * scale), min, max);
            Store(key + ".right", DockLayout.NarrowRight(pos.X, size.X, narrow, _wideGrowsRight));
        }

        /// <summary>
        /// Stores the console's maximum height through <see cref="Store"/>.
        /// </summary>
        public static void RecordMaximumHeight(string key, float height)
        {
            Store(key + ".h", height);
        }

        /// <summary>
        /// Forgets the remembered place and sizes, so the console returns to its default place.
        /// </summary>
        public static void ForgetPlacement(string key)
        {
            UiConfig.Remove(key + ".right");
            UiConfig.Remove(key + ".y");
            UiConfig.Remove(key + ".w");
            UiConfig.Remove(key + ".ww");
            UiConfig.Remove(key + ".h");
        }

        // Panels that sit below the console rather than beside it.
        private static readonly string[] PanelsBelow = new[] { "BurnControl", "RendezvousControl", "AutopilotSettings" };

        private static float _placedLeft = float.NaN;

        public static bool PilotHeight(string key)
        {
            return float.IsFinite(UiConfig.GetFloat(key + ".h", float.NaN));
        }

        public static (float minHeight, float maxHeight) FlyingHeightRange(in ConsoleLayout layout, float limit, bool roomForMore, float rows)
        {
            float left = layout.WindowPos.X;
            float bottom = limit;
            float top = layout.WindowPos.Y;
            float regionLeft = left;
            float regionRight = left + layout.WindowSize.X;
            float scale = ImGuiHelper.InterfaceScale;

            DockRect? attached = roomForMore ? default : Panel(BurnPanelId, true);
            return DockLayout.FlyingHeightRange(bottom, top, regionLeft, regionRight, scale, attached, rows);
        }

        /// <summary>
        /// A canvas's place on screen, in the viewport's pixel space.
        /// </summary>
        private static DockRect? Panel(string id, bool whileHidden)
        {
            if (Program.IsEditorOpen)
            {
                return default;
            }

            try
            {
                if (!whileHidden && Program.Instance?.ShouldDrawVehicleCanvas() != true)
                {
                    return default;
                }

                foreach (GaugeCanvas canvas in GaugeCanvas.AllCanvases)
                {
                    if (canvas.Id != id)
                    {
                        continue;
                    }

                    if (!canvas.Enabled || (!whileHidden && !canvas.IsContextVisible()))
                    {
                        return default;
                    }

                    float2 min = ImGui.GetMainViewport().Pos + canvas.GetPixelsMin();
                    float2 size = canvas.GetPixelsSize();
                    return size.X > 0f && size.Y > 0f ? new DockRect(min.X, min.Y, size.X, size.Y) : null;
                }
            }
            catch (Exception e)
            {
                LogHelper.WarnOnce("afc-dock-panel:" + e.GetType().Name, "[AFC] Reading the place of the " + id + " panel failed: " + e.Message);
            }

            return default;
        }

        private static void Store(string key, float value)
        {
            if (!float.IsFinite(value))
            {
                return;
            }

            float old = UiConfig.GetFloat(key, float.NaN);
            if (float.IsNaN(old) || MathF.Abs(old - value) > 1f)
            {
                UiConfig.Set(key, MathF.Round(value));
            }
        }
    }
}
