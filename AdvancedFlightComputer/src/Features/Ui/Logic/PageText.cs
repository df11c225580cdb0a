/*
 * Holds the guidance console's fixed wording as constants and read-only arrays, and builds each
 * variable line with a small static method that takes numbers, flags or a facts struct and returns
 * a string, HeadValue rows, an OwnerMark or an Owner. No method keeps state. The only shared
 * values are the culture Inv and the hover range limit, and every number written into text goes
 * through Inv or an Fmt helper. Several methods compare incoming text with constants defined here,
 * such as HoverNoThrust, ReserveArmsLater, PlanOld, PlanTimeWhy and the owner words. Rewording one
 * of those constants therefore also changes what the matching code recognises. Paired label and
 * card arrays are read by position, so their orders must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The console's text: cards, tips, labels, refusals and outcome sentences.
/// </summary>

internal static class PageText
{
    /// <summary>
    /// Every string.Create and ToString call below passes this culture rather than the thread's. A
    /// decimal such as 3.5 then prints with the same separator on any machine. A new formatted
    /// number added here should pass Inv as well, or go through an Fmt helper.
    /// </summary>
    private static readonly CultureInfo Inv = Fmt.Inv;

    // =========================================================
    //  What applies everywhere.
    // =========================================================

    /// <summary>
    /// What still works in the editor.
    /// </summary>

    public const string FlightOnlyInEditor =
        "FLIGHT ONLY. EDITOR: STAGING, TUNE, STOCK PLANNER LINK ON TRANSFER.";
    /// <summary>
    /// FLY's tips, one per way the burn is flown.
    /// </summary>

    public const string FlyStockTip = "Hands the burn to STOCK AUTO, like AUTO on the BURN gauge. It burns at the planned time.";

    /// <summary>
    /// Counterpart of FlyStockTip for a burn the RCS thrusters fly. STOP is the only way the text
    /// gives to end it, while the stock tip ends at the planned burn.
    /// </summary>
    public const string FlyRcsTip = "AFC burns it with the RCS thrusters. STOP ends it.";

    /// <summary>
    /// Where a changed value is kept.
    /// </summary>

    public const string KeptRule = "Changed values are saved with the craft in the game save.";

    /// <summary>
    /// The Tag strings finish tips and say where a value is kept. WideCard appends TagEveryCraft
    /// after a newline, the same layout as the Saved per burn line that closes FlyWithTip,
    /// AttitudeTip and AllocatorTip.
    /// </summary>
    public const string TagEveryCraft = "Saved for every craft.";
    public const string TagSaveDefaults = "Saved with SAVE DEFAULTS.";
    public const string TagCraftDesign = "Saved per craft design.";
    public const string TagBurn = "Saved per burn.";

    /// <summary>
    /// Use this for switches that reset on every load, as opposed to TagGameSession, which lasts
    /// until the game closes.
    /// </summary>
    public const string TagNotKept = "Not kept, off after every load.";

    public const string TagGameSession = "Kept until the game closes, on at every start.";

    /// <summary>
    /// The ACTION FAILED band's OK: dismisses the band, the message stays in the LOG.
    /// </summary>

    public const string FailureOkTip = "Dismisses the band. The message stays in the LOG.";

    /// <summary>
    /// The ACTION FAILED band's retry.
    /// </summary>

    public const string TriesAgain = "Retries.";

    /// <summary>
    /// A tab chip's tip, stock chips.
    /// </summary>

    public const string StockChipTip = "Function of the stock game. AFC only uses it.";

    /// <summary>
    /// A page's EXEC label.
    /// </summary>

    public const string OnPressCard = "EXEC";

    /// <summary>
    /// The burn gauge drawer's card when nothing is active.
    /// </summary>

    public const string DrawerEmpty = "NONE ACTIVE. NO MESSAGES.";

    /// <summary>
    /// Short label for the warp button. BurnWarpTip carries the longer explanation, including the
    /// relabel to STOP WARP once warping starts.
    /// </summary>
    public const string BurnWarpLine = "TO BURN";
    public const string BurnWarpTip = "Warps to the burn time, as WARP on the stock BURN gauge. The button then reads STOP WARP.";
    /// <summary>
    /// Two ascent cards read by position. The first describes the solved climb with UPFG and the
    /// second the pitch-over climb, so the order must match the index that selects them.
    /// </summary>
    public static readonly string[] AscentCards = ["Solved climb or gravity turn, then UPFG to orbit.", "Pitch-over climb."];

    /// <summary>
    /// Read by the same index as ClimbCards: SOLVED goes with the solved climb inside MAX Q,
    /// GRAVITY TURN with the vertical rise and turn. A new climb needs an entry at the same
    /// position in both arrays.
    /// </summary>
    public static readonly string[] ClimbLabels = ["SOLVED", "GRAVITY TURN"];

    /// <summary>
    /// The second card describes the same gravity turn that TwrTip and ReachTip treat as unable to
    /// fly a plane change.
    /// </summary>
    public static readonly string[] ClimbCards =
        ["Solved climb inside MAX Q, then UPFG to orbit.", "Vertical rise, turn at a set rate, then UPFG to orbit."];

    // =========================================================
    //  The tabs.
    // =========================================================

    public const string MayOffTip =
        "Opens the GNC switches: AFC MAY STEER off ends the mode and cuts the engine, AFC MAY USE ENGINES off leaves engine and stages to MANUAL.";

    /// <summary>
    /// One card per launch plot, in plot order: altitude against downrange, then airspeed, pitch,
    /// dynamic pressure and throttle against time.
    /// </summary>
    public static readonly string[] LaunchViewCards =
    [
        "Altitude against downrange. Shows the whole climb.",
        "Airspeed against time. Shows where the plan speeds through the air.",
        "Pitch against time. Shows hard turns.",
        "Dynamic pressure against time, as a share of the limit. Shows how close the plan comes to MAX Q.",
        "Throttle against time. Shows where the plan throttles back.",
    ];
    /// <summary>
    /// NodeLabels and NodeCards pair by index. ASC NODE goes with the northward first turn, DESC
    /// NODE with the southward one.
    /// </summary>
    public static readonly string[] NodeLabels = ["ASC NODE", "DESC NODE"];
    public static readonly string[] NodeCards = ["First turn heads north.", "First turn heads south."];
    /// <summary>
    /// The closing blank line and Saved per burn sentence repeat TagBurn's wording, so the tip ends
    /// the same way as AttitudeTip and AllocatorTip.
    /// </summary>
    public const string FlyWithTip =
        "Selects engine or RCS for this burn. BY in the list shows who flies it now.\n\nSaved per burn.";

    /// <summary>
    /// Pairs by index with FlyWithCards. ENGINE/RCS is the stock engine burn with RCS only when no
    /// engine has propellant, and RCS ONLY hands the whole burn to AFC's thrusters.
    /// </summary>
    public static readonly string[] FlyWithLabels = ["ENGINE/RCS", "RCS ONLY"];

    /// <summary>
    /// The BURN WITH cards, one per choice.
    /// </summary>

    public static readonly string[] FlyWithCards =
    [
        "STOCK AUTO burns with the engine. AFC uses RCS when no engine has propellant.",
        "AFC burns with the RCS thrusters.",
    ];
    /// <summary>
    /// The attitude choice only matters for an RCS burn. AttitudeIfRcsNote states the same limit
    /// for the ENGINE/RCS case.
    /// </summary>
    public const string AttitudeTip =
        "Sets the attitude AFC holds during an RCS burn.\n\nSaved per burn.";

    /// <summary>
    /// Shown under the attitude row when the burn is set to ENGINE/RCS, because RCS takes over only
    /// if no engine has propellant at ignition.
    /// </summary>
    public const string AttitudeIfRcsNote =
        "Applies only if RCS takes the burn, when no engine has propellant at ignition.";
    /// <summary>
    /// Pairs by index with AttitudeCards. FREE is the first entry and its card says it picks
    /// whichever of HOLD or ALIGN uses less propellant.
    /// </summary>
    public static readonly string[] AttitudeLabels = ["FREE", "HOLD", "ALIGN"];

    /// <summary>
    /// The attitude cards, one per mode.
    /// </summary>

    public static readonly string[] AttitudeCards =
    [
        "Selects HOLD or ALIGN, whichever uses less propellant.",
        "Holds the attitude and fires the thruster mix that points at the burn.",
        "Slews the strongest RCS axis onto the burn, then fires.",
    ];
    /// <summary>
    /// Saved per burn, like the attitude and BURN WITH choices.
    /// </summary>
    public const string AllocatorTip =
        "Sets how AFC splits the burn among the RCS thrusters.\n\nSaved per burn.";

    /// <summary>
    /// Pairs by index with AllocatorCards. BY AXIS is also the fallback that the MIN FUEL card
    /// names when its linear program has no fitting mix.
    /// </summary>
    public static readonly string[] AllocatorLabels = ["BY AXIS", "MIN FUEL"];

    /// <summary>
    /// The allocator cards, one per choice.
    /// </summary>

    public static readonly string[] AllocatorCards =
    [
        "Fires the thrusters in axis groups while attitude control holds the torque. MIN FUEL falls back to it.",
        "Solves a linear program for the thruster mix with the least propellant. Falls back to BY AXIS when none fits.",
    ];
    /// <summary>
    /// Read-only in spirit: the tip says AFC sets the landing mode per craft and body, so it is not
    /// offered as a player choice.
    /// </summary>
    public const string SolverTip = "The landing mode. AFC sets it for the craft and the body.";

    // The porkchop.

    public const string TransferSelectTip =
        "Sets the porkchop color scale and moves the selection to the best cell of that kind. A click on the active segment returns to that cell.";

    /// <summary>
    /// One card per colour scale. The first selects the lowest departure delta-v cell, the second a
    /// cell balancing departure delta-v against arrival speed for a rendezvous. Their order must
    /// match the segments that TransferSelectTip describes.
    /// </summary>
    public static readonly string[] TransferSelectCards =
    [
        "The cell with the lowest departure delta-v.",
        "A cell with low departure delta-v and low arrival speed at the destination. For a rendezvous.",
    ];
    /// <summary>
    /// Label shown on the move buttons before a porkchop exists. MovePick takes its place once a
    /// solve has filled the plot.
    /// </summary>
    public const string MoveDisabled = "AFTER SOLVE";

    public const string MovePick = "MOVE PICK";

    /// <summary>
    /// The porkchop move buttons and their tips.
    /// </summary>

    public static readonly string[] MoveLabels = ["^", "v", "<", ">"];

    /// <summary>
    /// Read by the same index as MoveLabels. For example, index 2 pairs "&lt;" with one column
    /// left, which means a shorter flight time. Rows move along departure and columns along flight
    /// time, matching DepartAxis and FlightTimeAxis.
    /// </summary>
    public static readonly string[] MoveTips =
        ["Earlier departure: one row up the porkchop.", "Later departure: one row down the porkchop.",
         "Shorter flight time: one column left on the porkchop.", "Longer flight time: one column right on the porkchop."];

    /// <summary>
    /// Axis label for the porkchop rows, the departure delay. FlightTimeAxis names the column axis.
    /// </summary>
    public const string DepartAxis = "DEPART IN";

    /// <summary>
    /// The porkchop axis the flight time runs along.
    /// </summary>

    public const string FlightTimeAxis = "FLIGHT TIME";

    /// <summary>
    /// Shown for cells where no transfer exists, because of an impact or an infeasible departure.
    /// PorkchopNoneKey is the matching legend key.
    /// </summary>
    public const string PorkchopNoTransfer = "No transfer here: impact or infeasible departure.";

    /// <summary>
    /// Tip on a craft destination chip. Selecting it also changes the stock game's target.
    /// </summary>
    public const string CraftTargetChipTip = "Also sets the stock target.";

    // GNC: the craft's guidance switches and the page's own settings.

    public const string HowItFlies = "GNC";

    /// <summary>
    /// Its last sentence is the same wording as KeptRule, so both places describe storage the same
    /// way.
    /// </summary>
    public const string HowItFliesTip =
        "Finer settings of this page. The defaults need no change. Changed values are saved with the craft in the game save.";

    /// <summary>
    /// Tip for the SEARCH row. SearchLabel builds the row's caption from the flight-time range.
    /// </summary>
    public const string SearchTip =
        "Sets the quantity SOLVE searches and whether the destination also becomes the stock target.";

    /// <summary>
    /// The examples show the unit forms a time field takes, for instance 1h 28m. Enter applies the
    /// entry.
    /// </summary>
    public const string TimeFieldTip =
        "Time entry, such as 14m 24s, 1h 28m or 267d 6h. Enter applies it.";

    // ===== The plan's parameters and the staging delays. =====
    public const string Numbers = "PARAMETERS";
    /// <summary>
    /// PARAMETERS lists read-only inputs of the plan. DELAYS, below it, holds the editable staging
    /// delays.
    /// </summary>
    public const string NumbersTip = "Inputs of the plan, read-only.";
    /// <summary>
    /// Heading of the staging delays group. DelaysTip and DelaysRule explain how the numbers count.
    /// </summary>
    public const string Delays = "DELAYS";
    /// <summary>
    /// Built from two literals joined at compile time, so it stays a constant.
    /// </summary>
    public const string DelaysTip =
        "Delay from the staging trigger to the firing of a part, per craft and as defaults. " +
        "The part window also shows the delays of its stages.";
    /// <summary>
    /// Every delay counts from the same staging trigger. A decoupler given a shorter delay than its
    /// engine therefore fires before that engine lights.
    /// </summary>
    public const string DelaysRule =
        "Delays count from the staging trigger. A decoupler with a shorter delay than the engine fires first.";

    /// <summary>
    /// A group row's detail: the value edits this craft at once.
    /// </summary>

    public const string CraftDelaysDetail = "SECONDS, SAVED AT ONCE";

    /// <summary>
    /// A default row's detail.
    /// </summary>

    public const string DefaultDelaysDetail = "SECONDS";

    /// <summary>
    /// The saving group's head verb.
    /// </summary>

    public const string SaveDefaultsVerb = "SAVE DEFAULTS";

    /// <summary>
    /// The AutoStage note while it stays off until launch.
    /// </summary>

    public const string AutoStageOffUntilLaunch = "A launch arms AutoStage at lift-off.";

    /// <summary>
    /// The dv-ascent table's caption.
    /// </summary>

    public const string SequenceCaption = "DV PER SEQUENCE (m/s)";

    /// <summary>
    /// The RESET verbs of a fold's head and of a set.
    /// </summary>

    public const string ResetFold = "RESET";
    /// <summary>
    /// Same word as ResetFold. The fold and set buttons keep separate constants so either can be
    /// reworded alone.
    /// </summary>
    public const string ResetVerb = "RESET";
    /// <summary>
    /// Tuning values are live and reset on save load, unlike the per-craft values that KeptRule
    /// describes as saved in the game save.
    /// </summary>
    public const string TuningRule = "Tuning changes AFC flight behavior. Values are live and reset on save load.";
    /// <summary>
    /// MAX Q-ALPHA is not applied to a climb already flying; it takes effect at the next launch.
    /// </summary>
    public const string QAlphaNextLaunch = "MAX Q-ALPHA applies at the next launch.";
    /// <summary>
    /// Link label to the stock flight plan table. FlightPlanLinkTip names its location under TUNE
    /// &gt; DIAG &gt; FLIGHT PLAN.
    /// </summary>
    public const string FlightPlanLink = "TUNE";

    /// <summary>
    /// Pairs with FlightPlanBackTip, which returns from that table to the tool that made the plan.
    /// </summary>
    public const string FlightPlanLinkTip =
        "Opens the stock table of this flight plan on TUNE > DIAG > FLIGHT PLAN. It shows the plan as it stands on this page.";

    /// <summary>
    /// Two captions for the stock table. One is used when it shows a single burn from MANEUVER, the
    /// other when it shows the craft's whole flight plan.
    /// </summary>
    public const string FlightPlanOfBurn = "Stock table of the burn on MANEUVER, with stock times.";
    public const string FlightPlanOfCraft = "Stock table of the flight plan, with stock times.";
    /// <summary>
    /// Tip of the back link on the stock table.
    /// </summary>
    public const string FlightPlanBackTip = "Returns to the tool that made this plan.";
    /// <summary>
    /// Sets LAN so the orbit plane passes over where the craft is now. ReachTip points to this FROM
    /// POSITION action when the plane has drifted off the site.
    /// </summary>
    public const string LanFromPositionTip = "Sets LAN to put the orbit plane over the current position.";
    /// <summary>
    /// The engine and decoupler tips each describe one column of the delays group, both counted
    /// from the staging trigger.
    /// </summary>
    public const string EngineDelaysTip = "Delay from the staging trigger to the ignition of each engine.";
    public const string DecouplerDelaysTip = "Delay from the staging trigger to the firing of each decoupler.";
    /// <summary>
    /// Tip for the older messages of the current flight.
    /// </summary>
    public const string EarlierMessagesTip = "Older messages of this flight.";
    /// <summary>
    /// TOUCHDOWN's folds differ in when a change applies: limits at the next solve, tracking and
    /// the cut supervisor at once.
    /// </summary>
    public const string TouchdownLimitsTip = "Limits of the TOUCHDOWN plan. A change applies at the next solve.";
    public const string TouchdownTrackingTip = "Tracking of the TOUCHDOWN plan. A change applies at once.";

    /// <summary>
    /// The cut supervisor runs beside the TOUCHDOWN plan and cuts the engine once the craft stops
    /// descending just above the ground.
    /// </summary>
    public const string TouchdownCutTip =
        "The cut supervisor, beside the TOUCHDOWN plan: it cuts the engine when the craft stops coming down just above the ground. A change applies at once.";

    /// <summary>
    /// Solver settings are flagged as changes to make only when a solve takes too long or fails.
    /// </summary>
    public const string TouchdownSolverTip =
        "Solver settings of TOUCHDOWN. Change only when a solve takes too long or fails.";
    /// <summary>
    /// The G-FOLD tips follow the TOUCHDOWN ones: limits at the next solve, tracking at once,
    /// solver only on trouble.
    /// </summary>
    public const string GfoldLimitsTip = "Limits of the G-FOLD plan. A change applies at the next solve.";
    public const string GfoldTrackingTip = "Tracking of the G-FOLD plan. A change applies at once.";
    public const string GfoldSolverTip = "Solver settings of G-FOLD. Change only when a solve takes too long or fails.";

    // =========================================================
    //  Sites, boosters, burns and the landing page.
    // =========================================================

    public const string BoostersNone = "No separating stage can fly home.";
    /// <summary>
    /// StageReturn returns this hint when a stage has neither a picked site nor the optimal return
    /// set.
    /// </summary>
    public const string StageExpendedHint = "PICK SITE OR OPTIMAL RETURN TO REUSE";
    /// <summary>
    /// Heading of the booster return dropdown. ReturnToTip explains the sort order and the
    /// one-booster-per-site rule.
    /// </summary>
    public const string ReturnTo = "RETURN TO";
    public const string ReturnToTip =
        "The landing sites that mods add on this body, nearest to the launch site first. A pick sends this booster there, as PICK SITE does. A site takes one booster, so a site that another booster has stands dim with its name.";
    /// <summary>
    /// Heading of the landing site dropdown. Unlike RETURN TO, its sites sort by distance from the
    /// craft.
    /// </summary>
    public const string LandAt = "LAND AT";
    public const string LandAtTip =
        "The landing sites that mods add on this body, nearest to the craft first. A pick moves the site, as PICK SITE does. While the craft falls, IN REACH marks the sites near enough for its fall.";
    /// <summary>
    /// Placeholder row of the site dropdown before any site is chosen.
    /// </summary>
    public const string SiteListChoose = "CHOOSE A SITE";

    /// <summary>
    /// A dropdown's row when the picked point is not a site.
    /// </summary>

    public const string SiteListPickedPoint = "PICKED POINT";
    /// <summary>
    /// Mark for a site already claimed by another booster, matching ReturnToTip's dimmed rows.
    /// </summary>
    public const string AnotherBooster = "ANOTHER BOOSTER";
    /// <summary>
    /// SiteChoice appends this mark only when inReach is true. A null or false inReach adds
    /// nothing.
    /// </summary>
    public const string SiteInReach = "IN REACH";

    /// <summary>
    /// The RESERVE row when no stage fits the return yet.
    /// </summary>

    public const string ReserveArmsLater = "ARMS AFTER STAGES BELOW SEPARATE";

    /// <summary>
    /// The RESERVE row when it has no number yet.
    /// </summary>

    public const string ReserveWaitsForPlan = "SIZED AT CLIMB SOLVE";

    /// <summary>
    /// The word when the craft has no orbit.
    /// </summary>

    public const string NoOrbit = "NO ORBIT";

    /// <summary>
    /// An empty porkchop's band before any solve, so it does not read as a crashed solver.
    /// </summary>

    public const string PorkchopEmpty = "SOLVE fills this plot.";

    /// <summary>
    /// Shown instead of a plot when a multi-pass plan is selected, because the porkchop covers
    /// single transfers only.
    /// </summary>
    public const string PorkchopPassesFly = "No plot for these passes.";

    /// <summary>
    /// The burn band's heading when the stock game has no planned burn at all.
    /// </summary>

    public const string NoBurnPlanned = "NO BURN PLANNED";

    /// <summary>
    /// A future pass has no options until AFC creates it at the end of the previous pass.
    /// </summary>
    public const string PassNotAddedYet =
        "AFC adds this pass when the previous pass ends. It has no options yet.";
    /// <summary>
    /// Options such as BURN WITH are stored per selected burn row, so changing the row changes
    /// which burn's settings are shown.
    /// </summary>
    public const string BurnListTip =
        "Burns of the stock flight plan and the passes to come. A row selects the burn that BURN WITH sets, and options are kept per burn.";

    /// <summary>
    /// The BURN WITH lock while STOCK AUTO burns.
    /// </summary>

    public const string FlyWithHeld = "LOCKED: STOCK AUTO BURN. STOP TO EDIT.";
    /// <summary>
    /// RCS row state word for thrusters that are flying the burn now.
    /// </summary>
    public const string RcsInUse = "IN USE";

    /// <summary>
    /// The RCS row's words.
    /// </summary>

    public const string RcsOnBoard = "RCS ON BOARD";
    /// <summary>
    /// RCS row state word when the thrusters on board cannot cover the burn.
    /// </summary>
    public const string RcsNotEnough = "NOT ENOUGH";

    /// <summary>
    /// The RCS row when no thruster on board can translate the craft now.
    /// </summary>

    public const string RcsCannotTranslate = "No active thruster with propellant can translate.";
    /// <summary>
    /// Shown when the craft carries no RCS thrusters at all. RcsCannotTranslate covers thrusters
    /// that exist but cannot translate now.
    /// </summary>
    public const string NoRcsThrusters = "No RCS thrusters.";
    /// <summary>
    /// Stage band word for a craft with no stages. AllStagesFired covers the case where every stage
    /// has already fired.
    /// </summary>
    public const string NoStages = "NO STAGES";

    /// <summary>
    /// The stage band's tail when every stage has fired.
    /// </summary>

    public const string AllStagesFired = "ALL STAGES FIRED";
    /// <summary>
    /// The boostback card before any stage has separated. A stage with a site flies home only after
    /// separation.
    /// </summary>
    public const string BoostbackNotYet =
        "No boostback yet. A stage with a site flies home after separation.";

    /// <summary>
    /// Shown when no separating part carries a command pod, which is the condition the text gives
    /// for a stage to fly home.
    /// </summary>
    public const string BoostbackNoStage =
        "A stage flies home only when the separating part carries a command pod.";

    /// <summary>
    /// When no landing site is picked.
    /// </summary>

    public const string NoSiteToDraw = "NO SITE PICKED";

    /// <summary>
    /// The entry row while a solve has not run yet, so it cannot read as stalled.
    /// </summary>

    public const string EntryFirstPlan = "First solve takes a few seconds.";

    /// <summary>
    /// The entry row when a solve found no plan.
    /// </summary>

    public const string EntryNoPlan = "NO PLAN. GLIDE CONTINUES, ENGINE OFF.";

    /// <summary>
    /// The hover dial before the hover.
    /// </summary>

    public const string HoverIdle = "The dial shows during the hover.";

    /// <summary>
    /// The SITE row's default, used when no site is picked.
    /// </summary>

    public const string SiteDefaultTip =
        "Stored default coordinates, a point on Luna. With no site picked, the mode flies to them on this body.";

    /// <summary>
    /// The SITE band when the picked site lies past what the fall can reach.
    /// </summary>

    public const string SiteFar = "SITE TOO FAR FOR FALL. PICK SITE BELOW.";

    // While a deorbit runs, the site and its settings are locked.
    public const string SiteLockedByDeorbit = "SITE LOCKED: DEORBIT ACTIVE. STOP TO EDIT.";
    /// <summary>
    /// Same lock wording as SiteLockedByDeorbit without the SITE prefix, for settings rows other
    /// than the site.
    /// </summary>
    public const string DeorbitLockedSetting = "LOCKED: DEORBIT ACTIVE. STOP TO EDIT.";

    // Above this height the craft is out of the hover's range.
    public const string HoverFarAbove = "ABOVE HOVER RANGE. STOP HOVER + CUT ENGINE.";
    /// <summary>
    /// Label placed on a dial when the value falls outside its scale.
    /// </summary>
    public const string OffScale = "OFF SCALE";
    /// <summary>
    /// HoverIsFar compares against this height. The comparison is strictly greater, so exactly 5
    /// 000 m still counts as in range and 5 001 m does not.
    /// </summary>
    private const double HoverFarMeters = 5_000.0;

    /// <summary>
    /// The altitude rows: one height above the site, the other above the ground under the craft.
    /// </summary>

    public const string HeightAboveSite = "ALT ABOVE SITE";

    /// <summary>
    /// HeightAboveSite measures from the landing site; this row measures from the ground straight
    /// under the craft. The two differ over sloped ground.
    /// </summary>
    public const string HeightAboveGround = "ALT ABOVE GROUND";
    /// <summary>
    /// Label for a freshly solved plan.
    /// </summary>
    public const string NewPlan = "NEW PLAN";

    /// <summary>
    /// The legend of the craft's flown track.
    /// </summary>

    public const string FlownPath = "FLOWN PROFILE";

    /// <summary>
    /// The sketch's site pin.
    /// </summary>

    public const string SiteTick = "SITE";
    /// <summary>
    /// Heading word for a staging sequence.
    /// </summary>
    public const string SequenceWord = "SEQUENCE";

    /// <summary>
    /// The stage list is read at the braking burn, so staging done after that point is not in the
    /// landing plan.
    /// </summary>
    public const string StagesAtBraking = "AFC reads the stages at the braking burn.";
    /// <summary>
    /// Full and short labels for the same site type row, chosen by how much width is available.
    /// </summary>
    public const string SiteTypeRow = "DEFAULT/TYPE";
    public const string SiteTypeRowShort = "DEFAULT";
    /// <summary>
    /// Same word as FlightPlanLink, but this link opens TUNE &gt; ASCENT for MAX Q-ALPHA, as
    /// QTuneTip says.
    /// </summary>
    public const string QTuneLink = "TUNE";

    /// <summary>
    /// MAX Q itself stays on the launch page's LIMITS fold. Only MAX Q-ALPHA lives under TUNE.
    /// </summary>
    public const string QTuneTip =
        "Opens TUNE > ASCENT for MAX Q-ALPHA. MAX Q is in LIMITS on this page.";

    /// <summary>
    /// The burn goal's word when the orbit does not close.
    /// </summary>

    public const string Escapes = "ESCAPE";

    /// <summary>
    /// The maps' scroll hint.
    /// </summary>

    public const string ZoomHint = "Wheel zooms, middle click fits";

    /// <summary>
    /// The pass comparison's headings.
    /// </summary>

    public const string PassesTitle = "PASSES, TRACK FROM SITE";

    /// <summary>
    /// Heading used when only the next pass is compared, instead of all passes.
    /// </summary>
    public const string NextPassTitle = "NEXT PASS, TRACK FROM SITE";

    /// <summary>
    /// Shown when no pass yields a solution. PassesFar covers passes that exist but run too far
    /// from the site.
    /// </summary>
    public const string NoPassSolution = "NO PASS WITH SOLUTION";
    /// <summary>
    /// Legend keys for the pass sketch. COAST and BRAKING BURN name the trajectory segments and
    /// CRAFT marks the vehicle.
    /// </summary>
    public const string CoastKey = "COAST";
    public const string BrakingKey = "BRAKING BURN";
    public const string CraftKey = "CRAFT";
    /// <summary>
    /// Same text as CoastKey, kept separately for the live view's coast sector.
    /// </summary>
    public const string CoastWord = "COAST";

    /// <summary>
    /// The live view's coast/thrust sectors.
    /// </summary>

    public const string ThrustKey = "THRUST";

    /// <summary>
    /// The sketch's legend keys.
    /// </summary>

    public const string OtherPassesKey = "OTHER PASSES";

    /// <summary>
    /// Legend key for cells where no transfer exists, matching PorkchopNoTransfer.
    /// </summary>
    public const string PorkchopNoneKey = "NO TRANSFER";

    // =========================================================
    //  Sketch text, outcome sentences, refusals and fact rows.
    // =========================================================

    /// <summary>
    /// The sketch's gates: a climbing craft has no orbit until cutoff, a falling one none at all.
    /// </summary>

    public const string NoSketchClimb = "NO ORBIT UNTIL CUTOFF.";

    /// <summary>
    /// NoSketchClimb and NoSketchFall explain why no orbit is drawn: a climbing craft has no orbit
    /// before cutoff, and a falling one's path ends on the ground.
    /// </summary>
    public const string NoSketchFall = "NO ORBIT: TRAJECTORY ENDS ON GROUND.";

    public const string PeInAir = "IN AIR";

    /// <summary>
    /// AscentNumbers uses this text as the periapsis row once the periapsis is negative, instead of
    /// a PE number against its target.
    /// </summary>
    public const string PeBelowGround = "PE BELOW GROUND";

    public const string SketchPeBelowGround = "PE BELOW GROUND";

    /// <summary>
    /// The live view's air key.
    /// </summary>

    public const string AirKey = "AIR";

    /// <summary>
    /// TOUCHDOWN's banners.
    /// </summary>

    public const string TouchdownStandby = "TOUCHDOWN: STANDBY";

    /// <summary>
    /// Second TOUCHDOWN banner, shown while the mode starts. TouchdownStandby is shown before that.
    /// </summary>
    public const string TouchdownEngaging = "TOUCHDOWN: STARTING";

    /// <summary>
    /// The note shown when a launch arms AutoStage.
    /// </summary>

    public const string AutoStageArmsNote = "AutoStage arms at lift-off.";

    /// <summary>
    /// G-FOLD's EXEC sentence when no hover follows.
    /// </summary>

    public const string GfoldNoHoverOutcome = "Flies a G-FOLD descent to the ground.";

    /// <summary>
    /// The climb's EXEC card.
    /// </summary>

    public const string ClimbFliesCard = "AFC flies the climb. AutoStage separates the stages.";

    /// <summary>
    /// GuidanceOutcome returns this for an ascent mode when MayFly is false, followed by the
    /// AutoStage note if it arms.
    /// </summary>
    public const string MayOffLaunch =
        "AFC MAY STEER OR AFC MAY USE ENGINES OFF. LAUNCH STARTS GUIDANCE ONLY.";

    /// <summary>
    /// Outcome sentence for adding a correction burn.
    /// </summary>
    public const string CorrectionOutcome = "Adds a correction burn.";

    // =========================================================
    //  Staging action outcomes.
    // =========================================================

    /// <summary>
    /// SAVE DEFAULTS' outcome sentence.
    /// </summary>

    public const string SaveDefaultsOutcome = "Saves the delays as defaults for every new craft.";
    /// <summary>
    /// Each delete tip fits what it removes. A plain node can be planned again on MANEUVER or
    /// TRANSFER, a pass delete also ends the passes, and a deorbit delete stops the landing.
    /// </summary>
    public const string DeleteNodeTip =
        "Removes the burn from the stock flight plan. Plan it again on MANEUVER or TRANSFER.";

    /// <summary>
    /// Tip for deleting a burn that a tool created.
    /// </summary>
    public const string DeleteCreatedTip =
        "Removes the created burn from the stock flight plan.";

    /// <summary>
    /// Deleting a pass ends the remaining passes. DeletePassLine adds the count detail unless the
    /// pass is the last.
    /// </summary>
    public const string DeletePassTip =
        "Removes the pass from the stock flight plan and ends the passes. Plan them again on the page that made them.";

    /// <summary>
    /// Warning shown beside DELETE BURN when a landing depends on that burn.
    /// </summary>
    public const string DeleteEndsLanding = "DELETE BURN also stops the landing.";

    /// <summary>
    /// Tip for deleting the deorbit burn, which also stops the landing.
    /// </summary>
    public const string DeleteDeorbitTip =
        "Removes the burn from the stock flight plan and stops the landing.";

    /// <summary>
    /// A dimmed button's reason line.
    /// </summary>

    public const string OutlineStillWorks = "Does not fit now. The button still acts.";
    /// <summary>
    /// Two reason lines for a dimmed button. In one the button still acts, in the other pressing it
    /// ends the running mode.
    /// </summary>
    public const string OutlinePressEnds = "Does not fit now. The button ends the mode.";
    /// <summary>
    /// Outcome of SOLVE on the transfer page: every departure time and flight time in the porkchop
    /// grid.
    /// </summary>
    public const string CalculateOutcome = "Solves every departure time and flight time.";

    /// <summary>
    /// SOLVE needs a destination. RE-SOLVE under the plot runs the same search again.
    /// </summary>
    public const string CalculateTip =
        "Needs a set destination. RE-SOLVE under the picture runs it again.";

    /// <summary>
    /// The burn headline when the burn comes after impact.
    /// </summary>

    public const string BurnAfterImpact = "BURN AFTER IMPACT";

    /// <summary>
    /// Legend sentences for the two dots on a tab: one for a mode that fits the current situation,
    /// one for an active item on the page.
    /// </summary>
    public const string FitsNowNote = "Dot: mode fits the current situation.";
    /// <summary>
    /// Second dot legend: something on this page is active.
    /// </summary>
    public const string PageRunsNote = "Dot: something on this page is active.";

    /// <summary>
    /// Refusal facts.
    /// </summary>

    public const string HoverNoEngine = "NO HOVER: NO LIT LIQUID ENGINE.";

    /// <summary>
    /// A craft with neither gimbal nor RCS has nothing to steer with, so no landing guidance is
    /// offered.
    /// </summary>
    public const string NoSteeringFact =
        "NO GIMBAL OR RCS: NO LANDING GUIDANCE CAN FLY THIS CRAFT.";

    /// <summary>
    /// Without usable lift the glide falls back to holding retrograde.
    /// </summary>
    public const string NoLiftAirframe = "NO USABLE LIFT. GLIDE HOLDS RETROGRADE.";

    /// <summary>
    /// The BALANCE bar's cards, stable and unstable.
    /// </summary>

    public const string BalanceCard =
        "Where the air's force acts on this craft, measured from the game's aerodynamics. Towards the nose, the trailing end flying engine first, the air turns the engine end back into the wind, and the craft holds a glide attitude on less control.";

    /// <summary>
    /// The unstable counterpart of BalanceCard, for a centre of pressure ahead of the centre of
    /// mass. It ends with the two ways to restore balance.
    /// </summary>
    public const string UnstableBalanceCard =
        "The air's force acts ahead of the centre of mass, flying engine first, so it turns the craft further from any attitude off the wind, and the further it is turned the harder it pushes. The controls hold it against that, and a glide or entry flown at an angle of attack may not stay where it is pointed. Move mass towards the engine end, or area towards the nose, to balance it.";

    /// <summary>
    /// The landing legs' cards.
    /// </summary>

    public const string LegsStowed = "LEGS STOWED. DEPLOY IN EACH LEG WINDOW.";

    /// <summary>
    /// Legs deploy once, at DEPLOY TIME plus BUFFER before touchdown, timed from the flying plan or
    /// else from the legs' fall time. A manual deploy or retract is left alone, and the plan always
    /// assumes the legs are down.
    /// </summary>
    public const string LegsTip =
        "A landing that AFC flies deploys every landing leg once, when its time to the touchdown is DEPLOY TIME plus BUFFER. The time is the one of the plan that flies the landing, or without a plan the fall time of the legs to the ground. A retract or a deploy by hand stands. The plan always assumes the legs down.";

    /// <summary>
    /// The text states the detection rule: a leg is a part tagged Landing that has a deploy
    /// animation.
    /// </summary>
    public const string LegsNoneTip =
        "This craft has no landing legs: no part tagged Landing with a deploy animation.";

    /// <summary>
    /// Shown when the current inclination already matches the target, so no plane change is needed.
    /// </summary>
    public const string AtTargetInclination = "AT TARGET INCLINATION";

    /// <summary>
    /// The hover refusal for thrust.
    /// </summary>

    public const string HoverNoThrust = "NO HOVER (THRUST)";

    /// <summary>
    /// The problem line shown instead of "NO HOVER (THRUST)".
    /// </summary>

    public const string PickAnotherWay =
        "SELECT OTHER TAB.";

    /// <summary>
    /// A banner's word while the solve runs.
    /// </summary>

    public const string PlanCalculating = "SOLVING";

    /// <summary>
    /// A launch band's word when no launch is queued.
    /// </summary>

    public const string NoLaunchFollows = "NO LAUNCH QUEUED";

    /// <summary>
    /// The cancel button's word.
    /// </summary>

    public const string CancelVerb = "CANCEL";

    /// <summary>
    /// The cancel button's tip while a launch waits on the solve.
    /// </summary>

    public const string CancelWaitTip = "Cancels the solve and the launch waiting on it.";

    /// <summary>
    /// The cancel button's tip while a transfer or departure solve runs.
    /// </summary>

    public const string CancelTransferTip = "Cancels the solve.";

    /// <summary>
    /// A pass's label once AFC has flown it.
    /// </summary>

    public const string FlownWord = "FLOWN";

    /// <summary>
    /// Banner word while a plan starts. IsPlanStatusTransient treats the stored form STARTING... as
    /// transient.
    /// </summary>
    public const string PlanStarting = "STARTING";

    /// <summary>
    /// A plane change's inclination below the site's own latitude: the orbit plane never passes over the point.
    /// </summary>

    public const string NoCrossing = "INC BELOW SITE LATITUDE";

    /// <summary>
    /// A plane change's reach from the launch site.
    /// </summary>

    public const string ReachLabel = "REACH";

    /// <summary>
    /// The LAN row when the gravity turn sets the plane over the pad.
    /// </summary>

    public const string LanOverPad = "OVER THE PAD";

    /// <summary>
    /// While the gravity turn sets the plane over the pad, LAN follows the pad until LAUNCH, at the
    /// node shown on the WINDOW row.
    /// </summary>
    public const string LanOverPadTip =
        "The gravity turn flies the plane over the pad, at the node of the WINDOW row. LAN follows the pad until LAUNCH.";

    /// <summary>
    /// LaunchNowGravityTurnTip replaces this tip under the gravity turn, because that climb cannot
    /// skip the window.
    /// </summary>
    public const string LaunchNowTip = "Launches at once and skips the window.";

    /// <summary>
    /// The gravity turn cannot fly a plane change, so NOW refuses and the countdown keeps running.
    /// </summary>
    public const string LaunchNowGravityTurnTip =
        "The gravity turn cannot skip the window, because it cannot fly a plane change. NOW refuses and the countdown stays.";

    /// <summary>
    /// The launch's thrust check.
    /// </summary>

    public const string TwrLabel = "TWR";

    /// <summary>
    /// The reach verdict's FIX button: the inclination a direct launch reaches, and the plane over the site.
    /// </summary>

    public const string ReachFixTip = "Sets the nearest inclination a direct launch reaches, and the plane over the site.";

    /// <summary>
    /// LaunchAnswer puts this word in front of the payload line of a usable solved plan.
    /// </summary>
    public const string PlanReadyWord = "PLAN READY";

    /// <summary>
    /// GNC's label when no value is changed.
    /// </summary>

    public const string HowItFliesDefaults = "GNC: ALL DEFAULTS";

    /// <summary>
    /// The drawer's message once the goal orbit is reached.
    /// </summary>

    public const string GoalOrbitReached = "GOAL ORBIT REACHED. SELECT A TOOL FOR ANOTHER ORBIT.";

    /// <summary>
    /// A pass's state word when its propellant runs out.
    /// </summary>

    public const string PassFuelEnds = "OUT OF FUEL";

    /// <summary>
    /// The pick request shown while a site pick waits.
    /// </summary>

    public const string PickSiteCue = "PICK SITE: CLICK MAP OR WORLD. RMB CANCELS.";
    /// <summary>
    /// Label of the button that arms a site pick. PickArmed relabels it to CANCEL PICK while the
    /// click is pending.
    /// </summary>
    public const string PickSite = "PICK SITE";
    /// <summary>
    /// Tip for the page setup area.
    /// </summary>
    public const string PlanTip = "Page setup. The line inside states what applies now.";
    /// <summary>
    /// Defines the sign words used in GlideNumbers: long and short are downrange, left and right
    /// crossrange, both measured from the site to the impact point.
    /// </summary>
    public const string GlideNumbersCard =
        "Long and short are downrange, left and right crossrange, from the site to the impact point.";
    /// <summary>
    /// ALT in the hover view is the height of the legs above the ground under the craft, not the
    /// height above the site.
    /// </summary>
    public const string HoverNumbersCard =
        "ALT is the height of the legs above the ground under the craft.";

    /// <summary>
    /// The landing guidance dial's readings.
    /// </summary>

    public const string OnSite = "ON SITE";

    /// <summary>
    /// Dial reading when the craft would land where it is now.
    /// </summary>
    public const string LandsHereNow = "LANDS HERE";

    /// <summary>
    /// ImpactOff builds its sentence from this word, so rewording it changes that line too.
    /// </summary>
    public const string ImpactWord = "IMPACT";
    /// <summary>
    /// Dial reading when the predicted impact falls on the site.
    /// </summary>
    public const string ImpactOnSite = "IMPACT ON SITE";
    /// <summary>
    /// Ends in '-', so Tgo joins a time straight onto it: Tgo(LandsIn, "14m 24s") gives "LANDS
    /// T-14m 24s" with no space.
    /// </summary>
    public const string LandsIn = "LANDS T-";

    /// <summary>
    /// The boostback card's link to LAND NOW.
    /// </summary>

    public const string OpenLandNowTip = "Opens LAND NOW to start a landing mode from the current position.";

    /// <summary>
    /// The entry card's override to TOUCHDOWN.
    /// </summary>

    public const string TakeOverTouchdown = "TAKE OVER: TOUCHDOWN";
    /// <summary>
    /// Tip for the override: entry guidance ends, touchdown guidance starts, and the engine stays
    /// off until touchdown.
    /// </summary>
    public const string TakeOverTouchdownTip = "Ends entry guidance and starts touchdown guidance. The engine stays off until touchdown.";

    /// <summary>
    /// The lit chip's text and its tip while the site is waiting on a click.
    /// </summary>

    public const string PickArmed = "CANCEL PICK";
    /// <summary>
    /// Tips before and during a pick. Only the armed tip mentions that the chip itself also
    /// cancels.
    /// </summary>
    public const string PickSiteTip = "The next click on the map or in the world moves the landing site. Right click cancels.";
    /// <summary>
    /// Tip while the pick waits for a click.
    /// </summary>
    public const string PickArmedTip = "Waits for a click on the map or in the world to move the landing site. Right click or this button cancels.";

    /// <summary>
    /// The TWR row with no lit engine.
    /// </summary>

    public const string NoThrustToJudge = "NO LIT ENGINE. NO TWR.";
    /// <summary>
    /// Tip for the HANDOVER row under RETRO BURN: the boostback glide and the end of the landing
    /// burn.
    /// </summary>
    public const string HandOversTip = "Handover of the boostback glide, and handover of the end of the landing burn.";
    /// <summary>
    /// Hover handover height tip. HoverHandOverLabel shows the height or NO HOVER (THRUST).
    /// </summary>
    public const string HoverHandOverTip = "Height where G-FOLD hands over to the hover, if the craft can hover there.";
    /// <summary>
    /// Tip for the HANDOVER row under ORBITAL ENTRY, which OrbitalHandOversLabel fills in.
    /// </summary>
    public const string OrbitalHandOversTip = "Where orbital entry ends, and where BELLYFLOP and TOUCHDOWN take the craft after it.";
    /// <summary>
    /// Shown before ORBITAL ENTRY flies. OrbitalEntryFirstPlan then covers the wait while the craft
    /// is measured and the first plan is solved.
    /// </summary>
    public const string OrbitalEntryIdle = "The entry plan and the craft on it show here once ORBITAL ENTRY flies.";
    public const string OrbitalEntryFirstPlan = "Measuring the craft belly first, then the first entry plan.";
    /// <summary>
    /// POP OUT opens the same picture in its own window.
    /// </summary>
    public const string PopOut = "POP OUT";
    public const string PopOutTip = "The same picture in a window of its own, to keep beside the flight.";

    /// <summary>
    /// The trajectory table's HANDOVER row with no hand-over in the solved plan.
    /// </summary>

    public const string NoHandOversLabel = "HANDOVER: NONE";

    /// <summary>
    /// Boostback's card when no stage can fly home.
    /// </summary>

    public const string BoostbackTakesCraft = "Takes the craft, also on the pad. No stage can fly home.";
    /// <summary>
    /// Shared STOP word.
    /// </summary>
    public const string StopWord = "STOP";

    /// <summary>
    /// The NO HOVER body.
    /// </summary>

    public const string HoverNotUsed = "Not used: thrust at minimum throttle is above the weight.";

    /// <summary>
    /// The hover drawer's numpad hint.
    /// </summary>

    public const string NumpadHint =
        "The numpad keys nudge the aim with TUNE > PREFERENCES > NUMPAD NUDGES THE HOVER on.";

    /// <summary>
    /// The passes' EXEC card.
    /// </summary>

    public const string PressPlansNext = "Flies the next pass.";
    /// <summary>
    /// Shown when no pass runs near the site. Moving the site or the plane changes the passes.
    /// </summary>
    public const string PassesFar = "NO PASS NEAR SITE. MOVE SITE OR PLANE.";

    /// <summary>
    /// The burn tools' row on a body without air.
    /// </summary>

    public const string NoAirRow = "NO AIR";

    /// <summary>
    /// The suffix of a chip that is not available yet.
    /// </summary>

    public const string NotYetSuffix = " (LATER)";

    /// <summary>
    /// Where the trajectory is shown.
    /// </summary>

    public const string ShowInWorld = "SHOW IN WORLD";

    /// <summary>
    /// Pairs with ShowInWorld as the two places the trajectory can be drawn.
    /// </summary>
    public const string ShowInMap = "SHOW IN MAP";

    /// <summary>
    /// The map view's content choices.
    /// </summary>

    public static readonly string[] MapChoices = ["OFF", "ORBIT", "PLAN"];

    /// <summary>
    /// The tip lists the three choices in the same order as MapChoices: OFF, ORBIT, PLAN.
    /// </summary>
    public const string MapChoiceTip =
        "Map view content: OFF, ORBIT (target orbit and flown track) or PLAN (both and the solved plan).";

    /// <summary>
    /// AutoStage's drawer facts.
    /// </summary>

    public const string NoStageLeft = "No later stage lights an engine. AutoStage is idle.";
    /// <summary>
    /// The drop-spent setting only acts while AutoStage is on.
    /// </summary>
    public const string DropSpentNeedsAutoStage = "Acts only with AutoStage on.";
    /// <summary>
    /// Drawer version of AutoStageArmsNote: the launch arms AutoStage at liftoff.
    /// </summary>
    public const string ArmsAtLiftOffDrawer =
        "A launch arms it at liftoff.";
    /// <summary>
    /// PlanState maps this exact reason word to itself, unlike other reasons, which get the PLAN
    /// OUT OF DATE prefix.
    /// </summary>
    public const string NoPlanYet = "NO PLAN";

    /// <summary>
    /// The reason word when the plan was made for a planned liftoff.
    /// </summary>

    public const string PlanTimeWhy = "PLANNED FOR LIFTOFF";
    /// <summary>
    /// PlanState returns PlanOld for any reason starting with PlanTimeWhy. BackupPlanState turns
    /// PlanOld into PlanOldPlain, and PlanOldArms is the variant for a launch that arms for a
    /// window.
    /// </summary>
    public const string PlanOld = "PLAN OLD. SOLVE + LAUNCH.";
    /// <summary>
    /// Bare form used by BackupPlanState for the backup chip.
    /// </summary>
    public const string PlanOldPlain = "PLAN OLD";
    /// <summary>
    /// Variant of PlanOld for a launch that arms for the window.
    /// </summary>
    public const string PlanOldArms = "PLAN OLD. SOLVE + ARM.";

    /// <summary>
    /// The burn gauge drawer's sentences.
    /// </summary>

    public const string CutoffCue = "ASCENT COMPLETE";

    /// <summary>
    /// Variant of CutoffCue for an ascent that ended in a circular orbit.
    /// </summary>
    public const string AscentDoneCircular = "ASCENT COMPLETE. ORBIT CIRCULAR.";

    /// <summary>
    /// The drawer's message at a completed burn.
    /// </summary>

    public const string BurnDone = "BURN COMPLETE";

    /// <summary>
    /// The drawer's message once the last pass finished.
    /// </summary>

    public const string PassesDone = "PASSES COMPLETE";

    /// <summary>
    /// A shortcut to the MORE drawer's messages.
    /// </summary>

    public const string DrawerLink = "MORE >";

    /// <summary>
    /// The line once the created burn has flown: the next burn is planned from the new orbit.
    /// </summary>

    public const string CreatedNext = "FLY OR PLAN NEXT BURN";

    /// <summary>
    /// The FLYBY drawer's word once the created burn is done.
    /// </summary>

    public const string FlybyCourseCheck = "FLYBY: BURN DONE, CHECKING THE COURSE";

    /// <summary>
    /// The link to the tools for the next burn.
    /// </summary>

    public const string NextToolLink = "NEXT TOOL";

    /// <summary>
    /// Its tip.
    /// </summary>

    public const string NextToolTip =
        "Keeps the burn and shows the tools. The next burn starts from the orbit after this one.";

    /// <summary>
    /// The orbit tools' already-there states.
    /// </summary>

    public const string AlreadyCircular = "ALREADY CIRCULAR";

    /// <summary>
    /// Pairs with AlreadyCircular. AtTargetApse covers the apsis tools.
    /// </summary>
    public const string AlreadyCoplanar = "ALREADY COPLANAR";

    /// <summary>
    /// Said when stock draws a created burn.
    /// </summary>

    public const string StockDrawsBurn = "Stock draws the created burn.";

    /// <summary>
    /// The banner's choices while no plan is ready.
    /// </summary>

    public const string BannerBackup = "FLY GRAVITY TURN";

    /// <summary>
    /// Together with BannerBackup and BannerHide, the three choices the banner offers while no plan
    /// is ready.
    /// </summary>
    public const string BannerKeep = "WAIT FOR PLAN";
    public const string BannerHide = "HIDE";
    /// <summary>
    /// Label of the AUTOSTAGE row. AutoStageHudNote says the engine gauge button sets the same
    /// switch.
    /// </summary>
    public const string AutoStageRowLabel = "AUTOSTAGE";

    /// <summary>
    /// The AUTOSTAGE row's note on the engine gauge button.
    /// </summary>

    public const string AutoStageHudNote =
        "The AUTOSTAGE button on the engine gauge panel sets the same switch.";

    /// <summary>
    /// The AUTOSTAGE row's armed line, and its tip while armed by AFC rather than the opt-in.
    /// </summary>

    public const string ArmedByGuidance = "Armed by AFC during guidance.";

    /// <summary>
    /// While AFC, not the player's opt-in, armed AutoStage, a click disarms it for the rest of the
    /// flight.
    /// </summary>
    public const string ArmedByGuidanceTip =
        "AFC armed AutoStage for this flight. A click disarms it for the rest of the flight.";

    /// <summary>
    /// The hover nudge buttons' tips.
    /// </summary>

    public const string NudgeNorth = "Moves the aim one NUDGE STEP to the north.";

    /// <summary>
    /// The four compass nudges move the aim by one NUDGE STEP each.
    /// </summary>
    public const string NudgeSouth = "Moves the aim one NUDGE STEP to the south.";
    public const string NudgeEast = "Moves the aim one NUDGE STEP to the east.";
    public const string NudgeWest = "Moves the aim one NUDGE STEP to the west.";
    /// <summary>
    /// Zero means no drift and the normal sink rate.
    /// </summary>
    public const string NudgeZero = "Resets the aim to zero: no drift, normal sink rate.";
    /// <summary>
    /// Up slows the sink by one NUDGE STEP and can turn it into a climb. Down sinks faster.
    /// </summary>
    public const string NudgeUp = "Sinks one NUDGE STEP slower, or climbs.";
    /// <summary>
    /// Down sinks one NUDGE STEP faster.
    /// </summary>
    public const string NudgeDown = "Sinks one NUDGE STEP faster.";

    /// <summary>
    /// A landing way's card.
    /// </summary>

    public static string WayCard(LandWay way) => way switch
    {
        LandWay.FromOrbit =>
            "Orbit to site. STOCK AUTO flies the deorbit burn, then ORBITAL ENTRY where there is air or the BRAKING BURN where there is none, and TOUCHDOWN lands.",
        LandWay.Boostback =>
            "Spent booster to its site. AFC slews and aims the fall, RETRO BURN takes the glide and TOUCHDOWN the end of the burn.",
        LandWay.Entry => "Already on the way down, no deorbit burn: ORBITAL ENTRY where there is air, the BRAKING BURN where there is none, then TOUCHDOWN.",
        LandWay.Glide => "The fall through the air to the landing burn, from any fall: FLIP LANDING (bellyflop) or RETRO BURN, then TOUCHDOWN.",
        LandWay.FromHere => "From where the craft is: FLIP LANDING or RETRO BURN through the air, else TOUCHDOWN.",
        _ => "AFC stops the drift and sinks to the ground. NUDGE moves the touchdown point.",
    };

    /// <summary>
    /// The chooser's card per page.
    /// </summary>

    public static string ChooserCard(ConsolePage page) => page switch
    {
        ConsolePage.Launch => "Ascent from the pad into orbit.",
        ConsolePage.Land => "Landing from orbit or from a spent booster. LAND NOW starts from the current state.",
        ConsolePage.Orbit => "Orbit changes with a stock burn.",
        ConsolePage.Transfer => "Transfer to another body or vehicle.",
        ConsolePage.Rcs => "Planned burns and their owner: AFC, STOCK AUTO or MANUAL.",
        ConsolePage.Staging => "Staging conditions and delays.",
        _ => "GNC settings and preferences. Most flights need no change here.",
    };

    /// <summary>
    /// A tab's note on the current situation: empty where the page works, else one short sentence.
    /// </summary>

    public static string TabNow(ConsolePage page, in TabFacts f)
    {
        // The editor is checked before the craft's situation. In the editor only Transfer, Staging
        // and Tune get a note, and every other page returns empty.
        if (f.Editor)
        {
            // An empty string tells the tab that no note applies.
            return page switch
            {
                ConsolePage.Transfer => "Editor: only the stock planner link works.",
                ConsolePage.Staging => "Works in the editor.",
                ConsolePage.Tune => "PREFERENCES works in the editor.",
                _ => "",
            };
        }
        // With the situation unknown no claim is made, so every page returns empty and the tab
        // shows only its card.
        if (f.Where == CraftSituation.Unknown)
        {
            // Empty: no note while the situation is unknown.
            return "";
        }

        // Launch works only on the ground and Orbit and Land only off it. Transfer needs orbit
        // whenever the craft is on the ground, terminal or in atmospheric flight. Rcs and Staging
        // always return one of two sentences, so their tabs always carry a note.
        return page switch
        {
            ConsolePage.Launch => f.Where == CraftSituation.Ground ? "" : "Works on the ground.",
            ConsolePage.Orbit => f.Where == CraftSituation.Ground ? "NEEDS ORBIT." : "",
            ConsolePage.Transfer => f.Where is CraftSituation.Ground
                or CraftSituation.Terminal or CraftSituation.AtmosphericFlight
                ? "NEEDS ORBIT."
                : "",
            ConsolePage.Land => f.Where == CraftSituation.Ground ? "Works in flight." : "",
            ConsolePage.Rcs => f.BurnPlanned ? "A burn is planned." : "No burn planned.",
            ConsolePage.Staging => f.AutoStageArmed ? "AutoStage is on." : "AutoStage is off.",
            _ => "",
        };
    }

    /// <summary>
    /// Joins the page's chooser card with its situation note, for example the Orbit card followed
    /// by NEEDS ORBIT. when the craft is on the ground.
    /// </summary>
    public static string TabCard(ConsolePage page, in TabFacts f)
    {
        // TabNow is computed once, and its empty result decides whether a space and note follow.
        string now = TabNow(page, in f);
        // With no note the chooser card stands alone, so no trailing space is added.
        return now.Length > 0 ? ChooserCard(page) + " " + now : ChooserCard(page);
    }

    /// <summary>
    /// The layout row's card: when the switch can take effect.
    /// </summary>

    public static string WideCard(bool wide, bool panesFit, bool pageStaysNarrow = false)
        => (pageStaysNarrow
              ? "WIDE needs a picture. This page has none."
              : !panesFit
                  ? "No room for two panes. WIDE only widens the page."
                  : wide
                    ? "Back to one column."
                    : "Two panes: picture and result left, inputs and folds right. A page with no picture stays narrow.")
            + "\n" + TagEveryCraft;

    /// <summary>
    /// A mode's verb dims when its precondition fails; the tip then says why.
    /// </summary>

    public static string VerbWhen(GuidanceModeId mode) => mode switch
    {
        GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn => "Needs a set orbit.",
        GuidanceModeId.DeorbitLand => "Needs orbit and a set site.",
        GuidanceModeId.Boostback => "Needs a set stage site.",
        GuidanceModeId.EntryHere => "Needs a fall through air and a set site.",
        GuidanceModeId.OrbitalEntry => "Needs a body with air and a set site.",
        GuidanceModeId.SixDofHere => "Needs a descent and a set site.",
        GuidanceModeId.GfoldHere => "Needs a descent over an airless body and a set site.",
        GuidanceModeId.Hover => "Needs a position near the ground.",
        _ => "",
    };

    /// <summary>
    /// The card of a page that creates a burn plan once its goal is set.
    /// </summary>

    public static string CreateCard(string goal, bool passes) =>
        "Creates the plan once " + goal + " is set. " + (passes
            ? "STOCK AUTO flies each pass. AFC adds the next pass when one ends."
            : "STOCK AUTO flies the burn after FLY BURN or AUTO on the BURN gauge.");

    /// <summary>
    /// The headline's owner, MANUAL when none is named.
    /// </summary>

    public static Owner HeadOwner(string whoFlies)
    {
        // OwnerOfFlownBy maps the FLOWN BY word exactly, case included, to an owner.
        var relation = OwnerOfFlownBy(whoFlies);
        // Any unmatched or empty word gives Owner.None, which the headline shows as Player, that
        // is, MANUAL.
        return relation == Owner.None ? Owner.Player : relation;
    }

    /// <summary>
    /// The OWNER headline's card. <paramref name="pilotHolds"/> only matters for a manual head.
    /// </summary>

    public static string HeadOwnerCard(string who, bool pilotHolds = false) => who switch
    {
        "AFC" => "AFC holds the craft. STOP returns it to MANUAL.",
        "STOCK AUTO" => "STOCK AUTO flies the burn. STOP returns the craft to MANUAL.",
        "AFC PLANS + STOCK AUTO" => "AFC planned the burn and STOCK AUTO flies it. STOP ends both.",
        _ => pilotHolds ? "Manual control, no AFC hold. STOP ends the mode." : "Manual control.",
    };

    /// <summary>
    /// Owner.Player, Owner.None and any other owner fall to the empty case, so no card appears for
    /// them.
    /// </summary>
    public static string FlownByCard(Owner owner) => owner switch
    {
        Owner.Afc => "After EXEC, AFC flies the craft. STOP at the top of the window ends it.",
        Owner.Stock => "After EXEC, STOCK AUTO flies the burn. STOP at the top of the window ends it.",
        Owner.AfcPlansStockFlies =>
            "After EXEC, the stock flight plan holds the burn and the craft stays MANUAL. FLY BURN or AUTO on the BURN gauge hands it to STOCK AUTO.",
        Owner.StockThenAfc =>
            "After EXEC, STOCK AUTO flies the deorbit burn, then AFC lands. STOP at the top of the window ends both.",
        _ => "",
    };

    /// <summary>
    /// The count shows only above zero and the arrow shows the drawer state. Count 3 while open
    /// gives "MORE (3) ^", and count 0 while closed gives "MORE v".
    /// </summary>
    public static string MoreLabel(int count, bool open) =>
        "MORE" + (count > 0 ? " (" + count.ToString(Inv) + ")" : "") + (open ? " ^" : " v");

    /// <summary>
    /// Builds the drawer card from up to three parts: a message count, a count of other vehicles,
    /// then the fixed list of the drawer's contents.
    /// </summary>
    public static string MoreCard(int messages, int otherCraft)
    {
        // Zero or negative counts add nothing. One message reads "1 new message. " and two read "2
        // new messages. ".
        string news = messages <= 0 ? ""
            : string.Create(
                Inv,
                $"{messages} new message{(messages == 1 ? "" : "s")}. ");
        // Other vehicles under AFC appear only for a positive count.
        string craft = otherCraft <= 0 ? ""
            : string.Create(Inv, $"Other vehicles under AFC: {otherCraft}. ");
        // The fixed tail comes last, so the card always names the drawer's contents even with no
        // news.
        return news + craft + "GNC switches, active modes, other vehicles, messages.";
    }

    /// <summary>
    /// The hub's MAY-OFF line, naming the switches that are off.
    /// </summary>

    public static string MayOffLine(bool steerOff, bool enginesOff) =>
        (steerOff, enginesOff) switch
        {
            (true, true) => "AFC MAY STEER + USE ENGINES OFF >",
            (true, false) => "AFC MAY STEER OFF >",
            (false, true) => "AFC MAY USE ENGINES OFF >",
            _ => "",
        };

    /// <summary>
    /// A drawer row's note under a switch: what switching it off does.
    /// </summary>

    public static string SteerSwitchNote(bool touchdown, bool holdsCraft) => touchdown
        ? "Touchdown ignores this switch."
        : holdsCraft
            ? "Off ends the mode and cuts the engine."
            : "";

    /// <summary>
    /// Same shape as SteerSwitchNote: touchdown ignores the switch, and an empty note is returned
    /// when AFC is not holding the craft.
    /// </summary>
    public static string EnginesSwitchNote(bool touchdown, bool holdsCraft) => touchdown
        ? "Touchdown ignores this switch."
        : holdsCraft
            ? "Off: AFC keeps steering, engine and stages stay MANUAL. A landing from orbit ends."
            : "";

    /// <summary>
    /// The BURN gauge's node line.
    /// </summary>

    public static string StockLine(bool hasNode, string inTime, double dvMs) =>
        hasNode
            ? string.Create(Inv, $"NEXT BURN IN {inTime}, {dvMs:F0} m/s")
            : NoBurnPlanned;

    /// <summary>
    /// The stage chips: unavailable ones marked LATER, unless the marked names no longer fit.
    /// </summary>

    public static string[] AscentSegments(ReadOnlySpan<string> names, ReadOnlySpan<bool> available, Func<string[], bool> fits)
    {
        // Works on a new array, so the caller's names span is never changed.
        var display = new string[names.Length];
        // Records whether any chip was marked, so fits is called only when marking actually
        // changed a name.
        bool hasUnavailable = false;
        // Walks every name. available may be shorter than names.
        for (int i = 0; i < names.Length; i++)
        {
            // A name with no matching entry in available counts as available and is not marked.
            bool unavailable = i < available.Length && !available[i];
            // For example, names [A, B] with available [true, false] give [A, "B (LATER)"].
            display[i] = unavailable ? names[i] + NotYetSuffix : names[i];
            // Sticky flag: once any chip is unavailable it stays true for the rest of the loop.
            hasUnavailable |= unavailable;
        }
        // If the marked names do not fit, the plain names are returned, dropping every LATER mark
        // rather than only some. fits is skipped entirely when nothing was marked.
        return hasUnavailable && !fits(display) ? names.ToArray() : display;
    }

    /// <summary>
    /// The climb chooser's tip.
    /// </summary>

    public static string ClimbTip(string method) =>
        method + " flies the ascent. Selects the climb up to the UPFG handover.";

    // =========================================================
    //  Tune: picker and folds.
    // =========================================================

    /// <summary>
    /// A tunable row's card: its help, then who else may set it or CHANGED and the default.
    /// </summary>

    public static string SettingTooltip(string help, bool changed, string defaultText, string setBy)
    {
        // A named setter wins. Otherwise CHANGED with the default is shown only if the value is
        // changed and a default text exists, and else nothing.
        string second = setBy.Length > 0 ? setBy
            : changed && defaultText.Length > 0 ? "CHANGED " + defaultText + "."
            : "";
        // The newline goes in only when both parts exist. For example, help "Sets X", changed true
        // and default "10 s" give "Sets X\nCHANGED 10 s.".
        return help.Length > 0 && second.Length > 0 ? help + "\n" + second : help + second;
    }

    /// <summary>
    /// The passes row's detail and tip.
    /// </summary>

    public static string PassesRowDetail(int passes, bool savingKnown = true)
        => passes <= 1 && savingKnown ? "SPLIT SAVES UNDER 1 m/s" : "";

    /// <summary>
    /// The longer tip is used when the saving from splitting is known.
    /// </summary>
    public static string PassesRowTip(bool savingKnown) => savingKnown
        ? "Number of burns. A split into more passes saves little on a short burn."
        : "Number of burns.";

    /// <summary>
    /// The SEARCH row's caption: the flight-time range SOLVE searches.
    /// </summary>

    public static string SearchLabel(double minS, double maxS)
        => "SEARCH: TOF " + Fmt.Time(minS) + " TO " + Fmt.Time(maxS);

    /// <summary>
    /// Part count label, formatted with Inv.
    /// </summary>
    public static string AllPartsLabel(int parts)
        => "ALL PARTS: " + parts.ToString(Inv);

    /// <summary>
    /// A fold's RESET question.
    /// </summary>

    public static string ResetFoldQuestion(int changed) => changed == 1
        ? "Reset the changed value of this fold to its default?"
        : string.Create(Inv, $"Reset the {changed} changed values of this fold to their defaults?");

    /// <summary>
    /// A set's RESET question.
    /// </summary>

    public static string ResetSetQuestion(int changed, string set) => changed == 1
        ? "Reset 1 " + set + " value to its default?"
        : string.Create(Inv, $"Reset {changed} {set} values to their defaults?");

    /// <summary>
    /// Why the tuning sets are unavailable.
    /// </summary>

    public static string TuneSetsNeed(bool editor, bool hasCraft) =>
        editor ? "IN FLIGHT ONLY"
        : !hasCraft ? "Tuning and diagnostics need a controlled craft."
        : "GUIDANCE OFF. SET GUIDANCE ENABLED IN PREFERENCES.";

    /// <summary>
    /// The picker's note under a set.
    /// </summary>

    public static string TuneSetCard(TuneSet set) => set switch
    {
        TuneSet.Afc => "Guidance switch, console key and opening behavior.",
        TuneSet.Ascent => "Ascent tuning. Check here on a missed orbit.",
        TuneSet.Recover => "Boostback tuning. Check here on a missed site.",
        TuneSet.Landing => "Landing tuning, one mode at a time.",
        _ => "Live AFC values and solver output. Read-only.",
    };

    /// <summary>
    /// Six cards in TUNE &gt; LANDING's mode order: orbit-to-descent flight, ORBITAL ENTRY, RETRO
    /// BURN, TOUCHDOWN, G-FOLD, then hover.
    /// </summary>
    public static readonly string[] TuneLandingCards =
    [
        "Flight from orbit to the start of the descent.",
        "Entry tracking and bellyflop of ORBITAL ENTRY.",
        "Glide and landing burn of RETRO BURN.",
        "Powered descent of TOUCHDOWN.",
        "Powered descent of G-FOLD.",
        "Hover to touchdown.",
    ];

    /// <summary>
    /// Seven diagnostic view cards read by position. The last one, the stock flight plan table, is
    /// the view the TUNE link opens.
    /// </summary>
    public static readonly string[] DiagViewCards =
    [
        "Solved plan and flown ascent.",
        "Boostback plan and predicted impact.",
        "Air model.",
        "Measured air against the air model.",
        "Committed G-FOLD plan.",
        "TOUCHDOWN live values and log.",
        "Stock flight plan table.",
    ];

    /// <summary>
    /// A diagnostics page's empty-state note, so the player sees why rather than a blank table.
    /// </summary>

    public static string DiagEmpty(TuneDiagnostics view) => view switch
    {
        TuneDiagnostics.Ascent => "Empty until a plan is calculated or a climb flies.",
        TuneDiagnostics.Boostback => "Empty until a boostback flies.",
        TuneDiagnostics.Aero => "Empty until AFC samples the air around this craft.",
        TuneDiagnostics.Atmosphere => "Empty until AFC samples the air around this craft.",
        TuneDiagnostics.Log => "Empty until touchdown guidance flies.",
        TuneDiagnostics.FlightPlan => "Empty until a burn is planned or the craft has an orbit.",
        _ => "Empty until a G-FOLD descent solves.",
    };

    /// <summary>
    /// The solver summary: message, iterations, accepted steps and time.
    /// </summary>

    public static string PlanSolve(string message, int iterations, int accepted, double wallSeconds)
    {
        // The message is uppercased with invariant casing first, so the ITERATIONS check below
        // catches any casing of the word.
        string upper = message.ToUpperInvariant();
        // An iteration count already in the message is not doubled.
        if (!upper.Contains("ITERATIONS", StringComparison.Ordinal))
        {
            // For example, message "converged" with 12 iterations becomes "CONVERGED, 12
            // ITERATIONS".
            upper = upper + ", " + iterations.ToString(Inv) + " ITERATIONS";
        }
        // Continuing the example with 10 accepted steps and 0.84 s: "CONVERGED, 12 ITERATIONS (10
        // ACCEPTED), 0.8 s", since F1 keeps one decimal.
        return upper + " (" + accepted.ToString(Inv) + " ACCEPTED), "
            + wallSeconds.ToString("F1", Inv) + " s";
    }

    /// <summary>
    /// The burn duration fact.
    /// </summary>

    public static string PlanBurn(double seconds) => seconds.ToString("F1", Inv) + " s";

    /// <summary>
    /// The ideal delta-v fact.
    /// </summary>

    public static string PlanIdeal(double idealDvMs) => Fmt.DvWhole(idealDvMs) + " IDEAL";

    /// <summary>
    /// The stage count fact, one or several.
    /// </summary>

    public static string Stages(int count) => count == 1 ? "1 STAGE" : count.ToString(Inv) + " STAGES";
    /// <summary>
    /// The mirror error as a percentage.
    /// </summary>

    public static string MirrorError(double share) =>
        share < 1e-9 ? "0" : (share * 100.0).ToString("F4", Inv) + " %";
    /// <summary>
    /// The ascent LIMITS fold's tip.
    /// </summary>

    public static string LimitsTip(bool hasAir) => hasAir
        ? "Limits dynamic pressure and acceleration of the climb. The plan uses MAX Q."
        : "Limits acceleration of the climb. MAX Q has no effect without atmosphere.";

    /// <summary>
    /// The boosters fold's tip: what the return site does, and why an empty fold reads as it does.
    /// </summary>

    public static string BoostersTip(int stages) =>
        "Sets a return site for a stage. The solved climb sizes the propellant the stage keeps for it."
        + (stages <= 0 ? " A returning stage needs able crew or a powered probe core." : "");
    /// <summary>
    /// A fold's contents line.
    /// </summary>

    public static string FoldHolds(string contents) => "HOLDS: " + contents + ".";
    /// <summary>
    /// Builds the LIMITS fold caption. Without air, MAX Q is left out because it has no effect.
    /// </summary>
    public static string LimitsLabel(bool hasAir, double maxQKpa, bool gLimitOn, double gLimit)
    {
        // The 0.## format drops trailing zeros: a limit of 4 prints "G-LIMIT 4 g" and 3.5 prints
        // "G-LIMIT 3.5 g".
        string g = gLimitOn ? string.Create(Inv, $"G-LIMIT {gLimit:0.##} g") : "G-LIMIT OFF";
        // With air and MAX Q 32.5 this reads "LIMITS: MAX Q 32.5 kPa, G-LIMIT OFF" when the g
        // limit is off. Without air it reads just "LIMITS: G-LIMIT OFF".
        return hasAir ? string.Create(Inv, $"LIMITS: MAX Q {maxQKpa:0.#} kPa, {g}") : "LIMITS: " + g;
    }

    /// <summary>
    /// Summarises how many separating stages return and how many are expended.
    /// </summary>
    public static string BoostersLabel(int stages, int reused)
    {
        // No stages gives the NONE caption, whatever reused holds.
        if (stages <= 0)
        {
            // Caption when there is no separating stage.
            return "REUSE: NONE";
        }
        // Out-of-range counts are pulled into 0..stages. Reused 5 of 3 becomes 3, and -1 becomes
        // 0.
        reused = Math.Clamp(reused, 0, stages);
        // Whatever is not reused counts as expended.
        int expended = stages - reused;
        // All reused: one stage reads "REUSE: REUSED", three read "REUSE: ALL 3 REUSED".
        if (expended == 0)
        {
            // Singular and plural wording for the all-reused case.
            return stages == 1 ? "REUSE: REUSED" : string.Create(Inv, $"REUSE: ALL {stages} REUSED");
        }
        // None reused: mirrors the branch above with EXPENDED.
        if (reused == 0)
        {
            // Singular and plural wording for the all-expended case.
            return stages == 1 ? "REUSE: EXPENDED" : string.Create(Inv, $"REUSE: ALL {stages} EXPENDED");
        }
        // Mixed case, for example 3 stages with 1 reused: "REUSE: 1 REUSED, 2 EXPENDED".
        return string.Create(Inv, $"REUSE: {reused} REUSED, {expended} EXPENDED");
    }

    /// <summary>
    /// The stage's return line: the site, the drone ship or the hint to reuse.
    /// </summary>

    public static string StageReturn(bool site, bool optimal, double latDeg, double lonDeg, string siteName = "") =>
        site
            ? siteName.Length > 0
                ? "TO " + siteName.ToUpperInvariant()
                : "TO SITE " + Fmt.LatLon(latDeg, lonDeg)
            : !optimal
                ? StageExpendedHint
                : !double.IsFinite(latDeg) || !double.IsFinite(lonDeg)
                    ? "TO DRONE SHIP, PLACED AT SOLVE"
                    : "TO DRONE SHIP AT " + Fmt.LatLon(latDeg, lonDeg);

    /// <summary>
    /// One dropdown row, with its distance and marks.
    /// </summary>

    public static string SiteChoice(string name, double distanceM, string takenBy, bool? inReach) =>
        name + "  " + Fmt.Distance(distanceM)
        + (takenBy.Length > 0 ? "  " + takenBy : "")
        + (inReach == true ? "  " + SiteInReach : "");

    /// <summary>
    /// The RESERVE row, <paramref name="warn"/> for the yellow cross.
    /// </summary>

    public static string BoosterReserve(bool hasSite, bool armed, bool staged, double reserveKg,
        double boostbackDvMs, double landingDvMs, string note, out bool warn)
    {
        // warn is cleared first, so every return except the NOT ARMED one leaves it false.
        warn = false;
        // A staged booster is already past the reserve question, and its row names the boostback
        // handover instead.
        if (staged)
        {
            // Row text once the booster has separated.
            return "STAGED. HANDOVER: BOOSTBACK.";
        }
        // No site means no reserve, so the row is empty.
        if (!hasSite)
        {
            // Empty row: no return site is set.
            return "";
        }
        // Unarmed boosters either wait for the stages below, shown without the warning, or show
        // the warning with a reason.
        if (!armed)
        {
            // Plain string equality with the ReserveArmsLater constant, so a note built elsewhere
            // must use that exact text to avoid the warning.
            if (note == ReserveArmsLater)
            {
                // Shown without the warning cross.
                return ReserveArmsLater;
            }
            // Every other unarmed state sets the yellow cross.
            warn = true;
            // An empty note falls back to the stage model reason.
            return "NOT ARMED: " + (note.Length > 0 ? note : "WAITING FOR STAGE MODEL");
        }
        // The negated test also catches NaN as well as zero or a negative reserve.
        if (!(reserveKg > 0.0))
        {
            // No reserve: none needed once the boostback leg is known, else it waits for the plan.
            return double.IsFinite(boostbackDvMs) ? "NONE NEEDED" : ReserveWaitsForPlan;
        }
        // Both legs must be finite for the breakdown. For example, 2 500 kg with 180 and 420 m/s
        // gives "2.50 t: 180 m/s BOOSTBACK + 420 m/s LANDING", and otherwise just "2.50 t".
        return double.IsFinite(boostbackDvMs) && double.IsFinite(landingDvMs)
            ? string.Create(
                Inv,
                $"{reserveKg / 1_000.0:F2} t: {boostbackDvMs:F0} m/s BOOSTBACK + {landingDvMs:F0} m/s LANDING")
            : string.Create(Inv, $"{reserveKg / 1_000.0:F2} t");
    }

    /// <summary>
    /// The launch band's line with no plan.
    /// </summary>

    public static string LaunchNoPlan(bool onGround) => onGround
        ? "SOLVE DRAWS THE CLIMB."
        : "NO PLAN OR FLOWN TRACK.";

    /// <summary>Warns when probe power ends before a milestone.</summary>
    public static string ProbePowerWarning(double remaining, double until, string milestone)
    {
        // Warns only when both times are finite and the power runs out before the milestone. A
        // negative remaining time counts as 0.
        if (!double.IsFinite(remaining) || !double.IsFinite(until) || until <= Math.Max(0.0, remaining))
        {
            // No warning: a time is unknown or power lasts past the milestone.
            return "";
        }
        // The gap is until minus remaining. With 120 s left and a milestone in 300 s it reports
        // Fmt.Time(180) before the milestone.
        return $"PROBE POWER ENDS {Fmt.Time(until - Math.Max(0.0, remaining))} BEFORE {milestone}. " +
            "CURRENT GENERATION ONLY. SOLAR OUTPUT CAN DROP IN ECLIPSE.";
    }

    /// <summary>
    /// Site row when no site is picked on the given body.
    /// </summary>
    public static string SiteNonePicked(string body) => "SITE " + body + ": NONE";

    /// <summary>
    /// Latitude and longitude print with three decimals through Inv, after the verb the caller
    /// passes.
    /// </summary>
    public static string NoSiteAnswer(string verb, double latDeg, double lonDeg)
        => string.Create(Inv, $"NO SITE. {verb} TO {latDeg:F3}, {lonDeg:F3}.");

    /// <summary>
    /// Judges hover ability from the thrust-to-weight ratio at minimum and full throttle.
    /// </summary>
    public static string HoverVerdict(double minTwr, double fullTwr)
    {
        // TWR at idle above 1 is the hover problem itself.
        if (minTwr > 1.0)
        {
            // Minimum throttle is checked first. For example, 1.2 at idle gives "TWR 1.20 AT MIN
            // THROTTLE. NO HOVER." whatever the full value is.
            return string.Create(Inv, $"TWR {minTwr:F2} AT MIN THROTTLE. NO HOVER.");
        }
        // A full-throttle TWR under 1, such as 0.8, refuses. Otherwise the min value is reported
        // as possible, so exactly 1.00 at either end still counts as possible.
        return fullTwr < 1.0
            ? string.Create(Inv, $"TWR {fullTwr:F2} AT FULL THROTTLE. NO HOVER.")
            : string.Create(Inv, $"TWR {minTwr:F2} AT MIN THROTTLE. HOVER POSSIBLE.");
    }

    /// <summary>
    /// Uses the same two tests as HoverVerdict's refusals, so this flag and that sentence always
    /// agree.
    /// </summary>
    public static bool HoverThrustFails(double minTwr, double fullTwr)
        => minTwr > 1.0 || fullTwr < 1.0;

    /// <summary>
    /// Uses the strict greater-than described at HoverFarMeters.
    /// </summary>
    public static bool HoverIsFar(double altitudeM) => altitudeM > HoverFarMeters;

    // Landing plan sketch: the facts of the points marked on the plot.
    public static string BrakingStart(double km) =>
        "BRAKING START " + Fmt.KmFine(km);

    /// <summary>
    /// VerticalGate and StoppedAt both put a metre value through Fmt.Distance after their word.
    /// </summary>
    public static string VerticalGate(double meters)
    {
        // Distance of the vertical gate marked on the plot.
        return "VERTICAL GATE " + Fmt.Distance(meters);
    }

    /// <summary>
    /// F0 rounds to whole kPa, so 32.6 prints "MAX Q 33 kPa".
    /// </summary>
    public static string PeakQ(double kpa) =>
        "MAX Q " + kpa.ToString("F0", Inv) + " kPa";

    /// <summary>
    /// The Q line while a plan is flown: the limits it holds to.
    /// </summary>

    public static string QLimits(double maxQKpa, double maxQAlphaPaRad)
        => "Q LIMIT " + maxQKpa.ToString("F0", Inv) + " kPa, Q-ALPHA " + maxQAlphaPaRad.ToString("F0", Inv) + " Pa rad";

    /// <summary>
    /// The Q band's heading, the dynamic pressure limit alone.
    /// </summary>

    public static string QLimitShort(double maxQKpa)
        => "Q LIMIT " + maxQKpa.ToString("F0", Inv) + " kPa";

    /// <summary>
    /// Whole percent: 40.4 prints "MIN 40 %".
    /// </summary>
    public static string MinThrottle(double percent) => "MIN " + percent.ToString("F0", Inv) + " %";

    /// <summary>
    /// The sign is dropped, so a negative and a positive change of the same size read the same.
    /// </summary>
    public static string PlaneChange(double deg) => "PLANE CHANGE " + Fmt.Deg(Math.Abs(deg));

    /// <summary>
    /// Node choice text for the burn.
    /// </summary>
    public static string BurnAtNode(bool descending) => descending ? "BURN AT DESC NODE" : "BURN AT ASC NODE";

    /// <summary>
    /// Height above the site where the craft stopped.
    /// </summary>
    public static string StoppedAt(double metersAboveSite) => "STOPPED AT " + Fmt.Distance(metersAboveSite);

    /// <summary>
    /// The pass comparison's rows.
    /// </summary>

    public static string PassTrack(double km, double inSeconds) => Fmt.KmFine(km) + " IN " + Fmt.Time(inSeconds);

    /// <summary>
    /// Heading text depends on whether the next pass is also the closest one.
    /// </summary>
    public static string PassNext(bool alsoClosest) => alsoClosest ? "NEXT PASS IS CLOSEST" : "NEXT PASS";

    /// <summary>
    /// Reuses PassTrack, giving "CLOSEST " followed by the distance and the time.
    /// </summary>
    public static string PassClosest(double km, double inSeconds) => "CLOSEST " + PassTrack(km, inSeconds);

    /// <summary>
    /// Same parts as PassTrack, in the other order: the time first, then the current offset.
    /// </summary>
    public static string PassFlies(double km, double inSeconds) =>
        "PASS IN " + Fmt.Time(inSeconds) + ", NOW " + Fmt.KmFine(km) + " OFF";

    /// <summary>
    /// The braking countdown. Its "T-" prefix takes the time with no space.
    /// </summary>
    public static string BrakingIn(double seconds) => "BRAKING T-" + Fmt.Time(seconds);

    /// <summary>
    /// Uses Fmt.Km, unlike PassTrack's Fmt.KmFine.
    /// </summary>
    public static string PassWithin(double km) => "WITHIN " + Fmt.Km(km);

    /// <summary>
    /// Names the active porkchop colour scale.
    /// </summary>
    public static string PorkchopRampName(bool arrival) => arrival ? "ARRIVAL SPEED" : "DEPARTURE DV";

    /// <summary>
    /// A non-finite on-board delta-v gives an empty string rather than a number.
    /// </summary>
    public static string PorkchopOnBoard(double onBoardMs) =>
        double.IsFinite(onBoardMs) ? "HAS " + Fmt.DvWhole(onBoardMs) : "";

    /// <summary>
    /// The owner a FLOWN BY word names.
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
    /// The footer's EXEC mark per owner.
    /// </summary>

    public static OwnerMark FooterMark(Owner owner, string flownBy, int burns = 1) => owner switch
    {
        Owner.Afc => new OwnerMark("EXEC: AFC", "", ""),
        Owner.Stock => new OwnerMark("EXEC:", "STOCK AUTO", ""),
        Owner.AfcPlansStockFlies => burns > 1
            ? new OwnerMark(FlownBy.PlansMany(burns), "STOCK", "BURNS")
            : new OwnerMark("EXEC: PLANS ", "STOCK", "BURN"),
        Owner.StockThenAfc => new OwnerMark("EXEC:", "STOCK AUTO", "THEN AFC"),
        Owner.Player => new OwnerMark("EXEC: MANUAL", "", ""),
        Owner.Settings => OwnerMark.None,
        _ => flownBy == "-" ? OwnerMark.None : new OwnerMark("EXEC: " + flownBy, "", ""),
    };

    /// <summary>
    /// A mode's EXEC outcome sentence.
    /// </summary>

    public static string GuidanceOutcome(GuidanceModeId mode, string verb, in OutcomeFacts f)
    {
        // The AutoStage note carries a leading space so it can be appended to a sentence. The
        // ascent branch trims that space when nothing comes before it.
        string arms = f.AutoStageArms ? " AutoStage arms at lift-off." : "";
        // Compound launch verbs are checked before the mode switch, so they set the sentence
        // whatever mode is passed.
        if (verb == "LAUNCH (BACKUP)")
        {
            // The backup verb flies the gravity turn, not the solved plan.
            return "Flies the GRAVITY TURN, not the solved plan." + arms;
        }
        // Outcome for the verb that solves and launches.
        if (verb == "SOLVE + LAUNCH")
        {
            // Solve then launch, plus the AutoStage note if it arms.
            return "Solves the plan and launches." + arms;
        }
        // Outcome for the verb that solves and then waits for the window.
        if (verb == "SOLVE + ARM")
        {
            // Solve then arm for the window.
            return "Solves the plan and arms for the window." + arms;
        }
        // A bare ARM names the target's window when one is given.
        if (verb == "ARM")
        {
            // With an empty Target the generic launch window wording is used.
            return (f.Target.Length > 0
                ? "Waits for the window of " + f.Target + ", then launches."
                : "Waits for the launch window, then launches.") + arms;
        }

        // Only verbs other than the four launch verbs reach here, and the mode then decides the
        // sentence.
        switch (mode)
        {
            // Both ascent modes share one sentence.
            case GuidanceModeId.AscentUpfg:
            // Second ascent mode, sharing the sentence above.
            case GuidanceModeId.AscentGravityTurn:
                // With MayFly true and AutoStage arming, the result is "AutoStage arms at
                // lift-off." once trimmed. With neither it is empty.
                return ((f.MayFly ? "" : MayOffLaunch) + arms).TrimStart();
            // The boostback outcome.
            case GuidanceModeId.Boostback:
                // Fixed sentence for boostback.
                return "Turns the booster back to its site.";
            // Four cases, tested in order: deorbit burn only, braking from where the craft flies,
            // a burn out of orbit, or a craft already falling.
            case GuidanceModeId.DeorbitLand:
                // The deorbit-only case is checked first.
                if (f.DeorbitOnly)
                {
                    // Stock Auto flies the entry burn and ORBITAL ENTRY takes over.
                    return "Stock Auto flies the entry burn, timed for the site. ORBITAL ENTRY then takes the craft down the path above.";
                }
                // Braking with no deorbit burn.
                if (f.BrakingOnly)
                {
                    // An empty Solver drops the "with ..." clause.
                    return f.Solver.Length > 0
                        ? "Brakes from where the craft flies, no deorbit burn, then lands with " + f.Solver + "."
                        : "Brakes from where the craft flies, no deorbit burn, then lands.";
                }
                // Not falling means still in orbit, so the plan burns out of orbit first.
                if (!f.Falling)
                {
                    // Same Solver rule as above.
                    return f.Solver.Length > 0
                        ? "Burns out of orbit, then lands with " + f.Solver + "."
                        : "Burns out of orbit, then lands.";
                }
                // Remaining case: the craft is already falling, and a stock burn comes first only
                // if needed.
                return f.Solver.Length > 0
                    ? "Lands with " + f.Solver + ", with a stock burn first if needed."
                    : "Lands, with a stock burn first if needed.";
            // Orbital entry outcome.
            case GuidanceModeId.OrbitalEntry:
                // Fixed sentence: entry to the handover, then BELLYFLOP or RETRO BURN with
                // TOUCHDOWN, or the parachutes.
                return "Flies the entry to the hand-over, then the fall the path shows: BELLYFLOP or RETRO BURN, and TOUCHDOWN lands; or the parachutes.";
            // Entry from the current fall.
            case GuidanceModeId.EntryHere:
                // The TOUCHDOWN part needs both HandToTouchdown and a finite TouchdownLastS. 12.4
                // s prints as "the last 12 s", and the NaN default omits it.
                return "Glides engine off, then flies the landing burn."
                    + (f.HandToTouchdown && double.IsFinite(f.TouchdownLastS)
                        ? string.Create(Inv, $" TOUCHDOWN flies the last {f.TouchdownLastS:F0} s.")
                        : "");
            // Powered descent outcome.
            case GuidanceModeId.SixDofHere:
                // Fixed sentence for the powered descent.
                return "Flies a powered descent to the ground.";
            // G-FOLD outcome; HoverFlies defaults to true.
            case GuidanceModeId.GfoldHere:
                // The hover case is checked first.
                if (f.HoverFlies)
                {
                    // A non-finite HoverFromM, as with the NaN default, gives the sentence without
                    // a height.
                    return double.IsFinite(f.HoverFromM)
                        ? string.Create(Inv, $"Flies a G-FOLD descent, then hovers down from {f.HoverFromM:F0} m.")
                        : "Flies a G-FOLD descent, then hovers down.";
                }
                // With no hover, the sentence says "to the ground" only when HoverKnown is set.
                // Otherwise it stays open.
                return f.HoverKnown ? GfoldNoHoverOutcome : "Flies a G-FOLD descent.";
            // Hover outcome.
            case GuidanceModeId.Hover:
                // Fixed sentence for the hover.
                return "Stops the drift and sinks to the ground. Nudge to move.";
            // Any other mode gets no sentence.
            default:
                // Empty sentence.
                return "";
        }
    }

    /// <summary>
    /// The outcome of taking over from a running mode.
    /// </summary>

    public static string TakeOverOutcome(GuidanceModeId mode, string from)
    {
        // The running mode's name is lowered only if it is sentence-cased, so all-caps names such
        // as RETRO BURN stay intact.
        string running = InSentence(from);
        // Ascent modes always name LAUNCH. Landing modes name their verb from
        // SituationVerbs.VerbName, and any other mode only ends the running one.
        return mode switch
        {
            GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn => "Replaces " + running + " with LAUNCH.",
            GuidanceModeId.DeorbitLand or GuidanceModeId.Boostback or GuidanceModeId.EntryHere
                or GuidanceModeId.OrbitalEntry or GuidanceModeId.SixDofHere or GuidanceModeId.GfoldHere
                or GuidanceModeId.Hover =>
                "Replaces " + running + " with " + SituationVerbs.VerbName(mode) + ".",
            _ => "Ends " + running + ".",
        };
    }

    /// <summary>
    /// A capitalised sentence start lowered for use inside a sentence; all-caps text stays.
    /// </summary>

    public static string InSentence(string text)
    {
        // Lowers only a first capital followed by a lowercase letter. "Hover" becomes "hover",
        // while "ORBITAL ENTRY", "A" and "" come back unchanged.
        if (text.Length <= 1 || !char.IsUpper(text[0]) || !char.IsLower(text[1]))
        {
            // Unchanged text.
            return text;
        }
        // Only the first character changes, and the rest is kept as is.
        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Whether a message reports the failure of the given mode.
    /// </summary>

    public static bool FailureOf(string what, GuidanceModeId mode)
    {
        // Ordinal prefix test: any message starting with GUIDANCE FAULT counts as a failure of
        // whatever mode is asked about.
        if (what.StartsWith("GUIDANCE FAULT", StringComparison.Ordinal))
        {
            // A guidance fault matches every mode.
            return true;
        }
        // Each mode's search word. Both ascent modes share ASCENT, and DeorbitLand matches on
        // LANDING.
        string name = mode switch
        {
            GuidanceModeId.GfoldHere => "G-FOLD",
            GuidanceModeId.SixDofHere => "TOUCHDOWN",
            GuidanceModeId.EntryHere => "RETRO BURN",
            GuidanceModeId.OrbitalEntry => "ORBITAL ENTRY",
            GuidanceModeId.Hover => "HOVER",
            GuidanceModeId.Boostback => "BOOSTBACK",
            GuidanceModeId.DeorbitLand => "LANDING",
            GuidanceModeId.AscentUpfg or GuidanceModeId.AscentGravityTurn => "ASCENT",
            _ => "",
        };
        // Case-insensitive substring test. A mode with no name never matches unless it carried the
        // fault prefix above.
        return name.Length > 0 && what.Contains(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A burn's answer line, with its share of the budget on board.
    /// </summary>

    public static string BurnAnswer(double dvMs, string when, double budgetMs, bool chained = false)
    {
        // The answer is the delta-v text plus the time when one is given.
        string answer = Fmt.Dv(dvMs) + (when.Length > 0 ? " " + when : "");
        // Without a finite positive budget there is no share, so the bare answer is returned.
        if (!double.IsFinite(budgetMs) || budgetMs <= 0.0)
        {
            // Bare answer.
            return answer;
        }
        // Share of the budget. For example, 120 m/s of 2 400 m/s gives 5.
        double percent = dvMs / budgetMs * 100.0;
        // A positive burn under 1 % reads UNDER 1 % rather than rounding to "0 %". A zero or
        // negative burn prints its rounded value.
        string share = dvMs > 0.0 && percent < 1.0
            ? "UNDER 1 %"
            : string.Create(Inv, $"{percent:F0} %");
        // For example "..., 5 % OF ~2400 m/s". A chained burn adds LEFT, because the budget is
        // what the previous burns leave.
        return string.Create(Inv, $"{answer}, {share} OF ~{budgetMs:F0} m/s{(chained ? " LEFT" : "")}");
    }

    /// <summary>
    /// Pass count formatted with Inv.
    /// </summary>
    public static string PassesOutcome(int passes)
        => string.Create(Inv, $"Adds pass 1 of {passes}. AFC adds each next pass.");

    /// <summary>
    /// Singular and plural wording, as in ResetSetQuestion.
    /// </summary>
    public static string ResetSetOutcome(int changed) => changed == 1
        ? "Resets 1 changed value to its default."
        : string.Create(Inv, $"Resets {changed} changed values to their defaults.");

    /// <summary>
    /// Deleting the last pass, or any number past it, affects nothing after it and gives an empty
    /// line. Pass 2 of 4 gives "DELETE PASS 2 also ends the passes after it.".
    /// </summary>
    public static string DeletePassLine(int pass, int total) => pass >= total
        ? ""
        : string.Create(Inv, $"DELETE PASS {pass} also ends the passes after it.");

    /// <summary>
    /// Reports a fuel shortfall only when the need exceeds what is on board.
    /// </summary>
    public static string FuelShort(double neededMs, double onBoardMs, bool chained = false)
    {
        // The negated test also returns empty when either value is NaN.
        if (!(neededMs > onBoardMs))
        {
            // No shortfall to report.
            return "";
        }
        // The on-board figure is labelled LAST BURN LEAVES for a chained burn, because it is what
        // the earlier burns leave.
        return string.Create(Inv,
            $"NEEDS {neededMs:F0} m/s, {(chained ? "LAST BURN LEAVES" : "HAS")} ~{onBoardMs:F0}");
    }

    /// <summary>
    /// An empty body name gives the generic wording without the TRANSFER hint.
    /// </summary>
    public static string NoDestination(string body) => body.Length > 0
        ? "No destination from " + body + ". TRANSFER lists other craft and bodies with the same parent."
        : "No destination from here.";

    /// <summary>
    /// A landing way, when given, takes priority over the page for the link's label.
    /// </summary>
    public static string NextLabel(ConsolePage page, LandWay? way = null) =>
        (way.HasValue ? LandWays.Label(way.Value) : ConsolePages.Label(page)) + " >";

    /// <summary>
    /// Trailing periods are trimmed from each reason so the sentence's own periods are not doubled:
    /// "NO THRUST." becomes "NO THRUST".
    /// </summary>
    public static string LandingRefused(string touchdown, string gfold) =>
        "NO LANDING GUIDANCE CAN FLY THIS CRAFT. TOUCHDOWN: " + touchdown.TrimEnd('.') + ". G-FOLD: " + gfold.TrimEnd('.') + ".";

    /// <summary>
    /// Two decimals through Inv, so a floor of 0.5 prints 0.50.
    /// </summary>
    public static string OverPoweredFact(double floor)
        => string.Create(Inv, $"FLOOR TOO HIGH: NO DESCENT ABOVE {floor:F2}.");

    /// <summary>
    /// Whether the engine was already off or was cut, and whether the burn was deleted, pick the
    /// wording.
    /// </summary>
    public static string LandingStopped(bool engineWasOff, bool burnDeleted) =>
        "STOPPED. " + (engineWasOff ? "ENGINE OFF" : "ENGINE CUT") + (burnDeleted ? ", BURN DELETED." : ".");

    /// <summary>
    /// The solver's name comes from LandSolvers.Label.
    /// </summary>
    public static string PickRowTip(LandSolver solver) => "Selects " + LandSolvers.Label(solver) + " in the table.";

    /// <summary>
    /// Seconds to go print with one decimal, matching LegsDeployTime.
    /// </summary>
    public static string LegsStowedAuto(double deployAtS)
        => string.Create(Inv, $"LEGS STOWED. THE LANDING DEPLOYS THEM AT {deployAtS:F1} s TO GO.");

    /// <summary>
    /// Same one-decimal format as LegsStowedAuto.
    /// </summary>
    public static string LegsDeployTime(double seconds) => string.Create(Inv, $"{seconds:F1} s");

    /// <summary>
    /// Compares COM ABOVE LEGS with the legs down, which the plan assumes, against the legs as they
    /// are now, both in metres with one decimal.
    /// </summary>
    public static string LegsStowedCard(double deployedM, double nowM)
        => string.Create(Inv,
            $"The plan assumes the legs down: COM ABOVE LEGS is {deployedM:F1} m. With the legs as they are, it is {nowM:F1} m.");

    /// <summary>
    /// Setting the periapsis needs a margin below AP, setting the apoapsis a margin above PE.
    /// </summary>
    public static string ApseMargin(bool setPeriapsis, double marginKm)
        => string.Create(Inv, $"Target at least {marginKm:F0} km {(setPeriapsis ? "below AP" : "above PE")}");

    /// <summary>
    /// The node rows: cost and time per node.
    /// </summary>

    public static string NodeChoice(bool descending, double dvMs, double inS) =>
        (descending ? "DESC " : "ASC ") + NodeCost(dvMs, inS);

    /// <summary>
    /// Both nodes share NodeCost, so an unusable node reads NONE on its own line.
    /// </summary>
    public static string NodeLine(double ascendingMs, double ascendingS, double descendingMs, double descendingS) =>
        "ASC NODE " + NodeCost(ascendingMs, ascendingS) + "\nDESC NODE " + NodeCost(descendingMs, descendingS);

    /// <summary>
    /// A non-finite cost or time gives NONE instead of a malformed number.
    /// </summary>
    private static string NodeCost(double dvMs, double inS) =>
        !double.IsFinite(dvMs) || !double.IsFinite(inS) ? "NONE" : Fmt.DvWhole(dvMs) + ", " + Fmt.TimeShort(inS);

    /// <summary>
    /// Only the exact thrust refusal is replaced by the advice to select another tab. Any other
    /// problem passes through unchanged.
    /// </summary>
    public static string HoverProblemLine(string problem) => problem == HoverNoThrust ? PickAnotherWay : problem;

    /// <summary>
    /// The solve's progress with the time since it started.
    /// </summary>

    public static string PlanProgress(string progress, double elapsedS)
        => string.Create(Inv, $"{progress.Replace(": ", ", ")} ({elapsedS:F0} s)");

    /// <summary>
    /// The short form keeps only the step name before the first colon.
    /// </summary>
    public static string PlanProgressShort(string progress, double elapsedS)
    {
        // Position of the first colon.
        int colon = progress.IndexOf(':');
        // "GRID: 40/100" gives "GRID". A colon at position 0, or none at all, keeps the whole
        // text.
        string step = colon > 0 ? progress[..colon] : progress;
        // For example "SOLVING, GRID (12 s)". An empty step falls back to "SOLVING (12 s)".
        return step.Length > 0
            ? string.Create(Inv, $"SOLVING, {step} ({elapsedS:F0} s)")
            : string.Create(Inv, $"SOLVING ({elapsedS:F0} s)");
    }

    /// <summary>
    /// The pending-launch label: ARMED when waiting for a window, LAUNCH ARMED otherwise.
    /// </summary>
    public static string LaunchWaitVerb(bool atWindow) => atWindow ? "ARMED" : "LAUNCH ARMED";

    /// <summary>
    /// Same wording as CalculatingVerbTip.
    /// </summary>
    public static string LaunchWaitTip(bool atWindow) => atWindow
        ? "Arms for the launch window when the plan is ready."
        : "Launches when the plan is ready.";

    /// <summary>
    /// Verb offered while the solve runs.
    /// </summary>
    public static string WhenReadyVerb(bool atWindow) => atWindow ? "ARM" : "LAUNCH";

    /// <summary>
    /// Tip while the plan is still being solved.
    /// </summary>
    public static string CalculatingVerbTip(bool atWindow) => atWindow
        ? "Arms for the window when the plan is ready."
        : "Launches when the plan is ready.";

    /// <summary>
    /// A negative periapsis means no closed orbit yet, so only the apoapsis is reported before the
    /// goal.
    /// </summary>
    public static string FlownAgainstGoal(double peKm, double apKm, double goalPeKm, double goalApKm) =>
        (peKm < 0.0 ? "FLOWN TO AP " + Fmt.Km(apKm) : "FLOWN " + Fmt.Orbit(peKm, apKm)) + ", GOAL " + Fmt.Orbit(goalPeKm, goalApKm);

    /// <summary>
    /// Whether the flown orbit is within 5 km or 2 % of the goal at both apsides.
    /// </summary>

    public static bool GoalReached(double peKm, double apKm, double goalPeKm, double goalApKm) =>
        double.IsFinite(peKm) && double.IsFinite(apKm) && peKm >= 0.0
        && Math.Abs(peKm - goalPeKm) <= Math.Max(5.0, 0.02 * Math.Abs(goalPeKm))
        && Math.Abs(apKm - goalApKm) <= Math.Max(5.0, 0.02 * Math.Abs(goalApKm));

    /// <summary>
    /// Builds the launch window countdown. When the plan shifts liftoff, the countdown shows the
    /// planned time.
    /// </summary>
    public static string WindowCountdown(double waitS, bool descending, double leadS, double planShiftS = 0.0)
    {
        // The commas are part of the node text so both branches can append straight after it.
        string node = descending ? ", DESC NODE, " : ", ASC NODE, ";
        // An exact zero shift means the plan launches at the window itself.
        if (planShiftS == 0.0)
        {
            // Unshifted form, ending with the lead time.
            return "T-" + Fmt.Time(waitS) + node + string.Create(Inv, $"{leadS:F0} s LEAD");
        }
        // The shift is added to the wait. For example, wait 600 s, shift +30 and lead 45 give T-
        // Fmt.Time(630) followed by "ASC NODE, PLAN TIME, 30 s AFTER 45 s LEAD".
        return "T-" + Fmt.Time(waitS + planShiftS) + node
            + string.Create(Inv,
                $"PLAN TIME, {Math.Abs(planShiftS):F0} s {(planShiftS > 0.0 ? "AFTER" : "BEFORE")} {leadS:F0} s LEAD");
    }

    /// <summary>
    /// Armed-launch banner text while waiting for the window or the planned liftoff.
    /// </summary>
    public static string ArmedLaunch(bool warping, bool autoLaunch, double planShiftS = 0.0)
    {
        // A shift under half a second, or a non-finite one, is treated as none. PlanLaunchShift
        // rounds to whole seconds and would otherwise print "0 s".
        if (!double.IsFinite(planShiftS) || Math.Abs(planShiftS) < 0.5)
        {
            // Three states: warping, set to launch by itself, or waiting for the player to warp.
            return warping ? "WARPING TO WINDOW"
                : autoLaunch ? "ARMED. LAUNCH AT WINDOW."
                : "ARMED. WARP TO WINDOW, LAUNCH FOLLOWS.";
        }
        // For example, -20 gives "20 s BEFORE WINDOW".
        string shift = PlanLaunchShift(planShiftS);
        // Same three states as above, naming the planned liftoff and its shift.
        return warping ? "WARPING TO PLANNED LIFTOFF, " + shift + "."
            : autoLaunch ? "ARMED. LAUNCH AT PLANNED LIFTOFF, " + shift + "."
            : "ARMED. WARP TO PLANNED LIFTOFF, " + shift + ", LAUNCH FOLLOWS.";
    }

    /// <summary>
    /// SOLVE LIFTOFF with a target, SOLVE LAN without one.
    /// </summary>
    public static string OptimiseTimingLabel(bool hasTarget) => hasTarget ? "SOLVE LIFTOFF" : "SOLVE LAN";

    /// <summary>
    /// Reserve in tonnes with two decimals, then the two legs and the separation time in whole
    /// units.
    /// </summary>
    public static string PlanBooster(double reserveKg, double boostbackDvMs, double landingDvMs, double separationS)
        => string.Create(Inv,
            $"RESERVE {reserveKg / 1_000.0:F2} t: {boostbackDvMs:F0} m/s BOOSTBACK + {landingDvMs:F0} m/s LANDING, SEPARATION T+{separationS:F0} s");

    /// <summary>
    /// A positive delay reads AFTER. Zero and negative read BEFORE, so 0 prints "0 s BEFORE
    /// WINDOW".
    /// </summary>
    public static string PlanLaunchShift(double delayS)
        => string.Create(Inv, $"{Math.Abs(delayS):F0} s {(delayS > 0.0 ? "AFTER" : "BEFORE")} WINDOW");

    /// <summary>
    /// LAN printed with two decimals and marked as solved for the pad.
    /// </summary>
    public static string PlanLanChosen(double lanDeg)
        => string.Create(Inv, $"{lanDeg:F2} deg, SOLVED FOR PAD");

    /// <summary>
    /// The reach verdict: the plane change, and the direct range when the inclination is out of reach.
    /// </summary>

    public static string Reach(in ReachFacts f)
    {
        // The plane change in degrees and its approximate delta-v cost always lead the verdict.
        string change = string.Create(Inv, $"{f.PlaneChangeDeg:F1} deg PLANE CHANGE, ~{f.PlaneChangeMs:F0} m/s");
        // An inclination still in reach only needs the plane moved back over the site.
        if (!f.OutOfReach)
        {
            // In-reach text pointing to FROM POSITION.
            return change + ". FROM POSITION PUTS THE PLANE OVER THE SITE";
        }
        // Direct launches reach a band of inclinations mirrored about 90 degrees, so the upper
        // bound is 180 minus the lowest value.
        double lowest = LaunchReach.LowestDirectIncDeg(f.SiteLatDeg);
        // If the lowest were 28.5, this would read "DIRECT: INC 28.5 TO 151.5".
        return change + string.Create(Inv, $". DIRECT: INC {lowest:F1} TO {180.0 - lowest:F1}");
    }

    /// <summary>
    /// Tip for the reach verdict. Its out-of-reach wording depends on whether the gravity turn is
    /// selected.
    /// </summary>
    public static string ReachTip(in ReachFacts f, bool gravityTurn)
    {
        // In reach: the body's rotation has moved the site off the plane.
        if (!f.OutOfReach)
        {
            // Fixed tip pointing to FROM POSITION on the PLANE row.
            return "The body has turned the site away from the plane since its LAN was set. FROM POSITION on the PLANE row sets the plane over the site again.";
        }
        // The latitude is shown as an absolute value, so a southern site reads the same as its
        // northern mirror.
        return string.Create(Inv,
                $"A launch from latitude {Math.Abs(f.SiteLatDeg):F1} deg reaches only planes it lies in, so its inclination is at least {LaunchReach.LowestDirectIncDeg(f.SiteLatDeg):F1} deg. ")
            + (gravityTurn
                ? "The gravity turn cannot fly a plane change, so LAUNCH refuses this inclination."
                : "The ascent turns the rest of the plane with engine thrust. The price is that turn at the apoapsis of the target orbit, the cheapest single burn. A dog-leg in the climb costs about the same.");
    }

    /// <summary>
    /// Refusal for the gravity turn when the inclination is out of direct reach.
    /// </summary>
    public static string ReachRefusal(double siteLatDeg, double incDeg, bool targetPlane)
    {
        // Lowest directly reachable inclination from the site's latitude.
        double lowest = LaunchReach.LowestDirectIncDeg(siteLatDeg);
        // Adds the TARGET prefix when the inclination comes from a target's plane.
        string refusal = string.Create(Inv,
            $"REFUSED: {(targetPlane ? "TARGET " : "")}INC {incDeg:F1} deg OUT OF REACH FROM LATITUDE {Math.Abs(siteLatDeg):F1} deg (DIRECT: INC {lowest:F1} TO {180.0 - lowest:F1}). THE GRAVITY TURN CANNOT FLY A PLANE CHANGE.");
        // A target's plane cannot be changed here, so only a free inclination gets the NEAREST
        // suggestion.
        return targetPlane
            ? refusal
            : refusal + string.Create(Inv, $" NEAREST: INC {LaunchReach.NearestDirectIncDeg(siteLatDeg, incDeg):F1} deg.");
    }

    /// <summary>
    /// Refusal when the site lies outside the target plane, followed by when, if ever, a window
    /// comes.
    /// </summary>
    public static string WindowRefusal(double offPlaneDeg, double nextWindowS, bool descending, bool planeReachesSite = true)
    {
        // The fixed refusal sentence.
        string refusal = string.Create(Inv,
            $"REFUSED: SITE {offPlaneDeg:F1} deg OUT OF THE TARGET PLANE. THE GRAVITY TURN CANNOT FLY A PLANE CHANGE.");
        // Checked first: if the plane never passes over the site, no window will ever come.
        if (!planeReachesSite)
        {
            // No window because of the plane.
            return refusal + " THE PLANE NEVER PASSES OVER THE SITE, SO NO WINDOW COMES.";
        }
        // A non-finite next window means the body does not turn, so no window comes either.
        if (!double.IsFinite(nextWindowS))
        {
            // No window because the body does not rotate.
            return refusal + " THE BODY DOES NOT TURN, SO NO WINDOW COMES.";
        }
        // Otherwise the countdown and the node, and LAUNCH arms for that window.
        return refusal + " NEXT WINDOW: T-" + Fmt.Time(nextWindowS) + (descending ? ", DESC NODE" : ", ASC NODE") + ". LAUNCH ARMS FOR IT.";
    }

    /// <summary>
    /// Message when the ascent runs out of propellant before cutoff.
    /// </summary>
    public static string AscentOutOfPropellant(bool bound, double peKm, double apKm, double incDeg, double airTopKm)
    {
        // An unbound path reads ESCAPE TRAJECTORY and a negative periapsis reads SUBORBITAL.
        // Otherwise the orbit is given, with PE IN THE AIR when the periapsis lies below airTopKm.
        string where = !bound
            ? "ESCAPE TRAJECTORY"
            : peKm < 0.0
                ? "SUBORBITAL, AP " + Fmt.Km(apKm)
                : "ORBIT " + Fmt.Orbit(peKm, apKm) + ", INC " + Fmt.Deg(incDeg) + (peKm < airTopKm ? ", PE IN THE AIR" : "");
        // The message always ends in MANUAL, since the craft returns to manual control.
        return "ASCENT ENDED: OUT OF PROPELLANT BEFORE CUTOFF. " + where + ". MANUAL.";
    }

    /// <summary>
    /// The launch's thrust check line and its tip.
    /// </summary>

    public static string Twr(in LaunchTwrFacts f) => f.CannotLiftOff
        ? string.Create(Inv, $"{f.LiftoffTwr:F2} AT LIFT-OFF. THE CRAFT DOES NOT LEAVE THE PAD")
        : string.Create(Inv, $"{f.LowestTwr:F2} WHEN STAGE {f.LowestStage + 1} STARTS, STILL IN THE FIRST STAGE");

    /// <summary>
    /// Tip for the TWR check. It explains either a craft that cannot lift off or a mid-stage dip in
    /// thrust.
    /// </summary>
    public static string TwrTip(in LaunchTwrFacts f, bool gravityTurn)
    {
        // Lift-off failure is explained first.
        if (f.CannotLiftOff)
        {
            // Tip for a first stage whose thrust at pad pressure is below the craft's weight.
            return "The thrust of the first stage at the air pressure of the pad is less than the weight of the craft.";
        }
        // The tip on a later dip depends on the climb: the gravity turn cannot plan for it, while
        // the solved climb can but may fall back to the gravity turn.
        return "A first stage that burns on after a drop, such as a core after its boosters, has less thrust than weight from that stage on, at the air pressure of the pad. Under 1 the craft loses vertical speed until it is lighter. "
            + (gravityTurn
                ? "The gravity turn has no plan for that and can hold the craft level until it falls. The solved climb plans the climb for the thrust it has."
                : "The solved climb plans for it; a plan that does not converge falls back to the gravity turn, which can hold the craft level until it falls.");
    }

    /// <summary>
    /// Inclination with one decimal.
    /// </summary>
    public static string ReachFix(double incDeg) => string.Create(Inv, $"USE INC {incDeg:F1} deg");

    /// <summary>
    /// The target orbit's three numbers.
    /// </summary>

    public static string TargetOrbit(double peKm, double apKm, double incDeg) =>
        Fmt.Orbit(peKm, apKm) + ", INC " + Fmt.Deg(incDeg);

    /// <summary>
    /// The launch band's plan line: a stored status, the reason there is no plan, or the plan's payload.
    /// </summary>
    public static string LaunchAnswer(string why, string stored, bool planUsable, bool flyConvex, double massToOrbitKg, int stagesPlanned, int stagesAvailable, string throttledStages = "", double heldTryKg = double.NaN)
    {
        // A stored status that is not transient stands while the plan is not usable.
        if (!planUsable && stored.Length > 0 && !IsPlanStatusTransient(stored))
        {
            // A settled stored status stands while the plan is unusable. STARTING... and
            // SOLVING... fall through so the live reason is shown instead.
            return stored;
        }
        // Next in order, a non-empty reason becomes the status through PlanState.
        if (why.Length > 0)
        {
            // Plan status built from the reason word.
            return PlanState(why);
        }
        // With a usable plan but no convex flight, the gravity turn is ready.
        if (!flyConvex)
        {
            // Ready text for the gravity turn.
            return "READY: GRAVITY TURN";
        }
        // No throttled stages adds nothing. Otherwise a finite held estimate gives ", EXPECT
        // ABOUT" with the mass, and without one ", EXPECT LESS".
        string estimate = throttledStages.Length == 0 ? ""
            : double.IsFinite(heldTryKg)
                ? ", EXPECT ABOUT " + Fmt.Tons(heldTryKg)
                : ", EXPECT LESS";
        // For example "PLAN READY: <mass> TO ORBIT IN THE PLAN, 2/3 STAGES", with any estimate
        // placed before the stage count.
        return string.Create(Inv,
            $"{PlanReadyWord}: {Fmt.Tons(massToOrbitKg)} TO ORBIT IN THE PLAN{estimate}, {stagesPlanned}/{stagesAvailable} STAGES");
    }

    /// <summary>
    /// The plan's note when it throttles stages that were meant to fly at full thrust.
    /// </summary>
    public static string ThrottledKept(string stages, double heldTryKg)
    {
        // Several stages are detected by a comma in the list: "2, 3" gives STAGES ... ARE ...
        // THEM, while "2" gives STAGE ... IS ... IT.
        bool several = stages.Contains(',');
        // The mass estimate is added only when it is finite.
        string estimate = double.IsFinite(heldTryKg) ? ", ABOUT " + Fmt.Tons(heldTryKg) : "";
        // The two interpolated parts together form one sentence.
        return $"{(several ? "STAGES" : "STAGE")} {stages} {(several ? "ARE" : "IS")} FLOWN AT FULL THRUST, BUT NO PLAN AT FULL THRUST CONVERGED, " +
            $"SO THIS PLAN THROTTLES {(several ? "THEM" : "IT")}: EXPECT LESS TO ORBIT{estimate}, AND A TURN AT THE HAND-OVER.";
    }
    /// <summary>
    /// Exact matches only, dots included. A plain STARTING or SOLVING is not treated as transient.
    /// </summary>
    private static bool IsPlanStatusTransient(string stored) =>
        stored == "STARTING..." ||
        stored == "SOLVING...";

    /// <summary>
    /// Who pays for the burn and with how much propellant, shown when the fuel suffices.
    /// </summary>

    public static string BurnFuelLine(string payer, double propellantKg, double shortMs) =>
        !(shortMs <= 0.5) || payer.Length == 0
            ? "" : "PAID BY " + payer + ", ~" + Fmt.Mass(propellantKg);

    /// <summary>
    /// An empty payer gives an empty line.
    /// </summary>
    public static string PassesPaidBy(string payer) => payer.Length == 0 ? "" : "PAID BY " + payer;

    /// <summary>
    /// An empty goal gives an empty line. PassesGoal wraps this with GOAL: and a period.
    /// </summary>
    public static string PassesPlan(string goal, int passes)
        => goal.Length == 0 ? "" : string.Create(Inv, $"{goal} IN {passes} PASSES");

    /// <summary>
    /// The passes' goal line.
    /// </summary>

    public static string PassesGoal(string goal, int passes)
        => goal.Length == 0 ? "" : "GOAL: " + PassesPlan(goal, passes) + ".";

    /// <summary>
    /// The burn's goal line: the orbit when neither apsis moves by 1 km, else the apsis that moves more.
    /// </summary>

    public static string BurnGoal(double nowPeKm, double nowApKm, double afterPeKm, double afterApKm, bool closes)
    {
        // An orbit that does not close reads ESCAPE before any apsis is compared.
        if (!closes)
        {
            // ESCAPE word.
            return Escapes;
        }
        // Compares how far each apsis moves.
        double dPe = Math.Abs(afterPeKm - nowPeKm);
        // Change of the apoapsis.
        double dAp = Math.Abs(afterApKm - nowApKm);
        // Both apsides moving by less than 1 km counts as no real change, so the whole orbit is
        // shown.
        if (dPe < 1.0 && dAp < 1.0)
        {
            // Whole-orbit form.
            return "ORBIT " + Fmt.Orbit(afterPeKm, afterApKm);
        }
        // Otherwise the apsis that moves more is shown, and a tie shows AP. PE 200→200.4 with AP
        // 300→800 gives AP with Fmt.Km(800).
        return dAp >= dPe ? "AP " + Fmt.Km(afterApKm) : "PE " + Fmt.Km(afterPeKm);
    }

    /// <summary>
    /// The shortfall is shown in whole m/s.
    /// </summary>
    public static string PassesShort(double shortMs)
        => string.Create(Inv, $"Fuel ~{shortMs:F0} m/s short of the goal.");

    /// <summary>
    /// Footer text for a pass waiting for EXEC.
    /// </summary>
    public static string PassWaits(bool rcs) => rcs ? "EXEC: AFC RCS burns it." : "EXEC: STOCK AUTO burns it.";

    /// <summary>
    /// Both variants share the closing sentence about timing and the next pass.
    /// </summary>
    public static string FlyPassTip(bool rcs) => (rcs
        ? "AFC burns the pass with the RCS thrusters."
        : "Hands the pass to STOCK AUTO, like AUTO on the BURN gauge.")
        + " It burns at the planned time. AFC adds the next pass when this one ends.";

    // =========================================================
    //  Orbit report headlines.
    // =========================================================

    /// <summary>
    /// The ascent headline: the separation countdown, the apsides against their targets and the margin.
    /// </summary>

    public static HeadValue[] AscentNumbers(bool bound, double apKm, double apGoalKm, double peKm, double peGoalKm,
        double marginMs = double.NaN, double separationS = double.NaN)
    {
        // The separation countdown leads while a stage still has to come away.
        var rows = new List<HeadValue>(4);
        // The separation countdown row leads while a stage still has to come away, marked by a
        // finite separationS.
        if (double.IsFinite(separationS))
        {
            // Separation countdown row.
            rows.Add(StagingCountdown.Head(separationS));
        }
        // An unbound path gets no AP row.
        if (bound)
        {
            // The apoapsis against its target, plus a shorter form.
            rows.Add(new HeadValue(string.Create(Inv, $"AP {apKm:F0} km, TARGET {apGoalKm:F0}"),
                1, string.Create(Inv, $"AP {apKm:F0} km")));
        }
        // A suborbital path shows the margin first and no periapsis number.
        bool escapes = peKm < 0.0;
        // The margin row is built once and placed before or after PE depending on the case.
        // "+0;-0" always prints a sign, so 40 becomes "+40", and a margin of zero or less takes
        // the Fail tone.
        var margin = new HeadValue(string.Create(Inv, $"MARGIN {marginMs:+0;-0} m/s"), escapes ? 0 : 2, "", marginMs <= 0.0 ? PlanTone.Fail : PlanTone.Okay);
        // A negative periapsis puts the margin before the PE row.
        if (escapes && double.IsFinite(marginMs))
        {
            // Margin first.
            rows.Add(margin);
        }
        // A negative periapsis shows PeBelowGround with no number. Otherwise the PE row shows its
        // target.
        rows.Add(escapes
            ? new HeadValue(PeBelowGround, 3, "")
            : new HeadValue(string.Create(Inv, $"PE {peKm:F0} km, TARGET {peGoalKm:F0}"),
                0, string.Create(Inv, $"PE {peKm:F0} km")));
        // With an orbit the margin comes last. For example, bound with PE 150 and margin 40 gives
        // AP, PE, then MARGIN.
        if (!escapes && double.IsFinite(marginMs))
        {
            // Margin last.
            rows.Add(margin);
        }
        // Copies the list into the returned array.
        return [.. rows];
    }

    /// <summary>
    /// The boostback headline: the miss with its downrange and crossrange, plus the entry row while an entry is still due.
    /// </summary>

    public static HeadValue[] GlideNumbers(double downM, double crossM, double entryInS = double.NaN,
        double qKpa = double.NaN, double entryAtKpa = double.NaN)
    {
        // Both branches build their miss line through this local function, so they read alike.
        static string Miss(double km) => "MISS " + Fmt.KmFine(km);

        // Before entry, shown when q is finite and the entry pressure is positive, the headline
        // pairs the miss with the dynamic pressure still to build.
        if (double.IsFinite(qKpa) && entryAtKpa > 0.0)
        {
            // Before entry: the miss and the dynamic pressure against the entry's.
            double remainKm = Math.Sqrt(downM * downM + crossM * crossM) / 1000.0;
            // Miss text for the before-entry case.
            string remain = Miss(remainKm);
            // Two rows: the miss and the dynamic pressure to entry.
            return
            [
                new HeadValue(remain, 0, remain, PlanWords.MissTone(remainKm, true)),
                new HeadValue(string.Create(Inv,
                    $"q {qKpa:0.00} OF {entryAtKpa:0.##} kPa TO ENTRY"), 0),
            ];
        }

        // Straight-line miss. 3 000 m downrange and -4 000 m crossrange give 5 km.
        double missKm = Math.Sqrt(downM * downM + crossM * crossM) / 1000.0;
        // Miss text.
        string miss = Miss(missKm);
        // Positive downrange reads LONG and negative reads SHORT. Negative crossrange reads RIGHT,
        // so the example gives "3.0 LONG, 4.0 RIGHT".
        string spill = string.Create(Inv,
            $"{Math.Abs(downM) / 1000.0:F1} {(downM < 0.0 ? "SHORT" : "LONG")}, {Math.Abs(crossM) / 1000.0:F1} {(crossM < 0.0 ? "RIGHT" : "LEFT")}");
        // The primary row has the full text, the bare miss as its short form, and a tone from
        // PlanWords.MissTone.
        var primary = new HeadValue(miss + ", " + spill, 0, miss, PlanWords.MissTone(missKm, true));
        // The entry countdown row is added only for a finite, positive time.
        return double.IsFinite(entryInS) && entryInS > 0.0
            ? [primary, new HeadValue("ENTRY T-" + Fmt.Time(entryInS), 0)]
            : [primary];
    }

    /// <summary>
    /// The ascent sketch's speed to gain and distance to go.
    /// </summary>

    public static string AscentToGo(double speedMs, double distanceKm) =>
        string.Create(Inv,
            $"SPEED TO GAIN {speedMs:F0} m/s, DISTANCE TO GO {distanceKm:F0} km");

    /// <summary>
    /// The braking card's remaining speed.
    /// </summary>

    public static string BrakingToGo(double speedMs) =>
        string.Create(Inv, $"DV TO GO {speedMs:F0} m/s.");

    /// <summary>
    /// The impact countdown with no further burn.
    /// </summary>

    public static string ImpactCard(double seconds) =>
        "IMPACT T-" + Fmt.Time(seconds) + " with no further burn.";

    /// <summary>
    /// How far the impact lies off the site.
    /// </summary>

    public static string ImpactOff(double km) =>
        ImpactWord + " " + Fmt.KmFine(km) + " OFF";

    /// <summary>
    /// A time-to-go label with its time: a label ending in '-' takes the time directly, any other a space.
    /// </summary>

    public static string Tgo(string label, string time) =>
        label.EndsWith('-') ? label + time : label + " " + time;

    /// <summary>
    /// The stock burn headline's name and time.
    /// </summary>

    public static string StockBurnName(bool burning) =>
        burning ? "BURN ACTIVE" : "BURN ARMED";

    /// <summary>
    /// The ignition time gets an IN prefix while waiting, and ACTIVE replaces it once burning.
    /// </summary>
    public static string StockBurnWhen(bool burning, string toIgnition) =>
        burning ? "ACTIVE" : "IN " + toIgnition;

    /// <summary>
    /// The solver trail marker naming the step being solved now (STEP 2/3).
    /// </summary>

    public static string StepOf(int step, int steps) => string.Create(Inv, $"STEP {step}/{steps}");

    /// <summary>
    /// The REFUSED row: the refusal's text, read inside a sentence.
    /// </summary>

    public static string RefusedAnswer(string fitText, string line)
    {
        // The fit text is preferred, with the line used only when the fit text is empty.
        string text = fitText.Length > 0 ? fitText : line;
        // Case-insensitive search, so "Refused: " is found as well.
        int refused = text.IndexOf("REFUSED: ", StringComparison.OrdinalIgnoreCase);
        // Everything up to the marker is dropped and the rest is lowered as sentence text.
        // "Refused: Needs orbit" becomes "REFUSED: needs orbit", and all-caps reasons stay as they
        // are.
        return "REFUSED: " + InSentence(refused >= 0
            ? text[(refused + "REFUSED: ".Length)..]
            : text);
    }

    /// <summary>
    /// The trajectory table's HANDOVER row: where RETRO BURN takes over and how long TOUCHDOWN flies.
    /// </summary>

    public static string HandOversLabel(double glideAtS, double burnLastS, double glideAtKpa = 0.0)
    {
        // A positive pressure names the handover in kPa. Zero, the default, a negative value or
        // NaN use the impact countdown instead.
        string glide = !(glideAtKpa > 0.0)
            ? string.Create(Inv, $"RETRO BURN AT IMPACT T-{glideAtS:F0} s")
            : string.Create(Inv, $"RETRO BURN AT {glideAtKpa:0.##} kPa");
        // TOUCHDOWN's duration is always appended.
        return "HANDOVER: " + glide + string.Create(Inv, $", TOUCHDOWN LAST {burnLastS:F0} s");
    }

    /// <summary>
    /// The G-FOLD trajectory table's HANDOVER row: the hover's height, or why there is none.
    /// </summary>

    public static string HoverHandOverLabel(double fromM, bool hoverCanFly, bool known = true)
    {
        // A hover that cannot fly shows the thrust reason instead of a height.
        if (!hoverCanFly)
        {
            // Same wording as HoverNoThrust inside HANDOVER.
            return "HANDOVER: NO HOVER (THRUST)";
        }
        // An unsure hover gets the (IF HOVER) suffix.
        return known
            ? string.Create(Inv, $"HANDOVER: HOVER FROM {fromM:F0} m")
            : string.Create(Inv, $"HANDOVER: HOVER FROM {fromM:F0} m (IF HOVER)");
    }

    /// <summary>
    /// The ORBITAL ENTRY trajectory table's HANDOVER row: its Mach and height and what flies next.
    /// </summary>

    public static string OrbitalHandOversLabel(double handoverMach, double handoverKm, string next) =>
        string.Create(Inv, $"HANDOVER: MACH {handoverMach:0.#} OR {handoverKm:0.#} km, ") + next;

    /// <summary>
    /// The trajectory table's HANDOVER row with nothing to hand over.
    /// </summary>

    public static string NoHandOversTip(LandSolver solver) => solver == LandSolver.EntryHere
        ? "No air, no RETRO BURN plan. Nothing to hand over."
        : LandSolvers.Label(solver) + " flies to the ground. Nothing to hand over.";

    /// <summary>
    /// The MAX Q line after the planner softened the limit.
    /// </summary>

    public static string QRelaxedNote(double askedKpa, double usedKpa)
        => string.Create(Inv, $"MAX Q {askedKpa:0.#} kPa OUT OF REACH. PLAN USES {usedKpa:0.#} kPa.");
    /// <summary>
    /// The flight-time row's tip, with the Hohmann transfer's time.
    /// </summary>

    public static string FlightTimeTip(string hohmannTime)
        => "The range SOLVE searches. A Hohmann transfer takes " + hohmannTime + ".";
    /// <summary>
    /// Which basis the estimate uses.
    /// </summary>
    public static string EstimateBasis(bool loadedBurn)
    {
        // The craft as it is now, or the loaded burn.
        return !loadedBurn ? "ESTIMATE: CRAFT NOW" : "ESTIMATE: LOADED BURN";
    }

    /// <summary>
    /// The next step named depends on whether the launch arms for a window.
    /// </summary>
    public static string NoPlanAnswer(bool arms)
    {
        // No plan yet, with the matching next step.
        return !arms ? "NO PLAN. SOLVE + LAUNCH." : "NO PLAN. SOLVE + ARM.";
    }

    /// <summary>
    /// A plan status built from the reason word.
    /// </summary>

    public static string PlanState(string why) => why switch
    {
        "" => "",
        NoPlanYet => NoPlanYet,
        "NO SOLUTION" => "NO SOLUTION",
        _ when why.StartsWith(PlanTimeWhy, StringComparison.Ordinal) =>
            PlanOld,
        _ => "PLAN OUT OF DATE: " + why,
    };

    /// <summary>
    /// The backup chip's status word, a bare PLAN OLD for the launch's.
    /// </summary>

    public static string BackupPlanState(string status) => status == PlanOld ? PlanOldPlain : status;

    /// <summary>
    /// A pass's completion notice naming the next pass and its countdown.
    /// </summary>

    public static string PassDone(int done, int next, string inTime)
        => string.Create(Inv, $"PASS {done} COMPLETE. PASS {next} IN {inTime}.");

    /// <summary>
    /// The link to the next pass, named by number.
    /// </summary>

    public static string PassLink(int next) => string.Create(Inv, $"PASS {next} >");

    /// <summary>
    /// The cue after a burn, with the next burn's time.
    /// </summary>

    public static string NextBurnIn(string inTime)
        => "BURN COMPLETE. NEXT BURN IN " + inTime + ".";

    /// <summary>
    /// A finished action's line, with the orbit or the next step.
    /// </summary>

    public static string Finished(string what, in SituationFacts f)
    {
        // The orbit is added only for an orbiting craft with finite apsides. A terminal or
        // atmospheric craft gets the landing cue, and anything else just a period.
        return f.Where switch
        {
            CraftSituation.Orbit when double.IsFinite(f.PeKm) && double.IsFinite(f.ApKm) =>
                what + ", " + Fmt.Orbit(f.PeKm, f.ApKm) + ".",
            CraftSituation.Terminal or CraftSituation.AtmosphericFlight => what + ". NEXT: LAND.",
            _ => what + ".",
        };
    }

    /// <summary>
    /// Shortens a completion message to its headline by dropping what follows the first comma.
    /// </summary>
    public static string FinishedBrief(string message)
    {
        // The match includes the comma and space, so a bare BURN COMPLETE passes through
        // unchanged.
        if (message.StartsWith("BURN COMPLETE, ", StringComparison.Ordinal))
        {
            // Short headline for a completed burn.
            return "BURN COMPLETE.";
        }
        // The same rule for passes. Other messages are returned unchanged.
        return message.StartsWith("PASSES COMPLETE, ", StringComparison.Ordinal)
            ? "PASSES COMPLETE."
            : message;
    }

    /// <summary>
    /// A landing's end line, with the body.
    /// </summary>

    public static string Landed(string body) =>
        body.Length == 0
            ? "LANDED"
            : "LANDED, " + body;

    /// <summary>
    /// BurnCreated and TransferCreated share one layout and differ only in the leading word.
    /// </summary>
    public static string BurnCreated(double dvMs, string inTime) =>
        "BURN CREATED: " + Fmt.Dv(dvMs) + " IN " + inTime + ".";

    /// <summary>
    /// Transfer version of BurnCreated.
    /// </summary>
    public static string TransferCreated(double dvMs, string inTime) =>
        "TRANSFER CREATED: " + Fmt.Dv(dvMs) + " IN " + inTime + ".";

    /// <summary>
    /// Wording for the apsis tool when that apsis is already at the set value.
    /// </summary>
    public static string AtTargetApse(bool setPeriapsis)
        => setPeriapsis ? "ALREADY AT THIS PE" : "ALREADY AT THIS AP";

    /// <summary>
    /// The hover's velocity setpoint.
    /// </summary>

    public static string HoverSetpoint(double east, double north, double up)
        => string.Create(Inv, $"E {east:F1}  N {north:F1}  UP {up:F1} m/s");

    /// <summary>
    /// The facts an EXEC outcome sentence depends on.
    /// </summary>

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
        bool HoverKnown = true,
        bool DeorbitOnly = false,
        bool BrakingOnly = false);
}
