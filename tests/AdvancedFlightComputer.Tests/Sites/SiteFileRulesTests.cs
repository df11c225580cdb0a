/*
 * Feeds small line lists to the site, custom-target and catch-point parsers and checks what each
 * keeps and the notes it writes. A table that lacks a required key or holds a value out of range
 * is dropped with one note that names every reason. A bad optional group is dropped on its own
 * while its catch is kept. Notes begin with the label passed to the parser and the line of the
 * table's header, so each helper passes a one-letter label and tests can match the text exactly.
 */
using AdvancedFlightComputer.Features.LandingSites;

namespace AdvancedFlightComputer.Tests.Sites;

/// <summary>The rules the site and catch point files rest on: what a site or catch needs, and what leaves it out.</summary>
public class SiteFileRulesTests
{
    /// <summary>
    /// Parse fills the given lists rather than returning them; "f" is the label that begins every
    /// note, as in "f:1: ".
    /// </summary>
    private static (List<LandingSite> Sites, List<string> Notes) Sites(params string[] lines)
    {
        var sites = new List<LandingSite>();
        var notes = new List<string>();
        LandingSiteFile.Parse(lines, "f", sites, notes);
        return (sites, notes);
    }

    private static string[] Site(string id = "id = \"A\"", string lat = "latitude = 10", string lon = "longitude = 20", params string[] extra) =>
        ["[[site]]", id, "name = \"A\"", "body = \"Homeworld\"", lat, lon, .. extra];

    [Theory]
    [InlineData("", "latitude = 10", "longitude = 20", "", "no id")]
    [InlineData("id = \"A\"", "latitude = 90.5", "longitude = 20", "", "a latitude outside -90 to 90")]
    [InlineData("id = \"A\"", "latitude = 10", "longitude = -361", "", "a longitude outside -360 to 360")]
    [InlineData("id = \"A\"", "latitude = \"10\"", "longitude = 20", "", "latitude '10', which is not a number")]
    [InlineData("id = \"A\"", "", "longitude = 20", "", "no latitude")]
    [InlineData("id = \"A\"", "latitude = 10", "longitude = 1e400", "", "longitude '1e400', which is not a number")]
    [InlineData("id = \"A\"", "latitude = 10", "longitude = 20", "height = \"sea\"", "height 'sea', which is neither 'terrain' nor 'fixed'")]
    [InlineData("id = \"A\"", "latitude = 10", "longitude = 20", "height = \"fixed\"", "height 'fixed' with no heightAboveMeanRadius")]
    [InlineData("id = \"A\"", "latitude = 10", "longitude = 20", "usableRadius = 0", "a usableRadius that is not above zero and at most 500 m")]
    [InlineData("id = \"A\"", "latitude = 10", "longitude = 20", "usableRadius = 500.5", "a usableRadius that is not above zero and at most 500 m")]
    public void ASiteWithABadIdPlaceOrHeightIsLeftOutWithItsReason(string id, string lat, string lon, string extra, string reason)
    {
        // Each case breaks exactly one thing, so one note and no site are expected.
        var (sites, notes) = Sites(Site(id, lat, lon, extra));
        Assert.Empty(sites);
        var note = Assert.Single(notes);
        Assert.StartsWith("f:1: ", note);
        // Only the ending is fixed, because the start names the site differently when it has no
        // id.
        Assert.EndsWith("is left out because it has " + reason + ".", note);
    }

    [Fact]
    public void EveryReasonASiteIsLeftOutIsNamedInOneNote()
    {
        // A header and one out-of-range latitude: four keys are missing and one value is outside
        // its range.
        var (sites, notes) = Sites("[[site]]", "latitude = -91");
        Assert.Empty(sites);
        // All five reasons share one note, joined by commas, with the missing keys first and the
        // range fault last.
        Assert.Equal(["f:1: a site is left out because it has no id, no name, no body, no longitude, a latitude outside -90 to 90."], notes);
    }

