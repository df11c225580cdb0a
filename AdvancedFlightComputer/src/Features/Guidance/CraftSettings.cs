/*
 * Saves each craft's guidance and autopilot settings that differ from their defaults to one
 * TOML-style file in the save directory, and gives them back when the save loads. OnSaveWritten
 * and OnSaveLoaded wrap WriteTo and RestoreFrom, so a failure logs a warning and never breaks the
 * save or the load. WriteTo walks the per-vehicle autopilot snapshot, turns each state into a
 * record of keys and raw literals through Record, and writes the records sorted by id through
 * Write. RestoreFrom runs the lines through Parse and hands each matching vehicle's record to
 * Apply. Quote and TryUnquote must stay exact inverses, or strings would not read back as they
 * were written.
 */
using System.Text.Json;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Logging;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// The guidance settings of every craft, saved with the save.
///
/// It is one file in the save directory, keyed by the id of the craft it belongs to, so a
/// craft that is not in the save leaves no entry behind.
///
/// The file holds one [[craft]] table per craft, with only the settings that differ from their
/// defaults.
///
/// A value this version does not take, from a key it no longer has or an engine group that is
/// no longer complete, is skipped and counted rather than failing the whole file. A format this
/// version does not read is ignored outright.
/// </summary>
internal static class CraftSettings
{
    /// <summary>
    /// Always sits directly in the save directory, so it travels with the save and a save without
    /// it restores nothing.
    /// </summary>
    internal const string FileName = "afc-craft-settings.toml";

    /// <summary>
    /// The layout of the file. Bump it with any change to what it holds.
    /// </summary>
    internal const int Format = 1;

    /// <summary>
    /// Parse compares the whole trimmed line against this text, so a header with extra spaces
    /// inside the brackets counts as an unknown table.
    /// </summary>
    private const string CraftTable = "[[craft]]";
    private const string FormatKey = "format";
    private const string IdKey = "id";

    /// <summary>
    /// Keys that exist on the autopilot state but are not settings.
    /// </summary>
    private static readonly HashSet<string> NotKept = new(StringComparer.Ordinal) { "LanDeg" };

    /// <summary>
    /// Numbers are written and read with the invariant culture, so a file written where the decimal
    /// separator is a comma still parses elsewhere.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    private const string AscentMethodKey = "AscentMethod";
    private const string MoonKey = "MoonTransferId";
    private const string MoonCaptureKey = "MoonTransferCapture";
    private const string EngineGroupsKey = "LandingEngineGroups";
    private const string BodyKey = "DefaultsBody";

    /// <summary>Called when a save has been written.</summary>
    internal static void OnSaveWritten(string oldSaveId, string newSaveId)
    {
        try
        {
            WriteTo(SaveLoadObserver.CurrentSaveDirectory, Universe.CurrentSystem);
        }
        catch (Exception ex)
        {
            // The key includes the exception type, so each kind of failure has its own warning key
            // instead of all sharing one.
            LogHelper.WarnOnce("craft-settings-write:" + ex.GetType().Name,
                $"[AFC] Could not write the guidance settings of the craft into save " +
                $"'{newSaveId}', so they load with their defaults: {ex}");
        }
    }

    /// <summary>Called when a save is loaded.</summary>
    internal static void OnSaveLoaded()
    {
        try
        {
            RestoreFrom(SaveLoadObserver.CurrentSaveDirectory, Universe.CurrentSystem);
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("craft-settings-read:" + ex.GetType().Name,
                $"[AFC] Could not read the guidance settings of the craft of save " +
                $"'{SaveLoadObserver.CurrentSaveId}', so they keep their defaults: {ex}");
        }
    }

