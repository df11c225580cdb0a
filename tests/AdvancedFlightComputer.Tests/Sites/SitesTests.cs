/*
 * Runs the landing-site and catch-point registries inside a game host that writes files into its
 * Documents folder. It then loads, unloads or feeds the registries a list of mod folders directly.
 * Tests read the shared log only from the count taken just before the action, so earlier lines
 * never match. The registries are static and shared, and the collection attribute keeps these
 * tests from running at the same time as one another.
 */
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Sites;

/// <summary>The landing-site jobs as the entry class joins them: the files read at start and the custom targets' file.</summary>
[Collection(GameHostCollection.Name)]
public class SitesTests
{
    /// <summary>
    /// Copies the entries to an array before slicing, so the later lines are taken from a fixed
    /// snapshot.
    /// </summary>
    private static string[] LogSince(int from) => DefaultCategory.Log.Entries.ToArray()[from..];

    [Fact]
    public void AModsSiteFileLoadsItsGoodSitesAndReportsTheBadLine()
    {
        // loadMod: false lets the test write its file into the mod's folder before Load reads it.
        using var host = new GameHost(loadMod: false);
        File.WriteAllLines(Path.Combine(host.Documents, "AfcLandingSites.toml"),
        [
            "[[site]]",
            "id = \"Pads.North\"",
            "name = \"North Pad\"",
            "body = \"Homeworld\"",
            "latitude = 10.5",
            "longitude = 190",
            "",
            "[[site]]",
            "id = \"Pads.Fixed\"",
            "name = \"Fixed Pad\"",
            "body = \"Homeworld\"",
            "latitude = 0",
            "longitude = 0",
            "usableRadius 50",
            "height = \"fixed\"",
            "heightAboveMeanRadius = 1_250.5",
        ]);
        // Log lines from here on belong to this Load.
        int log = DefaultCategory.Log.Entries.Count;

        host.Load();

        Assert.Equal(["Pads.North", "Pads.Fixed"], LandingSiteRegistry.All.Select(s => s.Id));
        // A longitude of 190 is stored wrapped to -170.
        Assert.Equal(-170, LandingSiteRegistry.All[0].LonDeg, 9);
        // The bad line is reported with its file and line; its site keeps the default radius.
        Assert.Contains(LogSince(log), l => l.StartsWith("WARN") && l.Contains("AdvancedFlightComputer/AfcLandingSites.toml:14")
            && l.Contains("'usableRadius 50' is not key = value"));
        Assert.Contains(LogSince(log), l => l.Contains("Landing sites: 2 read from 1 mod file(s)."));
        // The bad usableRadius line was skipped, so this site keeps the default radius of 20 m.
        Assert.Equal(20, LandingSiteRegistry.All[1].UsableRadiusM);
        // Both sites are on the body in the game's system; the fixed one gives its height at its point.
        Assert.Equal(2, LandingSiteRegistry.On(host.Body).Count);
        // Given a point in the body frame, the fixed site at latitude 0, longitude 0 holds it and
        // gives its height of 1250.5, with the underscore read as a separator.
        Assert.True(LandingSiteRegistry.TryFixedHeight(host.Body, new double3(GameHost.Radius, 5, 0), out double height));
        Assert.Equal(1250.5, height);
        // The terrain site has no fixed height, so asking at its own latitude and longitude fails.
        Assert.False(LandingSiteRegistry.TryFixedHeight(host.Body, 10.5, -170, out _));

        host.Unload();
        // Unload empties the registry.
        Assert.Empty(LandingSiteRegistry.All);
    }

    [Fact]
    public void CustomTargetsAddedAndDeletedComeBackExactlyAfterAReload()
    {
        using var host = new GameHost();
        // The taken set is every registered site, so a new id avoids shipped ids as well as custom
        // ones.
        LandingSite Make(string name, double lat, double lon) => CustomTargetFile.Make(
            name, "Home", host.Body.Id, lat, lon, LandingSiteRegistry.All, "afc-custom-targets.toml");

        // An empty string from AddCustom means it succeeded. The coordinates carry full double
        // precision so the reload has exact values to compare.
        Assert.Equal("", LandingSiteRegistry.AddCustom(Make("Launch Pad", 28.572924312345678, -80.6336008)));
        Assert.Equal("", LandingSiteRegistry.AddCustom(Make("Launch Pad", -1e-7, 179.99999999)));
        Assert.Equal("", LandingSiteRegistry.AddCustom(Make("", 45, 10) with { Fixed = true, HeightM = 11.25, UsableRadiusM = 50 }));
        // This removes the first "Launch Pad". The second one, Launch_Pad.2, keeps its suffix and
        // is not renamed.
        Assert.Equal("", LandingSiteRegistry.RemoveCustom("AFC.Custom.Launch_Pad"));
        // Copied to an array because Custom is emptied by the Unload.
        var before = LandingSiteRegistry.Custom.ToArray();
        Assert.Equal(["AFC.Custom.Launch_Pad.2", "AFC.Custom.Target_1"], before.Select(s => s.Id));

        host.Unload();
        Assert.Empty(LandingSiteRegistry.Custom);
        host.Load();

        // Value equality of the records, coordinates and all, shows the file keeps every digit.
        Assert.Equal(before, LandingSiteRegistry.Custom);
        // The file on disk is exactly what Write gives for the targets that survived.
        Assert.Equal(CustomTargetFile.Write(before), File.ReadAllLines(LandingSiteRegistry.CustomPath));
        // A delete of an id no target has changes nothing and writes nothing.
        File.Delete(LandingSiteRegistry.CustomPath);
        // The id is already gone, so this must succeed without creating the file again.
        Assert.Equal("", LandingSiteRegistry.RemoveCustom("AFC.Custom.Launch_Pad"));
        Assert.False(File.Exists(LandingSiteRegistry.CustomPath));
    }