    [Theory]
    [InlineData("latitude = 90", "longitude = 360", 90, 0)]
    [InlineData("latitude = -90", "longitude = 180", -90, -180)]
    [InlineData("latitude = 1_0.5", "longitude = -190", 10.5, 170)]
    public void PlacesOnTheLimitsAreKeptAndTheLongitudeWrapped(string lat, string lon, double latDeg, double lonDeg)
    {
        // usableRadius = 500 sits exactly on its upper limit, which the earlier theory shows 500.5
        // breaks.
        var (sites, notes) = Sites(Site(lat: lat, lon: lon, extra: "usableRadius = 500"));
        var site = Assert.Single(sites);
        Assert.Empty(notes);
        Assert.Equal(latDeg, site.LatDeg);
        // Longitudes are wrapped into -180 up to but not including 180: 360 becomes 0, 180 becomes
        // -180 and -190 becomes 170. The first case also reads "1_0.5" as 10.5, with the
        // underscore taken as a digit separator.
        Assert.Equal(lonDeg, site.LonDeg, 9);
        Assert.Equal(500, site.UsableRadiusM);
    }

    [Fact]
    public void KeptSitesNoteUnreadKeysATerrainHeightAndRepeatedKeys()
    {
        var (sites, notes) = Sites(Site(extra: ["heightAboveMeanRadius = 5", "colour = \"red\"", "latitude = 11"]));
        var site = Assert.Single(sites);
        Assert.Equal(11, site.LatDeg);
        // Without a height key the site is a terrain one: it is not Fixed and its HeightM is NaN,
        // and the given heightAboveMeanRadius is noted but not used.
        Assert.False(site.Fixed);
        Assert.True(double.IsNaN(site.HeightM));
        // The note for the repeated key comes first, written as that line is read, ahead of the
        // site's own notes at its header line.
        Assert.Equal(
        [
            "f:9: 'latitude' is given twice in one site, the last value counts.",
            "f:1: site 'A' has keys that AFC does not read: colour.",
            "f:1: site 'A' has height 'terrain', so its heightAboveMeanRadius is not used.",
        ], notes);
    }

    [Fact]
    public void KeysOutsideASiteOrUnderAnotherTableAreIgnored()
    {
        var (sites, notes) = Sites(["id = \"X\"", "[other]", "id = \"Y\"", .. Site(id: "id = \"B # not a comment\" # a comment")]);
        Assert.Equal("B # not a comment", Assert.Single(sites).Id);
        Assert.Equal(
        [
            "f:1: a key outside any [[site]] table is ignored.",
            "f:2: the table '[other]' is not [[site]], so its keys are ignored.",
        ], notes);
    }

    [Fact]
    public void ANewTargetsIdIsFreeOfEveryIdTaken()
    {
        // Each new target is added to taken before the next Make, so every id is checked against
        // all ids made so far.
        var taken = new List<LandingSite>();
        foreach (string name in new[] { "Pad #2", "Pad  2", "Pad #2", " ", "" })
            taken.Add(CustomTargetFile.Make(name, "", "Homeworld", 0, 0, taken, "x"));
        // "Pad #2" and "Pad  2" both become Pad__2, with each space and # turned into an
        // underscore, so later clashes take .2 and .3. Names that are blank or empty fall back to
        // Target_1, Target_2.
        Assert.Equal(["AFC.Custom.Pad__2", "AFC.Custom.Pad__2.2", "AFC.Custom.Pad__2.3", "AFC.Custom.Target_1", "AFC.Custom.Target_2"],
            taken.Select(s => s.Id));
        // Only the id is reworked; the name keeps its two spaces.
        Assert.Equal("Pad  2", taken[1].Name);
    }

