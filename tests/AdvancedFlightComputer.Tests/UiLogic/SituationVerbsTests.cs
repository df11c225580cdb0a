using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Tests.UiLogic;

/// <summary>Which guidance verb the console offers for the craft's situation, and where a refusal points.</summary>
public class SituationVerbsTests
{
    private static CommitGates Gates(CraftSituation where, bool hasAir = false, bool belowBrakingStart = false,
        bool noStageHome = false, bool deorbitOnly = false, bool gfoldChosen = false, string hoverProblem = "",
        string noSite = "", string farSite = "") =>
        new(false, false, "", "", false, false, gfoldChosen, where, hasAir, belowBrakingStart, false,
            hoverProblem, noSite, farSite, "", null, null, false, noStageHome, deorbitOnly);

    [Theory]
    // A grounded craft is sent to launch first.
    [InlineData("DeorbitLand", "Ground", false, false, false, false, false, SituationVerbs.OnGround, "Launch", "", "")]
    // A deorbit-only plan is checked before the ground: it needs a parking orbit.
    [InlineData("DeorbitLand", "FallingNoAir", false, false, false, true, false, "NEEDS PARKING ORBIT", "Orbit", "", "")]
    [InlineData("DeorbitLand", "Orbit", false, false, false, true, false, "", "", "", "")]
    // Falling below the braking start, the deorbit hands over to landing from here.
    [InlineData("DeorbitLand", "FallingAir", true, true, false, false, false, SituationVerbs.BelowBrakingStart, "Land", "FromHere", "")]
    // G-FOLD chosen under air blocks the deorbit and points to TOUCHDOWN.
    [InlineData("DeorbitLand", "Orbit", true, false, false, false, true, SituationVerbs.GfoldNeedsNoAir, "", "", "Touchdown")]
    // From orbit, a landing from here first needs the deorbit.
    [InlineData("GfoldHere", "Orbit", false, false, false, false, false, SituationVerbs.DeorbitFirst, "Land", "FromOrbit", "")]
    [InlineData("GfoldHere", "FallingAir", true, false, false, false, false, SituationVerbs.GfoldNeedsNoAir, "", "", "Touchdown")]
    [InlineData("EntryHere", "FallingNoAir", false, false, false, false, false, SituationVerbs.EntryNeedsAir, "", "", "Touchdown")]
    [InlineData("SixDofHere", "Escaping", false, false, false, false, false, SituationVerbs.NoImpact, "", "", "")]
    // Boostback on the pad waits for separation, unless no stage can fly home.
    [InlineData("Boostback", "Ground", false, false, false, false, false, SituationVerbs.AfterSeparation, "Launch", "", "")]
    [InlineData("Boostback", "Ground", false, false, true, false, false, SituationVerbs.NoStageHome, "", "", "")]
    [InlineData("Boostback", "CoastingUp", false, false, false, false, false, SituationVerbs.BoostbackNoAir, "Land", "FromOrbit", "")]
    // Orbital entry flies from orbit as long as the body has air.
    [InlineData("OrbitalEntry", "Orbit", true, false, false, false, false, "", "", "", "")]
    [InlineData("OrbitalEntry", "FallingNoAir", false, false, false, false, false, SituationVerbs.OrbitalEntryNeedsAir, "", "", "")]
    [InlineData("AscentUpfg", "FallingAir", true, false, false, false, false, SituationVerbs.FallingLand, "Land", "", "")]
    [InlineData("AscentUpfg", "CoastingUp", true, false, false, false, false, SituationVerbs.InOrbitShape, "Orbit", "", "")]
    public void VerbFitsTheSituation(string mode, string where, bool hasAir, bool belowBrakingStart,
        bool noStageHome, bool deorbitOnly, bool gfoldChosen, string reason, string page, string way, string solver)
    {
        VerbFit fit = SituationVerbs.For(Parse.As<GuidanceModeId>(mode),
            Gates(Parse.As<CraftSituation>(where), hasAir, belowBrakingStart, noStageHome, deorbitOnly, gfoldChosen));

        Assert.Equal(reason, fit.Text);
        Assert.Equal(reason.Length == 0, fit.Fits);
        Assert.Equal(Parse.Maybe<ConsolePage>(page), fit.NextPage);
        Assert.Equal(Parse.Maybe<LandWay>(way), fit.NextWay);
        Assert.Equal(Parse.Maybe<LandSolver>(solver), fit.NextSolver);
    }

    [Fact]
    public void SituationRefusalOutranksTheSiteNotesAndSiteNotesBlockOnlyTheirModes()
    {
        const string noSite = "PICK A SITE.";
        const string farSite = "SITE OUT OF REACH.";

        // On the ground LAUNCH FIRST. wins over a missing site.
        Assert.Equal(SituationVerbs.OnGround, SituationVerbs.For(GuidanceModeId.SixDofHere, Gates(CraftSituation.Ground, noSite: noSite)).Text);

        // Falling: the missing site blocks a mode that flies to a site, and asks to pick one; hover never needs one.
        VerbFit missing = SituationVerbs.For(GuidanceModeId.DeorbitLand, Gates(CraftSituation.FallingNoAir, noSite: noSite));
        Assert.Equal(noSite, missing.Text);
        Assert.True(missing.NextPicksSite);
        Assert.True(SituationVerbs.For(GuidanceModeId.Hover, Gates(CraftSituation.FallingNoAir, noSite: noSite)).Fits);

        // A far site blocks only the two landings from here.
        Assert.Equal(farSite, SituationVerbs.For(GuidanceModeId.GfoldHere, Gates(CraftSituation.FallingNoAir, farSite: farSite)).Text);
        Assert.True(SituationVerbs.For(GuidanceModeId.DeorbitLand, Gates(CraftSituation.FallingNoAir, farSite: farSite)).Fits);

        // A hover problem on the ground reads as the grounded line; in flight it points to another way.
        Assert.Equal(SituationVerbs.OnGround,
            SituationVerbs.For(GuidanceModeId.Hover, Gates(CraftSituation.Ground, hoverProblem: "NO HOVER (THRUST)")).Text);
        VerbFit hover = SituationVerbs.For(GuidanceModeId.Hover, Gates(CraftSituation.FallingNoAir, hoverProblem: "NO HOVER (THRUST)"));
        Assert.Equal(PageText.HoverProblemLine("NO HOVER (THRUST)"), hover.Text);
        Assert.Equal(LandWay.FromHere, hover.NextWay);
    }

    [Theory]
    [InlineData("FromOrbit", "Ground", false, false, SituationVerbs.OnGround)]
    [InlineData("FromOrbit", "FallingNoAir", false, true, SituationVerbs.BelowBrakingStart)]
    [InlineData("Entry", "Orbit", true, false, "")]
    // Entry without air reads as the boostback's refusal for that situation.
    [InlineData("Entry", "CoastingUp", false, false, SituationVerbs.BoostbackNoAir)]
    [InlineData("FromHere", "Orbit", false, false, SituationVerbs.DeorbitFirst)]
    public void LandWayLineComesFromTheModeItStandsFor(string way, string where, bool hasAir, bool belowBrakingStart, string line)
    {
        Assert.Equal(line, SituationVerbs.WayNow(Parse.As<LandWay>(way), Parse.As<CraftSituation>(where), hasAir, belowBrakingStart));
    }
}
