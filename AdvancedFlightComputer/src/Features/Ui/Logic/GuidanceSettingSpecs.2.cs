/*
 * Holds the guidance settings as one fixed catalogue of static readonly SettingSpec and BoolSpec
 * objects. Each is built once from its key, label, unit, tier, default, range, printf-style format
 * and help text, then grouped into arrays that the settings pages read. Static field initializers
 * run in text order, so every spec sits above the arrays that name it, and the lists built with
 * Concat and Distinct come after their parts; moving an array above a spec it names would leave
 * null in that slot. AllDoubles and AllBools are listed literally, TuningLanding and AllTuning are
 * derived with duplicates dropped, and AllTuningBools is the very array object TuningSixDofBools.
 */
using AdvancedFlightComputer.Features.Guidance.Logic;
using AdvancedFlightComputer.Features.Guidance.Model;
using AdvancedFlightComputer.Features.Ui.Model;
using KSA;
using StarMap.API;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Declarative catalogue of the guidance settings.
///
/// A spec pairs the settings key with a label, a unit, a tier, a default, a range, a display format
/// and a help text. The page lists below select the specs each page shows.
/// </summary>
internal static class GuidanceSettingSpecs
{
    /// <summary>
    /// Short aliases for the three UiTier values, so each spec constructor below fits in a line or
    /// two; P is the player tier, E expert and T tuning.
    /// </summary>
    private const UiTier P = UiTier.Player;
    private const UiTier E = UiTier.Expert;
    /// <summary>
    /// Inside Concat&lt;T&gt; the name T means the generic type parameter instead, which hides this
    /// constant within that method.
    /// </summary>
    private const UiTier T = UiTier.Tuning;

    /// <summary>
    /// Returns a new array with every element of a followed by every element of b, leaving both
    /// inputs unchanged. With lengths 2 and 4 the result has 6 slots, a in 0..1 and b in 2..5. An
    /// empty input just yields a copy of the other, and a null input throws when its Length is
    /// read.
    /// </summary>
    private static T[] Concat<T>(T[] a, T[] b)
    {
        // Sized to the sum of both lengths up front, so the two copies fill it exactly with no
        // slot left at its default.
        var o = new T[a.Length + b.Length];
        Array.Copy(a, o, a.Length);
        // The destination index a.Length starts b right after the last element of a.
        Array.Copy(b, 0, o, a.Length, b.Length);
        return o;
    }

    // Concatenated lists can hold the same key twice. First spec wins.
    private static SettingSpec[] Distinct(SettingSpec[] specs)
    {
        // Ordinal comparison matches keys character for character, so two keys that differ only in
        // letter case both stay.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A capacity of the input length covers the case where nothing is dropped, so the list
        // never has to grow.
        var list = new List<SettingSpec>(specs.Length);
        foreach (var s in specs)
        {
            // HashSet.Add returns false for a key already seen, so any later spec with that key is
            // skipped and the order of first appearances is kept.
            if (seen.Add(s.Key))
            {
                list.Add(s);
            }
        }

        // The collection expression copies the kept specs into a new array sized to the count left
        // after duplicates are dropped.
        return [.. list];
    }