    /// <summary>
    /// Writes the file for the system, to a temporary file that is then moved over the real
    /// one, so a read of a slot that is mid-write never sees a half-written file. A craft whose
    /// settings are all at their defaults is left out, and when nothing is left the file is
    /// removed. Returns how many craft were written. Exposed for tests.
    /// </summary>
    internal static int WriteTo(DirectoryInfo? saveDirectory, CelestialSystem system)
    {
        // With no directory or no system nothing is written, and any file already there is left
        // untouched.
        if (saveDirectory is null || system is null)
        {
            return 0;
        }

        var crafts = new List<(string Id, List<(string Key, string RawValue)> Record)>();
        foreach (var entry in VehicleAutopilotState.Snapshot())
        {
            var vehicle = entry.Key;
            // Only craft that are in this system are written. Kittens on EVA are left out.
            if (vehicle is not KittenEva && !vehicle.IsDisposed
                && system.All.TryGet(vehicle.Id, out var found) && ReferenceEquals(found, vehicle))
            {
                var record = Record(entry.Value);
                if (record.Count > 0)
                {
                    crafts.Add((vehicle.Id, record));
                }
            }
        }

        var path = Path.Combine(saveDirectory.FullName, FileName);
        // Removing the file when nothing differs stops an old file from bringing back settings
        // that have since been reset to their defaults.
        if (crafts.Count == 0)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return 0;
        }

        // The ordinal sort by id makes the output the same for the same settings, whatever order
        // the snapshot returns.
        crafts.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        // A fresh GUID per write means two writes never share a temporary file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new StreamWriter(temp))
            {
                Write(writer, crafts);
            }

            // The move replaces the real file in one step, so it holds either the old contents or
            // the complete new ones.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only cleans up
            // after a write or move that threw.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }

