/*
 * Moves guidance settings onto the defaults of a newly orbited body and loads the per-body
 * overrides. Follow goes through every double and bool setting that the old or the new body
 * overrides. It leaves a setting alone if it is pinned or has been edited away from the old body's
 * default; otherwise it adopts the new body's default. It then records the new body in
 * state.DefaultsBody. LoadFile fills BodyDefaults from the file in the documents mods folder, or
 * resets it to the built-ins when that file is absent or cannot be read.
 */
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Logging;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Per-body settings: switches the guidance defaults to the body being flown
/// and reads the per-body overrides file.
/// </summary>
internal static class BodySettings
{
    const string FileName = "body-defaults.toml";

    /// <summary>
    /// Switch the defaults to the body the vehicle orbits.
    /// </summary>
    internal static void Follow(VehicleAutopilotState state, KSA.Vehicle? vehicle)
    {
        // A null anywhere in vehicle, Orbit or Parent gives a null id. A null or empty id leaves
        // the defaults untouched.
        string? body = vehicle?.Orbit?.Parent?.Id;
        if (state is null || string.IsNullOrEmpty(body))
            return;
        Follow(state, body);
    }

    /// <returns>How many defaults changed.</returns>
    internal static int Follow(VehicleAutopilotState state, string body)
    {
        string previous = state.DefaultsBody;
        // Compared ordinally, so repeated calls for the same body change nothing and return 0.
        if (string.Equals(previous, body, StringComparison.Ordinal))
            return 0;

        int changed = 0;
        foreach (SettingSpec spec in GuidanceSettingSpecs.AllDoubles)
        {
            // Keys that neither the old body nor the new body overrides are skipped.
            if (!(BodyDefaults.Overrides(previous, spec.Key)
                || BodyDefaults.Overrides(body, spec.Key)))
                continue;
            if (SettingAccess.SetBy(state, spec.Key).Length > 0)
                continue; // a saved pin is a statement
            if (!SettingAccess.TryGetDouble(state, spec.Key, out double current))
                continue;
            // The check is against the old body's default, not the built-in one. For example, if
            // the old body's default is 3.0 and the current value is 3.0, the setting counts as
            // unedited and takes the new body's default.
            SettingSpec previousSpec = BodyDefaults.On(in spec, previous);
            if (SettingMath.IsChanged(in previousSpec, current))
                continue; // edited in place: the edit is the statement

            double adopted = BodyDefaults.DefaultOf(in spec, body);
            // Only real changes are written and counted, so a default that is the same on both
            // bodies adds nothing.
            if (adopted != current)
            {
                SettingAccess.SetDouble(state, spec.Key, adopted);
                changed++;
            }
        }

        foreach (BoolSpec spec in GuidanceSettingSpecs.AllBools)
        {
            if (!(BodyDefaults.Overrides(previous, spec.Key)
                || BodyDefaults.Overrides(body, spec.Key)))
                continue;
            if (SettingAccess.SetBy(state, spec.Key).Length > 0)
                continue;
            if (!SettingAccess.TryGetBool(state, spec.Key, out bool current))
                continue;
            BoolSpec previousSpec = BodyDefaults.On(in spec, previous);
            if (SettingMath.IsChanged(in previousSpec, current))
                continue;

            bool adopted = BodyDefaults.DefaultOf(in spec, body);
            if (adopted != current)
            {
                SettingAccess.SetBool(state, spec.Key, adopted);
                changed++;
            }
        }

        // This is set even when nothing changed, so the next call compares against this body.
        state.DefaultsBody = body;
        return changed;
    }

    /// <summary>
    /// Read the per-body overrides file. A missing file is the normal case
    /// (the built-ins stand) and logs nothing.
    /// </summary>
    internal static void LoadFile()
    {
        string path = Path.Combine(KSA.Constants.DocumentsFolderPath, "mods", "AdvancedFlightComputer", FileName);
        try
        {
            // Resetting when the file is absent stops overrides from an earlier load from staying
            // in force after the file is removed.
            if (!File.Exists(path))
            {
                BodyDefaults.Reset();
                return;
            }
            // Load returns the count of entries it took and a description of those it skipped. Any
            // skipped text turns the log line into a warning.
            int read = BodyDefaults.Load(File.ReadAllLines(path), out string skipped);
            if (skipped.Length > 0)
                DefaultCategory.Log.Warning(
                    $"[AFC] {FileName}: {read} default(s) taken, skipped {skipped}.");
            else
                DefaultCategory.Log.Info($"[AFC] {FileName}: {read} default(s) taken.");
        }
        catch (Exception ex)
        {
            // An unreadable file leaves the built-in defaults standing.
            BodyDefaults.Reset();
            // Only the exception message is logged, not the stack trace.
            DefaultCategory.Log.Warning($"[AFC] Could not read {path}, so the built-in body defaults hold: {ex.Message}");
        }
    }
}