    // Double settings, tier front and centre.
    public static readonly SettingSpec PeKm = new("PeKm", "PERIAPSIS", "km", P, 200, 0, 1.0e7, "%.1f",
        "Periapsis altitude of the target orbit. A value above APOAPSIS swaps the two.");
    /// <summary>
    /// With PERIAPSIS at its default of 200 km, this default of 420 km gives a 200 by 420 km target
    /// orbit; both accept 0 to 1.0e7 km.
    /// </summary>
    public static readonly SettingSpec ApKm = new("ApKm", "APOAPSIS", "km", P, 420, 0, 1.0e7, "%.1f",
        "Apoapsis altitude of the target orbit.");
    /// <summary>
    /// The range 0 to 180 deg spans prograde and retrograde orbits, unlike the angle specs below
    /// that accept -360 to 360.
    /// </summary>
    public static readonly SettingSpec IncDeg = new("IncDeg", "INCLINATION", "deg", P, 51.6, 0, 180, "%.1f",
        "Orbit inclination to the equator. A new value resets LAN over the launch site.");
    /// <summary>
    /// Accepts a full turn either way, -360 to 360 deg, so two values a full turn apart name the
    /// same node.
    /// </summary>
    public static readonly SettingSpec LanDeg = new("LanDeg", "LAN", "deg", P, 250, -360, 360, "%.1f",
        "Longitude of the ascending node. Starts over the launch site, and no reset changes it.");
    /// <summary>
    /// ArgPeFixed defaults to false, so by its help text this value has no effect until that switch
    /// is turned on.
    /// </summary>
    public static readonly SettingSpec ArgPeDeg = new("ArgPeDeg", "ARG. OF PE", "deg", E, 0, -360, 360, "%.1f",
        "Argument of periapsis. Used only with FIX ARG. OF PE on.");
    /// <summary>
    /// The range is symmetric, -1.0e5 to 1.0e5 km, so a negative offset is accepted as well as the
    /// default 20.
    /// </summary>
    public static readonly SettingSpec ChaseOffsetKm = new("ChaseOffsetKm", "SMA OFFSET", "km", E, 20, -1.0e5, 1.0e5,
        "%.1f", "Semi-major axis of the chase orbit below the target's.");
    /// <summary>
    /// The minimum 0.11 g sits just above the 0.1 g at or below which a landing refuses to start,
    /// so any value inside the range clears that cut-off.
    /// </summary>
    public static readonly SettingSpec GLimitG = new("GLimitG", "MAX ACCELERATION", "g", P, 4.0, 0.11, 100, "%.2f",
        "Acceleration limit of the whole flight with G-LIMIT on. A landing refuses to start at 0.1 g or less.");
    /// <summary>
    /// Together with TURN RATE this shapes the gravity turn, which by the FlyConvexAscent help text
    /// is flown only with SOLVED CLIMB switched off from its default of true.
    /// </summary>
    public static readonly SettingSpec TurnStartAltKm = new("TurnStartAltKm", "TURN START ALTITUDE", "km", E, 0.5, 0,
        1000, "%.1f", "GRAVITY TURN: altitude where the turn starts.");
    public static readonly SettingSpec TurnRateDegS = new("TurnRateDegS", "TURN RATE", "deg/s", E, 1.0, 0, 90, "%.2f",
        "GRAVITY TURN: pitch rate of the turn.");
    /// <summary>
    /// FORCE ROLL defaults to true, so a fresh setup holds this 180 deg roll during the ascent.
    /// </summary>
    public static readonly SettingSpec ForceRollDeg = new("ForceRollDeg", "ROLL ANGLE", "deg", E, 180, -360, 360,
        "%.1f", "Roll angle held with FORCE ROLL on.");
    /// <summary>
    /// The only spec on the player launch page; LaunchPlayer holds just this one.
    /// </summary>
    public static readonly SettingSpec ConvexQMaxKpa = new("ConvexQMaxKpa", "MAX Q", "kPa", P, 195, 0, 10000, "%.1f",
        "Dynamic pressure limit of the solved climb.");
    /// <summary>
    /// Percent from 0 to 100 with a whole-number format, unlike the plan throttle specs below,
    /// which are fractions from 0 to 1.
    /// </summary>
    public static readonly SettingSpec ConvexThrottleMinPct = new("ConvexThrottleMinPct", "MIN THROTTLE", "%", E, 80, 0,
        100, "%.0f", "Lowest throttle of the solved climb on a liquid stage. Solid stages stay at full thrust.");
    /// <summary>
    /// Tuning tier, so it appears in TuningAscent and through it in AllTuning, not on the expert
    /// launch page.
    /// </summary>
    public static readonly SettingSpec ConvexQAlphaMax = new("ConvexQAlphaMax", "MAX Q-ALPHA", "Pa rad", T, 3500, 0,
        1.0e7, "%.1f", "Limit of dynamic pressure times angle of attack for the solved climb.");
    public static readonly SettingSpec ConvexHandoverAltKm = new("ConvexHandoverAltKm", "UPFG FROM", "km", T, 80, 0,
        1.0e4, "%.1f", "Altitude of the handover from the solved climb to UPFG.");
    /// <summary>
    /// Runs after the clearance coast of BoostbackClearanceM; the order is coast away engine off,
    /// then this settling burn, then the turn.
    /// </summary>
    public static readonly SettingSpec BoostbackSeparationS = new("BoostbackSeparationS", "SETTLING BURN", "s", E, 0.2, 0,
        60, "%.1f", "Duration of the settling burn after separation, before the turn.");
    /// <summary>
    /// Accepts -180 to 90 deg; by its help text a value near the bottom of this range switches the
    /// pitch shaping off.
    /// </summary>
    public static readonly SettingSpec BoostbackPitchDeg = new("BoostbackPitchDeg", "MIN PITCH", "deg", E, 0, -180, 90,
        "%.1f", "Lowest pitch of the burn against the horizon. A very negative value switches the shaping off.");
    public static readonly SettingSpec GlideMaxAoaDeg = new("GlideMaxAoaDeg", "GLIDE MAX AoA", "deg", E, 15, 0, 60,
        "%.1f", "Largest angle of attack (AoA) the glide may fly to steer the impact point.");
    /// <summary>
    /// Shares the 0 to 60 deg range of GLIDE MAX AoA, with a default of 7.5 deg, half of that
    /// spec's 15 deg default.
    /// </summary>
    public static readonly SettingSpec GlideNominalAoaDeg = new("GlideNominalAoaDeg", "GLIDE PLAN AoA", "deg", E, 7.5, 0,
        60, "%.1f",
        "Angle of attack that every impact prediction assumes for the glide, with the lift pointed up the trajectory. 0 plans an engine-first ballistic coast.");
    public static readonly SettingSpec BoostbackClearanceM = new("BoostbackClearanceM", "CLEARANCE AT SEPARATION", "m", E,
        30, 0, 1.0e4, "%.1f",
        "Distance the booster coasts, engine off, away from the stage before the settling burn lights.");
    /// <summary>
    /// Tuning tier, listed in TuningBoostback with the three glide gains.
    /// </summary>
    public static readonly SettingSpec BoostbackSlewDegS = new("BoostbackSlewDegS", "SLEW RATE", "deg/s", T, 30, 0, 360,
        "%.2f", "Rotation rate of the turn after separation.");
    /// <summary>
    /// GlideKi and GlideKd default to 0, so out of the box the glide runs a pure proportional loop
    /// with gain 15.
    /// </summary>
    public static readonly SettingSpec GlideKp = new("GlideKp", "GLIDE KP", "", T, 15, 0, 1000, "%.3f",
        "Proportional gain of the glide on the miss distance.");
    public static readonly SettingSpec GlideKi = new("GlideKi", "GLIDE KI", "1/s", T, 0, 0, 1000, "%.3f",
        "Integral gain of the glide on the miss distance.");
    public static readonly SettingSpec GlideKd = new("GlideKd", "GLIDE KD", "s", T, 0, 0, 1000, "%.3f",
        "Derivative gain of the glide on the miss distance.");
    /// <summary>
    /// Latitude is held to -90 to 90 deg while longitude accepts -360 to 360; both use six
    /// decimals, finer than the one decimal of the other angles.
    /// </summary>
    public static readonly SettingSpec SiteLatDeg = new("SiteLatDeg", "LATITUDE", "deg", P, 0.67408, -90, 90, "%.6f",
        "Latitude of the landing site.");
    public static readonly SettingSpec SiteLonDeg = new("SiteLonDeg", "LONGITUDE", "deg", P, 23.47297, -360, 360,
        "%.6f", "Longitude of the landing site.");
    /// <summary>
    /// Measured above the landing site, not above the datum; the default is 11 km.
    /// </summary>
    public static readonly SettingSpec BrakingAltitudeKm = new("BrakingAltitudeKm", "BRAKING START ALTITUDE", "km", E, 11,
        0, 1.0e4, "%.1f", "Height above the landing site where the braking burn starts.");
    public static readonly SettingSpec DeorbitArrivalDescentDeg = new("DeorbitArrivalDescentDeg", "ARRIVAL ANGLE DOWN",
        "deg", E, 5, 0, 30, "%.1f",
        "Flight path angle at the braking point while SET DEORBIT ARRIVAL ANGLE is on.");
    public static readonly SettingSpec DescentRate = new("DescentRate", "DESCENT RATE", "m/s", E, 20, 0, 1.0e4, "%.1f",
        "Sink rate at the gate.");
    /// <summary>
    /// The default of 500 m clears the 100 m that DEORBIT + LAND with G-FOLD needs, but the range
    /// accepts values down to 0.
    /// </summary>
    public static readonly SettingSpec LandingVerticalGateM = new("LandingVerticalGateM", "VERTICAL GATE", "m", E, 500, 0,
        1.0e6, "%.1f",
        "Height above the site where the final vertical approach starts. DEORBIT + LAND with G-FOLD needs 100 m or more.");
    /// <summary>
    /// A multiple, not a distance: with the default 1.2, a predicted braking distance of 50 km
    /// lights the burn 60 km out.
    /// </summary>
    public static readonly SettingSpec DownrangeFactor =
        new("DownrangeFactor", "DOWNRANGE FACTOR", "", T, 1.2, 0, 100, "%.3f",
            "The braking burn lights at this multiple of the predicted braking distance.");
    public static readonly SettingSpec AimAltKm = new("AimAltKm", "AIM ALTITUDE", "km", T, 0.1, 0, 1.0e4, "%.2f",
        "Altitude of the high gate above the site.");
    public static readonly SettingSpec GateUprangeKm = new("GateUprangeKm", "GATE UPRANGE", "km", T, 0, -1.0e4, 1.0e4,
        "%.1f", "Offset of the gate against the approach direction.");
    /// <summary>
    /// A time to go, not a height; at the default 40 s before the gate the braking burn gives way
    /// to the powered descent.
    /// </summary>
    public static readonly SettingSpec GfoldHandoffTgo = new("GfoldHandoffTgo", "DESCENT FROM", "s", T, 40, 0, 1.0e4,
        "%.1f", "Time to the gate at which the braking burn hands over to the powered descent.");
    /// <summary>
    /// VehicleHeightAuto defaults to true, so this value is measured at first and a typed value
    /// needs that switch off.
    /// </summary>
    public static readonly SettingSpec VehicleHeightM = new("VehicleHeightM", "COM ABOVE LEGS", "m", P, 15, 0, 1.0e4,
        "%.1f",
        "Height of the center of mass (COM) above the legs, the reference for on the ground in every landing. Measured while MEASURE COM ABOVE LEGS is on, switch it off to type a value.");
    /// <summary>
    /// The only spec in LandGfoldPlayer, the player-tier G-FOLD list.
    /// </summary>
    public static readonly SettingSpec GfoldHoverHandoffAltM = new("GfoldHoverHandoffAltM", "HOVER FROM", "m", P, 10, 0,
        1.0e5, "%.1f", "Height where G-FOLD hands the descent to the hover.");
    /// <summary>
    /// One spec object sits in both LandEntryExpert and LandTouchdownExpert, so both pages show the
    /// same key. A value of 0 switches the limit off.
    /// </summary>
    public static readonly SettingSpec LandingAccelLimitG = new("LandingAccelLimitG", "MAX BURN ACCEL", "g", E, 3.0, 0,
        100, "%.2f",
        "Largest thrust acceleration in the ENTRY and TOUCHDOWN plans, one value for both. 0 switches the limit off.");
    /// <summary>
    /// Listed in both TuningThreeDof and TuningSixDof; Distinct keeps only the ThreeDof copy in
    /// TuningLanding and AllTuning because that list comes first.
    /// </summary>
    public static readonly SettingSpec LandingPlanFloorMargin = new("LandingPlanFloorMargin", "PLAN MIN THROTTLE MARGIN",
        "frac", T, 0.05, 0, 0.5, "%.2f",
        "Throttle margin above the real engine minimum in the ENTRY and TOUCHDOWN plans, kept for thrust feedback. One value for both, 0 plans on the minimum itself.");

