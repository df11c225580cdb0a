/*
 * Supplies the English text of the flight computer's console pages. Fixed labels, tooltips and
 * messages are constants or readonly arrays. Small static functions choose or format the rest from
 * enums, flags, counts and measured values. Every number is formatted with one shared culture.
 * Several functions build on others: TabCard joins ChooserCard with TabNow, HeadOwner falls back
 * from OwnerOfFlownBy, LaunchAnswer goes through PlanState, and RefusedAnswer and TakeOverOutcome
 * pass names through InSentence. Some functions match exact strings, such as owner names, launch
 * verbs and status words, so rewording one of those strings also changes which branch is taken.
 * The class keeps no mutable state of its own, so its functions can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AdvancedFlightComputer.Features.Afc.State;
using AdvancedFlightComputer.Features.Casting.State;
using AdvancedFlightComputer.Features.Guidance.Modes.State;
using AdvancedFlightComputer.Features.Guidance.State;
using AdvancedFlightComputer.Features.GuidanceNumerics.Logic;
using AdvancedFlightComputer.Features.Onboard.State;
using AdvancedFlightComputer.Features.Ui.State;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The words the console pages show, with the small rules that choose them.</summary>
internal static class PageText
{
    /// <summary>
    /// Culture taken from Fmt and passed to every numeric ToString in this class, so these strings
    /// and the Fmt helpers format numbers the same way.
    /// </summary>
    static readonly CultureInfo Inv = Fmt.Inv;

    /// <summary>
    /// Every member here is a compile-time constant, so other constants can be built from it by
    /// concatenation, as HowItFliesTip does with KeptRule.
    /// </summary>
    public const string FlightOnlyInEditor = "FLIGHT ONLY. EDITOR: STAGING, TUNE, STOCK PLANNER LINK ON TRANSFER.";

    public const string FlyStockTip = "Hands the burn to STOCK AUTO, like AUTO on the BURN gauge. It burns at the planned time.";
    public const string FlyRcsTip = "AFC burns it with the RCS thrusters. STOP ends it.";
    /// <summary>
    /// KeptRule is joined into HowItFliesTip at compile time, so a change here also changes that
    /// tooltip.
    /// </summary>
    public const string KeptRule = "Changed values stay with the craft until a save loads.";
    public const string TagEveryCraft = "Saved for every craft.";
    public const string TagSaveDefaults = "Saved with SAVE DEFAULTS.";
    public const string TagCraftDesign = "Saved per craft design.";
    public const string TagBurn = "Saved per burn.";
    public const string TagNotKept = "Not kept, off after every load.";
    public const string TagGameSession = "Kept until the game closes, on at every start.";

    public const string FailureOkTip = "Dismisses the band. The message stays in the LOG.";

    public const string TriesAgain = "Retries.";
    public const string StockChipTip = "Function of the stock game. AFC only uses it.";

    public const string OnPressCard = "EXEC";
    public const string DrawerEmpty = "NONE ACTIVE. NO MESSAGES.";
    public const string BurnWarpLine = "TO BURN";
    public const string BurnWarpTip = "Warps to the burn time, as WARP on the stock BURN gauge. The button then reads STOP WARP.";
    public const string MayOffTip = "Opens the GNC switches: AFC MAY STEER off ends the mode and cuts the engine, AFC MAY USE ENGINES off leaves engine and stages to MANUAL.";

    /// <summary>
    /// Repeats the wording of TagBurn after a blank line instead of referencing the constant, so
    /// the two must be edited together to stay the same.
    /// </summary>
    public const string FlyWithTip = "Selects engine or RCS for this burn. BY in the list shows who flies it now.\n\nSaved per burn.";

    public const string AttitudeTip = "Sets the attitude AFC holds during an RCS burn.\n\nSaved per burn.";
    public const string AttitudeIfRcsNote = "Applies only if RCS takes the burn, when no engine has propellant at ignition.";
    public const string AllocatorTip = "Sets how AFC splits the burn among the RCS thrusters.\n\nSaved per burn.";
    public const string SolverTip = "Selects the landing mode.";

    public const string TransferSelectTip = "Sets the porkchop color scale and moves the selection to the best cell of that kind. A click on the active segment returns to that cell.";

    public const string MoveDisabled = "AFTER SOLVE";

    public const string MovePick = "MOVE PICK";
    public const string DepartAxis = "DEPART IN";
    public const string FlightTimeAxis = "FLIGHT TIME";
    public const string PorkchopNoTransfer = "No transfer here: impact or infeasible departure.";
    public const string CraftTargetChipTip = "Also sets the stock target.";

    public const string HowItFlies = "GNC";

    /// <summary>
    /// Built from a literal plus KeptRule with a space between them, which is allowed only because
    /// both parts are constants.
    /// </summary>
    public const string HowItFliesTip = "Finer settings of this page. The defaults need no change. " + KeptRule;

    public const string SearchTip = "Sets the quantity SOLVE searches and whether the destination also becomes the stock target.";

    public const string TimeFieldTip = "Time entry, such as 14m 24s, 1h 28m or 267d 6h. Enter applies it.";

    public const string Numbers = "PARAMETERS";

    public const string NumbersTip = "Inputs of the plan, read-only.";

    public const string Delays = "DELAYS";

    public const string DelaysTip = "Delay from the staging trigger to the firing of a part, per craft and as defaults. The part window also shows the delays of its stages.";
    public const string DelaysRule = "Delays count from the staging trigger. A decoupler with a shorter delay than the engine fires first.";
    public const string CraftDelaysDetail = "SECONDS, SAVED AT ONCE";
    public const string DefaultDelaysDetail = "SECONDS";
    public const string SaveDefaultsVerb = "SAVE DEFAULTS";
    public const string AutoStageOffUntilLaunch = "A launch arms AutoStage at lift-off.";

    public const string SequenceCaption = "DV PER SEQUENCE (m/s)";
    public const string ResetFold = "RESET";
    public const string ResetVerb = "RESET";
    public const string TuningRule = "Tuning changes AFC flight behavior. Values are live and reset on save load.";
    public const string QAlphaNextLaunch = "MAX Q-ALPHA applies at the next launch.";
    public const string FlightPlanLink = "TUNE";

    public const string FlightPlanLinkTip = "Opens the stock table of this flight plan on TUNE > DIAG > FLIGHT PLAN. It shows the plan as it stands on this page.";

    public const string FlightPlanOfBurn = "Stock table of the burn on MANEUVER, with stock times.";
    public const string FlightPlanOfCraft = "Stock table of the flight plan, with stock times.";
    public const string FlightPlanBackTip = "Returns to the tool that made this plan.";
    public const string LanFromPositionTip = "Sets LAN to put the orbit plane over the current position.";
    public const string EngineDelaysTip = "Delay from the staging trigger to the ignition of each engine.";
    public const string DecouplerDelaysTip = "Delay from the staging trigger to the firing of each decoupler.";

    public const string EarlierMessagesTip = "Older messages of this flight.";
    public const string TouchdownLimitsTip = "Limits of the TOUCHDOWN plan. A change applies at the next solve.";
    public const string TouchdownTrackingTip = "Tracking of the TOUCHDOWN plan. A change applies at once.";
    public const string TouchdownSolverTip = "Solver settings of TOUCHDOWN. Change only when a solve takes too long or fails.";
    public const string GfoldLimitsTip = "Limits of the G-FOLD plan. A change applies at the next solve.";
    public const string GfoldTrackingTip = "Tracking of the G-FOLD plan. A change applies at once.";
    public const string GfoldSolverTip = "Solver settings of G-FOLD. Change only when a solve takes too long or fails.";

    public const string BoostersNone = "No stage can fly home: no separating part carries a command pod.";

    /// <summary>
    /// Returned by BoosterReserve when a site is armed but no positive reserve is known and the
    /// boostback delta-v is not yet finite.
    /// </summary>
    public const string ReserveWaitsForPlan = "SIZED AT CLIMB SOLVE";
    public const string NoOrbit = "NO ORBIT";

    public const string PorkchopEmpty = "SOLVE fills this plot.";

    public const string PorkchopPassesFly = "No plot for these passes.";

    public const string NoBurnPlanned = "NO BURN PLANNED";
    public const string PassNotAddedYet = "AFC adds this pass when the previous pass ends. It has no options yet.";
    public const string BurnListTip = "Burns of the stock flight plan and the passes to come. A row selects the burn that BURN WITH sets, and options are kept per burn.";

    public const string RcsInUse = "IN USE";
    public const string RcsOnBoard = "RCS ON BOARD";
    public const string RcsNotEnough = "NOT ENOUGH";
    public const string RcsCannotTranslate = "No active thruster with propellant can translate.";
    public const string NoRcsThrusters = "No RCS thrusters.";

    public const string NoStages = "NO STAGES";
    public const string AllStagesFired = "ALL STAGES FIRED";
    public const string BoostbackNotYet = "No boostback yet. A stage with a site flies home after separation.";
    public const string BoostbackNoStage = "A stage flies home only when the separating part carries a command pod.";
    public const string NoSiteToDraw = "NO SITE PICKED";
    public const string EntryFirstPlan = "First solve takes a few seconds.";

    public const string EntryNoPlan = "NO PLAN. GLIDE CONTINUES, ENGINE OFF.";

    public const string HoverIdle = "The dial shows during the hover.";

    public const string SiteTypeRow = "DEFAULT/TYPE";

    public const string SiteTypeRowShort = "DEFAULT";

    public const string SiteDefaultTip = "Stored default coordinates, a point on Luna. With no site picked, the mode flies to them on this body.";
    public const string SiteFar = "SITE TOO FAR FOR FALL. PICK SITE BELOW.";

    public const string SiteLockedByDeorbit = "SITE LOCKED: DEORBIT ACTIVE. STOP TO EDIT.";

    public const string DeorbitLockedSetting = "LOCKED: DEORBIT ACTIVE. STOP TO EDIT.";
    public const string HoverFarAbove = "ABOVE HOVER RANGE. STOP HOVER + CUT ENGINE.";
    public const string OffScale = "OFF SCALE";
    /// <summary>
    /// Altitude limit in meters used only by HoverIsFar; a height strictly greater than 5000 m
    /// counts as far, and 5000 m itself does not.
    /// </summary>
    const double HoverFarMeters = 5000d;

    public const string HeightAboveSite = "ALT ABOVE SITE";
    public const string HeightAboveGround = "ALT ABOVE GROUND";

    public const string NewPlan = "NEW PLAN";

    public const string FlownPath = "FLOWN PROFILE";
    public const string SiteTick = "SITE";
    public const string SequenceWord = "SEQUENCE";
    public const string StagesAtBraking = "AFC reads the stages at the braking burn.";

    public const string QTuneLink = "TUNE";

    public const string QTuneTip = "Opens TUNE > ASCENT for MAX Q-ALPHA. MAX Q is in LIMITS on this page.";

    /// <summary>
    /// BurnGoal returns this word whenever the burn's orbit does not close, without looking at any
    /// apse values.
    /// </summary>
    public const string Escapes = "ESCAPE";
    public const string ZoomHint = "Wheel zooms, middle click fits";

    public const string PassesTitle = "PASSES, TRACK FROM SITE";

    public const string NextPassTitle = "NEXT PASS, TRACK FROM SITE";
    public const string NoPassSolution = "NO PASS WITH SOLUTION";

    public const string CoastKey = "COAST";

    public const string BrakingKey = "BRAKING BURN";
    public const string CraftKey = "CRAFT";
    public const string CoastWord = "COAST";
    public const string ThrustKey = "THRUST";
    public const string OtherPassesKey = "OTHER PASSES";
    public const string PorkchopNoneKey = "NO TRANSFER";

    public const string NoSketchClimb = "NO ORBIT UNTIL CUTOFF.";

    public const string NoSketchFall = "NO ORBIT: TRAJECTORY ENDS ON GROUND.";
    public const string PeInAir = "IN AIR";
    public const string PeBelowGround = "PE BELOW GROUND";

    public const string SketchPeBelowGround = "PE BELOW GROUND";

    public const string AirKey = "AIR";
    public const string TouchdownStandby = "TOUCHDOWN: STANDBY (ENTRY)";
    public const string TouchdownEngaging = "TOUCHDOWN: STARTING";
    /// <summary>
    /// GuidanceOutcome appends this note, with a leading space, to the launch sentences when
    /// OutcomeFacts.AutoStageArms is set.
    /// </summary>
    public const string AutoStageArmsNote = "AutoStage arms at lift-off.";
    public const string GfoldNoHoverOutcome = "Flies a G-FOLD descent to the ground.";
    public const string ClimbFliesCard = "AFC flies the climb. AutoStage separates the stages.";
    /// <summary>
    /// Used by GuidanceOutcome for the ascent modes only when OutcomeFacts.MayFly is false.
    /// </summary>
    public const string MayOffLaunch = "AFC MAY STEER OR AFC MAY USE ENGINES OFF. LAUNCH STARTS GUIDANCE ONLY.";

    public const string CorrectionOutcome = "Adds a correction burn.";
    public const string SaveDefaultsOutcome = "Saves the delays as defaults for every new craft.";
    public const string DeleteNodeTip = "Removes the burn from the stock flight plan. Plan it again on MANEUVER or TRANSFER.";
    public const string DeleteCreatedTip = "Removes the created burn from the stock flight plan.";
    public const string DeletePassTip = "Removes the pass from the stock flight plan and ends the passes. Plan them again on the page that made them.";
    public const string DeleteEndsLanding = "DELETE BURN also stops the landing.";
    public const string DeleteDeorbitTip = "Removes the burn from the stock flight plan and stops the landing.";
    public const string OutlineStillWorks = "Does not fit now. The button still acts.";
    public const string OutlinePressEnds = "Does not fit now. The button ends the mode.";
    public const string CalculateOutcome = "Solves every departure time and flight time.";

    public const string CalculateTip = "Needs a set destination. RE-SOLVE under the picture runs it again.";

    public const string BurnAfterImpact = "BURN AFTER IMPACT";
    public const string FitsNowNote = "Dot: mode fits the current situation.";
    public const string PageRunsNote = "Dot: something on this page is active.";
    public const string HoverNoEngine = "NO HOVER: NO LIT LIQUID ENGINE.";

    public const string NoGimbalFact = "NO GIMBAL: TOUCHDOWN CANNOT FLY.";

    public const string NoLiftModel = "NO LIFT DATA. GLIDE HOLDS RETROGRADE.";
    public const string NoLiftAirframe = "NO USABLE LIFT. GLIDE HOLDS RETROGRADE.";

    public const string LegsStowed = "LEGS STOWED. DEPLOY IN EACH LEG WINDOW.";

    public const string AtTargetInclination = "AT TARGET INCLINATION";

    /// <summary>
    /// HoverProblemLine compares problems against this constant and shows PickAnotherWay instead
    /// when they are equal.
    /// </summary>
    public const string HoverNoThrust = "NO HOVER (THRUST)";

    public const string PickAnotherWay = "SELECT OTHER TAB.";

    public const string PlanCalculating = "SOLVING";

    public const string NoLaunchFollows = "NO LAUNCH QUEUED";

    public const string CancelVerb = "CANCEL";

    public const string CancelWaitTip = "Cancels the solve and the launch waiting on it.";

    public const string CancelTransferTip = "Cancels the solve.";

    public const string FlownWord = "FLOWN";

    public const string PlanStarting = "STARTING";

    public const string NoCrossing = "INC BELOW SITE LATITUDE";

    /// <summary>
    /// LaunchAnswer puts this word before the mass and stage counts of a usable solved plan.
    /// </summary>
    public const string PlanReadyWord = "PLAN READY";

    public const string HowItFliesDefaults = "GNC: ALL DEFAULTS";

    public const string GoalOrbitReached = "GOAL ORBIT REACHED. SELECT A TOOL FOR ANOTHER ORBIT.";

    public const string PassFuelEnds = "OUT OF FUEL";

    public const string PickSiteCue = "PICK SITE: CLICK MAP OR WORLD. RMB CANCELS.";

    public const string PickSite = "PICK SITE";

    public const string PlanTip = "Page setup. The line inside states what applies now.";

    public const string GlideNumbersCard = "Long and short are downrange, left and right crossrange, from the site to the impact point.";

    public const string HoverNumbersCard = "ALT is the height of the legs above the ground under the craft.";

    public const string OnSite = "ON SITE";

    public const string LandsHereNow = "LANDS HERE";

    public const string ImpactWord = "IMPACT";

    public const string ImpactOnSite = "IMPACT ON SITE";

    /// <summary>
    /// Ends in a hyphen, so Tgo joins the time straight onto it with no space, for example "LANDS
    /// T-" plus "12s".
    /// </summary>
    public const string LandsIn = "LANDS T-";

    public const string OpenLandNowTip = "Opens LAND NOW to start a landing mode from the current position.";

    public const string TakeOverTouchdown = "TAKE OVER: TOUCHDOWN";
    public const string TakeOverTouchdownTip = "Ends entry guidance and starts touchdown guidance. The engine stays off until touchdown.";
    public const string PickArmed = "CANCEL PICK";
    public const string PickSiteTip = "The next click on the map or in the world moves the landing site. Right click cancels.";
    public const string PickArmedTip = "Waits for a click on the map or in the world to move the landing site. Right click or this button cancels.";

    public const string NoThrustToJudge = "NO LIT ENGINE. NO TWR.";

    public const string HandOversTip = "Handover of the boostback glide, and handover of the end of the landing burn.";

    public const string HoverHandOverTip = "Height where G-FOLD hands over to the hover, if the craft can hover there.";

    public const string NoHandOversLabel = "HANDOVER: NONE";

    public const string BoostbackTakesCraft = "Takes the craft, also on the pad. No stage can fly home.";

    /// <summary>
    /// Interpolated into HeadOwnerCard and FlownByCard, so the button name in those sentences
    /// follows this constant.
    /// </summary>
    public const string StopWord = "STOP";

    public const string HoverNotUsed = "Not used: thrust at minimum throttle is above the weight.";

    public const string NumpadHint = "The numpad keys nudge the aim with TUNE > PREFERENCES > NUMPAD NUDGES THE HOVER on.";

    public const string PressPlansNext = "Flies the next pass.";
    public const string PassesFar = "NO PASS NEAR SITE. MOVE SITE OR PLANE.";

    public const string NoAirRow = "NO AIR";

    /// <summary>
    /// AscentSegments adds this suffix, including its leading space, to the names of segments that
    /// are not yet available.
    /// </summary>
    public const string NotYetSuffix = " (LATER)";

    public const string ShowInWorld = "SHOW IN WORLD";

    public const string ShowInMap = "SHOW IN MAP";

    public const string MapChoiceTip = "Map view content: OFF, ORBIT (target orbit and flown track) or PLAN (both and the solved plan).";

    public const string NoStageLeft = "No later stage lights an engine. AutoStage is idle.";

    public const string DropSpentNeedsAutoStage = "Acts only with AutoStage on.";

    public const string ArmsAtLiftOffDrawer = "A launch arms it at liftoff.";

    public const string FlyWithHeld = "LOCKED: STOCK AUTO BURN. STOP TO EDIT.";

    /// <summary>
    /// PlanState matches this constant as a switch case and returns it unchanged.
    /// </summary>
    public const string NoPlanYet = "NO PLAN";

    /// <summary>
    /// PlanState treats any reason that starts with this text as an old plan and shows PlanOld
    /// instead of the reason.
    /// </summary>
    public const string PlanTimeWhy = "PLANNED FOR LIFTOFF";

    /// <summary>
    /// BackupPlanState swaps exactly this text for PlanOldPlain; any other status passes through
    /// unchanged.
    /// </summary>
    public const string PlanOld = "PLAN OLD. SOLVE + LAUNCH.";
    public const string PlanOldPlain = "PLAN OLD";
    public const string PlanOldArms = "PLAN OLD. SOLVE + ARM.";

    public const string CutoffCue = "ASCENT COMPLETE";

    public const string AscentDoneCircular = "ASCENT COMPLETE. ORBIT CIRCULAR.";
    public const string BurnDone = "BURN COMPLETE";
    public const string PassesDone = "PASSES COMPLETE";

    public const string DrawerLink = "MORE >";

    public const string CreatedNext = "FLY OR PLAN NEXT BURN";

    public const string NextToolLink = "NEXT TOOL";

    public const string NextToolTip = "Keeps the burn and shows the tools. The next burn starts from the orbit after this one.";

    public const string StockDrawsBurn = "Stock draws the created burn.";

    public const string AlreadyCircular = "ALREADY CIRCULAR";

    public const string AlreadyCoplanar = "ALREADY COPLANAR";

    public const string BannerBackup = "FLY GRAVITY TURN";

    public const string BannerKeep = "WAIT FOR PLAN";
    public const string BannerHide = "HIDE";
    public const string AutoStageRowLabel = "AUTOSTAGE";
    public const string AutoStageHudNote = "The AUTOSTAGE button on the engine gauge panel sets the same switch.";
    public const string ArmedByGuidance = "Armed by AFC during guidance.";

    public const string ArmedByGuidanceTip = "AFC armed AutoStage for this flight. A click disarms it for the rest of the flight.";

    public const string NudgeNorth = "Moves the aim one NUDGE STEP to the north.";

    public const string NudgeSouth = "Moves the aim one NUDGE STEP to the south.";
    public const string NudgeEast = "Moves the aim one NUDGE STEP to the east.";
    public const string NudgeWest = "Moves the aim one NUDGE STEP to the west.";
    public const string NudgeZero = "Resets the aim to zero: no drift, normal sink rate.";
    public const string NudgeUp = "Sinks one NUDGE STEP slower, or climbs.";
    public const string NudgeDown = "Sinks one NUDGE STEP faster.";

    /// <summary>
    /// The card and label arrays are read by index, so each array's order must match the order of
    /// the choices it describes. ClimbLabels and ClimbCards pair entry for entry.
    /// </summary>
    public static readonly string[] AscentCards = { "Solved climb or gravity turn, then UPFG to orbit.", "Pitch-over climb." };
    public static readonly string[] ClimbLabels = { "SOLVED", "GRAVITY TURN" };
    public static readonly string[] ClimbCards = { "Solved climb inside MAX Q, then UPFG to orbit.", "Vertical rise, turn at a set rate, then UPFG to orbit." };
    public static readonly string[] LaunchViewCards =
    {
        "Altitude against downrange. Shows the whole climb.",
        "Pitch against time. Shows hard turns.",
        "Dynamic pressure against time, as a share of the limit. Shows how close the plan comes to MAX Q.",
        "Throttle against time. Shows where the plan throttles back.",
    };
    /// <summary>
    /// NodeLabels and NodeCards pair by index: index 0 is the ascending node and index 1 the
    /// descending node.
    /// </summary>
    public static readonly string[] NodeLabels = { "ASC NODE", "DESC NODE" };
    public static readonly string[] NodeCards = { "First turn heads north.", "First turn heads south." };
    public static readonly string[] FlyWithLabels = { "ENGINE/RCS", "RCS ONLY" };
    public static readonly string[] FlyWithCards = { "STOCK AUTO burns with the engine. AFC uses RCS when no engine has propellant.", "AFC burns with the RCS thrusters." };
    /// <summary>
    /// Three attitude entries in the order FREE, HOLD, ALIGN. The first card refers to the other
    /// two by name, so renaming a label means editing that card too.
    /// </summary>
    public static readonly string[] AttitudeLabels = { "FREE", "HOLD", "ALIGN" };
    public static readonly string[] AttitudeCards =
    {
        "Selects HOLD or ALIGN, whichever uses less propellant.",
        "Holds the attitude and fires the thruster mix that points at the burn.",
        "Slews the strongest RCS axis onto the burn, then fires.",
    };
    /// <summary>
    /// The two allocator cards refer to each other as fallbacks by label, so these labels and cards
    /// must stay consistent.
    /// </summary>
    public static readonly string[] AllocatorLabels = { "BY AXIS", "MIN FUEL" };
    public static readonly string[] AllocatorCards =
    {
        "Fires the thrusters in axis groups while attitude control holds the torque. MIN FUEL falls back to it.",
        "Solves a linear program for the thruster mix with the least propellant. Falls back to BY AXIS when none fits.",
    };
    public static readonly string[] TransferSelectCards =
    {
        "The cell with the lowest departure delta-v.",
        "A cell with low departure delta-v and low arrival speed at the destination. For a rendezvous.",
    };
    /// <summary>
    /// MoveLabels and MoveTips share one order: up, down, left, right. Each arrow maps to an
    /// earlier or later departure row, or a shorter or longer flight-time column.
    /// </summary>
    public static readonly string[] MoveLabels = { "^", "v", "<", ">" };
    public static readonly string[] MoveTips =
    {
        "Earlier departure: one row up the porkchop.",
        "Later departure: one row down the porkchop.",
        "Shorter flight time: one column left on the porkchop.",
        "Longer flight time: one column right on the porkchop.",
    };
    public static readonly string[] TuneLandingCards =
    {
        "Flight from orbit to the start of the descent.",
        "Glide and landing burn of ENTRY.",
        "Powered descent of TOUCHDOWN.",
        "Powered descent of G-FOLD.",
        "Hover to touchdown.",
    };
    public static readonly string[] DiagViewCards =
    {
        "Solved plan and flown ascent.",
        "Boostback plan and predicted impact.",
        "Air model.",
        "Measured air against the air model.",
        "Committed G-FOLD plan.",
        "TOUCHDOWN live values and log.",
        "Stock flight plan table.",
    };
    /// <summary>
    /// Three entries in the same order that MapChoiceTip lists them.
    /// </summary>
    public static readonly string[] MapChoices = { "OFF", "ORBIT", "PLAN" };

    /// <summary>
    /// Picks the description sentence of a landing way.
    /// </summary>
    public static string WayCard(LandWay way)
    {
        // Ways other than the three named cases, including any added to LandWay later, get the
        // default sentence about stopping the drift.
        switch (way)
        {
            case LandWay.FromOrbit:
                return "Orbit to site. STOCK AUTO flies the deorbit burn, then AFC lands with TOUCHDOWN or G-FOLD.";
            case LandWay.Boostback:
                return "Spent booster to its site. AFC slews and aims the fall, ENTRY can take the glide.";
            case LandWay.FromHere:
                return "From the current position with ENTRY, TOUCHDOWN or G-FOLD.";
            default:
                return "AFC stops the drift and sinks to the ground. NUDGE moves the touchdown point.";
        }
    }

    /// <summary>
    /// Picks the fixed description of a console page. TabCard adds the live state to it.
    /// </summary>
    public static string ChooserCard(ConsolePage page)
    {
        // Pages without their own case, Tune among them, get the GNC settings sentence from the
        // default branch.
        switch (page)
        {
            case ConsolePage.Launch:
                return "Ascent from the pad into orbit.";
            case ConsolePage.Land:
                return "Landing from orbit or from a spent booster. LAND NOW starts from the current state.";
            case ConsolePage.Orbit:
                return "Orbit changes with a stock burn.";
            case ConsolePage.Transfer:
                return "Transfer to another body or vehicle.";
            case ConsolePage.Rcs:
                return "Planned burns and their owner: AFC, STOCK AUTO or MANUAL.";
            case ConsolePage.Staging:
                return "Staging conditions and delays.";
            default:
                return "GNC settings and preferences. Most flights need no change here.";
        }
    }

    /// <summary>The live half of a tab's description: whether the tab does anything right now. Empty when there is nothing to say.</summary>
    public static string TabNow(ConsolePage page, in TabFacts f)
    {
        // The editor check comes first, so in the editor the craft's situation is never consulted.
        // Only Transfer, Staging and Tune say anything there, and every other page returns empty.
        if (f.Editor)
        {
            switch (page)
            {
                case ConsolePage.Transfer:
                    return "Editor: only the stock planner link works.";
                case ConsolePage.Staging:
                    return "Works in the editor.";
                case ConsolePage.Tune:
                    return "PREFERENCES works in the editor.";
                default:
                    return "";
            }
        }

        // With no vessel every page returns empty, so TabCard shows only the fixed description.
        if (f.Where == CraftSituation.NoVessel)
        {
            return "";
        }

        switch (page)
        {
            case ConsolePage.Launch:
                // Launch and Land each give a hint only when the craft is in the other situation.
                // Launch hints when not on the ground, and Land hints when it is on the ground.
                return f.Where == CraftSituation.Ground ? "" : "Works on the ground.";
            case ConsolePage.Orbit:
                return f.Where == CraftSituation.Ground ? "NEEDS ORBIT." : "";
            case ConsolePage.Transfer:
                // Transfer treats Ground, Cruise and Fall as not in orbit. The Orbit page above
                // flags only Ground.
                var isFalling = f.Where == CraftSituation.Ground || f.Where == CraftSituation.Cruise || f.Where == CraftSituation.Fall;
                return isFalling ? "NEEDS ORBIT." : "";
            case ConsolePage.Land:
                return f.Where == CraftSituation.Ground ? "Works in flight." : "";
            case ConsolePage.Rcs:
                // Rcs and Staging always return a sentence, so their tab cards always carry a live
                // part.
                return f.BurnPlanned ? "A burn is planned." : "No burn planned.";
            case ConsolePage.Staging:
                return f.AutoStageArmed ? "AutoStage is on." : "AutoStage is off.";
            default:
                return "";
        }
    }

    /// <summary>The hover text of one category button: description, then the live half when there is one.</summary>
    public static string TabCard(ConsolePage page, in TabFacts f)
    {
        // TabNow is called once. An empty result leaves the description alone with no trailing
        // space. For example, Rcs with a burn planned gives the planned-burns sentence, a space,
        // then "A burn is planned.".
        var now = TabNow(page, f);
        return now.Length == 0 ? ChooserCard(page) : ChooserCard(page) + " " + now;
    }

    public static string WideCard(bool wide, bool panesFit, bool pageStaysNarrow = false)
    {
        // Precedence is pageStaysNarrow, then a missing fit for two panes, then the current wide
        // state. So a page with no picture reports that even when panes would fit.
        var body = pageStaysNarrow ? "WIDE needs a picture. This page has none." :
            !panesFit ? "No room for two panes. WIDE only widens the page." :
            wide ? "Back to one column." : "Two panes: picture and result left, inputs and folds right. A page with no picture stays narrow.";
        // Every result, whichever branch built it, ends with a newline and the every-craft save
        // tag.
        return body + "\n" + TagEveryCraft;
    }

    /// <summary>
    /// Returns the precondition sentence shown with a mode's verb.
    /// </summary>
    public static string VerbWhen(GuidanceModeId mode)
    {
        switch (mode)
        {
            // The two ascent modes share one case through an "or" pattern. Modes not listed return
            // an empty string.
            case GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn:
                return "Needs a set orbit.";
            case GuidanceModeId.DeorbitLand:
                return "Needs orbit and a set site.";
            case GuidanceModeId.Boostback:
                return "Needs a set stage site.";
            case GuidanceModeId.EntryHere:
                return "Needs a fall through air and a set site.";
            case GuidanceModeId.SixDofHere:
                return "Needs a descent and a set site.";
            case GuidanceModeId.GfoldHere:
                return "Needs a descent over an airless body and a set site.";
            case GuidanceModeId.Hover:
                return "Needs a position near the ground.";
            default:
                return "";
        }
    }

    /// <summary>
    /// The goal is put into the first sentence as given. For example, goal "AP" gives "Creates the
    /// plan once AP is set." followed by the passes or single-burn sentence.
    /// </summary>
    public static string CreateCard(string goal, bool passes) => $"Creates the plan once {goal} is set. " + (passes
        ? "STOCK AUTO flies each pass. AFC adds the next pass when one ends."
        : "STOCK AUTO flies the burn after FLY BURN or AUTO on the BURN gauge.");

    /// <summary>
    /// Turns a flown-by name into an Owner for the header.
    /// </summary>
    public static Owner HeadOwner(string whoFlies)
    {
        // Any name OwnerOfFlownBy does not know, including an empty string or "-", maps to
        // Owner.None and then falls back to Player here.
        var owner = OwnerOfFlownBy(whoFlies);
        return owner != Owner.None ? owner : Owner.Player;
    }

    /// <summary>
    /// Picks the header card sentence for whoever holds the craft.
    /// </summary>
    public static string HeadOwnerCard(string who, bool pilotHolds = false)
    {
        // Matches the same exact, case-sensitive names as OwnerOfFlownBy. "MANUAL" and every
        // unknown name fall to the default, where pilotHolds chooses between the two manual
        // sentences.
        switch (who)
        {
            case "AFC":
                return $"AFC holds the craft. {StopWord} returns it to MANUAL.";
            case "STOCK AUTO":
                return $"STOCK AUTO flies the burn. {StopWord} returns the craft to MANUAL.";
            case "AFC PLANS + STOCK AUTO":
                return $"AFC planned the burn and STOCK AUTO flies it. {StopWord} ends both.";
            default:
                return pilotHolds ? "Manual control, no AFC hold. STOP ends the mode." : "Manual control.";
        }
    }

    /// <summary>
    /// Picks the sentence describing what happens after EXEC for a given owner.
    /// </summary>
    public static string FlownByCard(Owner owner)
    {
        // Player, Settings, None and any other owner return an empty string, so the caller has no
        // card text for them.
        switch (owner)
        {
            case Owner.Afc:
                return $"After EXEC, AFC flies the craft. {StopWord} at the top of the window ends it.";
            case Owner.Stock:
                return $"After EXEC, STOCK AUTO flies the burn. {StopWord} at the top of the window ends it.";
            case Owner.AfcPlansStockFlies:
                return "After EXEC, the stock flight plan holds the burn and the craft stays MANUAL. FLY BURN or AUTO on the BURN gauge hands it to STOCK AUTO.";
            case Owner.StockThenAfc:
                return $"After EXEC, STOCK AUTO flies the deorbit burn, then AFC lands. {StopWord} at the top of the window ends both.";
            default:
                return "";
        }
    }

    /// <summary>
    /// For example, count 3 with open true gives "MORE (3) ^", and count 0 with open false gives
    /// "MORE v". A count of zero or below omits the brackets.
    /// </summary>
    public static string MoreLabel(int count, bool open)
        => "MORE" + (count > 0 ? " (" + count.ToString(Inv) + ")" : "") + (open ? " ^" : " v");

    public static string MoreCard(int messages, int otherCraft)
    {
        // Zero or negative counts drop their sentence. Only exactly one message uses the singular,
        // so messages 1 and otherCraft 2 give "1 new message. Other vehicles under AFC: 2. "
        // before the fixed list.
        var news = messages <= 0 ? "" : $"{messages.ToString(Inv)} new message{(messages == 1 ? "" : "s")}. ";
        var others = otherCraft <= 0 ? "" : $"Other vehicles under AFC: {otherCraft.ToString(Inv)}. ";
        return $"{news}{others}GNC switches, active modes, other vehicles, messages.";
    }

    /// <summary>
    /// A tuple switch over the two switch states. When both are on (neither is off) the line is
    /// empty, so the caller shows nothing.
    /// </summary>
    public static string MayOffLine(bool steerOff, bool enginesOff) => (steerOff, enginesOff) switch
    {
        (true, true) => "AFC MAY STEER + USE ENGINES OFF >",
        (true, false) => "AFC MAY STEER OFF >",
        (false, true) => "AFC MAY USE ENGINES OFF >",
        _ => "",
    };

    /// <summary>
    /// Touchdown takes precedence over holdsCraft. Without either flag the note is empty.
    /// </summary>
    public static string SteerSwitchNote(bool touchdown, bool holdsCraft)
        => touchdown ? "Touchdown ignores this switch." : holdsCraft ? $"Off ends the mode and cuts the engine." : "";

    /// <summary>
    /// Same precedence as SteerSwitchNote, with the engine-specific sentence when a mode holds the
    /// craft.
    /// </summary>
    public static string EnginesSwitchNote(bool touchdown, bool holdsCraft)
        => touchdown ? "Touchdown ignores this switch." : holdsCraft ? "Off: AFC keeps steering, engine and stages stay MANUAL. A landing from orbit ends." : "";

    /// <summary>
    /// Delta-v is rounded to whole m/s, so 123.6 prints as "124". Without a node the fixed
    /// NoBurnPlanned text is returned and the other arguments are ignored.
    /// </summary>
    public static string StockLine(bool hasNode, string inTime, double dvMs)
        => hasNode
            ? $"NEXT BURN IN {inTime}, {dvMs.ToString("F0", Inv)} m/s"
            : NoBurnPlanned;

    /// <summary>
    /// Builds segment labels, marking unavailable segments with NotYetSuffix. Positions beyond the
    /// end of available count as available.
    /// </summary>
    public static string[] AscentSegments(ReadOnlySpan<string> names, ReadOnlySpan<bool> available, Func<string[], bool> fits)
    {
        var segments = new string[names.Length];
        var anyLater = false;
        for (var i = 0; i < names.Length; i++)
        {
            // For example, names {"A","B"} with available {true,false} give {"A","B (LATER)"}.
            var later = i < available.Length && !available[i];
            segments[i] = later ? names[i] + NotYetSuffix : names[i];
            anyLater |= later;
        }
        // The fits callback runs only when a suffix was added. If the marked labels do not fit,
        // every suffix is dropped at once and a fresh copy of the plain names is returned, not a
        // partly marked set.
        return anyLater && !fits(segments) ? names.ToArray() : segments;
    }

    public static string ClimbTip(string method) => $"{method} flies the ascent. Selects the climb up to the UPFG handover.";

    /// <summary>
    /// Builds a setting's hover text from its help text and a note about who set it or that it
    /// changed.
    /// </summary>
    public static string SettingTooltip(string help, bool changed, string defaultText, string setBy)
    {
        // A non-empty setBy always wins. Otherwise a change note appears only when the value
        // changed and a default text exists, giving for example "CHANGED 5." for default text "5".
        var note = setBy.Length > 0 ? setBy : changed && defaultText.Length > 0 ? "CHANGED " + defaultText + "." : "";
        // The newline is inserted only when both parts have text, so a missing part leaves no
        // blank line.
        return help.Length > 0 && note.Length > 0 ? help + "\n" + note : help + note;
    }

    /// <summary>
    /// The saving note shows only for one pass or fewer, and only when the saving is known. Any
    /// other case gives an empty string.
    /// </summary>
    public static string PassesRowDetail(int passes, bool savingKnown = true)
        => passes <= 1 && savingKnown ? "SPLIT SAVES UNDER 1 m/s" : "";

    public static string PassesRowTip(bool savingKnown)
        => savingKnown ? "Number of burns. A split into more passes saves little on a short burn." : "Number of burns.";

    public static string SearchLabel(double minS, double maxS) => $"SEARCH: TOF {Fmt.Time(minS)} TO {Fmt.Time(maxS)}";

    public static string AllPartsLabel(int parts) => $"ALL PARTS: {parts.ToString(Inv)}";

    /// <summary>
    /// Singular wording is used only for exactly one value. Zero still takes the plural form, as
    /// "Reset the 0 changed values...".
    /// </summary>
    public static string ResetFoldQuestion(int changed)
        => changed == 1
            ? "Reset the changed value of this fold to its default?"
            : $"Reset the {changed.ToString(Inv)} changed values of this fold to their defaults?";

    public static string ResetSetQuestion(int changed, string set)
        => changed == 1
            ? $"Reset 1 {set} value to its default?"
            : $"Reset {changed.ToString(Inv)} {set} values to their defaults?";

    /// <summary>
    /// The editor wins over the craft check. Outside the editor, having a craft means guidance is
    /// switched off.
    /// </summary>
    public static string TuneSetsNeed(bool editor, bool hasCraft)
        => editor ? "IN FLIGHT ONLY"
            : hasCraft ? "GUIDANCE OFF. SET GUIDANCE ENABLED IN PREFERENCES."
            : "Tuning and diagnostics need a controlled craft.";

    /// <summary>
    /// Picks the description of a TUNE set.
    /// </summary>
    public static string TuneSetCard(TuneSet set)
    {
        // Sets without their own case fall to the default read-only diagnostics sentence.
        switch (set)
        {
            case TuneSet.Afc:
                return "Guidance switch, console key and opening behavior.";
            case TuneSet.Ascent:
                return "Ascent tuning. Check here on a missed orbit.";
            case TuneSet.Recover:
                return "Boostback tuning. Check here on a missed site.";
            case TuneSet.Landing:
                return "Landing tuning, one mode at a time.";
            default:
                return "Live AFC values and solver output. Read-only.";
        }
    }

    /// <summary>
    /// Picks the text shown while a diagnostics view has no data.
    /// </summary>
    public static string DiagEmpty(TuneDiagnostics view)
    {
        // Aero and Atmosphere share one sentence. Views without their own case get the G-FOLD
        // sentence from the default branch.
        switch (view)
        {
            case TuneDiagnostics.Ascent:
                return "Empty until a plan is calculated or a climb flies.";
            case TuneDiagnostics.Boostback:
                return "Empty until a boostback flies.";
            case TuneDiagnostics.Aero:
                return "Empty until AFC samples the air around this craft.";
            case TuneDiagnostics.Atmosphere:
                return "Empty until AFC samples the air around this craft.";
            case TuneDiagnostics.Log:
                return "Empty until touchdown guidance flies.";
            case TuneDiagnostics.FlightPlan:
                return "Empty until a burn is planned or the craft has an orbit.";
            default:
                return "Empty until a G-FOLD descent solves.";
        }
    }

    /// <summary>
    /// Formats a solver's result line.
    /// </summary>
    public static string PlanSolve(string message, int iterations, int accepted, double wallSeconds)
    {
        // The message is uppercased first, so the search for "ITERATIONS" ignores how the solver
        // capitalized it. The count is added only when the message does not already name
        // iterations. For example, "converged" with 12 iterations, 9 accepted and 1.234 s gives
        // "CONVERGED, 12 ITERATIONS (9 ACCEPTED), 1.2 s".
        var text = message.ToUpperInvariant();
        if (!text.Contains("ITERATIONS", StringComparison.Ordinal))
        {
            text += $", {iterations.ToString(Inv)} ITERATIONS";
        }
        return text + $" ({accepted.ToString(Inv)} ACCEPTED), {wallSeconds.ToString("F1", Inv)} s";
    }

    public static string PlanBurn(double seconds) => seconds.ToString("F1", Inv) + " s";

    public static string PlanIdeal(double idealDvMs) => Fmt.DvWhole(idealDvMs) + " IDEAL";

    public static string Stages(int count) => count == 1 ? "1 STAGE" : count.ToString(Inv) + " STAGES";

    /// <summary>
    /// A share below 1e-9, which includes zero and every negative value, prints as "0". Larger
    /// shares print as a percent with four decimals, so 0.00012 gives "0.0120 %".
    /// </summary>
    public static string MirrorError(double share) => share < 1e-09 ? "0" : (share * 100d).ToString("F4", Inv) + " %";

    public static string LimitsTip(bool hasAir)
        => hasAir
            ? "Limits dynamic pressure and acceleration of the climb. The plan uses MAX Q."
            : "Limits acceleration of the climb. MAX Q has no effect without atmosphere.";

    public static string BoostersTip(int stages)
        => "Sets a return site for a stage. The solved climb sizes the propellant the stage keeps for it."
            + (stages <= 0 ? " No stage can use it: no separating part carries a command pod." : "");

    public static string FoldHolds(string contents) => $"HOLDS: {contents}.";

    /// <summary>
    /// Formats the LIMITS label of the ascent page.
    /// </summary>
    public static string LimitsLabel(bool hasAir, double maxQKpa, bool gLimitOn, double gLimit)
    {
        // The "0.##" format drops trailing zeros, so a limit of 3.0 reads "3 g" and 2.55 reads
        // "2.55 g".
        var glim = gLimitOn ? $"G-LIMIT {gLimit.ToString("0.##", Inv)} g" : "G-LIMIT OFF";
        // MAX Q is shown only with air, formatted "0.#", so 25.04 kPa reads "25".
        return hasAir
            ? $"LIMITS: MAX Q {maxQKpa.ToString("0.#", Inv)} kPa, {glim}"
            : $"LIMITS: {glim}";
    }

    /// <summary>
    /// Formats the BOOSTERS label.
    /// </summary>
    public static string BoostersLabel(int stages, int withSite, double reserveKg)
    {
        // A reserve shows only when it is above zero. NaN fails that test as well and is treated
        // as no reserve.
        var reserve = reserveKg > 0 ? $"RESERVE {Fmt.Tons(reserveKg)}" : "";
        // With no usable stage, a leftover reserve is still shown through Fmt.Sentence, and
        // otherwise the label reads NONE.
        if (stages <= 0)
        {
            return reserve.Length > 0 ? $"BOOSTERS: {Fmt.Sentence(reserve)}" : "BOOSTERS: NONE";
        }
        // For example, stages 3 and withSite 1 with no reserve give "BOOSTERS: 1/3 WITH SITE".
        var sites = $"{withSite.ToString(Inv)}/{stages.ToString(Inv)} WITH SITE";
        return $"BOOSTERS: {sites}" + (reserve.Length > 0 ? ", " + reserve : "");
    }

    /// <summary>
    /// Formats the reserve line for one booster and reports through warn whether it needs a
    /// warning.
    /// </summary>
    public static string BoosterReserve(bool hasSite, bool armed, bool staged, double reserveKg, double boostbackDvMs, double landingDvMs, string note, out bool warn)
    {
        // warn is cleared first, so only the not-armed branch sets it and every other return
        // leaves it false.
        warn = false;
        // The checks run in order: staged, then no site, then not armed, then no reserve, so a
        // staged booster reports the handover even without a site.
        if (staged)
        {
            return "STAGED. HANDOVER: BOOSTBACK.";
        }
        if (!hasSite)
        {
            return "";
        }
        if (!armed)
        {
            warn = true;
            return $"NOT ARMED: {(note.Length > 0 ? note : "WAITING FOR STAGE MODEL")}";
        }
        // Written as a negated comparison so zero, negative and NaN reserves all take this branch.
        // A finite boostback delta-v then means no reserve is needed.
        if (!(reserveKg > 0))
        {
            return double.IsFinite(boostbackDvMs)
                ? "NONE NEEDED"
                : ReserveWaitsForPlan;
        }
        // The split is shown only when both delta-v values are finite. For example, 1500 kg, 300
        // and 450 give "1.50 t: 300 m/s BOOSTBACK + 450 m/s LANDING", and otherwise just "1.50 t".
        return double.IsFinite(boostbackDvMs) && double.IsFinite(landingDvMs)
            ? $"{(reserveKg / 1000d).ToString("F2", Inv)} t: {boostbackDvMs.ToString("F0", Inv)} m/s BOOSTBACK + {landingDvMs.ToString("F0", Inv)} m/s LANDING"
            : (reserveKg / 1000d).ToString("F2", Inv) + " t";
    }

    public static string LaunchNoPlan(bool onGround)
        => onGround ? "SOLVE DRAWS THE CLIMB." : "NO PLAN OR FLOWN TRACK.";

    public static string SiteNonePicked(string body) => $"SITE {body}: NONE";

    public static string NoSiteAnswer(string verb, double latDeg, double lonDeg)
        => $"NO SITE. {verb} TO {latDeg.ToString("F3", Inv)}, {lonDeg.ToString("F3", Inv)}.";

    /// <summary>
    /// The minimum-throttle check comes first, so a minimum TWR of 1.2 rules out hovering even with
    /// plenty of full thrust. A TWR of exactly 1.0 at either end still counts as possible.
    /// </summary>
    public static string HoverVerdict(double minTwr, double fullTwr)
        => minTwr > 1.0
            ? $"TWR {minTwr.ToString("F2", Inv)} AT MIN THROTTLE. NO HOVER."
            : fullTwr < 1.0
                ? $"TWR {fullTwr.ToString("F2", Inv)} AT FULL THROTTLE. NO HOVER."
                : $"TWR {minTwr.ToString("F2", Inv)} AT MIN THROTTLE. HOVER POSSIBLE.";

    /// <summary>
    /// Applies the same two tests as HoverVerdict, so this flag and the verdict text always agree.
    /// </summary>
    public static bool HoverThrustFails(double minTwr, double fullTwr) => minTwr > 1.0 || fullTwr < 1.0;

    public static bool HoverIsFar(double altitudeM) => altitudeM > HoverFarMeters;

    public static string BrakingStart(double km) => $"BRAKING START {Fmt.KmFine(km)}";

    public static string VerticalGate(double meters) => $"VERTICAL GATE {Fmt.Distance(meters)}";

    public static string PeakQ(double kpa) => $"MAX Q {kpa.ToString("F0", Inv)} kPa";

    public static string QLimits(double maxQKpa, double maxQAlphaPaRad)
        => $"Q LIMIT {maxQKpa.ToString("F0", Inv)} kPa, Q-ALPHA {maxQAlphaPaRad.ToString("F0", Inv)} Pa rad";

    public static string QLimitShort(double maxQKpa) => $"Q LIMIT {maxQKpa.ToString("F0", Inv)} kPa";

    public static string MinThrottle(double percent) => $"MIN {percent.ToString("F0", Inv)} %";

    /// <summary>
    /// The sign is dropped, so a plane change of -3 degrees reads the same as +3.
    /// </summary>
    public static string PlaneChange(double deg)
        => $"PLANE CHANGE {Fmt.Deg(Math.Abs(deg))}";

    public static string BurnAtNode(bool descending)
        => descending ? "BURN AT DESC NODE" : "BURN AT ASC NODE";

    public static string StoppedAt(double metersAboveSite) =>
        $"STOPPED AT {Fmt.Distance(metersAboveSite)}";

    /// <summary>
    /// Pass lines share PassTrack, so PassClosest is "CLOSEST " followed by the same
    /// distance-and-time text.
    /// </summary>
    public static string PassTrack(double km, double inSeconds) => $"{Fmt.KmFine(km)} IN {Fmt.Time(inSeconds)}";
    public static string PassNext(bool alsoClosest) => alsoClosest ? "NEXT PASS IS CLOSEST" : "NEXT PASS";
    public static string PassClosest(double km, double inSeconds) => $"CLOSEST {PassTrack(km, inSeconds)}";
    public static string PassFlies(double km, double inSeconds) => $"PASS IN {Fmt.Time(inSeconds)}, NOW {Fmt.KmFine(km)} OFF";
    public static string BrakingIn(double seconds)
        => $"BRAKING T-{Fmt.Time(seconds)}";
    public static string PassWithin(double km) => $"WITHIN {Fmt.Km(km)}";

    public static string PorkchopRampName(bool arrival) => arrival ? "ARRIVAL SPEED" : "DEPARTURE DV";

    public static string PorkchopOnBoard(double onBoardMs) =>
        double.IsFinite(onBoardMs) ? $"HAS {Fmt.DvWhole(onBoardMs)}" : "";

    /// <summary>
    /// Exact, case-sensitive matching. Any other text, including "-" and an empty string, gives
    /// Owner.None, which HeadOwner turns into Player.
    /// </summary>
    public static Owner OwnerOfFlownBy(string flownBy) => flownBy switch
    {
        "AFC" => Owner.Afc,
        "STOCK AUTO" => Owner.Stock,
        "AFC PLANS + STOCK AUTO" => Owner.AfcPlansStockFlies,
        "MANUAL" => Owner.Player,
        _ => Owner.None,
    };

    /// <summary>
    /// Builds the three-part footer mark for an owner. Settings gives no mark at all.
    /// </summary>
    public static OwnerMark FooterMark(Owner owner, string flownBy, int burns = 1) => owner switch
    {
        Owner.Afc => new("EXEC: AFC", "", ""),
        Owner.Stock => new("EXEC:", "STOCK AUTO", ""),
        Owner.AfcPlansStockFlies =>
            burns > 1 ? new(FlownBy.PlansMany(burns), "STOCK", "BURNS") : new("EXEC: PLANS ", "STOCK", "BURN"),
        Owner.StockThenAfc => new("EXEC:", "STOCK AUTO", "THEN AFC"),
        Owner.Player => new("EXEC: MANUAL", "", ""),
        Owner.Settings => OwnerMark.None,
        _ => flownBy == "-" ? OwnerMark.None : new("EXEC: " + flownBy, "", ""),
    };

    /// <summary>
    /// Builds the outcome sentence for a guidance mode, with the verb checked before the mode.
    /// </summary>
    public static string GuidanceOutcome(GuidanceModeId mode, string verb, in OutcomeFacts f)
    {
        // The AutoStage note carries a leading space so it can be appended to any sentence.
        var arms = f.AutoStageArms ? " " + AutoStageArmsNote : "";
        // The four launch verbs are matched exactly and checked before the mode. Any of them
        // overrides the mode-based text below, whatever mode is passed.
        if (verb == "LAUNCH (BACKUP)")
        {
            return "Flies the GRAVITY TURN, not the solved plan." + arms;
        }
        if (verb == "SOLVE + LAUNCH")
        {
            return "Solves the plan and launches." + arms;
        }
        if (verb == "SOLVE + ARM")
        {
            return "Solves the plan and arms for the window." + arms;
        }
        if (verb == "ARM")
        {
            // An empty target falls back to the generic launch-window sentence.
            return (f.Target.Length > 0 ? $"Waits for the window of {f.Target}, then launches." : "Waits for the launch window, then launches.") + arms;
        }

        switch (mode)
        {
            case GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn:
                // When AFC may fly, the sentence is just the AutoStage note. TrimStart removes its
                // leading space, and with no note the result is empty.
                return ((f.MayFly ? "" : MayOffLaunch) + arms).TrimStart();
            case GuidanceModeId.Boostback:
                return "Turns the booster back to its site.";
            case GuidanceModeId.DeorbitLand:
                // Falling selects the sentence that puts the optional stock burn after the landing
                // choice. An empty solver name drops the "with" phrase in both branches.
                if (!f.Falling)
                {
                    return f.Solver.Length > 0 ? $"Burns out of orbit, then lands with {f.Solver}." : "Burns out of orbit, then lands.";
                }
                return f.Solver.Length > 0 ? $"Lands with {f.Solver}, with a stock burn first if needed." : "Lands, with a stock burn first if needed.";
            case GuidanceModeId.EntryHere:
                // The touchdown tail needs both the handover flag and a finite duration. The
                // duration is rounded to whole seconds, so 12.6 reads "last 13 s".
                var last = f.HandToTouchdown && double.IsFinite(f.TouchdownLastS)
                    ? $" TOUCHDOWN flies the last {f.TouchdownLastS.ToString("F0", Inv)} s."
                    : "";
                return "Glides engine off, then flies the landing burn." + last;
            case GuidanceModeId.SixDofHere:
                return "Flies a powered descent to the ground.";
            case GuidanceModeId.GfoldHere:
                // With HoverFlies set, a finite HoverFromM adds the starting height in whole
                // meters. Otherwise HoverKnown chooses between the explicit ground-descent
                // sentence and a plain G-FOLD one.
                if (f.HoverFlies)
                {
                    return double.IsFinite(f.HoverFromM)
                        ? $"Flies a G-FOLD descent, then hovers down from {f.HoverFromM.ToString("F0", Inv)} m."
                        : "Flies a G-FOLD descent, then hovers down.";
                }
                return f.HoverKnown ? GfoldNoHoverOutcome : "Flies a G-FOLD descent.";
            case GuidanceModeId.Hover:
                return "Stops the drift and sinks to the ground. Nudge to move.";
            default:
                return "";
        }
    }

    /// <summary>
    /// Builds the sentence for taking over from the running mode named by from.
    /// </summary>
    public static string TakeOverOutcome(GuidanceModeId mode, string from)
    {
        // The old mode's name is passed through InSentence, so "Hover" reads "hover" while an
        // all-caps name stays as it is.
        var name = InSentence(from);
        // Ascent modes always say LAUNCH, listed landing modes use SituationVerbs.VerbName, and
        // any other mode just ends the old one.
        return mode switch
        {
            GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn => $"Replaces {name} with LAUNCH.",
            GuidanceModeId.DeorbitLand or GuidanceModeId.Boostback or GuidanceModeId.EntryHere
                or GuidanceModeId.SixDofHere or GuidanceModeId.GfoldHere or GuidanceModeId.Hover
                => $"Replaces {name} with {SituationVerbs.VerbName(mode)}.",
            _ => $"Ends {name}.",
        };
    }

    /// <summary>Lowers the first letter of a capitalized word so it reads inside a sentence; all-caps text stays as it is.</summary>
    public static string InSentence(string text)
    {
        // Lowers the first letter only when it is upper case and the second is lower case. So
        // "Hover" becomes "hover", while "HOVER", "A" and an empty string come back unchanged.
        if (text.Length <= 1 || !char.IsUpper(text[0]) || !char.IsLower(text[1]))
        {
            return text;
        }
        // ToLowerInvariant keeps the result the same whatever the player's culture.
        return char.ToLowerInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// Decides whether a message reports a failure of the given mode.
    /// </summary>
    public static bool FailureOf(string what, GuidanceModeId mode)
    {
        // The prefix test is ordinal and case-sensitive, and it matches whatever mode is passed.
        if (what.StartsWith("GUIDANCE FAULT", StringComparison.Ordinal))
        {
            return true;
        }
        var name = mode switch
        {
            GuidanceModeId.GfoldHere => "G-FOLD",
            GuidanceModeId.SixDofHere => "TOUCHDOWN",
            GuidanceModeId.EntryHere => "ENTRY",
            GuidanceModeId.Hover => "HOVER",
            GuidanceModeId.Boostback => "BOOSTBACK",
            GuidanceModeId.DeorbitLand => "LANDING",
            GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn => "ASCENT",
            _ => "",
        };
        // The mode name is searched anywhere in the text, ignoring case, so "Landing aborted"
        // counts for DeorbitLand. Modes with no name here match only the prefix above.
        return name.Length > 0 && what.Contains(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Formats a burn's delta-v, with an optional time and a share of the available budget.
    /// </summary>
    public static string BurnAnswer(double dvMs, string when, double budgetMs, bool chained = false)
    {
        var answer = Fmt.Dv(dvMs) + (when.Length > 0 ? " " + when : "");
        // A budget that is NaN, infinite, zero or negative leaves out the share and returns just
        // the delta-v and time.
        if (!double.IsFinite(budgetMs) || budgetMs <= 0)
        {
            return answer;
        }
        var percent = dvMs / budgetMs * 100d;
        // A positive burn under 1 % reads "UNDER 1 %" instead of rounding to zero. For example, 20
        // m/s of 3000 gives that, while 45 m/s of 3000 is 1.5 % and prints "2 %". A zero burn
        // prints "0 %".
        var share = dvMs > 0 && percent < 1 ? "UNDER 1 %" : percent.ToString("F0", Inv) + " %";
        return $"{answer}, {share} OF ~{budgetMs.ToString("F0", Inv)} m/s{(chained ? " LEFT" : "")}";
    }

    public static string PassesOutcome(int passes) => $"Adds pass 1 of {passes.ToString(Inv)}. AFC adds each next pass.";

    public static string ResetSetOutcome(int changed)
        => changed == 1
            ? "Resets 1 changed value to its default."
            : $"Resets {changed.ToString(Inv)} changed values to their defaults.";

    /// <summary>
    /// The last pass (pass at or beyond total) gets no line, since no passes follow it.
    /// </summary>
    public static string DeletePassLine(int pass, int total)
        => pass >= total ? "" : $"DELETE PASS {pass.ToString(Inv)} also ends the passes after it.";

    public static string FuelShort(double neededMs, double onBoardMs, bool chained = false)
    {
        // The negated comparison returns empty when fuel is enough or when either value is NaN. So
        // a line appears only when the need is known to exceed what is on board.
        if (!(neededMs > onBoardMs))
        {
            return "";
        }
        return $"NEEDS {neededMs.ToString("F0", Inv)} m/s, {(chained ? "LAST BURN LEAVES" : "HAS")} ~{onBoardMs.ToString("F0", Inv)}";
    }

    public static string NoDestination(string body)
        => body.Length > 0
            ? $"No destination from {body}. TRANSFER lists other craft and bodies with the same parent."
            : "No destination from here.";

    /// <summary>
    /// A landing way, when given, supplies the label instead of the page.
    /// </summary>
    public static string NextLabel(ConsolePage page, LandWay? way)
        => (way.HasValue ? LandWays.Label(way.Value) : ConsolePages.Label(page)) + " >";

    public static string OverPoweredFact(double floor) => $"FLOOR TOO HIGH: NO DESCENT ABOVE {floor.ToString("F2", Inv)}.";

    public static string LandingStopped(bool engineWasOff, bool burnDeleted)
        => "STOPPED. " + (engineWasOff ? "ENGINE OFF" : "ENGINE CUT") + (burnDeleted ? ", BURN DELETED." : ".");

    public static string PickRowTip(LandSolver solver) => $"Selects {LandSolvers.Label(solver)} in the table.";

    public static string LegsStowedCard(double deployedM, double nowM)
        => $"The plan assumes the legs down: COM ABOVE LEGS is {deployedM.ToString("F1", Inv)} m. With the legs as they are, it is {nowM.ToString("F1", Inv)} m.";

    public static string ApseMargin(bool setPeriapsis, double marginKm)
        => $"Target at least {marginKm.ToString("F0", Inv)} km {(setPeriapsis ? "below AP" : "above PE")}";

    public static string NodeChoice(bool descending, double dvMs, double inS) => (descending ? "DESC " : "ASC ") + NodeCost(dvMs, inS);

    public static string NodeLine(double ascendingMs, double ascendingS, double descendingMs, double descendingS)
        => "ASC NODE " + NodeCost(ascendingMs, ascendingS) + "\nDESC NODE " + NodeCost(descendingMs, descendingS);

    /// <summary>
    /// Either value being NaN or infinite makes the whole cost "NONE" rather than printing one
    /// half.
    /// </summary>
    static string NodeCost(double dvMs, double inS)
        => !double.IsFinite(dvMs) || !double.IsFinite(inS) ? "NONE" : Fmt.DvWhole(dvMs) + ", " + Fmt.TimeShort(inS);

    /// <summary>
    /// Only the exact HoverNoThrust text is swapped for PickAnotherWay. Every other problem is
    /// shown as is.
    /// </summary>
    public static string HoverProblemLine(string problem) => problem == HoverNoThrust ? PickAnotherWay : problem;

    /// <summary>
    /// Every ": " in the progress text becomes ", ", and the elapsed time is shown in whole
    /// seconds.
    /// </summary>
    public static string PlanProgress(string progress, double elapsedS)
        => $"{progress.Replace(": ", ", ")} ({elapsedS.ToString("F0", Inv)} s)";

    public static string PlanProgressShort(string progress, double elapsedS)
    {
        // Only the text before the first colon is kept. A colon at index 0, or no colon at all,
        // keeps the whole progress text.
        var colon = progress.IndexOf(':');
        var stage = colon > 0 ? progress.Substring(0, colon) : progress;
        // For example, "PHASE 2: ITER 5" after 12 s gives "SOLVING, PHASE 2 (12 s)". An empty
        // progress gives "SOLVING (12 s)".
        return stage.Length <= 0
            ? $"SOLVING ({elapsedS.ToString("F0", Inv)} s)"
            : $"SOLVING, {stage} ({elapsedS.ToString("F0", Inv)} s)";
    }

    public static string LaunchWaitVerb(bool atWindow) => atWindow ? "ARMED" : "LAUNCH ARMED";

    public static string LaunchWaitTip(bool atWindow)
        => atWindow ? "Arms for the launch window when the plan is ready." : "Launches when the plan is ready.";

    public static string WhenReadyVerb(bool atWindow) => atWindow ? "ARM" : "LAUNCH";

    public static string CalculatingVerbTip(bool atWindow)
        => atWindow ? "Arms for the window when the plan is ready." : "Launches when the plan is ready.";

    /// <summary>
    /// A negative periapsis means the flown path has no orbit, so only the apoapsis is shown
    /// against the goal.
    /// </summary>
    public static string FlownAgainstGoal(double peKm, double apKm, double goalPeKm, double goalApKm)
        => (peKm < 0 ? "FLOWN TO AP " + Fmt.Km(apKm) : "FLOWN " + Fmt.Orbit(peKm, apKm)) + ", GOAL " + Fmt.Orbit(goalPeKm, goalApKm);

    /// <summary>
    /// Both apses must be finite, the periapsis non-negative, and each within the larger of 5 km or
    /// 2 % of its goal. For example, goal 80/100 accepts 83/104, and a 1000 km goal allows 20 km. A
    /// NaN goal never passes.
    /// </summary>
    public static bool GoalReached(double peKm, double apKm, double goalPeKm, double goalApKm)
        => double.IsFinite(peKm) && double.IsFinite(apKm) && peKm >= 0
            && Math.Abs(peKm - goalPeKm) <= Math.Max(5d, 0.02 * Math.Abs(goalPeKm))
            && Math.Abs(apKm - goalApKm) <= Math.Max(5d, 0.02 * Math.Abs(goalApKm));

    public static string WindowCountdown(double waitS, bool descending, double leadS, double planShiftS = 0d)
    {
        var node = descending ? ", DESC NODE, " : ", ASC NODE, ";
        // Only an exact zero shift uses the plain form. Otherwise the countdown includes the
        // shift, so a 600 s wait with a -30 s shift counts down 570 s and says "30 s BEFORE".
        if (planShiftS == 0d)
        {
            return "T-" + Fmt.Time(waitS) + node + $"{leadS.ToString("F0", Inv)} s LEAD";
        }
        return "T-" + Fmt.Time(waitS + planShiftS) + node
            + $"PLAN TIME, {Math.Abs(planShiftS).ToString("F0", Inv)} s {(planShiftS > 0 ? "AFTER" : "BEFORE")} {leadS.ToString("F0", Inv)} s LEAD";
    }

    public static string ArmedLaunch(bool warping, bool autoLaunch, double planShiftS = 0d)
    {
        // Shifts under half a second, or NaN and infinite ones, are treated as no shift and use
        // the window wording.
        if (!double.IsFinite(planShiftS) || Math.Abs(planShiftS) < 0.5)
        {
            return warping ? "WARPING TO WINDOW"
                : autoLaunch ? "ARMED. LAUNCH AT WINDOW."
                : "ARMED. WARP TO WINDOW, LAUNCH FOLLOWS.";
        }
        // PlanLaunchShift turns the shift into whole seconds before or after the window, and each
        // of the three states then names the planned liftoff.
        var shift = PlanLaunchShift(planShiftS);
        return warping ? $"WARPING TO PLANNED LIFTOFF, {shift}."
            : autoLaunch ? $"ARMED. LAUNCH AT PLANNED LIFTOFF, {shift}."
            : $"ARMED. WARP TO PLANNED LIFTOFF, {shift}, LAUNCH FOLLOWS.";
    }

    public static string OptimiseTimingLabel(bool hasTarget) => hasTarget ? "SOLVE LIFTOFF" : "SOLVE LAN";

    public static string PlanBooster(double reserveKg, double boostbackDvMs, double landingDvMs, double separationS)
        => $"RESERVE {(reserveKg / 1000d).ToString("F2", Inv)} t: {boostbackDvMs.ToString("F0", Inv)} m/s BOOSTBACK + {landingDvMs.ToString("F0", Inv)} m/s LANDING, SEPARATION T+{separationS.ToString("F0", Inv)} s";

    public static string PlanLaunchShift(double delayS)
        => $"{Math.Abs(delayS).ToString("F0", Inv)} s {(delayS > 0 ? "AFTER" : "BEFORE")} WINDOW";

    public static string PlanLanChosen(double lanDeg) => $"{lanDeg.ToString("F2", Inv)} deg, SOLVED FOR PAD";

    public static string TargetOrbit(double peKm, double apKm, double incDeg) => Fmt.Orbit(peKm, apKm) + ", INC " + Fmt.Deg(incDeg);

    /// <summary>
    /// Chooses the launch page's plan status line.
    /// </summary>
    public static string LaunchAnswer(string why, string stored, bool planUsable, bool flyConvex, double massToOrbitKg, int stagesPlanned, int stagesAvailable)
    {
        // A stored message wins only when the plan is unusable and the message is not one of the
        // two in-progress statuses. Next comes a stale reason through PlanState, then the
        // gravity-turn fallback, then the full ready line.
        if (!planUsable && stored.Length > 0 && !IsPlanStatusTransient(stored))
        {
            return stored;
        }
        if (why.Length > 0)
        {
            return PlanState(why);
        }
        if (!flyConvex)
        {
            return "READY: GRAVITY TURN";
        }
        return $"{PlanReadyWord}: {Fmt.Tons(massToOrbitKg)} TO ORBIT, {stagesPlanned.ToString(Inv)}/{stagesAvailable.ToString(Inv)} STAGES";
    }

    static bool IsPlanStatusTransient(string stored) => stored == "STARTING..." || stored == "SOLVING...";

    /// <summary>
    /// The line shows only when a payer is named and the shortfall is at most 0.5 m/s. A NaN
    /// shortfall fails the negated test and gives an empty string.
    /// </summary>
    public static string BurnFuelLine(string payer, double propellantKg, double shortMs)
        => !(shortMs <= 0.5) || payer.Length <= 0 ? "" : $"PAID BY {payer}, ~{Fmt.Mass(propellantKg)}";

    public static string PassesPaidBy(string payer) => payer.Length > 0 ? "PAID BY " + payer : "";

    public static string PassesPlan(string goal, int passes)
        => goal.Length > 0 ? $"{goal} IN {passes.ToString(Inv)} PASSES" : "";

    public static string PassesGoal(string goal, int passes)
        => goal.Length > 0 ? $"GOAL: {PassesPlan(goal, passes)}." : "";

    /// <summary>
    /// Chooses which orbit value a burn's goal names.
    /// </summary>
    public static string BurnGoal(double nowPeKm, double nowApKm, double afterPeKm, double afterApKm, bool closes)
    {
        if (!closes)
        {
            return Escapes;
        }
        // Changes under 1 km in both apses show the whole orbit. Otherwise the apse that changes
        // more is named, with ties going to AP. For example, 100/200 to 100/400 gives the
        // apoapsis.
        var peChange = Math.Abs(afterPeKm - nowPeKm);
        var apChange = Math.Abs(afterApKm - nowApKm);
        if (peChange < 1 && apChange < 1)
        {
            return "ORBIT " + Fmt.Orbit(afterPeKm, afterApKm);
        }
        return apChange >= peChange ? "AP " + Fmt.Km(afterApKm) : "PE " + Fmt.Km(afterPeKm);
    }

    public static string PassesShort(double shortMs) => $"Fuel ~{shortMs.ToString("F0", Inv)} m/s short of the goal.";

    public static string PassWaits(bool rcs) => rcs ? "EXEC: AFC RCS burns it." : "EXEC: STOCK AUTO burns it.";

    public static string FlyPassTip(bool rcs)
        => (rcs ? "AFC burns the pass with the RCS thrusters." : "Hands the pass to STOCK AUTO, like AUTO on the BURN gauge.")
            + " It burns at the planned time. AFC adds the next pass when this one ends.";

    /// <summary>
    /// Builds the ascent header values in display order.
    /// </summary>
    public static HeadValue[] AscentNumbers(bool bound, double apKm, double apGoalKm, double peKm, double peGoalKm, double marginMs = double.NaN)
    {
        // The apoapsis comes first, and only when bound. It is followed by periapsis and margin,
        // in an order that depends on whether the path is suborbital.
        var values = new List<HeadValue>(3);
        if (bound)
        {
            values.Add(new HeadValue(
                $"AP {apKm.ToString("F0", Inv)} km, TARGET {apGoalKm.ToString("F0", Inv)}",
                1,
                $"AP {apKm.ToString("F0", Inv)} km",
                PlanTone.Plain));
        }
        // A negative periapsis marks the path suborbital. The margin then comes before "PE BELOW
        // GROUND"; otherwise it comes after the periapsis.
        var suborbital = peKm < 0;
        // The margin prints with a sign, and zero shows as "+0" because the first format section
        // covers zero. A margin at or below zero is marked Warn. It is added only when finite.
        var margin = new HeadValue(
            $"MARGIN {marginMs.ToString("+0;-0", Inv)} m/s",
            suborbital ? 0 : 2,
            "",
            marginMs <= 0 ? PlanTone.Warn : PlanTone.Plain);
        if (suborbital && double.IsFinite(marginMs))
        {
            values.Add(margin);
        }
        values.Add(suborbital
            ? new HeadValue(PeBelowGround, 3, "", PlanTone.Plain)
            : new HeadValue(
                $"PE {peKm.ToString("F0", Inv)} km, TARGET {peGoalKm.ToString("F0", Inv)}",
                0,
                $"PE {peKm.ToString("F0", Inv)} km",
                PlanTone.Plain));
        if (!suborbital && double.IsFinite(marginMs))
        {
            values.Add(margin);
        }
        return values.ToArray();
    }

    public static HeadValue[] GlideNumbers(double downM, double crossM, double entryInS = double.NaN)
    {
        // The miss distance is the straight-line combination of both offsets. For example, -3000 m
        // down and 4000 m cross give a 5 km miss, described as "3.0 SHORT, 4.0 LEFT".
        var missKm = Math.Sqrt(downM * downM + crossM * crossM) / 1000d;
        var miss = "MISS " + Fmt.KmFine(missKm);
        var where = $"{(Math.Abs(downM) / 1000d).ToString("F1", Inv)} {(downM < 0 ? "SHORT" : "LONG")}, {(Math.Abs(crossM) / 1000d).ToString("F1", Inv)} {(crossM < 0 ? "RIGHT" : "LEFT")}";
        var missValue = new HeadValue(miss + ", " + where, 0, miss, PlanWords.MissTone(missKm, true));
        // The entry countdown is added only when it is finite and positive. Otherwise a single
        // value is returned.
        if (!double.IsFinite(entryInS) || !(entryInS > 0))
        {
            return new[] { missValue };
        }
        return new[] { missValue, new HeadValue("ENTRY T-" + Fmt.Time(entryInS), 0, "", PlanTone.Plain) };
    }

    public static string AscentToGo(double speedMs, double distanceKm)
        => $"SPEED TO GAIN {speedMs.ToString("F0", Inv)} m/s, DISTANCE TO GO {distanceKm.ToString("F0", Inv)} km";

    public static string BrakingToGo(double speedMs) => $"DV TO GO {speedMs.ToString("F0", Inv)} m/s.";

    public static string ImpactCard(double seconds) => $"IMPACT T-{Fmt.Time(seconds)} with no further burn.";

    public static string ImpactOff(double km) => $"IMPACT {Fmt.KmFine(km)} OFF";

    /// <summary>
    /// Labels ending in a hyphen, such as LandsIn, are joined to the time directly. Any other label
    /// gets a space.
    /// </summary>
    public static string Tgo(string label, string time) => label.EndsWith('-') ? label + time : label + " " + time;

    public static string StockBurnName(bool burning) => burning ? "BURN ACTIVE" : "BURN ARMED";

    public static string StockBurnWhen(bool burning, string toIgnition) => burning ? "ACTIVE" : "IN " + toIgnition;

    public static string StepOf(int step, int steps) => $"STEP {step.ToString(Inv)}/{steps.ToString(Inv)}";

    /// <summary>
    /// Rebuilds a refusal message so it starts with one "REFUSED: " prefix.
    /// </summary>
    public static string RefusedAnswer(string fitText, string line)
    {
        const string Refused = "REFUSED: ";
        // fitText is preferred when it has text. Anything up to and including the first "REFUSED:
        // ", matched without regard to case, is cut before the prefix is added again. So "Mode
        // refused: Needs orbit" becomes "REFUSED: needs orbit".
        var text = fitText.Length > 0 ? fitText : line;
        var at = text.IndexOf(Refused, StringComparison.OrdinalIgnoreCase);
        return Refused + InSentence(at >= 0 ? text.Substring(at + Refused.Length) : text);
    }

    public static string HandOversLabel(bool entryTakesGlide, double glideAtS, bool touchdownTakesBurn, double burnLastS)
    {
        var entry = entryTakesGlide ? $"ENTRY AT IMPACT T-{glideAtS.ToString("F0", Inv)} s" : "ENTRY OFF";
        var touchdown = touchdownTakesBurn ? $"TOUCHDOWN LAST {burnLastS.ToString("F0", Inv)} s" : "TOUCHDOWN OFF";
        return "HANDOVER: " + entry + ", " + touchdown;
    }

    public static string HoverHandOverLabel(double fromM, bool hoverCanFly, bool known = true)
    {
        // When the craft cannot hover, the fixed text is returned and fromM is not shown.
        if (!hoverCanFly)
        {
            return "HANDOVER: NO HOVER (THRUST)";
        }
        return known
            ? $"HANDOVER: HOVER FROM {fromM.ToString("F0", Inv)} m"
            : $"HANDOVER: HOVER FROM {fromM.ToString("F0", Inv)} m (IF HOVER)";
    }

    /// <summary>
    /// Entry gets a sentence about the missing air plan, and every other solver says it flies to
    /// the ground itself.
    /// </summary>
    public static string NoHandOversTip(LandSolver solver)
        => solver != LandSolver.Entry
            ? $"{LandSolvers.Label(solver)} flies to the ground. Nothing to hand over."
            : "No air, no ENTRY plan. Nothing to hand over.";

    public static string QRelaxedNote(double askedKpa, double usedKpa)
        => $"MAX Q {askedKpa.ToString("0.#", Inv)} kPa OUT OF REACH. PLAN USES {usedKpa.ToString("0.#", Inv)} kPa.";

    public static string FlightTimeTip(string hohmannTime) => $"The range SOLVE searches. A Hohmann transfer takes {hohmannTime}.";

    public static string EstimateBasis(bool loadedBurn) => loadedBurn ? "ESTIMATE: LOADED BURN" : "ESTIMATE: CRAFT NOW";

    public static string NoPlanAnswer(bool arms) => arms ? "NO PLAN. SOLVE + ARM." : "NO PLAN. SOLVE + LAUNCH.";

    /// <summary>
    /// Maps a plan's stale reason to the status shown. An empty reason stays empty, NO PLAN and NO
    /// SOLUTION pass through, a planned-liftoff reason becomes PlanOld, and anything else is
    /// prefixed "PLAN OUT OF DATE: ".
    /// </summary>
    public static string PlanState(string why) => why switch
    {
        "" => "",
        NoPlanYet => NoPlanYet,
        "NO SOLUTION" => "NO SOLUTION",
        _ when why.StartsWith(PlanTimeWhy, StringComparison.Ordinal) => PlanOld,
        _ => "PLAN OUT OF DATE: " + why,
    };

    public static string BackupPlanState(string status) => status == PlanOld ? PlanOldPlain : status;

    public static string PassDone(int done, int next, string inTime)
        => $"PASS {done.ToString(Inv)} COMPLETE. PASS {next.ToString(Inv)} IN {inTime}.";

    public static string PassLink(int next) => $"PASS {next.ToString(Inv)} >";

    public static string NextBurnIn(string inTime) => $"BURN COMPLETE. NEXT BURN IN {inTime}.";

    /// <summary>
    /// Builds the finishing line for a completed action, adding the orbit or the next step when
    /// known.
    /// </summary>
    public static string Finished(string what, in SituationFacts f)
    {
        // The orbit is appended only in orbit with both apses finite. An orbit with a NaN apse
        // falls through to the bare sentence.
        if (f.Where == CraftSituation.Orbit && double.IsFinite(f.PeKm) && double.IsFinite(f.ApKm))
        {
            return what + ", " + Fmt.Orbit(f.PeKm, f.ApKm) + ".";
        }
        // Cruise and Fall point to landing as the next step. Ground and other situations end the
        // sentence with no suffix.
        if (f.Where == CraftSituation.Cruise || f.Where == CraftSituation.Fall)
        {
            return what + ". NEXT: LAND.";
        }
        return what + ".";
    }

    public static string FinishedBrief(string message)
    {
        // Messages starting with one of the two completion prefixes, comma included, are cut to
        // the short form. Any other message is returned unchanged.
        if (message.StartsWith("BURN COMPLETE, ", StringComparison.Ordinal))
        {
            return "BURN COMPLETE.";
        }
        return message.StartsWith("PASSES COMPLETE, ", StringComparison.Ordinal) ? "PASSES COMPLETE." : message;
    }

    /// <summary>
    /// An empty body name gives just "LANDED" with no trailing comma.
    /// </summary>
    public static string Landed(string body) => body.Length > 0 ? "LANDED, " + body : "LANDED";

    public static string BurnCreated(double dvMs, string inTime) => $"BURN CREATED: {Fmt.Dv(dvMs)} IN {inTime}.";

    public static string TransferCreated(double dvMs, string inTime) => $"TRANSFER CREATED: {Fmt.Dv(dvMs)} IN {inTime}.";

    public static string AtTargetApse(bool setPeriapsis) => setPeriapsis ? "ALREADY AT THIS PE" : "ALREADY AT THIS AP";

    /// <summary>
    /// Each component is shown to one decimal, with two spaces between components.
    /// </summary>
    public static string HoverSetpoint(double east, double north, double up)
        => $"E {east.ToString("F1", Inv)}  N {north.ToString("F1", Inv)}  UP {up.ToString("F1", Inv)} m/s";

    /// <summary>What the outcome sentence of a guidance mode depends on.</summary>
    internal readonly record struct OutcomeFacts(
        bool AutoStageArms = false,
        string Target = "",
        string Solver = "",
        bool HandToTouchdown = false,
        double TouchdownLastS = double.NaN,
        double HoverFromM = double.NaN,
        bool MayFly = true,
        bool HoverFlies = true,
        bool Falling = false,
        bool HoverKnown = true);
}