    [Fact]
    public void TheCustomTargetsFileWritesHeightAndRadiusOnlyWhereTheyDifferAndReadsBackAsCustom()
    {
        // A terrain site with the radius Make gives it, so none of its lines should carry height,
        // radius or system.
        var plain = CustomTargetFile.Make("Plain \"one\"", "", "Homeworld", 1.25, 2.5, [], "s");
        var fixedSite = plain with { Id = "AFC.Custom.Fixed", Fixed = true, HeightM = -3.5, UsableRadiusM = 50, Group = "Mine", System = "Home" };
        // The lines that Write returns are both inspected as text and read back below.
        var lines = CustomTargetFile.Write([plain, fixedSite]);

        Assert.DoesNotContain(lines.Take(10), l => l.StartsWith("height") || l.StartsWith("usableRadius") || l.StartsWith("system"));
        // Quotes inside the name are written escaped with a backslash.
        Assert.Contains("name = \"Plain \\\"one\\\"\"", lines);
        // The fixed site writes its height mode, its height and its radius, and these end the
        // file.
        Assert.Equal(["height = \"fixed\"", "heightAboveMeanRadius = -3.5", "usableRadius = 50"], lines.TakeLast(3));
        var notes = new List<string>();
        var read = CustomTargetFile.Read(lines, "s", notes);
        Assert.Empty(notes);
        // Records compare by value, so the round trip must keep every field, coordinates and
        // System included. The one exception is Group: the "Mine" written comes back as "Custom".
        Assert.Equal([plain, fixedSite with { Group = "Custom" }], read);
    }

    /// <summary>
    /// Like Sites, but the catch-point parser fills three lists, for catch points, fittings and
    /// keep-out boxes, and its notes begin with "c".
    /// </summary>
    private static (List<CatchPointSpec> Catches, List<CatchFittingSpec> Fittings, List<KeepOutSpec> Boxes, List<string> Notes) Catches(params string[] lines)
    {
        var catches = new List<CatchPointSpec>();
        var fittings = new List<CatchFittingSpec>();
        var boxes = new List<KeepOutSpec>();
        var notes = new List<string>();
        CatchPointFile.Parse(lines, "c", catches, fittings, boxes, notes);
        return (catches, fittings, boxes, notes);
    }

    /// <summary>
    /// The keys a catch needs: a part and all three point coordinates.
    /// </summary>
    private static readonly string[] Point = ["part = \"P\"", "pointX = 0", "pointY = 0", "pointZ = 40"];

    [Theory]
    [InlineData("[[catch]]|pointX = 0|pointY = 0|pointZ = 1", "no part")]
    [InlineData("[[catch]]|part = \"P\"|pointX = 0|pointZ = 1", "no pointY")]
    [InlineData("[[catch]]|part = \"P\"|pointX = 0|pointY = \"0\"|pointZ = 1", "pointY '0', which is not a number")]
    [InlineData("[[catch]]|part = \"P\"|pointX = 0|pointY = 0|pointZ = 1|heightMin = 5", "only one of heightMin and heightMax")]
    [InlineData("[[catch]]|part = \"P\"|pointX = 0|pointY = 0|pointZ = 1|heightMin = 5|heightMax = 2", "a heightMin above its heightMax")]
    [InlineData("[[catch]]|part = \"P\"|pointX = 0|pointY = 0|pointZ = 1|upX = 0", "an up direction of zero length")]
    [InlineData("[[catch]]|part = \"P\"|pointX = 0|pointY = 0|pointZ = 1|lineY = 0", "a line of zero length")]
    [InlineData("[[fitting]]|part = \"P\"|pointX = 0|pointY = 0", "no pointZ")]
    [InlineData("[[keepOut]]|part = \"P\"|centerX = 0|centerY = 0|centerZ = 0|halfAlongM = 1|halfAcrossM = 1|halfUpM = 0", "a half size that is not above 0")]
    [InlineData("[[keepOut]]|part = \"P\"|centerX = 0|centerY = 0|centerZ = 0|halfAlongM = 1|halfAcrossM = 1|halfUpM = 1|alongX = 1", "an along axis of zero length or too near its up")]
    [InlineData("[[keepOut]]|part = \"P\"|centerX = 0|centerY = 0|centerZ = 0|halfAlongM = 1|halfAcrossM = 1|halfUpM = 1|marginM = -1", "a negative marginM")]
    public void ACatchFittingOrBoxMissingWhatItNeedsIsLeftOutWithItsReason(string table, string reason)
    {
        // Each case is written as one string, with '|' splitting it into lines.
        var (catches, fittings, boxes, notes) = Catches(table.Split('|'));
        Assert.Empty(catches);
        Assert.Empty(fittings);
        Assert.Empty(boxes);
        // Whichever of the three table kinds is broken, nothing of any kind is kept and a single
        // note is left.
        Assert.EndsWith("is left out because it has " + reason + ".", Assert.Single(notes));
    }