    // G-FOLD solver tuning.
    public static readonly SettingSpec GfoldGlideSlopeDeg = new("GfoldGlideSlopeDeg", "GLIDE SLOPE", "deg", T, 1, 0, 90,
        "%.1f", "Smallest angle above the horizon the descent may approach the site from.");
    /// <summary>
    /// Accepts up to 180 deg from vertical; the default 90 lets the thrust reach the horizontal.
    /// </summary>
    public static readonly SettingSpec GfoldPointingDeg = new("GfoldPointingDeg", "MAX TILT", "deg", T, 90, 0, 180,
        "%.1f", "Largest angle of the thrust from vertical.");
    public static readonly SettingSpec GfoldVMaxMs = new("GfoldVMaxMs", "MAX SPEED", "m/s", T, 5e2, 0, 1e5, "%.1f",
        "Speed limit of the planned descent.");
    /// <summary>
    /// With GfoldThrottleMax the defaults give a 0.05 to 0.9 band. Each spec accepts 0 to 1 on its
    /// own, so the ranges alone do not keep the minimum below the maximum.
    /// </summary>
    public static readonly SettingSpec GfoldThrottleMin = new("GfoldThrottleMin", "PLAN MIN THROTTLE", "frac", T, 0.05, 0,
        1, "%.2f", "Lowest thrust the solver may plan, as a share of full thrust.");
    public static readonly SettingSpec GfoldThrottleMax = new("GfoldThrottleMax", "PLAN MAX THROTTLE", "frac", T, 0.9, 0,
        1, "%.2f", "Highest thrust the solver may plan, as a share of full thrust.");
    public static readonly SettingSpec GfoldSlewReg = new("GfoldSlewReg", "CONTROL SMOOTHING", "weight", T, 0.05, 0,
        100, "%.3f", "Weight on thrust changes in the plan. 0 switches it off.");
    /// <summary>
    /// At the default 0.25 s the descent is re-solved four times a second.
    /// </summary>
    public static readonly SettingSpec GfoldIntervalS = new("GfoldIntervalS", "RE-SOLVE EVERY", "s", T, 0.25, 0, 60,
        "%.2f", "Time between two solves during the descent.");
    /// <summary>
    /// The range 2 to 1000 and the %.0f format show a whole count, though the value is held as a
    /// double like every SettingSpec here.
    /// </summary>
    public static readonly SettingSpec GfoldNodes = new("GfoldNodes", "SOLVER POINTS", "", T, 50, 2, 1000, "%.0f",
        "Number of points of the planned descent.");
    public static readonly SettingSpec GfoldKp = new("GfoldKp", "TRACK KP", "1/s^2", T, 0.08, 0, 100, "%.3f",
        "Position feedback gain on the plan.");
    public static readonly SettingSpec GfoldKd = new("GfoldKd", "TRACK KD", "1/s", T, 0.3, 0, 100, "%.3f",
        "Velocity feedback gain on the plan.");
    public static readonly SettingSpec GfoldSmoothTau = new("GfoldSmoothTau", "COMMAND SMOOTHING", "s", T, 0.15, 0, 60,
        "%.2f", "Time constant of the command low-pass filter.");
    /// <summary>
    /// The default 0.04 s per solve fits well inside the 0.25 s gap of RE-SOLVE EVERY; 0 lifts the
    /// limit.
    /// </summary>
    public static readonly SettingSpec GfoldSolveTimeLimitS = new("GfoldSolveTimeLimitS", "SOLVE TIME LIMIT", "s", T,
        0.04, 0, 60, "%.3f", "Time limit of one solve. 0 means no limit.");

