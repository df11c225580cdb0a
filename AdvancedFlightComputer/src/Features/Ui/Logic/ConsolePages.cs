/*
 * Maps console pages to their button labels and saved keys, reads those keys back along with the
 * retired RECOVER alias, and picks the guidance mode or owning page for a landing choice or a
 * running stop. Keys round-trip through Key and PageFromKey, which walks All, so a page left out
 * of All can be written but never read back. Cues join a page key and a sub-page with a slash, and
 * TryParseCue splits them again, using PageFromKey with an out-of-range fallback as its failure
 * signal.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System;

/// <summary>What each console page is called, and how a question becomes one.</summary>
internal static class ConsolePages
{
    /// <summary>The old name of the Land page, still accepted as a key.</summary>
    public const string RecoverAlias = "RECOVER";

    /// <summary>The page a first-time setup opens at.</summary>
    public const ConsolePage FirstSetupPage = ConsolePage.Staging;

    /// <summary>Short label drawn on the page's button.</summary>
    public static string Label(ConsolePage page) => page switch
    {
        ConsolePage.Launch => "LAUNCH", ConsolePage.Land => "LAND", ConsolePage.Orbit => "MANEUVER",
        ConsolePage.Transfer => "TRANSFER", ConsolePage.Rcs => "BURNS", ConsolePage.Staging => "STAGING", ConsolePage.Tune => "TUNE",
        _ => page.ToString().ToUpperInvariant(),
    };

    /// <summary>The sentence drawn when the pilot aims at a console page.</summary>
    public static string HoverCard(ConsolePage page) => PageText.ChooserCard(page);

    /// <summary>
    /// Pages whose buttons still work while paused, so that planning has something to plan against.
    /// </summary>
    public static bool WorksInEditor(ConsolePage page) => page is ConsolePage.Transfer or ConsolePage.Rcs or ConsolePage.Staging;

    /// <summary>
    /// A page's key by name, case and spelling aside. Unknown or empty text does not invent a page.
    /// </summary>
    public static ConsolePage PageFromKey(string? key, ConsolePage fallback)
    {
        // Null, empty or whitespace-only keys return the fallback before any trimming.
        if (string.IsNullOrWhiteSpace(key)) return fallback;
        // Trimming lets " land " match; the comparison below ignores case.
        string name = key.Trim();
        // Matches against Key, not Label, so "orbit" finds Orbit while its button text MANEUVER
        // does not.
        foreach (ConsolePage page in All) if (string.Equals(Key(page), name, StringComparison.OrdinalIgnoreCase)) return page;
        // Checked after the real keys, so the alias applies only when no page is keyed RECOVER.
        if (string.Equals(name, RecoverAlias, StringComparison.OrdinalIgnoreCase)) return ConsolePage.Land;
        return fallback;
    }

    /// <summary>
    /// Resolves the old RECOVER key and its step to a page and the land way it sets.
    /// </summary>
    public static bool ResolveLegacy(string? key, string? step, out ConsolePage page, out LandWay? way)
    {
        // Both outputs are set first because they are out parameters; on a false return they still
        // hold Land and null.
        page = ConsolePage.Land; way = null;
        // Only the RECOVER alias counts as legacy; any other key, null included, returns false.
        if (key is null || !string.Equals(key.Trim(), RecoverAlias, StringComparison.OrdinalIgnoreCase)) return false;
        // A BEFORELAUNCH step sends the old key to Launch and leaves the land way null.
        if (step is not null && string.Equals(step.Trim(), "BEFORELAUNCH", StringComparison.OrdinalIgnoreCase)) { page = ConsolePage.Launch; return true; }
        // Any other step, null included, opens Land with the Boostback way selected.
        way = LandWay.Boostback;
        return true;
    }

    /// <summary>Every page, in the order the buttons are drawn.</summary>
    public static readonly ConsolePage[] All = { ConsolePage.Launch, ConsolePage.Orbit, ConsolePage.Transfer, ConsolePage.Rcs, ConsolePage.Land, ConsolePage.Staging, ConsolePage.Tune };

    /// <summary>The persisted key.</summary>
    public static string Key(ConsolePage page) => page switch
    {
        ConsolePage.Launch => "LAUNCH", ConsolePage.Land => "LAND", ConsolePage.Orbit => "ORBIT",
        ConsolePage.Transfer => "TRANSFER", ConsolePage.Rcs => "RCS", ConsolePage.Staging => "STAGING", ConsolePage.Tune => "TUNE",
        _ => page.ToString().ToUpperInvariant(),
    };

    /// <summary>How an enum setting is written.</summary>
    public static string EnumKey<T>(T value) where T : struct, Enum => value.ToString().ToUpperInvariant();

    /// <summary>How an enum setting is read back. Unknown or undefined values give the fallback.</summary>
    public static T EnumFromKey<T>(string? key, T fallback) where T : struct, Enum =>
        !string.IsNullOrWhiteSpace(key) && Enum.TryParse<T>(key.Trim(), ignoreCase: true, out T value) && Enum.IsDefined(value) ? value : fallback;
    /// <summary>
    /// The Recover set shows as BOOSTBACK, and every set not named here shows as DIAG.
    /// </summary>
    public static string TuneSetLabel(TuneSet set) => set switch
    {
        TuneSet.Afc => "PREFERENCES",
        TuneSet.Ascent => "ASCENT",
        TuneSet.Recover => "BOOSTBACK",
        TuneSet.Landing => "LANDING",
        _ => "DIAG",
    };

    /// <summary>
    /// The guidance mode a page, land way and solver stand for. Nothing for the pages that do not fly.
    /// </summary>
    public static GuidanceModeId? ModeIdFor(ConsolePage page, LandWay way, LandSolver solver, AscentChoice ascent, bool hasAir = true, bool flip = false) => page switch
    {
        ConsolePage.Launch => ascent == AscentChoice.GravityTurn ? GuidanceModeId.GravityTurn : GuidanceModeId.ClimbToTarget,
        ConsolePage.Land => way switch
        {
            LandWay.FromOrbit => GuidanceModeId.DeorbitLand,
            LandWay.Boostback => GuidanceModeId.Boostback,
            LandWay.Entry => hasAir ? GuidanceModeId.Braking : GuidanceModeId.DeorbitLand,
            LandWay.Glide => flip ? GuidanceModeId.Braking : GuidanceModeId.Glide,
            LandWay.FromHere => solver switch
            {
                LandSolver.Entry => flip ? GuidanceModeId.Braking : GuidanceModeId.Glide,
                LandSolver.Touchdown => GuidanceModeId.SixDofHere,
                _ => GuidanceModeId.GfoldHere,
            },
            _ => GuidanceModeId.Hover,
        },
        _ => null,
    };

    /// <summary>The page that owns a running stop, if any.</summary>
    public static ConsolePage? PageOf(StopTarget target, bool transferPasses = false, GuidanceModeId? registered = null) => target switch
    {
        StopTarget.Ascent or StopTarget.LaunchArmed => ConsolePage.Launch,
        StopTarget.Boostback => ConsolePage.Land,
        StopTarget.SixDof or StopTarget.Landing or StopTarget.Hover => ConsolePage.Land,
        StopTarget.Rcs or StopTarget.StockAuto => ConsolePage.Rcs,
        StopTarget.MultiPass => transferPasses ? ConsolePage.Transfer : ConsolePage.Orbit,
        StopTarget.Registered when registered.HasValue => GuidanceModes.Of(registered.Value)?.Page,
        _ => null,
    };

    /// <summary>A page key, with its sub-page after a slash when there is one.</summary>
    public static string CueTarget(ConsolePage page, string subPage = "") => subPage.Length <= 0 ? Key(page) : Key(page) + "/" + subPage;

    /// <summary>Splits a cue into its page and sub-page. False when the page key is unknown.</summary>
    public static bool TryParseCue(string cue, out ConsolePage page, out string subPage)
    {
        // Outputs get defaults first, so an early false return still leaves them assigned as
        // Launch and an empty sub-page.
        subPage = ""; page = ConsolePage.Launch;
        // A null or empty cue fails here; a whitespace cue gets past this check but fails in
        // PageFromKey.
        if (string.IsNullOrEmpty(cue)) return false;
        // Only the first slash splits, so "LAND/a/b" gives page Land and sub-page "a/b".
        int slash = cue.IndexOf('/');
        string head = slash >= 0 ? cue.Substring(0, slash) : cue;
        subPage = slash >= 0 ? cue.Substring(slash + 1) : "";
        // Casting -1 makes a fallback that the check below treats as no match; this relies on
        // every real page having a non-negative value.
        ConsolePage found = PageFromKey(head, (ConsolePage)(-1));
        if (found < 0) return false;
        page = found;
        return true;
    }
}
