/*
 * Tests that each TUNE > DIAG view draws the figures its own guidance controller reports. Each
 * test builds a game host and places the craft. It then checks that the view shows only its empty
 * text while nothing relevant is live. Next it commits a mode and steps the simulation with Fly
 * until the controller has a result. Finally it draws the view through Diag and compares the drawn
 * lines with values read straight from that controller. AsModesOwn checks that a live mode's view
 * appears under the mode's label with no view picker. The class sits in the game host collection,
 * so xUnit runs these tests one after another rather than in parallel over the shared static game.
 */
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Hub;

/// <summary>TUNE > DIAG: each view draws what its card names, and the mode that flies a view shows it as its own.</summary>
[Collection(GameHostCollection.Name)]
public class DiagnosticsTests
{
    /// <summary>
    /// Simulation step in seconds. Fly(Dt) advances one step and Fly(2 * Dt) two, since adding 0.05
    /// to itself lands exactly on 2 * 0.05.
    /// </summary>
    private const double Dt = 0.05;

    // The DIAG set drawn for the craft with the view picked; the frame's lines.
    private static List<string> Diag(Vehicle craft, TuneDiagnostics view)
    {
        ImGuiHost.NewFrame();
        // landing is a throwaway ref argument. view is passed by ref so the draw may change it,
        // but any change stays inside Diag because its own view parameter is by value.
        TuneLanding landing = default;
        GuidanceWindow.DrawTuneGuidanceSet(craft, 400, TuneSet.Diag, ref landing, ref view);
        // Trimming removes indentation so tests can match whole lines with Assert.Contains.
        return ImGuiHost.Lines.Select(l => l.Trim()).ToList();
    }

    /// <summary>
    /// Substring match on any line, for text that sits inside a line carrying live numbers;
    /// Assert.Contains on the list needs the whole line to match.
    /// </summary>
    private static bool Shows(IReadOnlyList<string> lines, string text) => lines.Any(l => l.Contains(text));

    // The view's rows drawn as the live mode's own, under its label and with no view picker.
    private static void AsModesOwn(IReadOnlyList<string> lines, string label)
    {
        Assert.True(GuidanceWindow.ModeDiagnosticsOnScreen);
        // The first non-empty line must be the label, for example "ASCENT" for the ascent view;
        // blank spacer lines are skipped.
        Assert.Equal(label, lines.First(l => l.Length > 0));
        // No line may contain "VIEW", which stands for the picker being hidden; on failure the
        // message dumps every line.
        Assert.False(Shows(lines, "VIEW"), string.Join("\n", lines));
    }

    private static void Fly(double seconds, Func<Vehicle, doubleQuat?> attitude)
    {
        for (double t = 0; t < seconds; t += Dt)
        {
            var now = Universe.GetElapsedTime();
            // Each pass simulates from the current elapsed time to Dt later.
            Universe.Simulate(new SimStep(now, now + Dt));
            // After each step the callback may set the controlled craft's attitude, for example to
            // the landing controller's last commanded attitude; returning null leaves the
            // simulated attitude alone.
            if (attitude(Program.ControlledVehicle!) is { } q) Program.ControlledVehicle!.Attitude = q;
        }
    }