    // 6-DoF touchdown guidance tuning.
    public static readonly SettingSpec SixDofNodes = new("SixDofNodes", "SOLVER POINTS", "", T, 50, 5, 50, "%.0f",
        "Number of points of the touchdown guidance plan.");
    /// <summary>
    /// The default 120 deg is past vertical-plus-90, so the craft may tilt below the horizontal in
    /// the plan.
    /// </summary>
    public static readonly SettingSpec SixDofTiltDeg = new("SixDofTiltDeg", "MAX TILT", "deg", T, 120, 0, 180, "%.1f",
        "Largest tilt of the craft from vertical.");
    /// <summary>
    /// SixDofFloorAuto defaults to true, so this floor is used only after that switch is turned
    /// off.
    /// </summary>
    public static readonly SettingSpec SixDofThrottleFloor = new("SixDofThrottleFloor", "THROTTLE FLOOR", "frac", T, 0.4,
        0, 1.0, "%.3f", "Lowest throttle of the plan while THROTTLE FLOOR FROM CRAFT is off.");
    public static readonly SettingSpec SixDofSigmaSeed = new("SixDofSigmaSeed", "FIRST BURN TIME GUESS", "s", T, 20, 0,
        1.0e4, "%.1f", "First guess of the burn time of the first plan.");
    /// <summary>
    /// Range 1 to 12 with a default of 5; read only while SixDofFixedTime is on, which defaults to
    /// false.
    /// </summary>
    public static readonly SettingSpec SixDofSigmaSamples = new("SixDofSigmaSamples", "BURN-TIME SAMPLES", "", T, 5, 1,
        12, "%.0f", "Burn times tried while FIXED BURN TIME is on.");
    public static readonly SettingSpec SixDofGlideSlopeDeg = new("SixDofGlideSlopeDeg", "GLIDE SLOPE", "deg", T, 10, 0,
        90, "%.1f", "Smallest angle above the horizon of the approach. 0 switches it off.");
    /// <summary>
    /// Default 0 with LIMIT CLIMB RATE on by default, so the plan's largest climb rate starts at 0
    /// m/s.
    /// </summary>
    public static readonly SettingSpec SixDofVzMaxMs = new("SixDofVzMaxMs", "MAX CLIMB RATE", "m/s", T, 0, -1e4, 1e4,
        "%.1f", "Largest climb rate while LIMIT CLIMB RATE is on.");
    /// <summary>
    /// Works with SOLVER POINTS, which accepts 5 to 50 and defaults to its own maximum of 50.
    /// </summary>
    public static readonly SettingSpec SixDofNodeDtTarget = new("SixDofNodeDtTarget", "POINT SPACING", "s", T, 0.6, 0, 60,
        "%.2f", "Time between plan points the plan aims for while FEWER POINTS ON APPROACH is on.");
    /// <summary>
    /// Capped at 1 s, a smaller ceiling than the 60 s of the other time gaps.
    /// </summary>
    public static readonly SettingSpec SixDofColdIntervalS = new("SixDofColdIntervalS", "ITERATION GAP", "s", T, 0.25, 0,
        1, "%.2f", "Time between two iterations of a first plan spread over frames.");
    /// <summary>
    /// At the default 0.1 s touchdown guidance re-solves ten times a second, faster than G-FOLD's
    /// 0.25 s.
    /// </summary>
    public static readonly SettingSpec SixDofReplanSec = new("SixDofReplanSec", "RE-SOLVE EVERY", "s", T, 0.1, 0, 60,
        "%.2f", "Time between two solves while touchdown guidance flies.");
    public static readonly SettingSpec SixDofRateDampShare = new("SixDofRateDampShare", "RATE DAMPING", "fuel share", T,
        0.002, 0, 10, "%.3f", "Weight of the rotation rate against the fuel use.");
    public static readonly SettingSpec SixDofControlSmooth = new("SixDofControlSmooth", "CONTROL SMOOTHING", "weight", T,
        0.05, 0, 100, "%.3f", "Weight on control changes between points.");
    public static readonly SettingSpec SixDofProximal = new("SixDofProximal", "PROXIMAL CONDITIONING", "", T, 0.05, 0,
        100, "%.3f", "Proximal weight that holds each iteration near the last.");
    /// <summary>
    /// Same defaults, 0.25 and 0.8, as the 3-DoF track gains ThreeDofTrackKp and ThreeDofTrackKd.
    /// </summary>
    public static readonly SettingSpec SixDofTrackKp = new("SixDofTrackKp", "TRACK KP", "1/s^2", T, 0.25, 0, 100,
        "%.3f", "Position gain of the thrust feedback between re-solves.");
    public static readonly SettingSpec SixDofTrackKd = new("SixDofTrackKd", "TRACK KD", "1/s", T, 0.8, 0, 100, "%.3f",
        "Velocity gain of the thrust feedback between re-solves.");

