/*
 * Turns the user's custom targets into TOML lines and back, and creates new targets whose ids do
 * not clash with existing ones. Write emits one [[site]] table per target in the shape
 * LandingSiteFile.Parse accepts. Read runs that same parser and forces every entry into the Custom
 * group. Make picks a display name when none is given and builds the id from a slug of it, adding
 * a numeric suffix until the id is free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AdvancedFlightComputer.Features.LandingSites;

/// <summary>
/// The user's own targets, written by the menu and read back by the landing-site registry. A TARGETS button
/// marks a point and this file keeps it across game sessions, alongside the sites the mods ship.
///
/// The file is regenerated whole on every change rather than edited in place: a few dozen entries is a small
/// file, and rewriting it means a missing file, a renamed site and the first save all write the same way.
/// Only targets the user added are ever written here; the catalogue still comes from the mod folders.
///
/// Format, one site per table in the same shape LandingSiteFile reads:
/// <code>
/// [[site]]
/// id = "AFC.Custom.Launch_Pad"
/// name = "Launch Pad"
/// group = "Custom"
/// system = "Earth"
/// body = "Earth"
/// latitude = 28.5729243
/// longitude = -80.6336008
/// height = "fixed"
/// heightAboveMeanRadius = 11.0
/// usableRadius = 50.0
/// </code>
/// </summary>
internal static class CustomTargetFile
{
    /// <summary>The file's name.</summary>
    public const string FileName = "afc-custom-targets.toml";

    /// <summary>Every target the user added is filed under this group, so the window can tell them apart.</summary>
    public const string Group = "Custom";

    /// <summary>Ids this module's targets carry, so they never collide with one a mod ships.</summary>
    public const string IdPrefix = "AFC.Custom.";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the player's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The file's text for a set of targets, comments included so a person reading it knows what wrote it.</summary>
    public static List<string> Write(IEnumerable<LandingSite> sites)
    {
        var lines = new List<string>
        {
            "# AFC custom targets, written by the TARGETS window (AFC menu > TARGETS).",
            "# Each [[site]] is a landing site: id, name, body and latitude/longitude in degrees.",
        };
        foreach (LandingSite site in sites)
        {
            lines.Add("");
            lines.Add("[[site]]");
            lines.Add("id = " + Quote(site.Id));
            lines.Add("name = " + Quote(site.Name));
            lines.Add("group = " + Quote(Group));
            // The system line is left out when the site has none.
            if (site.System.Length > 0)
            {
                lines.Add("system = " + Quote(site.System));
            }
            lines.Add("body = " + Quote(site.Body));
            // The "R" format round-trips the double, so a saved coordinate reads back as the same
            // value.
            lines.Add("latitude = " + site.LatDeg.ToString("R", Inv));
            lines.Add("longitude = " + site.LonDeg.ToString("R", Inv));
            // Height lines are written only for fixed sites; other sites carry no height keys.
            if (site.Fixed)
            {
                lines.Add("height = \"fixed\"");
                lines.Add("heightAboveMeanRadius = " + site.HeightM.ToString("R", Inv));
            }
            // 20 m is the radius Make gives new targets, so that value is left out of the file and
            // any other radius is written.
            if (site.UsableRadiusM != 20.0)
            {
                lines.Add("usableRadius = " + site.UsableRadiusM.ToString("R", Inv));
            }
        }
        return lines;
    }

    /// <summary>Reads the file back through the same parser the mods' files go through.</summary>
    public static List<LandingSite> Read(
        IReadOnlyList<string> lines, string source, List<string> notes)
    {
        var parsed = new List<LandingSite>();
        LandingSiteFile.Parse(lines, source, parsed, notes);
        for (int i = 0; i < parsed.Count; i++)
        {
            // The group is overwritten after parsing, so a group edited by hand in the file does
            // not survive a read.
            parsed[i] = parsed[i] with { Group = Group };
        }
        return parsed;
    }

    /// <summary>A target for a point, with an id that does not collide with any existing one.</summary>
    public static LandingSite Make(
        string name, string system, string body, double latDeg, double lonDeg,
        IEnumerable<LandingSite> existing, string source)
    {
        var taken = new HashSet<string>(existing.Select(s => s.Id), StringComparer.Ordinal);
        // A null or blank name gets the first free generic name. For example, with
        // AFC.Custom.Target_1 and AFC.Custom.Target_2 taken, it becomes Target 3.
        string display = (name ?? "").Trim();
        if (display.Length == 0)
        {
            int n = 1;
            while (display.Length == 0 && taken.Contains(IdPrefix + Slug("Target " + n)))
            {
                n++;
            }
            display = "Target " + n;
        }
        string baseId = IdPrefix + Slug(display);
        string id = baseId;
        int suffix = 2;
        // For example, with AFC.Custom.Launch_Pad and AFC.Custom.Launch_Pad.2 taken, the name
        // Launch Pad gets AFC.Custom.Launch_Pad.3.
        while (taken.Contains(id))
        {
            id = baseId + "." + suffix.ToString(Inv);
            suffix++;
        }
        // New targets are never fixed: height NaN and radius 20 m, with longitude normalised the
        // same way parsed sites are.
        return new LandingSite(id, display, Group, system ?? "", body,
            latDeg, LandingSiteFile.NormalizeLonDeg(lonDeg),
            false, double.NaN, 20.0, source);
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with an underscore, one for one, so
    /// "Pad #2" becomes Pad__2. Different names can share a slug, and Make's suffix loop separates
    /// them.
    /// </summary>
    private static string Slug(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        }
        return sb.ToString();
    }

    private static string Quote(string text)
    {
        var sb = new StringBuilder(text.Length + 2).Append('"');
        foreach (char c in text)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                // Carriage returns are dropped rather than escaped, so a CRLF in a name becomes a
                // single escaped newline.
                case '\r': break;
                default: sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }
}