    [Fact]
    public void Ascent_ShowsItsSolveSummaryAndFigures_ThenTheClimbAsFlown()
    {
        using var host = new GameHost(upperThrust: 20_000, boosterPropellant: 6_000);
        var state = VehicleAutopilotState.For(host.Vehicle);
        // Equal periapsis and apoapsis give a 150 km circular target.
        state.PeKm = state.ApKm = 150;
        state.AscentOwnAttitude = false;
        // Before any commit the ascent view shows its empty text.
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Ascent), Diag(host.Vehicle, TuneDiagnostics.Ascent));

        AscentUpfgController.Commit(host.Vehicle);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Commit starts planning, so the loop waits until the last report has a phase other than
        // PLANNING, or gives up after 60 s of wall-clock time. It runs a 0.1 game frame every 20
        // ms meanwhile.
        while (AscentUpfgController.Last(host.Vehicle)?.Phase is null or "PLANNING" && watch.Elapsed.TotalSeconds < 60)
        {
            Thread.Sleep(20);
            Program.RunFrame(0.1);
        }
        var lines = Diag(host.Vehicle, TuneDiagnostics.Ascent);
        AsModesOwn(lines, "ASCENT");
        var plan = AscentUpfgController.PlanOf(host.Vehicle)!;
        // A positive iteration count makes sure the solve line compared next comes from a real
        // solve.
        Assert.True(plan.Solution!.Iterations > 0);
        Assert.Contains(PageText.PlanSolve("usable", plan.Solution.Iterations, plan.Solution.Accepted, plan.WallSeconds), lines);
        // The burn line is the sum of the plan's per-entry burn times followed by ", 2 STAGES".
        Assert.Contains(PageText.PlanBurn(plan.Solution.BurnTime.Sum()) + ", 2 STAGES", lines);
        Assert.True(Shows(lines, PageText.PeakQ(plan.PeakQKpa)));
        Assert.Contains("SOLVED CLIMB", lines);
    }

    [Fact]
    public void Boostback_ShowsTheBurnItsSolveGave_AndThePredictedImpact()
    {
        using var host = new GameHost();
        // Activating the next sequence lights the booster.
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        // 20 km up, 30 km downrange of the site at (0, 0), flying on eastward and climbing.
        double lon = 30_000 / GameHost.Radius;
        var up = new double3(Math.Cos(lon), Math.Sin(lon), 0);
        var east = new double3(-Math.Sin(lon), Math.Cos(lon), 0);
        // 20 km above the surface, moving 600 m/s east and 200 m/s up.
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), up * (GameHost.Radius + 20_000), east * 600 + up * 200);
        host.Vehicle.Attitude = Vehicle.PointingAlong(east);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.SiteLatDeg = state.SiteLonDeg = 0;
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Boostback), Diag(host.Vehicle, TuneDiagnostics.Boostback));

        // On refusal the assertion message is the hub's refusal line.
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.Boostback, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        Fly(Dt, _ => null);
        var lines = Diag(host.Vehicle, TuneDiagnostics.Boostback);
        AsModesOwn(lines, "BOOSTBACK");
        // One step after commit, before any burn is solved, the view shows SETTLE and the
        // predicted miss with no further burn.
        Assert.Contains("SETTLE", lines);
        Assert.True(Shows(lines, "km OFF") && Shows(lines, "with no further burn."), string.Join("\n", lines));

        // Up to 600 steps, each followed by a 5 ms sleep, until the controller reports a burn.
        for (int i = 0; i < 600 && BoostbackController.BurnOf(host.Vehicle) is null; i++) { Fly(Dt, _ => null); Thread.Sleep(5); }
        var burn = BoostbackController.BurnOf(host.Vehicle)!.Value;
        lines = Diag(host.Vehicle, TuneDiagnostics.Boostback);
        // Burn duration and propellant mass are joined with ", " on one line.
        Assert.Contains(PageText.PlanBurn(burn.Parameters.Duration) + ", " + Fmt.Kg(burn.PropellantKg), lines);
        Assert.True(Shows(lines, burn.Shots + " SHOTS"), string.Join("\n", lines));
    }

    // The craft 20 km up over the equator, flying east at 600 m/s, its nose along its flight or against it.
    private static void InTheAir(GameHost host, bool noseFirst)
    {
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 20_000, 0, 0), new double3(0, 600, 0));
        host.Vehicle.Attitude = Vehicle.PointingAlong(new double3(0, noseFirst ? 1 : -1, 0));
    }

    [Fact]
    public void Aero_SweepsTheCraftInTheAirAroundIt_NoseOrTailFirst_AndNothingOutOfTheAir()
    {
        using var host = new GameHost();
        // A 1 m² cone face that the air strikes nose first.
        host.Vehicle.Parts.Root.Add(new AeroSurface { Normal = double3.UnitX, Area = 1, TwoSided = false });
        // In a 200 km orbit the craft is out of the air, so the aero view has only its empty text.
        host.Orbit(200_000);
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Aero), Diag(host.Vehicle, TuneDiagnostics.Aero));

        foreach (bool noseFirst in new[] { true, false })
        {
            // InTheAir puts the craft at +X moving along +Y, with the nose along +Y or against it.
            InTheAir(host, noseFirst);
            List<string> lines = [];
            // Polls for up to 20 s until a draw no longer shows the empty text; lines keeps the
            // last draw.
            SpinWait.SpinUntil(() => !(lines = Diag(host.Vehicle, TuneDiagnostics.Aero)).Contains(PageText.DiagEmpty(TuneDiagnostics.Aero)), 20_000);
            Assert.True(Shows(lines, noseFirst ? "NOSE FIRST" : "TAIL FIRST"), string.Join("\n", lines));
            // The sweep includes a 40 degree angle-of-attack row beside the Mach and sideslip
            // rows.
            Assert.True(Shows(lines, "MACH ") && Shows(lines, "SIDESLIP") && Shows(lines, "AOA 40 DEG"), string.Join("\n", lines));
            // Straight on, the nose face drags nose first (twice its area, the flat-panel model), and nothing tail first.
            Assert.StartsWith(noseFirst ? "CD 2.00" : "CD 0.00", lines[lines.IndexOf("AOA 0 DEG") + 1]);
        }
    }

    [Fact]
    public void Atmosphere_MeasuresTheAirAtTheCraftAgainstTheBodysModel_AndNothingOutOfTheAir()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Atmosphere), Diag(host.Vehicle, TuneDiagnostics.Atmosphere));

        InTheAir(host, true);
        var lines = Diag(host.Vehicle, TuneDiagnostics.Atmosphere);
        // InTheAir sets a 20 km altitude, so the view names 20.0 km.
        Assert.Contains("20.0 km", lines);
        // The game's pressure is the model's; its density, read off its dynamic pressure, too.
        Assert.Contains(lines, l => l.Contains("kPa MEASURED") && l.EndsWith("x1.00"));
        // The density line also ends with a measured-to-model ratio of x1.00.
        Assert.Contains(lines, l => l.Contains("kg/m³ MEASURED") && l.EndsWith("x1.00"));
    }

    // The booster lit, at rest 150 m over a point 60 m west of the site at (0, 0).
    private static GameHost OverTheSite(out VehicleAutopilotState state)
    {
        var host = new GameHost();
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        // At rest 150 m above the surface on +X, offset 60 m along -Y.
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 150, -60, 0), double3.Zero);
        state = VehicleAutopilotState.For(host.Vehicle);
        state.SiteLatDeg = state.SiteLonDeg = 0;
        // Twenty nodes; the Gfold test expects "20 NODES" in the view.
        state.GfoldNodes = 20;
        state.GfoldSolveTimeLimitS = 0;
        return host;
    }

    [Fact]
    public void Gfold_ShowsTheCommittedPlanOnceSolved()
    {
        using var host = OverTheSite(out _);
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Gfold), Diag(host.Vehicle, TuneDiagnostics.Gfold));

        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var lines = Diag(host.Vehicle, TuneDiagnostics.Gfold);
        AsModesOwn(lines, "G-FOLD");
        // Right after commit the view is already the mode's own, but it shows the empty text until
        // a plan exists.
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Gfold), lines);

        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        // Up to 500 steps, each holding the attitude at the flight's last commanded one, until the
        // flight has a plan.
        for (int i = 0; i < 500 && flight.Plan is null; i++) { Fly(Dt, v => LandingGuidanceController.FlightOf(v)?.Last.Attitude); Thread.Sleep(10); }
        lines = Diag(host.Vehicle, TuneDiagnostics.Gfold);
        var plan = flight.Plan!;
        Assert.True(Shows(lines, "OPTIMAL") && Shows(lines, "20 NODES"), string.Join("\n", lines));
        Assert.Contains(PageText.PlanBurn(plan.TimeOfFlight) + ", " + Fmt.Kg(plan.FuelUsed), lines);
        // The plan's vertical and horizontal offsets are drawn as " m UP, " and " m OFF, " lines.
        Assert.True(Shows(lines, " m UP, ") && Shows(lines, " m OFF, "), string.Join("\n", lines));
    }

    [Fact]
    public void Gfold_WhoseSolveFindsNoPlan_ShowsWhy()
    {
        // A tenth of the booster's thrust does not hold the craft up: no descent plan lands it.
        using var host = OverTheSite(out var state);
        state.GfoldThrottleMax = 0.1;
        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.GfoldHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        var flight = LandingGuidanceController.FlightOf(host.Vehicle)!;
        // Waits up to 500 steps for the flight to set a note.
        for (int i = 0; i < 500 && flight.Note.Length == 0; i++) { Fly(Dt, _ => null); Thread.Sleep(10); }
        var lines = Diag(host.Vehicle, TuneDiagnostics.Gfold);
        Assert.StartsWith("G-FOLD: ", flight.Note);
        Assert.Contains(flight.Note, lines);
        // Once there is a note it takes the place of the empty text.
        Assert.DoesNotContain(PageText.DiagEmpty(TuneDiagnostics.Gfold), lines);
    }

    [Fact]
    public void Touchdown_ShowsItsLiveValuesAndTheSolvesItTook()
    {
        using var host = new GameHost();
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        // At rest 100 m above the surface over the site.
        host.Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + 100, 0, 0), double3.Zero);
        var state = VehicleAutopilotState.For(host.Vehicle);
        state.SiteLatDeg = state.SiteLonDeg = 0;
        state.SixDofNodes = 8;
        (state.SixDofThreaded, state.SixDofSpreadCold) = (false, false);
        // The touchdown mode's figures are drawn in the Log view.
        Assert.Contains(PageText.DiagEmpty(TuneDiagnostics.Log), Diag(host.Vehicle, TuneDiagnostics.Log));

        Assert.True(GuidanceWindow.CommitMode(host.Vehicle, GuidanceModeId.SixDofHere, StopTarget.None, false, false), GuidanceWindow.RefusedLine);
        // Two steps, holding the attitude at the touchdown flight's last commanded one.
        Fly(2 * Dt, v => SixDofTouchdownController.FlightOf(v)?.Last.Attitude);
        var lines = Diag(host.Vehicle, TuneDiagnostics.Log);
        AsModesOwn(lines, "LOG");
        Assert.Contains("TOUCHDOWN", lines);
        Assert.True(Shows(lines, "m OFF SITE"), string.Join("\n", lines));
        var plan = SixDofTouchdownController.FlightOf(host.Vehicle)!.Guidance.Plan!;
        // The cold start's plan duration is logged after "INITCOLD: PLAN ".
        Assert.Contains("INITCOLD: PLAN " + PageText.PlanBurn(plan.Duration), lines);
    }
}
