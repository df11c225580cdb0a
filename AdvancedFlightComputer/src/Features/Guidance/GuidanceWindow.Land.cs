/*
 * The land slice of GuidanceWindow: the fall the head reads (height over the ground, seconds to
 * impact), the facts LandPage picks a way from (below the braking start, an airless entry body, no
 * stage able to fly home), the site pick's arm switch, the landing method each craft has picked on
 * the method table (RETRO BURN, TOUCHDOWN or G-FOLD) and the route LAND NOW takes from it, the way the
 * LAND page follows when the live landing of the console's craft changes, the deorbit burn in the
 * flight plan, and the numpad nudge of a hover. The drawing of the LAND page is in
 * GuidanceWindow.LandPage.cs.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>Whether the next click on the map or in the world moves the landing site.</summary>
    internal static bool PickSiteArmed { get; private set; }

    /// <summary>Arms the site pick, or cancels it when armed.</summary>
    internal static void TogglePickSite() => PickSiteArmed = !PickSiteArmed;

    /// <summary>The vehicle's height over the ground beneath it (terrain, or the sea where it is higher) (m).</summary>
    internal static double GroundHeightM(Vehicle vehicle)
    {
        IParentBody body = vehicle.Parent;
        double3 r = vehicle.PositionCci;
        double3 dirCcf = double3.NormalizeOrZero(r).Transform(body.GetCci2Ccf());
        return r.Length() - body.MeanRadius - KsaSurfaceHeight.At(body, dirCcf);
    }

    /// <summary>
    /// Seconds until the vehicle meets the ground: with guidance on and a G-FOLD plan flying, the plan's
    /// time left; otherwise the unpowered fall from the present height and vertical speed under the local
    /// gravity. NaN on the ground, and on a path whose periapsis stays above the ground.
    /// </summary>
    internal static double ImpactSeconds(Vehicle vehicle, bool guidanceOn)
    {
        if (vehicle.Situation != VehicleSituation.Flying) return double.NaN;
        if (guidanceOn && LandingGuidanceController.FlightOf(vehicle) is { Phase: LandingGuidanceController.Phase.Gfold, Plan: { } plan } flight)
            return Math.Max(0, flight.PlanStart + plan.TimeOfFlight - Universe.GetElapsedSeconds());
        double3 r = vehicle.PositionCci;
        double h = Math.Max(0, GroundHeightM(vehicle));
        if (vehicle.Orbit is { } orbit && orbit.Periapsis > r.Length() - h) return double.NaN;
        double vz = double3.Dot(vehicle.VelocityCci, double3.NormalizeOrZero(r));
        double g = vehicle.Parent.Mu / r.LengthSquared();
        // h + vz t - g t^2 / 2 = 0, the root ahead.
        return (vz + Math.Sqrt(vz * vz + 2 * g * h)) / g;
    }

    /// <summary>Whether the vehicle is below the height over the ground where the braking burn starts (BrakingAltitudeKm).</summary>
    internal static bool BelowBrakingStart(Vehicle vehicle)
        => GroundHeightM(vehicle) < VehicleAutopilotState.For(vehicle).BrakingAltitudeKm * 1000;

    /// <summary>Whether the body the vehicle would enter has no atmosphere.</summary>
    internal static bool EntryBodyAirless(Vehicle vehicle) => vehicle.Parent.GetPhysicalAtmosphere() is null;

    // The method each craft picked on the method table, as the land page's two flags; TOUCHDOWN until a pick.
    private static readonly Dictionary<string, (bool UseEntry, bool UseTouchdown)> _landPicks = new(StringComparer.Ordinal);

    // The live landing of the console's craft when the LAND page last looked, and that craft.
    private static LiveLanding _followedLanding;
    private static string _followedCraft = "";

    /// <summary>
    /// The landing method LAND NOW flies for the console's craft: the row its method table shows as
    /// chosen (G-FOLD only on a body without air, TOUCHDOWN in its place otherwise).
    /// </summary>
    internal static LandSolver LandSolverRoute => _subject is { } craft ? ShownSolver(craft) : LandSolver.Touchdown;

    /// <summary>A method row was picked for the craft (the console's craft when null): the land page's flags take it.</summary>
    internal static void PickLandSolver(Vehicle? craft, LandSolver solver)
    {
        craft ??= _subject;
        if (craft is null) return;
        var (_, useTouchdown) = PickOf(craft);
        _landPicks[craft.Id] = LandSolvers.Apply(solver, useTouchdown);
    }

    /// <summary>
    /// Whether the console's craft has no stage that can fly home: it separates nothing, or it has no
    /// second control part (a command pod or probe) that a separating stage could carry.
    /// </summary>
    internal static bool NoStageHome
        => _subject is { } craft
           && (craft.Parts.Modules.Get<Decoupler>().Length == 0 || craft.Parts.Modules.Get<Control>().Length < 2);

    /// <summary>
    /// The way the LAND page turns to when the live landing of the console's craft changed since the
    /// last call (<see cref="LandWays.Follow"/>); null when it did not, or no way follows.
    /// </summary>
    internal static LandWay? ConsumeFollowedLandWay()
    {
        if (_subject is not { } craft) return null;
        CraftActivity a = ReadMode(craft).Activity;
        LiveLanding live = LandSolvers.Live(a.SixDofEngaged, a.RegisteredModeLive == GuidanceModeId.EntryHere,
            a.HoverLive, a.LandingMachineLive, a.BoostbackLive);
        LiveLanding previous = _followedCraft == craft.Id ? _followedLanding : LiveLanding.None;
        _followedCraft = craft.Id;
        _followedLanding = live;
        return LandWays.Follow(previous, live);
    }

    /// <summary>
    /// Whether a burn of the flight plan is a deorbit burn: the path it leaves the craft on meets the
    /// body it is flown about (its periapsis under the top of the air or the terrain).
    /// </summary>
    internal static bool IsDeorbitBurn(Burn burn)
    {
        if (burn.FlightPlan is not { Patches.Count: > 0 } plan) return false;
        Orbit after = plan.Patches[^1].Orbit;
        IParentBody body = burn.Vehicle.Parent;
        return after.Parent == body && after.Periapsis < body.GetNearSurfaceRadius();
    }

    /// <summary>
    /// The numpad nudges the hover of the console's craft, with TUNE > PREFERENCES > NUMPAD NUDGES THE
    /// HOVER on and the keyboard not taken by a text field: 8 and 2 move the aim north and south, 6 and 4
    /// east and west, + and - up and down, one NUDGE STEP a press.
    /// </summary>
    internal static void PollHoverNumpad()
    {
        if (_subject is not { } craft || !UiConfig.GetBool(UiConfig.KeyHoverNumpad, false)) return;
        if (ImGui.GetIO().WantCaptureKeyboard) return;
        // One press a step: a held key does not repeat.
        int east = (ImGui.IsKeyPressed(ImGuiKey.Keypad6, false) ? 1 : 0) - (ImGui.IsKeyPressed(ImGuiKey.Keypad4, false) ? 1 : 0);
        int north = (ImGui.IsKeyPressed(ImGuiKey.Keypad8, false) ? 1 : 0) - (ImGui.IsKeyPressed(ImGuiKey.Keypad2, false) ? 1 : 0);
        int up = (ImGui.IsKeyPressed(ImGuiKey.KeypadAdd, false) ? 1 : 0) - (ImGui.IsKeyPressed(ImGuiKey.KeypadSubtract, false) ? 1 : 0);
        if (east != 0 || north != 0 || up != 0)
            LandingGuidanceController.Nudge(craft, east, north, up);
    }

    // The craft's land page flags: its pick, or TOUCHDOWN.
    private static (bool UseEntry, bool UseTouchdown) PickOf(Vehicle craft)
        => _landPicks.TryGetValue(craft.Id, out var pick) ? pick : (false, true);

    // The solver the craft's method table shows as chosen: G-FOLD flies only without air.
    private static LandSolver ShownSolver(Vehicle craft)
    {
        var (useEntry, useTouchdown) = PickOf(craft);
        return LandSolvers.Shown(LandSolvers.Chosen(useEntry, useTouchdown), EntryBodyAirless(craft));
    }
}