    // Bool specs, the switches of the pages.
    public static readonly BoolSpec GLimitEnabled = new("GLimitEnabled", "G-LIMIT", P, false,
        "Caps acceleration of the whole ascent at MAX ACCELERATION.");
    /// <summary>
    /// Shown on the player launch page next to SOLVED CLIMB through LaunchPlayerBools.
    /// </summary>
    public static readonly BoolSpec LaunchDescending = new("LaunchDescending", "DESC NODE", P, false,
        "Launches at the descending node with no target.");
    public static readonly BoolSpec FlyConvexAscent = new("FlyConvexAscent", "SOLVED CLIMB", P, true,
        "Flies the solved climb. Off flies the vertical rise and the gravity turn.");
    /// <summary>
    /// By its help text, when on, the solver overwrites the LAN setting with the liftoff LAN it
    /// finds.
    /// </summary>
    public static readonly BoolSpec ConvexOptimiseTiming = new("ConvexOptimiseTiming", "SOLVE LIFTOFF", E, true,
        "Sets the liftoff time (with a target, up to 10 minutes from the launch window) or the LAN (no target) for the most mass to orbit. LAUNCH arms for that time and LAN is set to it. Off launches at the window, or now, into the LAN on the page.");
    public static readonly BoolSpec ShowConvexPlan = new("ShowConvexPlan", "PLAN ON MAP", E, true,
        "Draws the solved plan in the map view with SHOW IN MAP on. The FLIGHT PROFILE picture always shows it.");
    public static readonly BoolSpec ForceRoll = new("ForceRoll", "FORCE ROLL", E, true,
        "Holds the ROLL ANGLE during the ascent.");
    public static readonly BoolSpec AutoLaunch = new("AutoLaunch", "AUTO WARP TO WINDOW", P, true,
        "Offers a time warp to the launch window when the launch is armed.");
    /// <summary>
    /// With ArgPeFixed both act on the chase orbit's argument of periapsis; this one is on by
    /// default and the fixed one off.
    /// </summary>
    public static readonly BoolSpec MatchTargetArgPe =
        new("MatchTargetArgPe", "COPY TARGET ARG. PE", E, true,
            "Copies the target's argument of periapsis into the chase orbit.");
    public static readonly BoolSpec ArgPeFixed = new("ArgPeFixed", "FIX ARG. OF PE", E, false,
        "Holds periapsis at ARG. OF PE. The insertion moves along the ellipse.");
    public static readonly BoolSpec OptimiseInsertion =
        new("OptimiseInsertion", "OPTIMIZE INSERTION", E, true,
            "Moves the insertion away from periapsis where that saves delta-v.");
    public static readonly BoolSpec InsertBeforeApoapsis =
        new("InsertBeforeApoapsis", "INSERT BEFORE APOAPSIS", E, false,
            "Searches for the insertion before apoapsis, not after periapsis.");
    /// <summary>
    /// Like GLimitEnabled, AutoLaunch, AutoStage and VehicleHeightAuto, this switch is in AllBools
    /// but in none of the page arrays of this class.
    /// </summary>
    public static readonly BoolSpec Engage = new("Engage", "AFC MAY STEER", P, true,
        "Lets AFC command attitude. Off ends a mode that holds it.");
    public static readonly BoolSpec AutoStage = new("AutoStage", "AFC MAY USE ENGINES", P, true,
        "Sets whether AFC lights the engines, throttles and stages.");
    public static readonly BoolSpec DeorbitArrivalAngleEnabled =
        new("DeorbitArrivalAngleEnabled", "SET DEORBIT ARRIVAL ANGLE", E, false,
            "Plans the deorbit for a given flight path angle at the braking point.");
    public static readonly BoolSpec VehicleHeightAuto = new("VehicleHeightAuto", "MEASURE COM ABOVE LEGS", P, true,
        "Measures the COM above the legs from the colliders of the craft, with the legs deployed, and keeps it current.");
    /// <summary>
    /// On by default, which makes SixDofThrottleFloor unused until it is turned off.
    /// </summary>
    public static readonly BoolSpec SixDofFloorAuto =
        new("SixDofFloorAuto", "THROTTLE FLOOR FROM CRAFT", T, true,
            "Uses the real minimum throttle of the engine as the floor.");
    public static readonly BoolSpec SixDofGfoldSeed =
        new("SixDofGfoldSeed", "FIRST PLAN FROM G-FOLD", T, false,
            "Starts the first plan from a G-FOLD solution instead of a straight line.");
    public static readonly BoolSpec SixDofFixedTime = new("SixDofFixedTime", "FIXED BURN TIME", T, false,
        "Holds the burn time fixed and samples it instead of solving for it.");
    public static readonly BoolSpec SixDofVzEnabled = new("SixDofVzEnabled", "LIMIT CLIMB RATE", T, true,
        "Limits the climb rate of the plan.");
    public static readonly BoolSpec SixDofNodeGates = new("SixDofNodeGates", "FEWER POINTS ON APPROACH", T, true,
        "Uses fewer points as the burn gets shorter.");
    /// <summary>
    /// Listed in TuningSixDofSolverBools, with the other switches that change how the solve runs.
    /// </summary>
    public static readonly BoolSpec SixDofThreaded =
        new("SixDofThreaded", "SOLVE ON WORKER THREAD", T, true,
            "Solves on a worker thread. A solve does not stop the simulation.");
    public static readonly BoolSpec SixDofSpreadCold =
        new("SixDofSpreadCold", "SPREAD FIRST PLAN", T, true,
            "Spreads the iterations of a first plan over several frames.");
    public static readonly BoolSpec SixDofBiasEnabled =
        new("SixDofBiasEnabled", "ESTIMATE UNMODELED ACCEL", T, true,
            "Estimates the acceleration the model does not include and corrects for it.");
    /// <summary>
    /// Last of TuningSixDofBools and also in TuningSixDofTrackingBools with ESTIMATE UNMODELED
    /// ACCEL.
    /// </summary>
    public static readonly BoolSpec SixDofTrack = new("SixDofTrack", "TRACK PLAN THRUST", T, true,
        "Corrects the plan thrust by feedback between re-solves. Off flies it open loop, with the torques from the plan either way.");

