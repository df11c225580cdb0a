/*
 * Drives the TARGETS actions through a GameHost, checking the registries and autopilot state they
 * change. It loads shipped landing sites and adds a custom point that must survive a reload. It
 * sets the site or a catch target, either by a call or by pressing window buttons by their text.
 * It checks that refusals leave the site as it was and return a reason.
 */
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Tests.Core;

namespace AdvancedFlightComputer.Tests.Targets;

/// <summary>
/// What the TARGETS window's SET, HERE and ADD do, through the loaded mod's registries and the
/// GuidanceWindow targets slice.
/// </summary>
[Collection(GameHostCollection.Name)]
public class TargetsTests
{
    [Fact]
    public void APointAddedHereIsListedAfterAReloadAndSetAimsTheLandingSiteAtIt()
    {
        // Loading is deferred so the site file can be copied into the host's documents first.
        using var host = new GameHost(loadMod: false);
        // The mod's folder holds the file it ships.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "AfcLandingSites.toml"), Path.Combine(host.Documents, "AfcLandingSites.toml"));
        host.Load();
        // The shipped file must list Pads.Homeworld and mark it as not custom.
        Assert.Contains(LandingSiteRegistry.On(host.Body), s => s.Id == "Pads.Homeworld" && !LandingSiteRegistry.IsCustom(s));

        // HERE, then ADD with no name, as the window does.
        var (lat, lon) = GuidanceWindow.CraftLatLon(host.Vehicle);
        // The test craft starts at latitude and longitude zero, so the offsets below are the
        // point's coordinates.
        Assert.Equal((0d, 0d), (lat, lon));
        var site = CustomTargetFile.Make("", "Home", host.Body.Id, lat + 0.5, lon - 0.25,
            LandingSiteRegistry.All, "afc-custom-targets.toml");
        // An empty string means accepted, as with the SET calls below.
        Assert.Equal("", LandingSiteRegistry.AddCustom(site));
        host.Unload();
        host.Load();
        // After the unload and reload, exactly one custom site remains on this body, which shows
        // the point was saved.
        var listed = Assert.Single(LandingSiteRegistry.On(host.Body), LandingSiteRegistry.IsCustom);

        Assert.False(GuidanceWindow.LandSiteIs(host.Vehicle, listed.LatDeg, listed.LonDeg));
        Assert.Equal("", GuidanceWindow.SetLandSiteFromTargets(host.Vehicle, host.Body, listed.LatDeg, listed.LonDeg));
        var state = VehicleAutopilotState.For(host.Vehicle);
        // SET moves the autopilot's site to the custom point's 0.5, -0.25.
        Assert.Equal((0.5, -0.25), (state.SiteLatDeg, state.SiteLonDeg));
        // Longitudes 360 deg apart count as the same site.
        Assert.True(GuidanceWindow.LandSiteIs(host.Vehicle, listed.LatDeg, listed.LonDeg + 360));
        Assert.False(GuidanceWindow.LandSiteIs(host.Vehicle, 0, 0));
        Assert.False(GuidanceWindow.AimsAtCatch(host.Vehicle));
    }

    [Fact]
    public void AddInTheWindowKeepsThePointUnderTheTypedName()
    {
        using var host = new GameHost();
        AdvancedFlightComputer.Features.Ui.Console.TargetsWindow.Shown = true; // AFC menu > TARGETS
        // Each string is pressed in its own frame, in order, filling the fields before ADD.
        foreach (string press in new[] { "NAME=North Rock", "LAT=10", "LON=20", "ADD" }) host.Frame(press);
        Assert.Contains(LandingSiteRegistry.On(host.Body), s => LandingSiteRegistry.IsCustom(s) && s.Name == "North Rock" && s.LatDeg == 10);
    }

    [Fact]
    public void SetOnACatchAimsTheCatchAndItsSiteAndSetOnAPadDropsTheCatch()
    {
        using var host = new GameHost(loadMod: false);
        // A one-entry catch file naming the probe part, with its point at the part's origin.
        File.WriteAllLines(Path.Combine(host.Documents, "AfcCatchPoints.toml"),
            ["format = 1", "[[catch]]", "part = \"probe\"", "name = \"Arm\"", "pointX = 0", "pointY = 0", "pointZ = 0"]);
        host.Load();
        // The craft is put in a 100 km orbit before the session's catch points are read.
        host.Orbit(100_000);
        var target = Assert.Single(CatchPointRegistry.InSession());

        Assert.Equal("", GuidanceWindow.SetCatchFromTargets(host.Vehicle, target));
        Assert.True(GuidanceWindow.LandSiteIs(host.Vehicle, target.LatDeg, target.LonDeg));
        Assert.True(GuidanceWindow.AimsAtCatch(host.Vehicle));
        var aim = LandingGuidanceController.CatchOf(host.Vehicle)!;
        Assert.Same(target, aim.Target);
        // The catch aim keeps the target and records its latitude and longitude when SET.
        Assert.Equal((target.LatDeg, target.LonDeg), (aim.SetLatDeg, aim.SetLonDeg));

        // Setting a pad afterwards clears the catch aim.
        Assert.Equal("", GuidanceWindow.SetLandSiteFromTargets(host.Vehicle, host.Body, 0, 0));
        Assert.False(GuidanceWindow.AimsAtCatch(host.Vehicle));
    }

    [Fact]
    public void TheWindowsCatchRowSet_IsPressedByItsIdBesideThePadsSet()
    {
        using var host = new GameHost(loadMod: false);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "AfcLandingSites.toml"), Path.Combine(host.Documents, "AfcLandingSites.toml"));
        File.WriteAllLines(Path.Combine(host.Documents, "AfcCatchPoints.toml"),
            ["format = 1", "[[catch]]", "part = \"probe\"", "name = \"Arm\"", "pointX = 0", "pointY = 0", "pointZ = 0"]);
        host.Load();
        host.Orbit(100_000);
        AdvancedFlightComputer.Features.Ui.Console.TargetsWindow.Shown = true; // AFC menu > TARGETS
        // Finds the catch row's SET button line in the frame's text output.
        string set = host.Frame().Select(l => l.Trim()).Single(l => l.StartsWith("[button] SET  (catch"));

        // Presses the button by the id text between the first '(' and the closing character.
        host.Frame(set[(set.IndexOf('(') + 1)..^1]);

        Assert.True(GuidanceWindow.AimsAtCatch(host.Vehicle));
    }

    [Fact]
    public void SetWithoutACraftOrOffItsBodyChangesNothingAndSaysWhy()
    {
        using var host = new GameHost();
        // A second body named Moon, so the refusal message can name it.
        var other = new KSA.Celestial("Moon", 1e20, 500_000, 0);
        var state = VehicleAutopilotState.For(host.Vehicle);
        var before = (state.SiteLatDeg, state.SiteLonDeg);

        Assert.Equal("NO CRAFT", GuidanceWindow.SetLandSiteFromTargets(null, host.Body, 1, 2));
        Assert.Equal("THE CRAFT IS NOT AT MOON", GuidanceWindow.SetLandSiteFromTargets(host.Vehicle, other, 1, 2));
        // Both refusals leave the autopilot's site where it was.
        Assert.Equal(before, (state.SiteLatDeg, state.SiteLonDeg));
        // With no craft, the position comes back as a pair of NaNs.
        Assert.Equal((double.NaN, double.NaN), GuidanceWindow.CraftLatLon(null));
        Assert.False(GuidanceWindow.LandSiteIs(null, before.SiteLatDeg, before.SiteLonDeg));
    }
}
