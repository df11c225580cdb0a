using System;
using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The pure rules the Tune card draws by.
/// </summary>
internal static class TuneRules
{
    /// <summary>How many of the first rows sit above the divider.</summary>
    public const int DividerAt = 3;

    /// <summary>The fraction of a parameter's own limit a value must reach to be called near it.</summary>
    private const double NearLimitShare = 0.95;

    /// <summary>Below this fraction of the plot's scale a value prints as zero.</summary>
    private const double PlotNoiseShare = 0.0001;

    /// <summary>Magnitudes under this print as zero whatever the scale.</summary>
    private const double PlotZero = 1e-09;

    /// <summary>Whether a value has reached the near-limit share of a positive limit.</summary>
    public static bool NearLimit(double value, double limit) => limit > 0 && value >= limit * NearLimitShare;

    /// <summary>Whether the set's values are worth reading at a glance: only for a guidance set.</summary>
    public static bool HoldsValues(TuneSet set) => set is TuneSet.Ascent or TuneSet.Recover or TuneSet.Landing;

    /// <summary>
    /// How many a set changed, as the tab's superscript reads it: nothing for none, the count
    /// otherwise.
    /// </summary>
    public static string CountText(int changed)
        => changed <= 0 ? "" : changed.ToString(Fmt.Inv);

    /// <summary>
    /// Whether the Reset set control is offered: for two changes or more, or for a single change that
    /// has no reset of its own on its row.
    /// </summary>
    public static bool ResetSetShows(int changed, int rowResets)
        => changed >= 2 || (changed == 1 && rowResets == 0);

    /// <summary>The set the card shows: the saved one while sets work or it was picked here, the AFC
    /// set otherwise.</summary>
    public static TuneSet Shown(TuneSet saved, bool setsWork, bool pickedHere)
        => setsWork || pickedHere ? saved : TuneSet.Afc;

    /// <summary>A plotted value printed with three significant digits; noise against the scale prints
    /// as zero and a value that is not finite as a dash.</summary>
    public static string PlotValue(double value, double scale)
    {
        if (!double.IsFinite(value))
        {
            return "-";
        }

        var magnitude = Math.Abs(value);
        if (magnitude < PlotZero || magnitude < Math.Abs(scale) * PlotNoiseShare)
        {
            return "0";
        }

        var scientific = magnitude.ToString("E2", Fmt.Inv);
        var exponent = int.Parse(scientific.AsSpan(scientific.IndexOf('E') + 1), NumberStyles.AllowLeadingSign, Fmt.Inv);
        return Fmt.Fixed(value, Math.Clamp(2 - exponent, 0, 6));
    }

    /// <summary>The order the sets' tabs are laid out in.</summary>
    public static readonly TuneSet[] Order = [TuneSet.Ascent, TuneSet.Recover, TuneSet.Landing, TuneSet.Diag, TuneSet.Afc];
}
