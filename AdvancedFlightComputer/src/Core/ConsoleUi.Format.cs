/*
 * The part of the console widgets that the AFC menu needs without the console: text given to
 * ImGui's formatting calls with its percent signs escaped. Moved here from ConsoleUi.cs, which
 * joins the build with the console.
 */
namespace AdvancedFlightComputer.Core;

internal static partial class ConsoleUi
{
    public static string EscapeFormat(string text) => text.Replace("%", "%%");
}
