using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Core;

/// <summary>Shared numeric formatters.</summary>
internal static class FormatHelper
{
    /// <summary>Compact human-readable duration.</summary>
    public static string FormatDuration(double seconds) => Fmt.Time(seconds);
}
