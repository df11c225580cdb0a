/*
 * The console head's slot width and its may-turn-off row: the room the row's button takes beside the
 * outcome, and the line that says what AFC may turn off now.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console;

internal static partial class ConsoleHead
{
    // The room the slot's button takes, with the STOCK chip in front of it where the stock game flies it.
    private static float SlotWidth(ConsoleFrame f)
    {
        bool chip;
        string verb;
        if (WarpShown(f)) { chip = false; verb = "STOP WARP"; }
        else if (BurnWarpShown(f)) { chip = true; verb = BurnModeInput.WarpingToBurn(f.Subject) ? "STOP WARP" : "WARP"; }
        else if (PassSlot(f) is { } pass) { chip = !BurnModeInput.ResolvesToRcs(f.Subject); verb = pass.Verb; }
        else return 0f;
        float button = KSA.ConsoleWidgets.ButtonWidth(verb);
        return chip ? ConsoleUi.OwnerChipWidth(Owner.Stock, "STOCK") + ConsoleUi.ChipToButtonGap + button : button;
    }

    // The may-turn-off line on its own row: muted in the strip, cut to the row with its full text on hover.
    private static void DrawMayOffRow(string text, float2 origin, float width, float rowH, int row, bool inStrip)
    {
        Row(origin, rowH, row);
        float2 at = ImGui.GetCursorScreenPos();
        ConsoleUi.NoteRow("AfcHeadMayOff", at, new float2(width, ConsoleStyle.FrameHeightPx));
        string shown = Ellipsis(text, width);
        RowText(at, width, shown, inStrip ? ConsoleStyle.TextMutedU32 : ConsoleStyle.TextLabelU32);
        if (shown != text && ConsoleUi.Hovering(at, at + new float2(width, ConsoleStyle.FrameHeightPx)))
            ConsoleUi.Tooltip(text);
    }
}