    // 3-DoF standby handovers on Player, the rest of the 3-DoF guidance on Tuning below.
    public static readonly SettingSpec ThreeDofEngageTgoS = new("ThreeDofEngageTgoS", "AT IMPACT T-", "s", P, 45, 0,
        1.0e4, "%.1f", "Predicted time to impact at which ENTRY takes over a boostback glide.");
    /// <summary>
    /// Range 0 to 1000 s, narrower than AT IMPACT T-, which accepts up to 1.0e4 s.
    /// </summary>
    public static readonly SettingSpec ThreeDofSixDofTimeS = new("ThreeDofSixDofTimeS", "AT BURN LEFT", "s", P, 5, 0,
        1.0e3, "%.1f",
        "Burn left in the plan at which TOUCHDOWN takes over the burn, once its standby plan is ready.");
    /// <summary>
    /// With ThreeDofSixDofHandover, the two switches set the chain glide, ENTRY, TOUCHDOWN; both
    /// default to true.
    /// </summary>
    public static readonly BoolSpec ThreeDofFromGlide = new("ThreeDofFromGlide", "ENTRY ON GLIDE", P, true,
        "ENTRY takes over a boostback glide at AT IMPACT T- and flies the glide and the landing burn. Off, the glide continues until another mode takes the craft or it is stopped, and no landing burn is planned.");
    public static readonly BoolSpec ThreeDofSixDofHandover =
        new("ThreeDofSixDofHandover", "TOUCHDOWN FOR BURN END", P, true,
            "TOUCHDOWN flies the last seconds of the burn and models the turn of the craft. Off, ENTRY flies the burn to touchdown.");

    // 3-DoF guidance tuning.
    public static readonly SettingSpec ThreeDofSmoothTau = new("ThreeDofSmoothTau", "COMMAND SMOOTHING", "s", T, 0.05, 0,
        60, "%.2f", "Time constant of the low-pass filter on the plan attitude and throttle. 0 switches it off.");
    /// <summary>
    /// The range -1 to 1000 admits negatives only down to -1. At 0 the craft's RCS turn
    /// acceleration is used; any value from -1 up to just below 0 sets no limit.
    /// </summary>
    public static readonly SettingSpec ThreeDofTurnAccelDegS2 = new("ThreeDofTurnAccelDegS2", "PLAN TURN ACCEL",
        "deg/s^2", T, 0, -1.0, 1.0e3, "%.2f",
        "Largest turn acceleration of the plan. 0 uses the RCS turn acceleration of the craft, read when a first plan starts. A negative value sets no limit.");
    /// <summary>
    /// Default 0.88 leaves 0.12 of full throttle to the burn feedback before ignition is committed;
    /// the burn ceiling of 0.95 leaves 0.05 after. Both have a floor of 0.1.
    /// </summary>
    public static readonly SettingSpec ThreeDofGlideCeiling = new("ThreeDofGlideCeiling", "PLAN MAX THROTTLE, GLIDE",
        "frac", T, 0.88, 0.1, 1, "%.2f",
        "Highest throttle the plan uses before the ignition is committed. The burn feedback can use the rest. Read when a first plan starts.");
    public static readonly SettingSpec ThreeDofBurnCeiling = new("ThreeDofBurnCeiling", "PLAN MAX THROTTLE, BURN", "frac",
        T, 0.95, 0.1, 1, "%.2f",
        "Highest throttle the plan uses after the ignition is committed. The burn feedback can use the rest. Read when a first plan starts.");
    public static readonly SettingSpec ThreeDofTrackKp = new("ThreeDofTrackKp", "TRACK KP", "1/s^2", T, 0.25, 0, 100,
        "%.3f", "Position gain of the burn plan feedback.");
    public static readonly SettingSpec ThreeDofTrackKd = new("ThreeDofTrackKd", "TRACK KD", "1/s", T, 0.8, 0, 100,
        "%.3f", "Velocity gain of the burn plan feedback.");
    /// <summary>
    /// Held to 0 to 30 deg, far below the 90 and 120 deg tilt limits of the planners above.
    /// </summary>
    public static readonly SettingSpec ThreeDofTrackTiltDeg = new("ThreeDofTrackTiltDeg", "TRACK MAX TILT", "deg", T, 10,
        0, 30, "%.1f", "Largest tilt off the axis of the plan the burn feedback may command.");

    // Hover terminal guidance.
    public static readonly SettingSpec TermTouchdownRate = new("TermTouchdownRate", "TOUCHDOWN RATE", "m/s", E, 0.5, 0,
        100, "%.1f", "Constant sink rate of the final meters.");
    /// <summary>
    /// At the default 0.25 m and a touchdown rate of 0.5 m/s, the constant-rate zone lasts 0.5 s.
    /// </summary>
    public static readonly SettingSpec TermConstAltM = new("TermConstAltM", "CONSTANT-RATE ZONE", "m", E, 0.25, 0, 1.0e4,
        "%.2f", "Height of the zone flown at the touchdown rate.");
    /// <summary>
    /// Unit 1/(m s); above the constant-rate zone the sink profile follows this shape until MAX
    /// DESCENT RATE caps it.
    /// </summary>
    public static readonly SettingSpec TermQuadK = new("TermQuadK", "SINK CURVE", "1/(m s)", T, 0.2, 0, 100, "%.3f",
        "Shape of the sink rate profile above the constant-rate zone.");
    public static readonly SettingSpec TermMaxDescRate = new("TermMaxDescRate", "MAX DESCENT RATE", "m/s", E, 15, 0, 1.0e4,
        "%.1f", "Cap of the sink rate profile.");
    public static readonly SettingSpec TermMaxTiltDeg = new("TermMaxTiltDeg", "MAX TILT", "deg", E, 20, 0, 90, "%.1f",
        "Largest tilt of the thrust from vertical during the hover.");
    public static readonly SettingSpec TermNudgeStep = new("TermNudgeStep", "NUDGE STEP", "m/s", E, 0.5, 0, 100, "%.1f",
        "Change of the aim per nudge.");
    /// <summary>
    /// Only the proportional gains are nonzero by default, 1.5 vertical and 0.1 lateral, so the
    /// hover starts as two P loops.
    /// </summary>
    public static readonly SettingSpec TermKpV =
        new("TermKpV", "VERTICAL KP", "", T, 1.5, 0, 1000, "%.3f", "Vertical proportional gain.");
    public static readonly SettingSpec TermKiV =
        new("TermKiV", "VERTICAL KI", "", T, 0, 0, 1000, "%.3f", "Vertical integral gain.");
    public static readonly SettingSpec TermKdV =
        new("TermKdV", "VERTICAL KD", "", T, 0, 0, 1000, "%.3f", "Vertical derivative gain.");
    public static readonly SettingSpec TermKpL =
        new("TermKpL", "LATERAL KP", "", T, 0.1, 0, 1000, "%.3f", "Lateral proportional gain.");
    public static readonly SettingSpec TermKiL =
        new("TermKiL", "LATERAL KI", "", T, 0, 0, 1000, "%.3f", "Lateral integral gain.");
    public static readonly SettingSpec TermKdL =
        new("TermKdL", "LATERAL KD", "", T, 0, 0, 1000, "%.3f", "Lateral derivative gain.");

