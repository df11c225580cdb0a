/*
 * Keeps the FormatDuration call by passing seconds straight to Fmt.Time.
 */
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Core;

/// <summary>
///     Replaced by features/ui/logic/Fmt.cs
/// </summary>
internal static class FormatHelper
{
    public static string FormatDuration(double seconds) => Fmt.Time(seconds);
}
