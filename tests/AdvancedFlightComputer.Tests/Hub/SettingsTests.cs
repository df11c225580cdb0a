/*
 * Tests for per-craft guidance settings. A setting can be changed on the TUNE page or by key
 * through SettingAccess. Universe.SaveTo writes it to CraftSettings.FileName in the save folder,
 * and Universe.LoadFrom restores it over values reset to defaults. Other tests check that every
 * spec's field starts at its default. They also cover that keys driven by a target stay out of
 * counts, saves and resets, and that Apply and Parse keep only values and files they accept. Body
 * defaults read from body-defaults.toml under the documents folder replace a spec's default for
 * one body only.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using KSA;

namespace AdvancedFlightComputer.Tests.Hub;

[Collection(GameHostCollection.Name)]
public class SettingsTests
{
    [Fact]
    public void ASettingChangedOnTheTunePageComesBackWithTheSave()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        // TUNE > ASCENT, from the AFC menu; the number is typed into its field.
        host.Frame("AFC");
        host.Frame("TUNE");
        host.Frame("AFC");
        host.Frame("ConvexQAlphaMax=4000");
        Assert.Equal(4000, state.ConvexQAlphaMax);
        // The ASCENT tab counts its changed value.
        var tabs = host.Frame().Select(l => l.Trim()).ToList();
        Assert.Equal("1", tabs[tabs.IndexOf("ASCENT") + 1]);
        // Further settings are set by key, plus an enum and a string with a quote and a backslash,
        // so the save must escape them and the load must read them back whole.
        SettingAccess.SetDouble(state, "SixDofSurfaceShare", 0.5);
        SettingAccess.SetDouble(state, "PeKm", 312.5);
        SettingAccess.SetBool(state, "ArgPeFixed", true);
        state.AscentMethod = GuidanceWindow.AscentMethod.GravityTurn;
        state.MoonTransferId = "Moon \"A\\B\"";
        Assert.Equal(312.5, state.PeKm);
        Assert.True(state.ArgPeFixed);

        var save = new DirectoryInfo(Path.Combine(host.Documents, "saves", "one"));
        Universe.SaveTo(save);
        Assert.True(File.Exists(Path.Combine(save.FullName, CraftSettings.FileName)));

        // Everything is reset before loading, so each restored value is known to come from the
        // file.
        SettingAccess.ResetToDefaults(state, GuidanceSettingSpecs.AllDoubles, GuidanceSettingSpecs.AllBools);
        state.AscentMethod = default;
        state.MoonTransferId = "";
        Assert.Equal(GuidanceSettingSpecs.PeKm.Default, state.PeKm);
        Assert.Equal(GuidanceSettingSpecs.SixDofSurfaceShare.Default, state.SixDofSurfaceShare);

        Universe.LoadFrom(save);
        Assert.Equal(4000, state.ConvexQAlphaMax);
        Assert.Equal(0.5, state.SixDofSurfaceShare);
        Assert.Equal(312.5, state.PeKm);
        Assert.True(state.ArgPeFixed);
        Assert.Equal(GuidanceWindow.AscentMethod.GravityTurn, state.AscentMethod);
        Assert.Equal("Moon \"A\\B\"", state.MoonTransferId);
    }

    [Fact]
    public void EveryDeclaredSettingHasItsFieldAtTheSpecDefault()
    {
        var state = new VehicleAutopilotState();
        foreach (var spec in GuidanceSettingSpecs.AllDoubles)
        {
            Assert.True(SettingAccess.TryGetDouble(state, spec.Key, out double value), spec.Key);
            Assert.Equal(spec.Default, value);
        }
        foreach (var spec in GuidanceSettingSpecs.AllBools)
        {
            Assert.True(SettingAccess.TryGetBool(state, spec.Key, out bool value), spec.Key);
            Assert.Equal(spec.Default, value);
        }
        Assert.Equal(0, SettingAccess.CountChanged(state, GuidanceSettingSpecs.AllDoubles, GuidanceSettingSpecs.AllBools));
    }

    [Fact]
    public void KeysSetByTheTargetAreNeitherCountedNorSavedNorReset()
    {
        // With a target and ChaseDriven set, PeKm and ApKm are set from the target, so of the
        // three values only GLimitG counts as changed and is recorded.
        var state = new VehicleAutopilotState { TargetId = "Station", ChaseDriven = true, PeKm = 400, ApKm = 410, GLimitG = 3.5 };
        Assert.Equal("Set from the target.", SettingAccess.SetBy(state, "PeKm"));
        Assert.Equal(1, SettingAccess.CountChanged(state, GuidanceSettingSpecs.AllDoubles));
        var keys = CraftSettings.Record(state).Select(r => r.Key).ToList();
        Assert.Equal(["GLimitG"], keys);

        // Reset leaves the target-set PeKm at 400 and returns only GLimitG to its default.
        SettingAccess.ResetToDefaults(state, GuidanceSettingSpecs.AllDoubles);
        Assert.Equal(400, state.PeKm);
        Assert.Equal(GuidanceSettingSpecs.GLimitG.Default, state.GLimitG);
    }

    [Theory]
    [InlineData("PeKm", "250", 1, 250.0)]
    [InlineData("PeKm", "-5", 0, 200.0)]          // below the spec's range: kept at the default
    [InlineData("PeKm", "abc", 0, 200.0)]         // not a number
    [InlineData("LanDeg", "10", 0, 200.0)]        // never kept: the launch site sets it
    [InlineData("NoSuchKey", "1", 0, 200.0)]      // a key this version does not take
    public void ApplyTakesOnlyValuesThisVersionAccepts(string key, string raw, int applied, double pe)
    {
        var state = new VehicleAutopilotState();
        // Apply returns the number of entries it kept; only the in-range numeric PeKm is kept,
        // leaving PeKm at its default of 200 in every other case.
        Assert.Equal(applied, CraftSettings.Apply(state, new Dictionary<string, string> { [key] = raw }));
        Assert.Equal(pe, state.PeKm);
        // LanDeg stays at its default even when the file names it.
        Assert.Equal(GuidanceSettingSpecs.LanDeg.Default, state.LanDeg);
    }

    [Fact]
    public void AFileOfAnotherFormatRestoresNothing()
    {
        // A format-2 file yields no records, and the unread text names the format.
        var records = CraftSettings.Parse(["format = 2", "[[craft]]", "id = \"AFC-1\"", "PeKm = 300"], out string unread);
        Assert.Empty(records);
        Assert.Contains("format 2", unread);

        records = CraftSettings.Parse(["format = 1", "[[craft]]", "PeKm = 300", "[other]", "x = 1",
            "[[craft]]", "id = \"AFC-1\"", "PeKm = 300 # comment"], out unread);
        // Of the two craft tables only the one with an id is kept. Its trailing comment is dropped
        // from the value, and the ignored parts are listed in unread.
        Assert.Equal("300", Assert.Single(records).Value["PeKm"]);
        Assert.Contains("a craft without an id", unread);
        Assert.Contains("table [other]", unread);
    }

    [Fact]
    public void SavingWithEverySettingAtItsDefaultRemovesTheFile()
    {
        using var host = new GameHost();
        var state = VehicleAutopilotState.For(host.Vehicle);
        var save = new DirectoryInfo(Path.Combine(host.Documents, "saves", "two"));
        state.GLimitG = 3.5;
        Universe.SaveTo(save);
        string file = Path.Combine(save.FullName, CraftSettings.FileName);
        // One non-default setting is enough for the file to be written.
        Assert.True(File.Exists(file));
        state.GLimitG = GuidanceSettingSpecs.GLimitG.Default;
        // Saving again with that setting back at its default deletes the file.
        Universe.SaveTo(save);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void BodyDefaultsOverrideASettingForTheirBodyOnly()
    {
        // A unique temporary documents folder, so the file written here cannot collide with
        // another run.
        string dir = Path.Combine(Path.GetTempPath(), "afc-hub-docs-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "mods", "AdvancedFlightComputer", "body-defaults.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllLines(file, ["[Homeworld]", "GLimitG = 2.5", "AutoStage = false"]);
        // The documents path is static; the old value is restored in finally along with the loaded
        // defaults.
        string old = Constants.DocumentsFolderPath;
        try
        {
            Constants.DocumentsFolderPath = dir;
            BodySettings.LoadFile();
            var state = new VehicleAutopilotState();
            // Follow applies both Homeworld overrides and returns 2. Since they are now the
            // defaults, the count of changed settings is 0.
            Assert.Equal(2, BodySettings.Follow(state, "Homeworld"));
            Assert.Equal(2.5, state.GLimitG);
            Assert.False(state.AutoStage);
            Assert.Equal(0, SettingAccess.CountChanged(state, GuidanceSettingSpecs.AllDoubles, GuidanceSettingSpecs.AllBools));

            // Another body takes the built-in defaults back; an edited value stays as it was.
            state.AutoStage = true;
            BodySettings.Follow(state, "Moon");
            Assert.Equal(GuidanceSettingSpecs.GLimitG.Default, state.GLimitG);
            Assert.True(state.AutoStage);
            Assert.Equal("Moon", state.DefaultsBody);

            // Deleting the file and reloading drops the Homeworld override.
            File.Delete(file);
            BodySettings.LoadFile();
            Assert.False(BodyDefaults.Overrides("Homeworld", "GLimitG"));
        }
        finally
        {
            Constants.DocumentsFolderPath = old;
            BodyDefaults.Reset();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void TheEntryLoadsTheBodyDefaultsFile()
    {
        // The mod is not loaded at start, so the file written next exists before host.Load reads
        // it.
        using var host = new GameHost(loadMod: false);
        string file = Path.Combine(host.Documents, "mods", "AdvancedFlightComputer", "body-defaults.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllLines(file, ["[Homeworld]", "GLimitG = 2.5"]);
        try
        {
            host.Load();
            // The override applies only to Homeworld; for Moon the spec's built-in default is
            // returned.
            Assert.Equal(2.5, BodyDefaults.DefaultOf(GuidanceSettingSpecs.GLimitG, "Homeworld"));
            Assert.Equal(GuidanceSettingSpecs.GLimitG.Default, BodyDefaults.DefaultOf(GuidanceSettingSpecs.GLimitG, "Moon"));
        }
        finally
        {
            BodyDefaults.Reset();
        }
    }
}
