/*
 * The strip under the page chooser's tabs: a raised band while the craft is stationary, a plain
 * hairline rule while it flies.
 */
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console;

internal static class PageBand
{
    /// <summary>The band's height under the tabs.</summary>
    internal static float Height => 6f * ImGuiHelper.InterfaceScale;

    /// <summary>The raised band from <paramref name="left"/> to <paramref name="right"/>, its top at <paramref name="top"/>, ruled at both edges.</summary>
    internal static void DrawStrip(ImDrawListPtr dl, float left, float right, float top, float height)
    {
        dl.AddRectFilled(new float2(left, top), new float2(right, top + height),
            ConsoleStyle.ApplyAlpha(ConsoleStyle.PanelRaisedU32), 0f, ImDrawFlags.None);
        DrawRule(dl, left, right, top);
        DrawRule(dl, left, right, top + height);
    }

    /// <summary>One hairline across the window at <paramref name="y"/>.</summary>
    internal static void DrawRule(ImDrawListPtr dl, float left, float right, float y)
    {
        dl.AddLine(new float2(left, y), new float2(right, y),
            ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), ConsoleStyle.WindowBorderThicknessPx);
    }
}