    [Fact]
    public void AModsCatchPointFileLoadsItsCatchFittingAndKeepOutBox()
    {
        using var host = new GameHost(loadMod: false);
        // The file opens with a format key that is outside any table. The assertion below shows it
        // raises no catch-point warning.
        File.WriteAllLines(Path.Combine(host.Documents, "AfcCatchPoints.toml"),
        [
            "format = 1",
            "[[catch]]",
            "part = \"probe\"",
            "name = \"Arm\"",
            "pointX = 1",
            "pointY = 2",
            "pointZ = 3",
            "heightMin = 10",
            "heightMax = 30",
            "[[fitting]]",
            "part = \"upper-tank\"",
            "pointX = 0",
            "pointY = 0",
            "pointZ = -4",
            "lineZ = 2",
            "[[keepOut]]",
            "part = \"probe\"",
            "catch = \"Arm\"",
            "name = \"Tower\"",
            "centerX = 0",
            "centerY = 10",
            "centerZ = 0",
            "halfAlongM = 5",
            "halfAcrossM = 4",
            "halfUpM = 20",
        ]);
        int log = DefaultCategory.Log.Entries.Count;

        host.Load();
        Assert.Equal(1, CatchPointRegistry.Count);
        Assert.Equal(1, CatchPointRegistry.FittingCount);
        Assert.DoesNotContain(LogSince(log), l => l.StartsWith("WARN [AFC] Catch points"));
        Assert.Contains(LogSince(log), l => l.Contains("1 catch point(s), 1 fitting(s) and 1 keep-out box(es) read from 1 mod file(s)."));

        // Placed on the craft in flight: the point in the probe's axes, carried to the body frame.
        host.Orbit(100_000);
        var found = Assert.Single(CatchPointRegistry.InSession());
        Assert.Equal("Arm", found.Name);
        // The catch comes out one metre above the 100 km the craft was placed at, because of the
        // point's offset in the probe's axes.
        Assert.Equal(100_001, found.AltitudeM, 3);
        Assert.True(CatchPointRegistry.TryLocate(host.Vehicle, found.PartId, found.Spec, out var located));
        var box = Assert.Single(located.KeepOuts);
        Assert.Equal("Tower", box.Name);
        // The box's centerY of 10 in the part's axes shows up as a 10 m offset along Y from the
        // craft in the body frame.
        Assert.Equal(10, box.CenterCcf.Y - host.Vehicle.PositionCci.Y, 6);
        // No marginM was given, so the box takes the default, which this asserts to be 3 m.
        Assert.Equal(3, box.MarginM);
        Assert.True(CatchPointRegistry.FittingOf(host.Vehicle, out var part, out var fitting));
        Assert.Equal("upper-tank", part.Template.Id);
        // The fitting's lineZ = 2 comes out as a unit line.
        Assert.Equal(1, CatchPointRegistry.FittingInVehicle(part, fitting).Line.Z, 9);

        host.Unload();
        Assert.Equal(0, CatchPointRegistry.Count);
    }

    [Fact]
    public void OnlyEnabledModsThatTheLibraryFindsAreRead()
    {
        using var host = new GameHost();
        // A folder added to the library but switched off, and a manifest entry that names a mod
        // the library does not hold.
        string off = Directory.CreateDirectory(Path.Combine(host.Documents, "off")).FullName;
        ModLibrary.Add(new Mod("Switched.Off", off), enabled: false);
        ModLibrary.Manifest.Mods.Add(new ModEntry("Not.Found", true));
        try
        {
            // Only the AFC mod itself is listed, with the host's Documents as its folder.
            Assert.Equal([("AdvancedFlightComputer", host.Documents)], LandingSiteRegistry.EnabledModFolders());
        }
        finally
        {
            // The library is shared by the collection, so both entries are removed even when the
            // assertion fails.
            ModLibrary.Remove("Switched.Off");
            ModLibrary.Remove("Not.Found");
        }
    }