    [Theory]
    [InlineData("funnelRadiusM = 2|funnelSlope = 0.1", "funnel", "only some of funnelRadiusM")]
    [InlineData("openX = 1|openY = 0.1", "open side", "an open side too near its up")]
    [InlineData("waveOffM = 50", "overfly and wave-off", "no open side")]
    [InlineData("uprightTiltDeg = 45", "upright window", "an uprightTiltDeg not from 0 to under 45")]
    [InlineData("approachEndSpeedMs = 0.4", "speed envelope", "a negative approachDecelMs2 or an approachEndSpeedMs under 0.5")]
    [InlineData("captureAlongM = 1|captureAcrossM = 1|captureBandBottomM = 5|captureBandTopM = 5", "capture box", "a band whose top is not above its bottom")]
    public void ABadOptionalGroupIsLeftOutButTheCatchKept(string keys, string group, string reason)
    {
        // A catch that is valid on its own, followed by one broken optional group.
        var (catches, _, _, notes) = Catches(["[[catch]]", .. Point, .. keys.Split('|')]);
        var spec = Assert.Single(catches);
        Assert.Null(spec.Funnel);
        Assert.Null(spec.Capture);
        Assert.False(spec.HasOpen);
        Assert.True(double.IsNaN(spec.UprightTiltDeg));
        // Every optional group is back at its default: no funnel, no capture box, no open side, a
        // NaN tilt and an end speed of 1.0. This holds even where only one group was given.
        Assert.Equal(1.0, spec.ApproachEndSpeedMs);
        var note = Assert.Single(notes);
        // The note says the catch keeps its other keys and names the group that was dropped, along
        // with its reason.
        Assert.Contains("keeps its other keys, but its " + group, note);
        Assert.Contains(reason, note);
    }

    [Fact]
    public void GoodGroupsAreTakenWithTheOpenSideAndBoxAxisSquaredToTheUp()
    {
        // The catch has upX = 2, an open side of (1, 1) and every funnel key. The box gives an
        // along axis of (1, 1) and no marginM.
        var (catches, _, boxes, notes) = Catches(
        [
            "[[catch]]", .. Point, "upX = 2", "openX = 1", "openY = 1", "overflyM = 30",
            "funnelRadiusM = 2", "funnelSlope = 0.1", "funnelTopM = 30", "funnelRadiusTopM = 10", "funnelNeckM = 5",
            "uprightTiltDeg = 10", "approachEndSpeedMs = 0.5", "extra = 1",
            "[[keepOut]]", "part = \"P\"", "centerX = 0", "centerY = 0", "centerZ = 0", "halfAlongM = 1", "halfAcrossM = 1", "halfUpM = 1",
            "alongX = 1", "alongY = 1",
        ]);
        var spec = Assert.Single(catches);
        // The up is brought to unit length. The open side loses its part along the up and is
        // brought to unit length, so (1, 1) becomes (0, 1).
        Assert.Equal((1.0, 0.0, 1.0), (spec.UpX, spec.OpenX, spec.OpenY));
        Assert.Equal(30, spec.OverflyM);
        Assert.Equal(5, spec.Funnel.NeckM);
        Assert.Equal(10, spec.UprightTiltDeg);
        Assert.Equal(0.5, spec.ApproachEndSpeedMs);
        var box = Assert.Single(boxes);
        // The box's along axis (1, 1, 0) likewise comes back as the unit (0, 1, 0).
        Assert.Equal((0.0, 1.0, 0.0), (box.AlongX, box.AlongY, box.AlongZ));
        Assert.Equal(CatchPointFile.DefaultKeepOutMarginM, box.MarginM);
        // The unknown key extra is reported at the catch's header line, while the good groups add
        // no notes.
        Assert.Equal(["c:1: the catch point of 'P' has keys that AFC does not read: extra."], notes);
    }
}
