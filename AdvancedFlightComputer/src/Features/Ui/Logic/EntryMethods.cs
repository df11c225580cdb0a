/*
 * Fixed names, table rows and cards for the two glide methods. GlideLabels, GlideModes, GlideUses
 * and GlideCards are parallel arrays, with index 0 for RETRO BURN and index 1 for FLIP LANDING.
 * GlideRow therefore needs an index of 0 or 1 and reads one column from each array. The END cell
 * is whatever text the caller passes.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>Wording for the glide landing methods on the chase page: names, table rows and cards.</summary>
internal static class EntryMethods
{
    /// <summary>
    /// The FLIP LANDING card names this as the stage flown first above the hand-over.
    /// </summary>
    public const string OrbitalLabel = "ORBITAL ENTRY";

    /// <summary>
    /// Same text as GlideLabels[0] and as the LandSolvers label for Entry.
    /// </summary>
    public const string GlideBurnLabel = "RETRO BURN";

    public const string FlipLabel = "FLIP LANDING";

    public const string BrakingLabel = "BRAKING BURN";

    /// <summary>The glide solver table's two executable rows and their cards.</summary>
    public static readonly string[] GlideLabels = ["RETRO BURN", "FLIP LANDING"];

    /// <summary>How each glide method reads under the chase's MODE heading.</summary>
    public static readonly string[] GlideModes = ["ENGINE FIRST (RETRO BURN)", "BELLY FIRST (FLIP LANDING)"];

    /// <summary>What each glide method flies with.</summary>
    public static readonly string[] GlideUses = ["TAIL-STABLE", "BELLY FLAPS"];

    /// <summary>The cards for the two glide methods: engine first with the engine off, belly first on the flaps.</summary>
    public static readonly string[] GlideCards
        =
        [
            "Glides engine first with the engine off, then lights it for the landing burn. "
            + "TOUCHDOWN flies the last seconds of the burn.",
            "Falls belly first with BELLYFLOP onto a point short of the site, then TOUCHDOWN flips the craft under "
            + "power and flies the landing burn. Above the hand-over it flies ORBITAL ENTRY first.",
        ];

    /// <summary>The glide table row for <paramref name="index"/>, its END cell the verb's own prediction, read by the caller.</summary>
    public static string[] GlideRow(int index, string end) => [GlideModes[index], GlideUses[index], end];
}
