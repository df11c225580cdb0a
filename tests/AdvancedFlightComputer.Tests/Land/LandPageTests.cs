/*
 * Exercises the LAND page and its GuidanceWindow helpers on a scripted GameHost, with ImGuiHost
 * recording what is drawn and replaying presses. Each test places the craft in orbit, falling
 * through air, over an airless body, on the pad or hovering. It then queues presses with
 * ImGuiHost.Press, draws one frame through DrawLand, and reads the recorded lines, the returned
 * CommitSpec or GuidanceWindow's state. A press is queued before the draw it acts in, so a control
 * hidden in a fold takes one draw to open the fold and a second to reach the control. The tests
 * that commit a hover release it at their end.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Console;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>The LAND page through its own code, as the console draws it: LandPage.Draw with the console's frame.</summary>
[Collection(GameHostCollection.Name)]
public class LandPageTests
{
    // One console frame of the LAND page on the way given, for the craft given (the host's by default).
    private static CommitSpec DrawLand(GameHost host, LandWay way, Vehicle? craft = null, bool flying = false)
    {
        // The host's own vehicle is drawn unless a test passes another craft, as the airless-body
        // test does with its lander.
        craft ??= host.Vehicle;
        // The way lives on AfcConsole, so it is set before the frame is read and the page drawn.
        AfcConsole.LandWay = way;
        var frame = new ConsoleFrame { Subject = craft, GuidanceOn = true };
        // The console frame is begun before ReadMode and ReadSituation read the craft, the order
        // the console draws in.
        GuidanceWindow.BeginConsoleFrame(craft);
        frame.Mode = GuidanceWindow.ReadMode(craft);
        frame.ReadSituation();
        // Starts the recorded frame that Draw writes into and that the queued presses act on.
        ImGuiHost.NewFrame();
        return LandPage.Draw(new PageContext(frame, 200f, false, flying));
    }

    // The frame's drawn text as one string: wrapped sentences read whole again.
    private static string Drawn() => string.Join(" ", ImGuiHost.Lines.Select(l => l.Trim())).Replace('\n', ' ');

    [Fact]
    public void InOrbit_ThePageDrawsTheSiteRowsAndTheMethodRows()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var spec = DrawLand(host, LandWay.FromOrbit);

        // Lines are trimmed so that indentation does not stop whole-line matches.
        var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.Contains(PageText.SiteNonePicked("HOMEWORLD"), lines);
        Assert.Contains("[button] " + PageText.PickSite, lines);
        Assert.Contains("LATITUDE", lines);
        foreach (string head in LandSolvers.TableHeads) Assert.Contains(head, lines);
        Assert.Contains(LandSolvers.How(LandSolver.Touchdown), lines);
        Assert.DoesNotContain(LandSolvers.How(LandSolver.Gfold), lines); // the world has air: no G-FOLD row
        Assert.Contains("DEORBIT BURN (STOCK) > RETRO BURN > TOUCHDOWN", lines);
        // From orbit the commit verb names both parts of the flight.
        Assert.Equal("DEORBIT + LAND", spec.Verb);
    }

    [Fact]
    public void Entry_ThePageSetsTheEntrysHandOversAndInItsFoldTheBellyflopsLimits()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var state = VehicleAutopilotState.For(host.Vehicle);

        // A press of the form name=value sets that field when the next draw reaches it.
        ImGuiHost.Press("OrbitalEntryBellyflopArmMach=5");
        DrawLand(host, LandWay.Entry);
        Assert.Equal(5, state.OrbitalEntryBellyflopArmMach);
        // The bank limit sits inside the entry-aim fold, so the fold is pressed open and drawn
        // before the bank press, which a further draw then applies.
        ImGuiHost.Press("AfcFoldAfcLandFold" + FoldNames.EntryAim);
        DrawLand(host, LandWay.Entry);
        ImGuiHost.Press("OrbitalEntryBellyflopBankMaxDeg=6");
        DrawLand(host, LandWay.Entry);
        Assert.Equal(6, state.OrbitalEntryBellyflopBankMaxDeg);
    }

    [Theory]
    [InlineData(false)] // no site picked: the press flies to the stored default
    [InlineData(true)]  // a site a quarter of the way round the equator: the closest pass is a quarter period ahead
    public void Deorbit_ReadyLineTellsThePassTheBurnIsTimedFor(bool site)
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        if (site) (state.SiteLatDeg, state.SiteLonDeg) = (0, 90);

        var spec = DrawLand(host, LandWay.FromOrbit);

        // With no site the ready line answers with the stored default site the press would fly to.
        string expected = site
            ? PageText.PassClosest(0, host.Vehicle.Orbit.Period / 4)
            : PageText.NoSiteAnswer("FLIES", state.SiteLatDeg, state.SiteLonDeg);
        Assert.Equal(expected, spec.Status);
    }

    [Fact]
    public void AMethodRowClick_PicksTheMethodLandNowFlies()
    {
        using var host = new GameHost();
        // A long fall through the air, engines off: the glide applies, so RETRO BURN leads the table.
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 50_000, 0, 0), new double3(-100, 500, 0));
        DrawLand(host, LandWay.Boostback);
        var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.Contains(LandSolvers.How(LandSolver.Entry), lines);
        Assert.DoesNotContain(LandSolvers.How(LandSolver.Gfold), lines); // air: no G-FOLD row
        Assert.Contains(LandSolvers.EntryFirst, Drawn()); // TOUCHDOWN is held: RETRO BURN flies first
        // Until a row is clicked the route stays TOUCHDOWN, even though the table shows RETRO BURN
        // first.
        Assert.Equal(LandSolver.Touchdown, GuidanceWindow.LandSolverRoute);

        // Clicking the row's text selects that method, and the following draw applies the press.
        ImGuiHost.Press(LandSolvers.How(LandSolver.Entry));
        DrawLand(host, LandWay.Boostback);

        Assert.Equal(LandSolver.Entry, GuidanceWindow.LandSolverRoute);
        Assert.Equal(GuidanceModeId.Glide,
            ConsolePages.ModeIdFor(ConsolePage.Land, LandWay.FromHere, GuidanceWindow.LandSolverRoute, AscentChoice.CatsUpfg));
    }

    [Fact]
    public void OnAnAirlessBody_TheGfoldRowClick_PicksGfoldForLandNow()
    {
        using var host = new GameHost();
        // The mass is 1.62·r²/G with r = 200 km, so GM/r² at the surface comes out at 1.62 m/s².
        var moon = new Celestial("Airless", 1.62 * 200_000.0 * 200_000.0 / Celestial.G, 200_000, 0);
        // Both the body and the lander are added to the current system so that the page and the
        // flight code can find them.
        Universe.CurrentSystem!.All.Add(moon);
        var lander = new Vehicle("LANDER", moon, new PartTree(new Part("probe", 300)));
        Universe.CurrentSystem.All.Add(lander);
        // 202 500 m from the centre is 2.5 km above the 200 km surface, at rest.
        lander.PlaceInFlight(Universe.GetElapsedTime(), new double3(202_500, 0, 0), double3.Zero);
        // The host supplies only the frame; the page is drawn for the lander.
        DrawLand(host, LandWay.FromHere, lander);
        Assert.Contains(LandSolvers.How(LandSolver.Gfold), ImGuiHost.Lines.Select(l => l.Trim()));
        Assert.Equal(LandSolver.Touchdown, GuidanceWindow.LandSolverRoute);

        ImGuiHost.Press(LandSolvers.How(LandSolver.Gfold));
        DrawLand(host, LandWay.FromHere, lander);

        Assert.Equal(LandSolver.Gfold, GuidanceWindow.LandSolverRoute);
        Assert.Equal(GuidanceModeId.GfoldHere,
            ConsolePages.ModeIdFor(ConsolePage.Land, LandWay.FromHere, GuidanceWindow.LandSolverRoute, AscentChoice.CatsUpfg));
    }

    [Theory]
    [InlineData("Boostback", true)]  // in orbit: deorbit first
    [InlineData("Hover", true)]
    [InlineData("FromOrbit", false)]
    [InlineData("Entry", false)]
    public void InOrbit_AWayTheCraftCannotFly_DimsTheCommit(string wayName, bool cannotFly)
    {
        // Inline data carries the way by name and the test parses it into the enum.
        var way = Enum.Parse<LandWay>(wayName);
        using var host = new GameHost();
        host.Orbit(200_000);

        var spec = DrawLand(host, way);

        Assert.Equal(cannotFly, spec.MarkDim);
    }

    [Theory]
    [InlineData(1, true)]   // the craft's one control part stays: no stage can fly home
    [InlineData(2, false)]  // a second control part rides the separating stage
    public void OnTheGround_BoostbackCannotFly_WithoutAStageThatFliesHome(int controls, bool cannotFly)
    {
        using var host = new GameHost();
        if (controls > 1) host.Booster.Parent.Add(new Control());
        // The test begins a console frame before it reads NoStageHome and the commit hint.
        GuidanceWindow.BeginConsoleFrame(host.Vehicle);
        // A hand-built pad situation with air, passed straight to LandWayCannotFly without drawing
        // the page.
        var onPad = new SituationFacts(CraftSituation.Ground, host.Body.Id, HasAir: true);

        Assert.Equal(cannotFly, GuidanceWindow.NoStageHome);
        Assert.Equal(cannotFly, GuidanceWindow.LandWayCannotFly(host.Vehicle, LandWay.Boostback, onPad));
        // Deorbit-and-land is not dimmed on the pad in either case.
        Assert.False(GuidanceWindow.LandWayCannotFly(host.Vehicle, LandWay.FromOrbit, onPad));
        Assert.Equal(cannotFly ? PageText.BoostbackNoStage : PageText.BoostbackNotYet, GuidanceWindow.BoostbackCommitHintText());
    }

    [Fact]
    public void TheLandPageFollowsTheLandingTheCraftFlies()
    {
        using var host = new GameHost();
        // 100 m above the surface at rest, the upper part made active so that the hover commit has
        // a lit engine.
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 100, 0, 0), double3.Zero);
        host.Upper.SetIsActive(host.Vehicle, true);
        GuidanceWindow.BeginConsoleFrame(host.Vehicle);
        // Before any commit there is no followed way to consume.
        Assert.Null(GuidanceWindow.ConsumeFollowedLandWay());

        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.Hover, StopTarget.None, false, false), GuidanceWindow.RefusedLine);

        Assert.Equal(LandWay.Hover, GuidanceWindow.ConsumeFollowedLandWay());
        Assert.Null(GuidanceWindow.ConsumeFollowedLandWay()); // once per change
        // Releases the hover so the craft is not left under live guidance.
        GuidanceWindow.ReleaseGuidance(host.Vehicle);
    }

    [Theory]
    [InlineData(-120, true)]  // retrograde: the path after it meets the ground
    [InlineData(30, false)]   // prograde: it raises the orbit
    public void DeletingTheDeorbitBurn_SaysItStopsTheLanding(double dvMs, bool deorbit)
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        host.Upper.SetIsActive(host.Vehicle, true);
        // The burn is placed 60 s ahead on the patch found at that time, with all of its delta-v
        // in the first component; its sign decides between the two cases.
        var time = Universe.GetElapsedTime() + 60;
        var patch = host.Vehicle.FlightPlan.TryFindPatch(time)!;
        var burn = Burn.Create(patch.Orbit.GetPointAt(time), time.Seconds(), new double3(dvMs, 0, 0), patch, host.Vehicle);

        // DescentLive marks a landing as in flight, which is what makes the delete's consequence
        // text apply.
        var (_, _, consequence) = PageKit.DeleteOf(host.Vehicle, burn, new CraftActivity { DescentLive = true });

        Assert.Equal(deorbit, GuidanceWindow.IsDeorbitBurn(burn));
        Assert.Equal(deorbit ? "DELETE BURN also stops the landing." : "", consequence);
    }

    [Fact]
    public void Flying_TheLiveRowsNudgeTheHover_AndThePlanFoldOpensTheForm()
    {
        using var host = new GameHost();
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 100, 0, 0), double3.Zero);
        host.Upper.SetIsActive(host.Vehicle, true);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.Hover, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        // A 2 m nudge step, so one UP press is expected to raise the hover aim by exactly 2 m.
        VehicleAutopilotState.For(host.Vehicle).TermNudgeStep = 2;
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        double3 aim = flight.HoverAim;

        // UP is queued before the flying draw that shows the live rows and applies the press.
        ImGuiHost.Press("UP");
        DrawLand(host, LandWay.Hover, flying: true);
        var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.Contains(PageText.HeightAboveGround, lines);
        Assert.Contains(PageText.NumpadHint, Drawn());
        // Worked: an aim at height z becomes z + 2 after one press with the 2 m step.
        Assert.Equal(aim.Z + 2, flight.HoverAim.Z, 9);
        Assert.DoesNotContain(LandSolvers.TableHeads[0], lines); // the form is folded

        // Opening the plan fold brings the planning form, which is folded while flying, back into
        // the frame.
        ImGuiHost.Press("AfcFold" + FlightView.PlanFoldId);
        DrawLand(host, LandWay.Hover, flying: true);
        lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.Contains(LandWays.Label(LandWay.FromOrbit), lines); // the way row, in the plan form
        Assert.Contains(FoldNames.HoverLimits, lines);            // and the hover's own settings
        GuidanceWindow.ReleaseGuidance(host.Vehicle);
    }

    [Theory]
    [InlineData(true, 2)]   // NUMPAD NUDGES THE HOVER on: 8 moves the aim one step north
    [InlineData(false, 0)]  // off: the key is the game's alone
    public void TheNumpadNudgesTheHover_WithItsPreferenceOn(bool numpad, double northM)
    {
        using var host = new GameHost();
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 100, 0, 0), double3.Zero);
        host.Upper.SetIsActive(host.Vehicle, true);
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.Hover, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        VehicleAutopilotState.For(host.Vehicle).TermNudgeStep = 2;
        // The preference is set before the frame, and PollHoverNumpad reads it when the key is
        // polled.
        UiConfig.Set(UiConfig.KeyHoverNumpad, numpad);
        GuidanceWindow.BeginConsoleFrame(host.Vehicle);
        double3 aim = LandingGuidanceController.FlightOf(host.Vehicle)!.HoverAim;

        // Keypad 8 is north: with the preference on, the aim's y grows by the 2 m step, and with
        // it off it stays put.
        ImGuiHost.Press("Keypad8");
        GuidanceWindow.PollHoverNumpad();

        Assert.Equal(aim.Y + northM, LandingGuidanceController.FlightOf(host.Vehicle)!.HoverAim.Y, 9);
        // Turns the preference back off and releases the hover after the check.
        UiConfig.Set(UiConfig.KeyHoverNumpad, false);
        GuidanceWindow.ReleaseGuidance(host.Vehicle);
    }
}
