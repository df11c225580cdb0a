using AdvancedFlightComputer.Features.LandingSites;

namespace AdvancedFlightComputer.Tests.Sites;

/// <summary>Which site holds a point: the rule a fixed site's height and the LAND AT marks rest on.</summary>
public class SiteRulesTests
{
    private const double Radius = 1_000_000;
    // 1 m of arc on this body, in degrees.
    private const double M = 180 / (Math.PI * Radius);

    private static LandingSite Site(string id, double lonM, double usableM) =>
        new(id, id, "", "", "Homeworld", 0, lonM * M, false, double.NaN, usableM, "t");

    private static readonly LandingSite[] Sites = [Site("Wide", 0, 100), Site("Near", 30, 20), Site("Twin", 30, 20)];

    [Theory]
    [InlineData(25, "Near")]     // inside both: the nearer one, the earlier of two as near
    [InlineData(50.5, "Wide")]   // just outside the small ones' 20 m
    [InlineData(-100, "Wide")]   // on the wide one's edge
    [InlineData(-100.5, null)]   // just past it
    [InlineData(double.NaN, null)]
    public void ThePointIsHeldByTheNearestSiteWhoseRadiusReachesIt(double lonM, string? expected) =>
        Assert.Equal(expected, LandingSiteRules.Holding(Sites, 0, lonM * M, Radius)?.Id);

    [Fact]
    public void DistanceRunsAlongTheSphere()
    {
        Assert.Equal(Math.PI * Radius, LandingSiteRules.DistanceM(0, 0, 0, 180, Radius), 6);
        Assert.Equal(Math.PI / 2 * Radius, LandingSiteRules.DistanceM(0, 0, 90, 123, Radius), 6);
        Assert.Equal(0, LandingSiteRules.DistanceM(10, 20, 10, 380, Radius), 6);
    }
}
