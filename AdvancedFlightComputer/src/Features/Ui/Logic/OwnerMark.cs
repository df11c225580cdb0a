namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// An owner line in three runs: plain text before, a highlighted chip, and plain text after.
/// A mark whose runs are all empty draws nothing.
/// </summary>
/// <param name="Before">Plain text before the chip, with its own spacing.</param>
/// <param name="Chip">The text drawn inside the highlighted chip.</param>
/// <param name="After">Plain text after the chip.</param>
internal readonly record struct OwnerMark(string Before, string Chip = "", string After = "")
{
    /// <summary>Every run empty: nothing is drawn.</summary>
    public bool IsEmpty => Before.Length == 0 && Chip.Length == 0 && After.Length == 0;

    /// <summary>The empty mark.</summary>
    public static readonly OwnerMark None = new("", "", "");
}
