using System;
using AdvancedFlightComputer.Features.Guidance.Modes;
using AdvancedFlightComputer.Features.Ui.State;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The console's job-page identity -- canonical keys and vocabulary shared by every settings home.
/// </summary>
/// <remarks>
/// Key names are durable storage: labels may change, keys never.
/// </remarks>
internal static class ConsolePages {
    /// <summary>The retired Recover tab's durable alias, resolved to LAND on restore. Never listed,
    /// never written.</summary>
    public const string RecoverAlias = "RECOVER";

    /// <summary>The page setup walks first: the staging page.</summary>
    public const ConsolePage FirstSetupPage = ConsolePage.Staging;

    /// <summary>A page's name as words.</summary>
    public static string Label(ConsolePage page) => page switch {
        ConsolePage.Launch => "LAUNCH",
        ConsolePage.Land => "LAND",
        ConsolePage.Orbit => "MANEUVER",
        ConsolePage.Transfer => "TRANSFER",
        ConsolePage.Rcs => "BURNS",
        ConsolePage.Staging => "STAGING",
        ConsolePage.Tune => "TUNE",
        _ => page.ToString().ToUpperInvariant()
    };

    /// <summary>A page's durable key: the page name uppercased.</summary>
    public static string Key(ConsolePage page) => page switch {
        ConsolePage.Launch => "LAUNCH",
        ConsolePage.Land => "LAND",
        ConsolePage.Orbit => "ORBIT",
        ConsolePage.Transfer => "TRANSFER",
        ConsolePage.Rcs => "RCS",
        ConsolePage.Staging => "STAGING",
        ConsolePage.Tune => "TUNE",
        _ => page.ToString().ToUpperInvariant()
    };

    /// <summary>A page's preview card in the hover overview (PageText).</summary>
    public static string HoverCard(ConsolePage page) => PageText.ChooserCard(page);

    /// <summary>Whether a page can be entered in the editor: Transfer, Staging and Tune; every other
    /// page is reached in flight only.</summary>
    public static bool WorksInEditor(ConsolePage page) => page == ConsolePage.Transfer || page is ConsolePage.Staging or ConsolePage.Tune;

    /// <summary>A console page recovered from a persisted string (<see cref="Key"/>;
    /// case-insensitive, trimmed).</summary>
    public static ConsolePage PageFromKey(string? key, ConsolePage fallback) {
        if (string.IsNullOrWhiteSpace(key)) return fallback;
        string token = key.Trim();
        foreach (ConsolePage page in All)
            if (string.Equals(Key(page), token, StringComparison.OrdinalIgnoreCase)) return page;
        return string.Equals(token, RecoverAlias, StringComparison.OrdinalIgnoreCase) ? ConsolePage.Land : fallback;
    }

    /// <summary>One legacy RECOVER key resolved: with the "BEFORELAUNCH" step (trimmed) to LAUNCH,
    /// otherwise to LAND with the boostback way.</summary>
    public static bool ResolveLegacy(string? key, string? step, out ConsolePage page, out LandWay? way) {
        page = ConsolePage.Land;
        way = null;
        if (key is null || !string.Equals(key.Trim(), RecoverAlias, StringComparison.OrdinalIgnoreCase)) return false;
        if (step is not null && string.Equals(step.Trim(), "BEFORELAUNCH", StringComparison.OrdinalIgnoreCase)) {
            page = ConsolePage.Launch;
            return true;
        }
        way = LandWay.Boostback;
        return true;
    }

    /// <summary>The uppercase wire form of an enum's value.</summary>
    public static string EnumKey<T>(T value) where T : struct, Enum => value.ToString().ToUpperInvariant();

    /// <summary>The defined enum value named by <paramref name="key"/> (trimmed, case-insensitive),
    /// <paramref name="fallback"/> otherwise.</summary>
    public static T EnumFromKey<T>(string? key, T fallback) where T : struct, Enum
        => !string.IsNullOrWhiteSpace(key)
           && Enum.TryParse(key.Trim(), true, out T parsed)
           && Enum.IsDefined(parsed) ? parsed : fallback;

    /// <summary>A tuning set's name as words (the TUNE page's selector row).</summary>
    public static string TuneSetLabel(TuneSet set) => set switch {
        TuneSet.Afc => "PREFERENCES",
        TuneSet.Ascent => "ASCENT",
        TuneSet.Recover => "BOOSTBACK",
        TuneSet.Landing => "LANDING",
        _ => "DIAG"
    };

    /// <summary>The mode a page's selector pick opens on, or <c>null</c> for pages without one.</summary>
    public static GuidanceModeId? ModeIdFor(ConsolePage page, LandWay way, LandSolver solver, AscentChoice ascent) => page switch {
        ConsolePage.Launch => ascent == AscentChoice.GravityTurn ? GuidanceModeId.LaunchMultiStage : GuidanceModeId.SrbLaunch,
        ConsolePage.Land => way switch {
            LandWay.FromOrbit => GuidanceModeId.DeorbitLand,
            LandWay.Boostback => GuidanceModeId.Boostback,
            LandWay.FromHere => solver switch { LandSolver.Entry => GuidanceModeId.EntryHere, LandSolver.Touchdown => GuidanceModeId.SixDofHere, _ => GuidanceModeId.GfoldHere },
            _ => GuidanceModeId.Hover
        },
        _ => null
    };

    /// <summary>The console page a stop belongs to, or <c>null</c> for none.
    /// <paramref name="transferPasses"/> splits the multi-pass stop between TRANSFER and ORBIT;
    /// <paramref name="registered"/> resolves a registered mode to its own page
    /// (<see cref="GuidanceModes.Of"/>).</summary>
    public static ConsolePage? PageOf(StopTarget target, bool transferPasses = false, GuidanceModeId? registered = null) => target switch {
        StopTarget.Ascent or StopTarget.LaunchArmed => ConsolePage.Launch,
        StopTarget.Boostback => ConsolePage.Land,
        StopTarget.SixDof or StopTarget.Landing or StopTarget.Hover => ConsolePage.Land,
        StopTarget.Rcs or StopTarget.StockAuto => ConsolePage.Rcs,
        StopTarget.MultiPass => transferPasses ? ConsolePage.Transfer : ConsolePage.Orbit,
        StopTarget.Registered => registered is GuidanceModeId mode ? GuidanceModes.Of(mode)?.Page : null,
        _ => null,
    };

    /// <summary>A page's cue target: the page key itself, or <c>"PAGE/subpath"</c> for a sub-page.</summary>
    public static string CueTarget(ConsolePage page, string subPage = "") =>
        subPage.Length == 0 ? Key(page) : Key(page) + "/" + subPage;

    /// <summary>Reads either cue target ("PAGE" or "PAGE/subpath"); <c>false</c> for anything else.</summary>
    public static bool TryParseCue(string cue, out ConsolePage page, out string subPage) {
        subPage = ""; page = ConsolePage.Launch;
        if (string.IsNullOrEmpty(cue)) return false;
        int slash = cue.IndexOf('/');
        string pageToken = slash < 0 ? cue : cue[..slash];
        subPage = slash < 0 ? "" : cue[(slash + 1)..];
        ConsolePage parsed = PageFromKey(pageToken, (ConsolePage)(-1));
        if ((int)parsed < 0) return false;
        page = parsed;
        return true;
    }

    /// <summary>The selector's display order.</summary>
    public static readonly ConsolePage[] All = [ConsolePage.Launch, ConsolePage.Orbit, ConsolePage.Transfer, ConsolePage.Rcs, ConsolePage.Land, ConsolePage.Staging, ConsolePage.Tune];
}
