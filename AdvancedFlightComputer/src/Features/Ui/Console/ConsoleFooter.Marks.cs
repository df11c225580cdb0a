/*
 * The footer's small painted words: the green plan word laid over the start of the answer, and the
 * plain captions beside the owner chip.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Canvas;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console
{
    internal static partial class ConsoleFooter
    {
        /// <summary>
        /// Paints the good word (ON PLAN, ON TARGET) in good ink over the start of the answer drawn at
        /// <paramref name="at"/>, in the font the answer was drawn with; nothing without one.
        /// </summary>
        private static void GoodOver(float2 at, string? word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return;
            }
            ImGui.GetWindowDrawList().AddText(at, ConsoleStyle.ApplyAlpha(Palette.Good.U32), word);
        }

        /// <summary>A caption in small muted type, centred in a row of <paramref name="rowH"/> at (x, y); dimmer when dim.</summary>
        private static void PlainAt(ImDrawListPtr dl, string text, float x, float y, float rowH, bool dim)
        {
            ConsoleUi.PushSmall();
            try
            {
                var ink = dim ? ConsoleStyle.TextMutedU32 : ConsoleStyle.TextLabelU32;
                dl.AddText(new float2(x, y + (rowH - ImGui.GetFontSize()) * 0.5f), ConsoleStyle.ApplyAlpha(ink), text);
            }
            finally
            {
                ConsoleStyle.PopFont();
            }
        }
    }
}
