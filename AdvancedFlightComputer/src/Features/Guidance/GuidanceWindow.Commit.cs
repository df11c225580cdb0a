/*
 * The commit slice of GuidanceWindow: the press of a guidance page's commit button. The view the
 * page resolved says whether the press may act, whether it takes over the running guidance, and
 * whether it can only end what flies; the hub then dispatches to the mode's registered controller
 * or refuses with the reason. The facts a commit is gated on and worded from are gathered here
 * once per page draw: the craft's switches and landing settings, the launch and landing methods it
 * picked, its thrust against its weight, and its landing site.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    /// <summary>
    /// Commits <paramref name="mode"/> on the vehicle as <paramref name="view"/> resolved it;
    /// <paramref name="running"/> is the stop of the guidance flying now and
    /// <paramref name="registered"/> the registered mode that is live, if any.
    /// </summary>
    internal static void Commit(Vehicle vehicle, GuidanceModeId mode, CommitView view, StopTarget running,
        GuidanceModeId? registered)
    {
        if (!view.Enabled)
        {
            Refuse(vehicle, mode, view.Reason.Length > 0 ? view.Reason : view.Verb + " IS OFF");
            return;
        }
        CommitMode(vehicle, mode, running, view.NeedsTakeOver, view.PressEnds, registered);
    }

    /// <summary>
    /// What the commit resolver checks <paramref name="mode"/> against for the craft besides its
    /// activity. The page fact is left empty for the page to fill. The ascent arms for the window
    /// of the craft's target, or launches at once without one; with SOLVED CLIMB on it solves its plan first.
    /// </summary>
    internal static CommitGates CommitGatesFor(Vehicle vehicle, GuidanceModeId mode, SituationFacts situation)
    {
        VehicleAutopilotState state = VehicleAutopilotState.For(vehicle);
        IParentBody body = vehicle.Parent;
        DescentFacts descent = ReadLandForm(vehicle, LandWay.FromHere).Descent;
        bool twrBelowOne = descent.Known && descent.TwrMax < 1.0;
        var (useEntry, useTouchdown) = PickOf(vehicle);
        string noSite = LandSite.NonePicked(state.SiteLatDeg, state.SiteLonDeg, body.Id) ? PageText.SiteNonePicked(body.Id) : "";
        return new CommitGates(
            HasTarget: Upfg.AscentUpfgController.TargetPlane(vehicle) is not null,
            LandingSwitchesOff: !(state.Engage && state.AutoStage),
            DeorbitRefusal: DeorbitRefusal(state),
            GravityTurnRefusal: GuidanceModes.Of(GuidanceModeId.AscentGravityTurn) is { Available: false } turn ? turn.UnavailableReason : "",
            BackupChosen: state.AscentMethod == AscentMethod.GravityTurn,
            PlansFirst: state.FlyConvexAscent,
            GfoldChosen: LandSolvers.Chosen(useEntry, useTouchdown) == LandSolver.Gfold,
            Where: situation.Where,
            HasAir: situation.HasAir,
            BelowBrakingStart: BelowBrakingStart(vehicle),
            HoverTwrBelowOne: twrBelowOne,
            HoverProblem: twrBelowOne ? PageText.HoverNoThrust : "",
            NoSiteNote: noSite,
            FarSiteNote: noSite.Length == 0 && SiteOutOfFall(vehicle, state) ? PageText.SiteFar : "",
            PageFact: "",
            PageFactNext: null,
            PageFactSolver: null,
            PageFactCalm: false,
            NoStageHome: NoStageHome,
            DeorbitOnly: useEntry && situation.HasAir);
    }

    /// <summary>What a commit's outcome sentence is worded from for the craft.</summary>
    internal static PageText.OutcomeFacts CommitOutcomeFacts(Vehicle vehicle)
    {
        VehicleAutopilotState state = VehicleAutopilotState.For(vehicle);
        var (useEntry, useTouchdown) = PickOf(vehicle);
        bool airless = EntryBodyAirless(vehicle);
        LandSolver solver = LandSolvers.Shown(LandSolvers.Chosen(useEntry, useTouchdown), airless);
        Orbit? orbit = vehicle.Orbit;
        return new PageText.OutcomeFacts(
            AutoStageArms: state.AutoStage && SharedVehicleHooks.AutoStageEnabled,
            Solver: LandSolvers.Label(solver),
            HoverFromM: state.GfoldHoverHandoffAltM,
            MayFly: state.Engage && state.AutoStage,
            HoverFlies: LandSolvers.HoverFlies(ReadLandForm(vehicle, LandWay.FromHere).Descent),
            DeorbitOnly: useEntry && !airless,
            BrakingOnly: orbit is not null && orbit.Periapsis < vehicle.Parent.MeanRadius);
    }

    // The landing settings the deorbit flies by, or the limit the first one out of range breaks.
    private static string DeorbitRefusal(VehicleAutopilotState s)
    {
        if (!(s.LandingVerticalGateM > 0)) return GuidanceSettingSpecs.LandingVerticalGateM.Label + " MUST BE ABOVE 0 m.";
        if (!(s.BrakingAltitudeKm * 1000 > s.LandingVerticalGateM))
            return GuidanceSettingSpecs.BrakingAltitudeKm.Label + " MUST BE ABOVE THE " + GuidanceSettingSpecs.LandingVerticalGateM.Label + ".";
        if (!(s.GateUprangeKm >= 0)) return GuidanceSettingSpecs.GateUprangeKm.Label + " MUST NOT BE BELOW 0 km.";
        if (!(s.DownrangeFactor >= 1)) return GuidanceSettingSpecs.DownrangeFactor.Label + " MUST NOT BE BELOW 1.";
        if (s.DeorbitArrivalAngleEnabled && s.DeorbitArrivalDescentDeg is not (>= 0 and <= 30))
            return GuidanceSettingSpecs.DeorbitArrivalDescentDeg.Label + " MUST BE 0 TO 30 deg.";
        return "";
    }

    // A falling craft whose site lies beyond where its fall can be steered before impact.
    private static bool SiteOutOfFall(Vehicle vehicle, VehicleAutopilotState state)
    {
        if (vehicle.Situation != VehicleSituation.Flying) return false;
        double3 up = double3.NormalizeOrZero(vehicle.PositionCci);
        double3 v = vehicle.VelocityCci;
        double surfaceSpeed = (v - up * double3.Dot(v, up)).Length();
        return LandingSiteRules.InReachOfFall(
            SurfaceDistanceM(vehicle, state.SiteLatDeg, state.SiteLonDeg),
            ImpactSeconds(vehicle, true), surfaceSpeed) == false;
    }
}
