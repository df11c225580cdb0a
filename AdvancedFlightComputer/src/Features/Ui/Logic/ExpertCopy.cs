/*
 * Chooses the word and ink for the impact mark from the miss distance and two guidance flags. It
 * checks on-target first, then a range burn still to come, then the miss itself.
 */
using Brutal.Text;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One impact-mark reading, word and ink apart: the page tints the words, nothing
/// else.</summary>
internal readonly record struct ImpactMark(string Word, ImpactInk Ink);

/// <summary>What the page's impact reading says, pulled out of the panel so it can be
/// read.</summary>
internal static class ImpactMarks
{
    /// <summary>
    /// Misses under 0.05 km read as an impact on site instead of a distance.
    /// </summary>
    private const double ZeroMissKm = 0.05;

    /// <summary>The word for an impact mark, with its ink.</summary>
    /// <param name="missKm">How far the impact dot missed the zero range mark; NaN when
    /// there is nothing to say about it.</param>
    /// <param name="saysOnTarget">The closed loop found its objective.</param>
    /// <param name="burnToCome">The path is still the start's range burn.</param>
    public static ImpactMark Of(double missKm, bool saysOnTarget, bool burnToCome)
    {
        // A NaN miss fails this comparison, so an on-target claim without a number falls through
        // to the later cases.
        if (saysOnTarget && missKm <= PlanWords.OnTargetKm)
        {
            return new ImpactMark("ON SITE", ImpactInk.Good);
        }
        if (burnToCome)
        {
            return new ImpactMark("LANDS HERE", ImpactInk.Plain);
        }
        // A miss that is not a number says nothing about the range; a small one reads as
        // on site.
        return !double.IsFinite(missKm)
            ? new ImpactMark("IMPACT", ImpactInk.Bad)
            : new ImpactMark(
                missKm < ZeroMissKm ? "IMPACT ON SITE" : PageText.ImpactOff(missKm),
                ImpactInk.Bad);
    }
}