    // Page lists.
    public static readonly SettingSpec[] LaunchPlayer = { ConvexQMaxKpa };
    /// <summary>
    /// The player launch page has two switches here and one number in LaunchPlayer.
    /// </summary>
    public static readonly BoolSpec[] LaunchPlayerBools = { FlyConvexAscent, LaunchDescending };
    /// <summary>
    /// Expert launch numbers; the orbit specs PeKm, ApKm, IncDeg, LanDeg and GLimitG are in none of
    /// these page arrays.
    /// </summary>
    public static readonly SettingSpec[] LaunchExpert =
    {
        ChaseOffsetKm, ArgPeDeg, ConvexThrottleMinPct, TurnStartAltKm, TurnRateDegS, ForceRollDeg
    };

    public static readonly BoolSpec[] LaunchExpertBools =
    {
        MatchTargetArgPe, ArgPeFixed, OptimiseInsertion, InsertBeforeApoapsis, ConvexOptimiseTiming,
        ShowConvexPlan, ForceRoll
    };

    /// <summary>
    /// Listed in flight order: coast clearance, settling burn, burn pitch, then the two glide
    /// angles.
    /// </summary>
    public static readonly SettingSpec[] LandBoostbackExpert =
    {
        BoostbackClearanceM, BoostbackSeparationS, BoostbackPitchDeg, GlideMaxAoaDeg, GlideNominalAoaDeg
    };

    /// <summary>
    /// Paired by position with LandHandOverBools: AT IMPACT T- belongs to ENTRY ON GLIDE, AT BURN
    /// LEFT to TOUCHDOWN FOR BURN END.
    /// </summary>
    public static readonly SettingSpec[] LandHandOvers = { ThreeDofEngageTgoS, ThreeDofSixDofTimeS };
    public static readonly BoolSpec[] LandHandOverBools = { ThreeDofFromGlide, ThreeDofSixDofHandover };

    public static readonly SettingSpec[] LandGfoldPlayer = { GfoldHoverHandoffAltM };
    /// <summary>
    /// Expert numbers for landing from orbit, with the arrival angle switch in
    /// LandFromOrbitExpertBools.
    /// </summary>
    public static readonly SettingSpec[] LandFromOrbitExpert
        = { BrakingAltitudeKm, DeorbitArrivalDescentDeg, DescentRate, LandingVerticalGateM };

    public static readonly BoolSpec[] LandFromOrbitExpertBools = { DeorbitArrivalAngleEnabled };

    // ENTRY and TOUCHDOWN share one acceleration limit, so both pages list it.
    public static readonly SettingSpec[] LandEntryExpert = { LandingAccelLimitG };
    /// <summary>
    /// Empty but not null, so a page can loop over it and simply show no switches.
    /// </summary>
    public static readonly BoolSpec[] LandEntryExpertBools = [];
    /// <summary>
    /// Holds the same spec object as LandEntryExpert, per the note above.
    /// </summary>
    public static readonly SettingSpec[] LandTouchdownExpert = { LandingAccelLimitG };
    /// <summary>
    /// Empty but not null, so the expert G-FOLD page shows no numbers of its own.
    /// </summary>
    public static readonly SettingSpec[] LandGfoldExpert = [];
    public static readonly SettingSpec[] HoverExpert =
    {
        TermTouchdownRate, TermConstAltM, TermMaxDescRate, TermMaxTiltDeg, TermNudgeStep
    };

    /// <summary>
    /// Tuning specs of the ascent; concatenated first into AllTuning.
    /// </summary>
    public static readonly SettingSpec[] TuningAscent = { ConvexQAlphaMax, ConvexHandoverAltKm };
    public static readonly SettingSpec[] TuningBoostback = { BoostbackSlewDegS, GlideKp, GlideKi, GlideKd };
    public static readonly SettingSpec[] TuningApproach
        = { DownrangeFactor, AimAltKm, GateUprangeKm, GfoldHandoffTgo };

    public static readonly SettingSpec[] TuningThreeDof =
    {
        ThreeDofSmoothTau, ThreeDofTurnAccelDegS2, ThreeDofGlideCeiling, ThreeDofBurnCeiling, LandingPlanFloorMargin,
        ThreeDofTrackKp, ThreeDofTrackKd, ThreeDofTrackTiltDeg
    };

    /// <summary>
    /// The full G-FOLD tuning set of 12 specs. The three lists below split it with no overlap and
    /// no gaps: 5 limits, 4 tracking and 3 solver specs.
    /// </summary>
    public static readonly SettingSpec[] TuningGfold =
    {
        GfoldGlideSlopeDeg, GfoldPointingDeg, GfoldVMaxMs, GfoldThrottleMin, GfoldThrottleMax, GfoldSlewReg,
        GfoldIntervalS, GfoldNodes, GfoldKp, GfoldKd, GfoldSmoothTau, GfoldSolveTimeLimitS
    };

    public static readonly SettingSpec[] TuningGfoldLimits =
        { GfoldGlideSlopeDeg, GfoldPointingDeg, GfoldVMaxMs, GfoldThrottleMin, GfoldThrottleMax };

    public static readonly SettingSpec[] TuningGfoldTracking = { GfoldKp, GfoldKd, GfoldSmoothTau, GfoldIntervalS };
    public static readonly SettingSpec[] TuningGfoldSolver = { GfoldNodes, GfoldSlewReg, GfoldSolveTimeLimitS };
    /// <summary>
    /// The full 6-DoF tuning set of 16 specs, ending with the shared LandingPlanFloorMargin. The
    /// three split lists below hold 5, 3 and 8 of them with no overlap.
    /// </summary>
    public static readonly SettingSpec[] TuningSixDof =
    {
        SixDofNodes, SixDofTiltDeg, SixDofThrottleFloor, SixDofSigmaSeed, SixDofSigmaSamples, SixDofGlideSlopeDeg,
        SixDofVzMaxMs, SixDofNodeDtTarget, SixDofColdIntervalS, SixDofReplanSec, SixDofRateDampShare,
        SixDofControlSmooth, SixDofProximal, SixDofTrackKp, SixDofTrackKd, LandingPlanFloorMargin
    };

