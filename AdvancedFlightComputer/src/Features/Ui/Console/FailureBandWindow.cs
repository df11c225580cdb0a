using System;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console
{
    /// <summary>
    /// The failure-arrival band: a window centered under the altitude readout that shows a failure that arrived and
    /// holds until the pilot acknowledges it.
    /// </summary>
    internal static class FailureBandWindow
    {
        private const string WindowId = "afc-failure-band";

        // The canvas the band hangs below.
        private const string AltitudeCanvasId = "Altitude";

        /// <summary>The gap below the altitude counter's bottom edge, pinning the band under the altitude readout.</summary>
        private const float GapBelowCounter = 6f;

        private const float PaddingPx = 8f;

        /// <summary>The top offset used when the altitude counter is not live.</summary>
        private const float TopWithoutCounter = 110f;

        private const ImGuiWindowFlags Flags =
            ImGuiWindowFlags.NoDecoration
            | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoFocusOnAppearing
            | ImGuiWindowFlags.NoMove
            | ImGuiWindowFlags.NoBackground;

        public static void Draw(ConsoleFrame f)
        {
            // The subject can be gone by the time the window draws; a band over nothing makes no sense.
            if (f.Subject is null || f.FailureWhat.Length is 0)
            {
                return;
            }

            BandFacts facts = f.FailureFacts();
            string text = FailureBand.Text(in facts);

            ConsoleStyle.EnsureInitialized();
            float scale = ImGuiHelper.InterfaceScale;
            float pad = PaddingPx * scale;

            ImGuiViewportPtr vp = ImGui.GetMainViewport();

            // The band is sized from its text and its button; the text wraps at half the viewport's width.
            ConsoleStyle.PushWidgetStyle();
            try
            {
                float okWidth = ConsoleWidgets.ButtonWidth("OK".AsSpan());
                float maxTextW = System.Math.Max(1f, vp.Size.X * 0.5f);

                ConsoleStyle.PushValueFont();
                float2 textSz = ImGui.CalcTextSize(text, false, maxTextW);
                ConsoleStyle.PopFont();

                var bandSize = new float2(
                    pad + textSz.X + pad + okWidth + pad,
                    System.Math.Max(ConsoleStyle.FrameHeightPx, textSz.Y) + pad);

                (float anchorCenterX, float anchorTopY) = Anchor(in vp, scale);
                float bandLeft = System.Math.Clamp(
                    anchorCenterX - bandSize.X * 0.5f,
                    vp.Pos.X,
                    System.Math.Max(vp.Pos.X, vp.Pos.X + vp.Size.X - bandSize.X));
                var bandPos = new float2(bandLeft, anchorTopY);

                ImGuiCond always = ImGuiCond.None; // the position is recomputed every frame from the altitude anchor
                float2? empty = default;
                ImGui.SetNextWindowPos(ref bandPos, always, ref empty);
                ImGui.SetNextWindowSize(ref bandSize, ImGuiCond.None);

                // Without these the window would add padding, a border and a minimum size to the shaped size.
                float2 zero = float2.Zero;
                ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, ref zero);
                ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0f);
                zero = float2.Zero;
                ImGui.PushStyleVar(ImGuiStyleVar.WindowMinSize, ref zero);

                ImGui.Begin(WindowId, Flags);
                try
                {
                    ImDrawListPtr draw = ImGui.GetWindowDrawList();

                    float2 max = bandPos + bandSize;
                    uint bg = ConsoleStyle.ApplyAlpha(ConsoleStyle.DangerU32);
                    draw.AddRectFilled(ref bandPos, ref max, bg, ConsoleStyle.FrameRoundingPx, ImDrawFlags.None);

                    // Text row, vertically centered in the band.
                    float2 textMin = new float2(bandPos.X + pad, bandPos.Y + (bandSize.Y - textSz.Y) * 0.5f);
                    ImGui.SetCursorScreenPos(ref textMin);
                    ConsoleStyle.PushValueFont();
                    ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + maxTextW);
                    ImGui.PushStyleColor(ImGuiCol.Text, ref ConsoleStyle.Panel);
                    ImGui.Text(text);
                    ImGui.PopStyleColor();
                    ImGui.PopTextWrapPos();
                    ConsoleStyle.PopFont();

                    // Hover tooltip over the band text with the failure's detail.
                    if (f.FailureDetail.Length > 0 && ImGui.IsWindowHovered(ImGuiHoveredFlags.None))
                    {
                        float2 hoverMin = textMin;
                        float2 hoverMax = textMin + textSz;
                        if (ImGui.IsMouseHoveringRect(ref hoverMin, ref hoverMax, true))
                        {
                            ConsoleUi.Tooltip(Fmt.Sentence(f.FailureDetail).AsSpan());
                        }
                    }

                    // OK button on the right, vertically centered in the band.
                    float2 okMin = new float2(
                        bandPos.X + bandSize.X - pad - okWidth,
                        bandPos.Y + (bandSize.Y - ConsoleStyle.FrameHeightPx) * 0.5f);
                    ImGui.SetCursorScreenPos(ref okMin);

                    if (ConsoleUi.BandButton("OK", "AfcFailureOk", new float2(okWidth, ConsoleStyle.FrameHeightPx)))
                    {
                        AfcConsole.AcknowledgeFailure();
                    }

                    if (ImGui.IsItemHovered(ImGuiHoveredFlags.None))
                    {
                        ConsoleUi.Tooltip("Dismisses the band. The message stays in the LOG.".AsSpan());
                    }
                }
                finally
                {
                    ImGui.End();
                    ImGui.PopStyleVar(3);
                }
            }
            finally
            {
                ConsoleStyle.PopWidgetStyle();
            }
        }

        /// <summary>
        /// The anchor the band hangs from: the live altitude counter's horizontal center and the top offset that pins
        /// the band directly under the counter's bottom edge, in the viewport's pixel space. When the counter is off
        /// or not laid out, the band falls through to the top center of the viewport.
        /// </summary>
        private static (float centerX, float topY) Anchor(in ImGuiViewportPtr main, float scale)
        {
            try
            {
                foreach (GaugeCanvas canvas in GaugeCanvas.AllCanvases)
                {
                    if (canvas.Id != AltitudeCanvasId)
                    {
                        continue;
                    }

                    if (!canvas.Enabled || !canvas.IsContextVisible())
                    {
                        break; // not shown right now — top-center fall-through
                    }

                    float2 min = main.Pos + canvas.GetPixelsMin();
                    float2 size = canvas.GetPixelsSize();
                    if (size.X <= 0f || size.Y <= 0f)
                    {
                        break; // a canvas that has not been laid out has no anchor
                    }

                    return (min.X + size.X * 0.5f, min.Y + size.Y + GapBelowCounter * scale);
                }
            }
            catch (System.Exception e)
            {
                LogHelper.WarnOnce("afc-failure-anchor:" + e.GetType().Name, "[AFC] Reading the place of the altitude counter failed: " + e.Message);
            }

            return (main.Pos.X + main.Size.X * 0.5f, main.Pos.Y + TopWithoutCounter * scale);
        }
    }
}
