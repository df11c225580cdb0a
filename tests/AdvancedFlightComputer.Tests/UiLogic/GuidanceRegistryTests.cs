using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Tests.UiLogic;

/// <summary>
/// The guidance-mode registry the console reads: what STOP ends, which mode follows which, and the
/// chain of steps the LAND page shows.
/// </summary>
[Collection(UiLogicStateCollection.Name)]
public class GuidanceRegistryTests
{
    [Theory]
    // 6-DoF outranks hover, a landing outranks the boostback under it.
    [InlineData("SixDof", true, true, false, false, false, false, false, false)]
    [InlineData("Landing", false, false, true, true, false, false, false, false)]
    [InlineData("LaunchArmed", false, false, false, false, true, false, false, false)]
    // Without guidance: RCS before the pass queue, the queue before stock auto.
    [InlineData("Rcs", false, false, false, false, false, true, true, true)]
    [InlineData("MultiPass", false, false, false, false, false, false, true, true)]
    [InlineData("StockAuto", false, false, false, false, false, false, false, true)]
    [InlineData("None", false, false, false, false, false, false, false, false)]
    public void StopEndsTheFirstLiveWorkInStopOrder(string expected, bool sixDof, bool hover, bool descent,
        bool boostback, bool launchArmed, bool rcs, bool passes, bool stockAuto)
    {
        GuidanceModes.ResetToBuiltIns();
        var activity = new CraftActivity
        {
            SixDofEngaged = sixDof, HoverLive = hover, DescentLive = descent, BoostbackLive = boostback,
            LaunchArmed = launchArmed, RcsFlying = rcs, MultiPassActive = passes, StockAutoOnNode = stockAuto,
        };

        Assert.Equal(Parse.As<StopTarget>(expected), StopResolver.Resolve(in activity));
    }

    [Fact]
    public void RegisteredModeJoinsStopAndIsReplacedByIdUntilReset()
    {
        GuidanceModes.ResetToBuiltIns();
        try
        {
            var flying = new CraftActivity { RegisteredModeLive = GuidanceModeId.OrbitalEntry };
            Assert.Equal(StopTarget.None, StopResolver.Resolve(in flying));

            GuidanceModes.Register(OrbitalEntryGuidance.Descriptor());
            Assert.Equal(StopTarget.Registered, StopResolver.Resolve(in flying));
            Assert.Equal(OrbitalEntryGuidance.StopLabel, StopResolver.Label(StopTarget.Registered, in flying));
            Assert.True(GuidanceModes.AnyLiveOn(ConsolePage.Land, in flying));

            // The same id again replaces the first registration.
            GuidanceModes.Register(GuidanceModes.Registered(GuidanceModeId.OrbitalEntry, ConsolePage.Land, "OTHER ENTRY", 35,
                ["ENTRY"], "OTHER ENTRY", "STOP OTHER ENTRY", "", ""));
            Assert.Equal("OTHER ENTRY", GuidanceModes.Of(GuidanceModeId.OrbitalEntry)!.MethodLabel);
            Assert.Single(GuidanceModes.ByStopOrder, d => d.Id == GuidanceModeId.OrbitalEntry);
            Assert.Equal("STOP OTHER ENTRY", StopResolver.Label(StopTarget.Registered, in flying));

            GuidanceModes.ResetToBuiltIns();
            Assert.Null(GuidanceModes.Of(GuidanceModeId.OrbitalEntry));
            Assert.Equal(StopTarget.None, StopResolver.Resolve(in flying));
        }
        finally
        {
            GuidanceModes.ResetToBuiltIns();
        }
    }

    [Theory]
    // After the deorbit: the entry with air, G-FOLD when it flies, hover otherwise.
    [InlineData("DeorbitLand", true, false, "EntryHere")]
    [InlineData("DeorbitLand", false, true, "GfoldHere")]
    [InlineData("DeorbitLand", false, false, "Hover")]
    [InlineData("Boostback", false, false, "")]
    // A Land mode the registry does not hold hands over to the touchdown.
    [InlineData("EntryHere", true, false, "SixDofHere")]
    public void ModeFollowsFromThePathFacts(string mode, bool hasAir, bool gfoldFlies, string next)
    {
        GuidanceModes.ResetToBuiltIns();
        var facts = new PathFacts(LandWay.FromOrbit, hasAir, GfoldFlies: gfoldFlies);

        Assert.Equal(Parse.Maybe<GuidanceModeId>(next), GuidanceModes.NextOf(Parse.As<GuidanceModeId>(mode), in facts));
    }

    [Fact]
    public void LandChainFollowsTheModesFromTheWay()
    {
        GuidanceModes.ResetToBuiltIns();
        try
        {
            static string[] Words(ChainStep[] steps) => steps.Select(s => s.Text).ToArray();

            // From orbit on an airless body with TOUCHDOWN chosen: the stock deorbit burn, the coast,
            // the braking burn, then hover.
            ChainStep[] airless = LandChain.For(LandWay.FromOrbit, LandSolver.Touchdown, CraftSituation.Orbit, hasAir: false);
            Assert.Equal(["DEORBIT BURN", "COAST", "BRAKING BURN", "HOVER"], Words(airless));
            Assert.True(airless[0].Stock);

            // With G-FOLD chosen the braking burn hands over to G-FOLD, which ends in hover.
            Assert.Equal(["DEORBIT BURN", "COAST", "BRAKING BURN", "G-FOLD", "HOVER"],
                Words(LandChain.For(LandWay.FromOrbit, LandSolver.Gfold, CraftSituation.Orbit, hasAir: false)));

            // Falling below the braking start no deorbit step is left.
            Assert.Equal(["HOVER"], Words(LandChain.For(LandWay.FromOrbit, LandSolver.Touchdown, CraftSituation.FallingNoAir,
                hasAir: false, belowBrakingStart: true)));

            Assert.False(LandChain.Shows(LandChain.For(LandWay.Hover, LandSolver.Touchdown, CraftSituation.FallingNoAir, hasAir: false)));

            // The registered orbital entry with the bellyflop on, then the touchdown; without a way
            // to land it ends in parachutes.
            GuidanceModes.Register(OrbitalEntryGuidance.Descriptor());
            Assert.Equal(["ORBITAL ENTRY", "BELLYFLOP", "TOUCHDOWN"],
                Words(LandChain.For(LandWay.Entry, LandSolver.Entry, CraftSituation.Orbit, hasAir: true, flip: true)));
            Assert.Equal(["ORBITAL ENTRY", "PARACHUTES"],
                Words(LandChain.For(LandWay.Entry, LandSolver.Entry, CraftSituation.Orbit, hasAir: true, canLand: false, chutes: true)));
        }
        finally
        {
            GuidanceModes.ResetToBuiltIns();
        }
    }
}