    [Fact]
    public void ADuplicateIdKeepsTheFirstSiteAndAShippedIdWinsOverACustomOne()
    {
        using var host = new GameHost();
        string a = Directory.CreateDirectory(Path.Combine(host.Documents, "a")).FullName;
        string b = Directory.CreateDirectory(Path.Combine(host.Documents, "b")).FullName;
        // One [[site]] table as a single string; the trailing newline lets two of them be joined
        // into one file.
        string Site(string id, string name, string extra = "") =>
            $"[[site]]\nid = \"{id}\"\nname = \"{name}\"\nbody = \"Homeworld\"\nlatitude = 1\nlongitude = 2\n{extra}";
        File.WriteAllText(Path.Combine(a, "AfcLandingSites.toml"), Site("Pads.One", "First") + Site("Pads.One", "Same file"));
        File.WriteAllText(Path.Combine(b, "AfcLandingSites.toml"), Site("Pads.One", "Second mod") + Site("AFC.Custom.Mine", "Shipped"));
        int log = DefaultCategory.Log.Entries.Count;

        // Folders are read in the order given, so the first "Pads.One" in folder a wins over the
        // one later in the same file and the one in folder b.
        LandingSiteRegistry.LoadFrom([("a", a), ("b", b)]);
        // This custom target has the same id as the site shipped in b.
        LandingSiteRegistry.AddCustom(new LandingSite("AFC.Custom.Mine", "Custom", "Custom", "", "Homeworld", 3, 4, false, double.NaN, 20, "x"));

        // The shipped site is the one listed under that id, yet the custom target stays in Custom,
        // so it is not thrown away.
        Assert.Equal(["First", "Shipped"], LandingSiteRegistry.All.Select(s => s.Name));
        Assert.Single(LandingSiteRegistry.Custom);
        // Two notes are written, one for each later copy, and the one from b is reported with the
        // folder's own file and line.
        Assert.Equal(2, LogSince(log).Count(l => l.Contains("'Pads.One' is left out because an earlier site has the same id")));
        Assert.Contains(LogSince(log), l => l.Contains("b/AfcLandingSites.toml:1"));
    }

    [Fact]
    public void SitesForAnotherSystemOrAMissingBodyAreLeftOutAndReportedOnce()
    {
        using var host = new GameHost();
        string dir = Directory.CreateDirectory(Path.Combine(host.Documents, "pack")).FullName;
        File.WriteAllLines(Path.Combine(dir, "AfcLandingSites.toml"),
        [
            "[[site]]", "id = \"Here\"", "name = \"Here\"", "system = \"HOME\"", "body = \"Homeworld\"", "latitude = 0", "longitude = 0",
            "[[site]]", "id = \"Away\"", "name = \"Away\"", "system = \"Other\"", "body = \"Homeworld\"", "latitude = 0", "longitude = 0",
            "[[site]]", "id = \"Moon\"", "name = \"Moon\"", "body = \"Luna\"", "latitude = 0", "longitude = 0",
        ]);
        // The log count is taken after LoadFrom, so the reports counted below come from the On
        // calls that follow.
        LandingSiteRegistry.LoadFrom([("pack", dir)]);
        int log = DefaultCategory.Log.Entries.Count;

        Assert.Equal(["Here"], LandingSiteRegistry.On(host.Body).Select(s => s.Id));
        Assert.Same(LandingSiteRegistry.On(host.Body)[0], LandingSiteRegistry.Holding(host.Body, 0, 0.0005));
        var reports = LogSince(log).Where(l => l.Contains("[AFC] Landing sites:")).ToArray();
        // On is called twice, yet each site that is left out is reported only once.
        Assert.Equal(2, reports.Length);
        Assert.Contains(reports, l => l.Contains("'Away'") && l.Contains("is for the system 'Other'"));
        // A site whose system does not match and a site on a body the system lacks are both left
        // out, each with its own reason.
        Assert.Contains(reports, l => l.Contains("'Moon'") && l.Contains("is on the body 'Luna', which the system has not"));
    }

    [Fact]
    public void ACustomTargetsFileThatCannotBeWrittenIsReportedAndTheTargetKept()
    {
        using var host = new GameHost();
        // A file where the folder should be.
        string blocked = Path.Combine(host.Documents, "blocked");
        // A plain file is named "blocked", so no file can be created under that path as if it were
        // a folder.
        File.WriteAllText(blocked, "");
        LandingSiteRegistry.AddCustom(CustomTargetFile.Make("Pad", "", "Homeworld", 1, 2, [], "x"));

        string error = LandingSiteRegistry.SaveCustomTo(Path.Combine(blocked, "afc-custom-targets.toml"));

        // The failure comes back as a string that starts with "NOT SAVED: ". Nothing is thrown.
        Assert.StartsWith("NOT SAVED: ", error);
        // The target added before the failed save is still held in memory.
        Assert.Single(LandingSiteRegistry.Custom);
    }
}
