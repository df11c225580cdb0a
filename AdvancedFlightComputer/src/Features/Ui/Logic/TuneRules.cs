/*
 * Small pure rules the Tune page applies: when an edit sits near its limit, which sets fill the
 * hold column, when the count and reset texts show, which profile is displayed and how a plotted
 * value is printed. Most are one comparison. PlotValue does the real work: non-finite values print
 * "-", values too small print "0", and every other value gets a decimal count taken from its own
 * exponent. Order fixes the row walk of the comparison table apart from the set registry.
 */
using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Statements about the Tune page that drew the same sentence in two places until a profile
/// load learned a third. Kept pure - no Brutal types, no stock types - so the unit tests reach
/// them.
/// </summary>
internal static class TuneRules
{
    /// <summary>
    /// How many individually-tuned values the column is drawn apart from the AFC inputs. Two
    /// values divided read as decoration, so a single tuned figure stays with its inputs and
    /// the divider appears at THREE tuned values, where the column has actually diverged.
    /// </summary>
    public const int DividerAt = 3;

    /// <summary>
    /// Share of a limit an edit has landed against. The craft's truth is the controller
    /// snapshot - this page shows configuration, so the advisory stays the editable value.
    /// </summary>
    private const double NearLimitShare = 0.95;

    /// <summary>
    /// A reading within this share of the selected row's largest plotted value is measurement
    /// noise around a line the mode never drove (<see cref="PlotValue"/>).
    /// </summary>
    private const double PlotNoiseShare = 1.0e-4;

    /// <summary>
    /// Values under this are zero for the plot - guidance writes exact 0.0 on a lost channel,
    /// and a fixed exponent ("2.13E-022") read as telemetry.
    /// </summary>
    private const double PlotZero = 1.0e-9;

    /// <summary>
    /// Example: limit 10 gives true for 9.5 and false for 9.49. A zero or negative limit is never
    /// near.
    /// </summary>
    public static bool NearLimit(double value, double limit)
    {
        return limit > 0.0 && value >= limit * NearLimitShare;
    }

    /// <summary>
    /// The HOLD column fed the active values in every set but <see cref="TuneSet.Afc"/> before
    /// the self-test existed - no CONSOLE set selects it, but THROTTLE parks the rows on it,
    /// and a value in those rows must not read as the AFC reference.
    /// </summary>
    public static bool HoldsValues(TuneSet set)
    {
        // Only these three sets, so Afc and Diag return false.
        return set is TuneSet.Ascent or TuneSet.Recover or TuneSet.Landing;
    }

    /// <summary>The changed-value count as text, empty when nothing changed.</summary>
    public static string CountText(int changed)
    {
        // Negative counts are treated like zero and give the empty text.
        return changed <= 0 ? "" : changed.ToString(Fmt.Inv);
    }

    /// <summary>
    /// Where a whole-set RESET lands. One differing value is fully named by its own inline
    /// reset badge - the set's wording there duplicated it - but "reset all" singles out
    /// every value the reset would touch, including the ones the edits already matched.
    /// </summary>
    public static bool ResetSetShows(int changed, int rowResets)
    {
        // Example: changed 1 with no row resets gives true, changed 1 with one row reset gives
        // false, zero gives false and two or more always give true.
        return changed >= 2 || (changed == 1 && rowResets == 0);
    }

    /// <summary>
    /// The profile the Tune page may show. The active switch writes no profile until a
    /// SAVE/LOAD says which one to use, so before that the page shows AFC and does not label
    /// the pick "active" - that label is reserved for a real load.
    /// </summary>
    /// <param name="saved">The active profile name</param>
    /// <param name="setsWork">A SAVE or LOAD has been loaded or carried this session</param>
    /// <param name="pickedHere">The user has picked a profile on the Tune page</param>
    /// <returns><paramref name="saved"/>, or <see cref="TuneSet.Afc"/> until a set is picked, loaded, or carried.</returns>
    public static TuneSet Shown(TuneSet saved, bool setsWork, bool pickedHere)
    {
        // Either flag returns the saved profile. With neither flag set, Afc is shown whatever was
        // saved.
        return setsWork || pickedHere ? saved : TuneSet.Afc;
    }

    /// <summary>
    /// A plot entry, monotone in the value. The original formatting took three significant
    /// digits on a CHANGING exponent - a flat 1.9 deg REFERENCE around a millidegree DIVERGENCE
    /// printed as three readings moving together (0.001921 / 0.002014 / 0.002004), and a deg/s
    /// RATE as 0.00213 / 0.00213 / 5.26E-05. A line pinned on the row's own magnitude admits
    /// every value of the blocks the renderer draws except the last, where the curve belongs:
    /// values within <see cref="PlotNoiseShare"/> of full read 0, and the rest keep three
    /// DECIMAL places however small - a legitimately small reference is signal, and what follows
    /// is where the formatting lives: fixed at every magnitude, generic scale exactly when it is
    /// short (<see cref="Fmt.Decimals"/>).
    /// </summary>
    public static string PlotValue(double value, double scale)
    {
        // NaN and both infinities print "-".
        if (!double.IsFinite(value))
        {
            return "-";
        }

        double magnitude = Math.Abs(value);
        // Two floors apply: the absolute PlotZero, and a share of the row scale. Example: scale
        // 1.9 puts the floor at 1.9e-4, so 0.00015 prints "0". A zero scale leaves only the
        // absolute floor.
        if (magnitude < PlotZero || magnitude < Math.Abs(scale) * PlotNoiseShare)
        {
            return "0";
        }

        // The decimal exponent is read from E2 text, so it comes after rounding to three digits:
        // 9.996 formats as 1.00E+001 and counts as exponent 1.
        string scientific = magnitude.ToString("E2", Fmt.Inv);
        int exponent = int.Parse(
            scientific.AsSpan(scientific.IndexOf('E') + 1),
            NumberStyles.AllowLeadingSign,
            Fmt.Inv);
        // Decimals = 2 − exponent, clamped to 0..6. Examples: 0.00213 has exponent −3 and gets 5
        // decimals; 1.9 gets 2; 1234 gets 0; 2e-7 would need 9 and is clamped to 6.
        return Fmt.Fixed(value, Math.Clamp(2 - exponent, 0, 6));
    }

    /// <summary>
    /// The fixed four-row order the side-by-side table walks - working tunes, stocks, the
    /// reference against each, then the tune both differences only expose. Not a registry
    /// mirror: adding a profile never grows these rows. Internal button order is separately
    /// <c>TuneSets.ScrollOrder</c>.
    /// </summary>
    public static readonly TuneSet[] Order = [TuneSet.Ascent, TuneSet.Recover, TuneSet.Landing, TuneSet.Diag, TuneSet.Afc];
}