    /// <summary>
    /// Nine switches, split with no overlap into the limit (2), tracking (2) and solver (5) lists
    /// below. AllTuningBools names this same array object.
    /// </summary>
    public static readonly BoolSpec[] TuningSixDofBools =
    {
        SixDofFloorAuto, SixDofGfoldSeed, SixDofFixedTime, SixDofVzEnabled, SixDofNodeGates, SixDofThreaded,
        SixDofSpreadCold, SixDofBiasEnabled, SixDofTrack
    };

    public static readonly SettingSpec[] TuningSixDofLimits =
        { SixDofTiltDeg, SixDofThrottleFloor, SixDofGlideSlopeDeg, SixDofVzMaxMs, LandingPlanFloorMargin };

    public static readonly BoolSpec[] TuningSixDofLimitBools = { SixDofFloorAuto, SixDofVzEnabled };
    public static readonly SettingSpec[] TuningSixDofTracking = { SixDofTrackKp, SixDofTrackKd, SixDofReplanSec };
    public static readonly BoolSpec[] TuningSixDofTrackingBools = { SixDofTrack, SixDofBiasEnabled };

    public static readonly SettingSpec[] TuningSixDofSolver = {
        SixDofNodes, SixDofNodeDtTarget, SixDofSigmaSeed, SixDofSigmaSamples, SixDofColdIntervalS,
        SixDofRateDampShare, SixDofControlSmooth, SixDofProximal
    };

    public static readonly BoolSpec[] TuningSixDofSolverBools =
        { SixDofNodeGates, SixDofGfoldSeed, SixDofFixedTime, SixDofThreaded, SixDofSpreadCold };

    /// <summary>
    /// The hover gains and sink curve; the user-facing hover settings are in HoverExpert.
    /// </summary>
    public static readonly SettingSpec[] TuningHover = { TermQuadK, TermKpV, TermKiV, TermKdV, TermKpL, TermKiL, TermKdL };
    /// <summary>
    /// Concat gives 4 + 8 + 12 + 16 + 7 = 47 specs. Distinct drops the second
    /// LandingPlanFloorMargin, leaving 46. AllTuning adds the 2 ascent and 4 boostback specs in
    /// front, 53 before and 52 after Distinct. Every array named here must already be initialized
    /// above this line.
    /// </summary>
    public static readonly SettingSpec[] TuningLanding = Distinct(Concat(Concat(TuningApproach, TuningThreeDof),
        Concat(Concat(TuningGfold, TuningSixDof), TuningHover)));

    // Every tuning spec, each key once.
    public static readonly SettingSpec[] AllTuning = Distinct(Concat(
        Concat(Concat(TuningAscent, TuningBoostback), Concat(TuningApproach, TuningThreeDof)),
        Concat(Concat(TuningGfold, TuningSixDof), TuningHover)));

    // The tuning switches are the 6-DoF ones.
    public static readonly BoolSpec[] AllTuningBools = TuningSixDofBools;

    // Every double setting, one entry each.
    public static readonly SettingSpec[] AllDoubles =
    {
        PeKm, ApKm, IncDeg, LanDeg, ArgPeDeg, ChaseOffsetKm, GLimitG, TurnStartAltKm, TurnRateDegS, ForceRollDeg,
        ConvexQMaxKpa, ConvexThrottleMinPct, ConvexQAlphaMax, ConvexHandoverAltKm, BoostbackSeparationS,
        BoostbackPitchDeg, GlideMaxAoaDeg, GlideNominalAoaDeg, BoostbackClearanceM, BoostbackSlewDegS, GlideKp,
        GlideKi, GlideKd, SiteLatDeg, SiteLonDeg, BrakingAltitudeKm, DeorbitArrivalDescentDeg, DescentRate,
        LandingVerticalGateM, DownrangeFactor, AimAltKm, GateUprangeKm, GfoldHandoffTgo, VehicleHeightM,
        GfoldHoverHandoffAltM, LandingAccelLimitG, LandingPlanFloorMargin, GfoldGlideSlopeDeg, GfoldPointingDeg,
        GfoldVMaxMs, GfoldThrottleMin, GfoldThrottleMax, GfoldSlewReg, GfoldIntervalS, GfoldNodes, GfoldKp, GfoldKd,
        GfoldSmoothTau, GfoldSolveTimeLimitS, SixDofNodes, SixDofTiltDeg, SixDofThrottleFloor, SixDofSigmaSeed,
        SixDofSigmaSamples, SixDofGlideSlopeDeg, SixDofVzMaxMs, SixDofNodeDtTarget, SixDofColdIntervalS,
        SixDofReplanSec, SixDofRateDampShare, SixDofControlSmooth, SixDofProximal, SixDofTrackKp, SixDofTrackKd,
        ThreeDofEngageTgoS, ThreeDofSixDofTimeS, ThreeDofSmoothTau, ThreeDofTurnAccelDegS2, ThreeDofGlideCeiling,
        ThreeDofBurnCeiling, ThreeDofTrackKp, ThreeDofTrackKd, ThreeDofTrackTiltDeg, TermTouchdownRate,
        TermConstAltM, TermQuadK, TermMaxDescRate, TermMaxTiltDeg, TermNudgeStep, TermKpV, TermKiV, TermKdV, TermKpL,
        TermKiL, TermKdL
    };

    // Every bool setting.
    public static readonly BoolSpec[] AllBools =
    {
        GLimitEnabled, AutoLaunch, MatchTargetArgPe, ArgPeFixed, OptimiseInsertion, InsertBeforeApoapsis,
        FlyConvexAscent, ConvexOptimiseTiming, ShowConvexPlan, ForceRoll, LaunchDescending, Engage, AutoStage,
        DeorbitArrivalAngleEnabled, VehicleHeightAuto, SixDofFloorAuto, SixDofGfoldSeed, SixDofFixedTime,
        SixDofVzEnabled, SixDofNodeGates, SixDofThreaded, SixDofSpreadCold, SixDofBiasEnabled,
        SixDofTrack, ThreeDofFromGlide, ThreeDofSixDofHandover
    };
}