        return crafts.Count;
    }

    /// <summary>
    /// Reads the file and gives every craft it holds that is still in the system back its
    /// settings, keeping the default of anything the record does not name or that this version
    /// does not take. Returns how many craft were restored. Exposed for tests.
    /// </summary>
    internal static int RestoreFrom(DirectoryInfo? saveDirectory, CelestialSystem system)
    {
        if (saveDirectory is null || system is null)
        {
            return 0;
        }

        var path = Path.Combine(saveDirectory.FullName, FileName);
        if (!File.Exists(path))
        {
            // After an uninstall, or a save made before the feature, there is nothing here:
            // the craft keep the defaults they load with, which is the same as before.
            return 0;
        }

        // Parse returns no records when the format does not match, and the reason comes back in
        // unread.
        var records = Parse(File.ReadAllLines(path), out var unread);
        var restored = 0;
        var skipped = 0;
        foreach (var (id, record) in records)
        {
            // A record whose id is missing, is not a vehicle or is a kitten on EVA is ignored
            // without counting, so leftovers of removed craft are dropped quietly.
            if (!system.All.TryGet(id, out var found) || found is not Vehicle vehicle || found is KittenEva)
            {
                continue;
            }

            // Every key Apply did not accept counts as skipped: a record of 5 keys with one value
            // out of range adds 1, and so does a capture flag with no moon.
            skipped += record.Count - Apply(VehicleAutopilotState.For(vehicle), record);
            restored++;
        }

        // Info is logged only when something was lost; a clean restore logs only when guidance
        // debugging is on.
        if (unread.Length > 0 || skipped > 0)
        {
            DefaultCategory.Log.Info($"[AFC] Guidance settings of save '{SaveLoadObserver.CurrentSaveId}': " +
                     $"{restored} craft restored, {skipped} value(s) this version does not take were " +
                     $"skipped{(unread.Length > 0 ? ", " + unread : "")}.");
        }
        else if (DebugConfig.Guidance)
        {
            DefaultCategory.Log.Debug($"[AFC] Guidance settings of save '{SaveLoadObserver.CurrentSaveId}': " +
                      $"{restored} craft restored.");
        }

        return restored;
    }

    /// <summary>
    /// The settings of one craft worth saving, as the raw literal of each. A declared default
    /// is not here: saving it would make the file longer without changing a thing. A value that
    /// is not a finite number is not here either, so one can never become a word that the
    /// format has no literal for.
    /// </summary>
    internal static List<(string Key, string RawValue)> Record(VehicleAutopilotState state)
    {
        var record = new List<(string, string)>();
        foreach (var spec in GuidanceSettingSpecs.AllDoubles)
        {
            // Keys in NotKept, keys SettingAccess.SetBy names a source for, and values that cannot
            // be read or are NaN or infinite are left out.
            if (!Kept(state, spec.Key) || !SettingAccess.TryGetDouble(state, spec.Key, out var value)
                || !double.IsFinite(value))
            {
                continue;
            }

            // Defaults can depend on the body in DefaultsBody, so a value is compared with that
            // body's default and not with the generic one.
            var effective = BodyDefaults.On(in spec, state.DefaultsBody);
            if (SettingMath.IsChanged(in effective, value))
            {
                // The "R" format round-trips, so double.TryParse in Apply gives back exactly the
                // same value.
                record.Add((spec.Key, value.ToString("R", Inv)));
            }
        }

        foreach (var spec in GuidanceSettingSpecs.AllBools)
        {
            if (!Kept(state, spec.Key) || !SettingAccess.TryGetBool(state, spec.Key, out var value))
            {
                continue;
            }

            var effective = BodyDefaults.On(in spec, state.DefaultsBody);
            if (SettingMath.IsChanged(in effective, value))
            {
                record.Add((spec.Key, value ? "true" : "false"));
            }
        }

        // Record.Count here counts only changed doubles and bools, so a body is saved only when
        // some value was changed for it.
        if (record.Count > 0 && state.DefaultsBody.Length > 0)
        {
            // The body is written only alongside the values that were changed for it.
            record.Insert(0, (BodyKey, Quote(state.DefaultsBody)));
        }

        // The enum's default member is never written, and Apply leaves the method unchanged when
        // the key is absent.
        if (state.AscentMethod != default)
        {
            record.Add((AscentMethodKey, Quote(state.AscentMethod.ToString())));
        }

        if (!string.IsNullOrEmpty(state.MoonTransferId))
        {
            record.Add((MoonKey, Quote(state.MoonTransferId)));
            // Only a true capture flag is written, and only next to a moon id.
            if (state.MoonTransferCapture)
            {
                record.Add((MoonCaptureKey, "true"));
            }
        }

        if (state.EngineGroups.Count > 0)
        {
            // One JSON literal for the keyed collection, so restore reads it with the same serializer.
            record.Add((EngineGroupsKey, Quote(JsonSerializer.Serialize(state.EngineGroups))));
        }

        return record;
    }

    /// <summary>
    /// Gives one craft the settings in a record, skipping any value this version cannot take,
    /// and reports how many were accepted. Exposed for tests. The keyed collections are rebuilt
    /// in place.
    /// </summary>
    internal static int Apply(VehicleAutopilotState state, IReadOnlyDictionary<string, string> record)
    {
        var applied = 0;
        // The body is followed before any value is set, so the values from the record are set
        // after whatever Follow changes.
        if (record.TryGetValue(BodyKey, out var rawBody) && TryUnquote(rawBody, out var body) && body.Length > 0)
        {
            BodySettings.Follow(state, body);
            applied++;
        }

        foreach (var spec in GuidanceSettingSpecs.AllDoubles)
        {
            // A NotKept key is never written, so one found in the file is ignored and counted as
            // skipped.
            if (NotKept.Contains(spec.Key))
            {
                continue;
            }

            // A value outside the range its field is clamped to, or one that is not a number,
            // is kept at the default rather than planting an impossible target.
            if (record.TryGetValue(spec.Key, out var raw)
                && double.TryParse(raw, System.Globalization.NumberStyles.Float, Inv, out var value)
                && value >= spec.Min && value <= spec.Max)
            {
                SettingAccess.SetDouble(state, spec.Key, value);
                applied++;
            }
        }

        foreach (var spec in GuidanceSettingSpecs.AllBools)
        {
            // bool.TryParse ignores case, so "True" is accepted as well as the lower-case form
            // Record writes.
            if (record.TryGetValue(spec.Key, out var raw) && bool.TryParse(raw, out var value))
            {
                SettingAccess.SetBool(state, spec.Key, value);
                applied++;
            }
        }

        // Enum.TryParse also takes numeric text, so IsDefined rejects a number like "99" that
        // names no member; matching of names is case-sensitive.
        if (record.TryGetValue(AscentMethodKey, out var rawAscentMethod)
            && TryUnquote(rawAscentMethod, out var ascentMethodName)
            && Enum.TryParse<GuidanceWindow.AscentMethod>(ascentMethodName, false, out var ascentMethod)
            && Enum.IsDefined(ascentMethod))
        {
            state.AscentMethod = ascentMethod;
            applied++;
        }

        if (record.TryGetValue(MoonKey, out var rawMoon) && TryUnquote(rawMoon, out var moon) && moon.Length > 0)
        {
            // The capture flag only means something for a planned moon, so it is read only
            // alongside one, and left at its default otherwise.
            state.MoonTransferId = moon;
            applied++;
            if (record.TryGetValue(MoonCaptureKey, out var rawCapture) && bool.TryParse(rawCapture, out var capture))
            {
                state.MoonTransferCapture = capture;
                applied++;
            }
        }

        // The engine groups are replaced as a whole or not at all: any missing or invalid group
        // leaves the existing collection as it was.
        if (record.TryGetValue(EngineGroupsKey, out var rawGroups) && TryUnquote(rawGroups, out var json))
        {
            try
            {
                var groups = JsonSerializer.Deserialize<Dictionary<string, LandingEngineGroups>>(json);
                // An incomplete group is a save that read back damaged, which keeps what the
                // craft had rather than taking it.
                if (groups is not null && groups.Values.All(settings => settings is not null && settings.IsValid()))
                {
                    // Clearing and refilling keeps the same collection instance that the state
                    // already holds.
                    state.EngineGroups.Clear();
                    foreach (var group in groups)
                    {
                        state.EngineGroups.Add(group.Key, group.Value);
                    }

                    applied++;
                }
            }
            catch (JsonException)
            {
                // A damaged literal leaves the craft's engine groups as they were.
            }
        }

        return applied;
    }

    /// <summary>
    /// True only when the key is not in NotKept and SetBy returns an empty string for it.
    /// </summary>
    private static bool Kept(VehicleAutopilotState state, string key) =>
        !NotKept.Contains(key) && SettingAccess.SetBy(state, key).Length == 0;

    /// <summary>
    /// Writes the file. Exposed for tests.
    /// </summary>
    internal static void Write(TextWriter writer, IEnumerable<(string Id, List<(string Key, string RawValue)> Record)> crafts)
    {
        writer.WriteLine("# AdvancedFlightComputer guidance settings of the craft in this save, the values that " +
                         "differ from the defaults.");
        writer.WriteLine("# Written with the save. A key that AFC does not know is skipped when the save loads.");
        // The format line comes before any table so Parse reads it while no craft table is open.
        writer.WriteLine(FormatKey + " = " + Format.ToString(Inv));
        foreach (var craft in crafts)
        {
            writer.WriteLine();
            writer.WriteLine(CraftTable);
            // The id is written first in each table; Parse removes it in FinishCraft so the record
            // holds only settings.
            writer.WriteLine(IdKey + " = " + Quote(craft.Id));
            foreach (var entry in craft.Record)
            {
                writer.WriteLine(entry.Key + " = " + entry.RawValue);
            }
        }
    }

    /// <summary>
    /// Reads the file into a craft id to its record. A craft table without an id or a table this
    /// version does not know is reported as part of the returned text and skipped, and a line
    /// that is not a key and a value is skipped, since a save that reads partly should load partly.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, string>> Parse(IEnumerable<string> lines, out string unread)
    {
        var crafts = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var skipped = new List<string>();

        Dictionary<string, string>? current = null;
        var inTable = false;
        string? format = null;

        foreach (var raw in lines)
        {
            // Comments are stripped before trimming, so a line holding only a comment comes out
            // empty and is skipped.
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line == CraftTable)
            {
                FinishCraft(current, crafts, skipped);
                current = new Dictionary<string, string>(StringComparer.Ordinal);
                inTable = false;
                continue;
            }

            // Any other header starts a table whose keys are ignored until the next craft table.
            if (line[0] == '[')
            {
                // A table this version has no use for, which the keys below belong to.
                FinishCraft(current, crafts, skipped);
                current = null;
                inTable = true;
                skipped.Add($"table {line}");
                continue;
            }

            var split = line.IndexOf('=');
            // A split below 1 means there is no '=' or the key is empty, as in "= 5".
            if (split < 1 || inTable)
            {
                continue;
            }

            var key = line.Substring(0, split).Trim();
            var value = line.Substring(split + 1).Trim();
            // A repeated key overwrites the earlier one, and a top-level key other than format is
            // ignored.
            if (current is not null)
            {
                current[key] = value;
            }
            else if (key == FormatKey)
            {
                format = value;
            }
        }

        // The last craft table has no header after it, so it is finished here.
        FinishCraft(current, crafts, skipped);

        // A missing format line counts as a mismatch too: with "format = 2" or no format line,
        // every craft is dropped.
        if (format != Format.ToString(Inv))
        {
            // A format this version does not read: no craft is restored from it.
            unread = $"the file has format {format ?? "none"} and this version reads format " +
                     $"{Format.ToString(Inv)}, so no craft was restored";
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        }

        unread = string.Join(", ", skipped);
        return crafts;
    }

    private static void FinishCraft(Dictionary<string, string>? block,
        Dictionary<string, Dictionary<string, string>> records, List<string> unread)
    {
        if (block is null)
        {
            return;
        }

        // Removing the id also keeps it out of the key count RestoreFrom uses for skipped values.
        if (!block.Remove(IdKey, out var raw) || !TryUnquote(raw, out var id) || id.Length == 0)
        {
            unread.Add("a craft without an id");
            return;
        }

        // When two tables share an id, the later table replaces the earlier one.
        records[id] = block;
    }

    /// <summary>TOML comments. One inside a string literal is not a comment.</summary>
    private static string StripComment(string line)
    {
        var inString = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // A backslash inside a string skips the next character, so an escaped quote does not
            // end the string and a '#' after it is not a comment.
            if (c == '\\' && inString)
            {
                i++;
                continue;
            }

            if (c == '"')
            {
                inString = !inString;
            }
            else if (c == '#' && !inString)
            {
                return line.Substring(0, i);
            }
        }

        return line;
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled:
    /// a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static bool TryUnquote(string raw, out string value)
    {
        value = string.Empty;
        if (raw.Length < 2 || raw[0] != '"' || raw[raw.Length - 1] != '"')
        {
            return false;
        }

        var text = new System.Text.StringBuilder(raw.Length);
        for (var i = 1; i < raw.Length - 1; i++)
        {
            var c = raw[i];
            if (c == '\\')
            {
                // A backslash right before the closing quote would escape it, so the literal is
                // rejected.
                if (i + 1 >= raw.Length - 1)
                {
                    return false;
                }

                // The escaped character is taken as it stands, which undoes both escapes Quote
                // makes: \\ gives \ and \" gives ".
                c = raw[++i];
            }
            else if (c == '"')
            {
                // An unescaped quote inside means the literal ended early, so it is rejected.
                return false;
            }

            text.Append(c);
        }

        value = text.ToString();
        return true;
    }
}
