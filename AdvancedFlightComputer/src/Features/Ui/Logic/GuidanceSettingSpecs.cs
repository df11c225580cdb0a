/*
 * Builds the fixed catalogue of number specs and switch specs for the guidance screens, then
 * groups them into arrays, one for each screen page and tier. Static fields initialise from top to
 * bottom. Each spec is therefore created before any page array that names it, and the combined
 * tuning lists come last. They are made by joining page arrays with Concat and then dropping
 * repeated keys with Distinct. One spec can sit on several pages; LandingAccelLimitG and
 * LandingPlanFloorMargin are examples. Every field is readonly, so none is reassigned after the
 * type initialises.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Every tweakable value on the GUIDANCE screens; the tier says where a value shows.
/// A <see cref="SettingSpec"/> (key, label, unit, tier, default, range, format
/// and hint) for a number, a <see cref="BoolSpec"/> (key, label, tier, default
/// and hint) for a switch.
/// </summary>
internal static class GuidanceSettingSpecs
{
    /// <summary>
    /// Tier shorthands that keep each entry short. They are passed as the fourth constructor
    /// argument of a number spec and the third of a switch: P is Player, E is Expert and T is
    /// Tuning.
    /// </summary>
    private const UiTier P = UiTier.Player;
    private const UiTier E = UiTier.Expert;
    private const UiTier T = UiTier.Tuning;
    /// <summary>
    /// Joins two arrays into a newly allocated one, all of a followed by all of b, and leaves both
    /// inputs unchanged. This lets the combined lists below reuse the page arrays without altering
    /// them. Example: joining TuningAscent (2 specs) and TuningBoostback (4 specs) gives 6
    /// elements, with b's first element at index 2. Empty inputs just give a shorter result, and a
    /// null input throws when its Length is read. Inside this method, T names the generic type
    /// parameter, which hides the Tuning tier constant of the same name.
    /// </summary>
    private static T[] Concat<T>(T[] a, T[] b)
    {
        // The result is sized to the sum of both lengths, so it is filled exactly and never
        // resized.
        T[] result = new T[a.Length + b.Length];
        // Copies a into the front of the result; this overload starts both arrays at index 0.
        System.Array.Copy(a, result, a.Length);
        // Copies b into the slots straight after a, at offset a.Length, so the order of both
        // inputs is kept. Distinct relies on that order to decide which copy of a repeated key
        // survives.
        System.Array.Copy(b, 0, result, a.Length, b.Length);
        return result;
    }
    /// <summary>
    /// Returns the specs in their original order, keeping the first spec with each Key and dropping
    /// every later one with the same Key. The comparison is ordinal, so keys that differ only in
    /// case count as different. Labels play no part. GfoldSlewReg and SixDofControlSmooth both show
    /// CONTROL SMOOTHING, and several specs share TRACK KP or MAX TILT, yet all of them survive
    /// because their keys differ. An empty input gives an empty array.
    /// </summary>
    private static SettingSpec[] Distinct(SettingSpec[] specs)
    {
        // StringComparer.Ordinal compares the raw characters with no culture rules, so the outcome
        // does not depend on the user's locale.
        System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // The capacity is set to the input length, the most the result can hold, so the list never
        // grows while it fills.
        System.Collections.Generic.List<SettingSpec> results = new System.Collections.Generic.List<SettingSpec>(specs.Length);
        foreach (SettingSpec spec in specs)
        {
            // HashSet.Add both records the key and reports whether it was new, so one call does
            // the test and the insert. Example: LandingPlanFloorMargin is in TuningThreeDof and
            // again in TuningSixDof. In TuningLanding the copy that follows the three-DOF specs is
            // kept, and the one among the touchdown specs is skipped.
            if (seen.Add(spec.Key))
            {
                results.Add(spec);
            }
        }
        // ToArray returns an exact-length array separate from the working list.
        return results.ToArray();
    }
    /// <summary>
    /// A number spec takes, in order: key, label, unit, tier, default, lowest value, highest value,
    /// a printf-style display format, and hint. Here the default is 200 km within 0 to 1e7 km,
    /// shown with one decimal. Each key is a literal string that repeats its field's name, so
    /// renaming the field leaves the key unchanged. Distinct treats the key, not the label, as the
    /// spec's identity.
    /// </summary>
    public static readonly SettingSpec PeKm = new("PeKm", "PERIAPSIS", "km",
        P, 200, 0, 1e7, "%.1f",
        "Periapsis altitude of the target orbit. A value above APOAPSIS swaps the two.");
    /// <summary>
    /// The default of 420 km sits above PERIAPSIS's 200 km, so the default pair is already in
    /// order. Both share the range 0 to 1e7 km.
    /// </summary>
    public static readonly SettingSpec ApKm = new("ApKm", "APOAPSIS", "km",
        P, 420, 0, 1e7, "%.1f",
        "Apoapsis altitude of the target orbit.");
    /// <summary>
    /// The range 0 to 180 deg covers every inclination from prograde equatorial through polar at 90
    /// deg to retrograde equatorial. The default of 51.6 deg is prograde.
    /// </summary>
    public static readonly SettingSpec IncDeg = new("IncDeg", "INCLINATION", "deg",
        P, 51.6, 0, 180, "%.1f",
        "Orbit inclination to the equator. A new value resets LAN over the launch site.");
    /// <summary>
    /// The range -360 to 360 deg allows a full turn either way. The same node can be typed as 250
    /// or as -110, for example.
    /// </summary>
    public static readonly SettingSpec LanDeg = new("LanDeg", "LAN", "deg",
        P, 250, -360, 360, "%.1f",
        "Longitude of the ascending node. Starts over the launch site, and no reset changes it.");
    /// <summary>
    /// Expert tier. The angle has the same ±360 deg range as LAN, and it takes effect only while
    /// FIX ARG. OF PE is on, which is off by default.
    /// </summary>
    public static readonly SettingSpec ArgPeDeg = new("ArgPeDeg", "ARG. OF PE", "deg",
        E, 0, -360, 360, "%.1f",
        "Argument of periapsis. Used only with FIX ARG. OF PE on.");
    /// <summary>
    /// The range is symmetric, ±100000 km, so the offset can be entered with either sign. The
    /// default is 20 km, shown with one decimal.
    /// </summary>
    public static readonly SettingSpec ChaseOffsetKm = new("ChaseOffsetKm", "SMA OFFSET", "km",
        E, 20, -100000, 100000, "%.1f",
        "Semi-major axis of the chase orbit below the target's.");
    /// <summary>
    /// The lower bound is 10 km rather than 0, so the slider cannot reach a zero periapsis at the
    /// moon. This spec sits on the LaunchPlayer page.
    /// </summary>
    public static readonly SettingSpec MoonTransferPeKm = new("MoonTransferPeKm", "PERIAPSIS AT MOON", "km",
        P, 100, 10, 1e6, "%.1f",
        "THEN: the periapsis altitude at the moon that the injection and its corrections aim for. The capture burn makes its orbit there.");
    // G-limit. One cap on a flight's acceleration, ascent to touchdown.
    public static readonly SettingSpec GLimitG = new("GLimitG", "MAX ACCELERATION", "g",
        P, 4, 0.11, 100, "%.2f",
        "Acceleration limit of the whole flight with G-LIMIT on. A landing refuses to start at 0.1 g or less.");
    /// <summary>
    /// Altitudes in this catalogue mix units. This one is in km, so the default of 0.5 means 500 m,
    /// while VERTICAL GATE and HOVER FROM are in metres. A value moved between them must be scaled
    /// by 1000.
    /// </summary>
    public static readonly SettingSpec TurnStartAltKm = new("TurnStartAltKm", "TURN START ALTITUDE", "km",
        E, 0.5, 0, 1000, "%.1f",
        "GRAVITY TURN: altitude where the turn starts.");
    /// <summary>
    /// Shown with two decimals because useful rates sit near the 1 deg/s default, far below the 90
    /// deg/s cap.
    /// </summary>
    public static readonly SettingSpec TurnRateDegS = new("TurnRateDegS", "TURN RATE", "deg/s",
        E, 1.0, 0, 90, "%.2f",
        "GRAVITY TURN: pitch rate of the turn.");
    /// <summary>
    /// Held only while FORCE ROLL is on, and that switch defaults on. Both belong to the launch
    /// Expert lists.
    /// </summary>
    public static readonly SettingSpec ForceRollDeg = new("ForceRollDeg", "ROLL ANGLE", "deg",
        E, 180, -360, 360, "%.1f",
        "Roll angle held with FORCE ROLL on.");
    /// <summary>
    /// Given in kPa, whereas MAX Q-ALPHA is in Pa rad. The 195 kPa default equals 195000 Pa, so
    /// comparing the two numbers needs a factor of 1000.
    /// </summary>
    public static readonly SettingSpec ConvexQMaxKpa = new("ConvexQMaxKpa", "MAX Q", "kPa",
        P, 195, 0, 10000, "%.1f",
        "Dynamic pressure limit of the solved climb.");
    /// <summary>
    /// This spec and FAIRING RELEASE Q are both on the LaunchPlayer page. The clearance range is 0
    /// to 250 km, with a default of 30 km.
    /// </summary>
    public static readonly SettingSpec FairingAltitudeKm = new("FairingAltitudeKm", "FAIRING CLEARANCE", "km",
        P, 30, 0, 250, "%.1f",
        "Minimum whole-vehicle terrain clearance for automatic fairing release in air.");
    /// <summary>
    /// The default of 3 kPa sits far below the 195 kPa MAX Q. By the hint's rule, release happens
    /// only once the pressure has fallen back past the peak.
    /// </summary>
    public static readonly SettingSpec FairingQKpa = new("FairingQKpa", "FAIRING RELEASE Q", "kPa",
        P, 3, 0, 50, "%.1f",
        "Fairing release requires this dynamic pressure or less on the falling side of max Q.");
    /// <summary>
    /// This is a percentage from 0 to 100 shown with no decimals. The landing throttles, such as
    /// PLAN MIN THROTTLE and THROTTLE FLOOR, are fractions from 0 to 1, so 80 here matches 0.80
    /// there.
    /// </summary>
    public static readonly SettingSpec ConvexThrottleMinPct = new("ConvexThrottleMinPct", "MIN THROTTLE", "%",
        E, 80, 0, 100, "%.0f",
        "Lowest throttle of the solved climb on a liquid stage. Solid stages stay at full thrust.");
    /// <summary>
    /// Tuning tier and listed in TuningAscent. The default is 3500 Pa rad, which is 3.5 kPa rad in
    /// MAX Q's unit.
    /// </summary>
    public static readonly SettingSpec ConvexQAlphaMax = new("ConvexQAlphaMax", "MAX Q-ALPHA", "Pa rad",
        T, 3500, 0, 1e7, "%.1f",
        "Limit of dynamic pressure times angle of attack for the solved climb.");
    /// <summary>
    /// A worked example of the 75 % rule in the hint. With the default PERIAPSIS of 200 km, the cap
    /// is 150 km; that is above this 80 km default, so 80 km applies. For a 100 km periapsis the
    /// cap would be 75 km, and the cap would apply instead.
    /// </summary>
    public static readonly SettingSpec ConvexHandoverAltKm = new("ConvexHandoverAltKm", "UPFG FROM", "km",
        T, 80, 0, 10000, "%.1f",
        "Altitude of the handover from the solved climb to UPFG. The ascent never waits above 75 % of the target periapsis, on any body, so a low orbit still hands over.");
    /// <summary>
    /// A switch spec takes key, label, tier, default and hint, with no unit, range or format. This
    /// one defaults off and gates MAX ACCELERATION. In this class neither of the two is listed in
    /// any page array, only in AllDoubles and AllBools.
    /// </summary>
    public static readonly BoolSpec GLimitEnabled = new("GLimitEnabled", "G-LIMIT", P, false,
        "Caps acceleration of the whole ascent at MAX ACCELERATION.");
    /// <summary>
    /// Defaults on. Like ENGAGE and AUTO STAGE below, it is listed in this class only in AllBools.
    /// </summary>
    public static readonly BoolSpec AutoLaunch = new("AutoLaunch", "AUTO WARP TO WINDOW", P, true,
        "Offers a time warp to the launch window when the launch is armed.");
    /// <summary>
    /// Expert tier, defaulting on. It is listed in LaunchExpertBools beside FIX ARG. OF PE, which
    /// defaults off.
    /// </summary>
    public static readonly BoolSpec MatchTargetArgPe = new("MatchTargetArgPe", "COPY TARGET ARG. PE", E, true,
        "Copies the target's argument of periapsis into the chase orbit.");
    public static readonly BoolSpec ArgPeFixed = new("ArgPeFixed", "FIX ARG. OF PE", E, false,
        "Holds periapsis at ARG. OF PE. The insertion moves along the ellipse.");
    /// <summary>
    /// This switch and INSERT BEFORE APOAPSIS both shape where the insertion falls; they default to
    /// on and off respectively.
    /// </summary>
    public static readonly BoolSpec OptimiseInsertion = new("OptimiseInsertion", "OPTIMIZE INSERTION", E, true,
        "Moves the insertion away from periapsis where that saves delta-v.");
    public static readonly BoolSpec InsertBeforeApoapsis = new("InsertBeforeApoapsis", "INSERT BEFORE APOAPSIS", E, false,
        "Searches for the insertion before apoapsis, not after periapsis.");
    /// <summary>
    /// Defaults on, so TURN START ALTITUDE and TURN RATE act only after a player switches it off.
    /// This switch is on the Player page, and those two are on the Expert page.
    /// </summary>
    public static readonly BoolSpec FlyConvexAscent = new("FlyConvexAscent", "SOLVED CLIMB", P, true,
        "Flies the solved climb. Off flies the vertical rise and the gravity turn.");
    /// <summary>
    /// Expert tier, defaulting on. By its hint, it rewrites LAN at arming, so a value typed into
    /// LAN can change when LAUNCH is armed while this is on.
    /// </summary>
    public static readonly BoolSpec ConvexOptimiseTiming = new("ConvexOptimiseTiming", "SOLVE LIFTOFF", E, true,
        "Sets the liftoff time (with a target, up to 10 minutes from the launch window) or the LAN (no target) for the most mass to orbit. LAUNCH arms for that time and LAN is set to it. Off launches at the window, or now, into the LAN on the page.");
    public static readonly BoolSpec ShowConvexPlan = new("ShowConvexPlan", "PLAN ON MAP", E, true,
        "Draws the solved plan in the map view with SHOW IN MAP on. The FLIGHT PROFILE picture always shows it.");
    /// <summary>
    /// Defaults on together with ROLL ANGLE's 180 deg default, so the ascent holds 180 deg of roll
    /// unless either is changed.
    /// </summary>
    public static readonly BoolSpec ForceRoll = new("ForceRoll", "FORCE ROLL", E, true,
        "Holds the ROLL ANGLE during the ascent.");
    /// <summary>
    /// Defaults on. STEER WITH FINS, which defaults off, adds the control surfaces to this same
    /// controller.
    /// </summary>
    public static readonly BoolSpec AscentOwnAttitude = new("AscentOwnAttitude", "AFC ATTITUDE CONTROL", E, true,
        "Steers the ascent with AFC's attitude controller: the gimbals first, RCS for the rest, against the air's moment from the aero tables. Off steers through the stock flight computer.");
    public static readonly BoolSpec AscentAeroControl = new("AscentAeroControl", "STEER WITH FINS", E, false,
        "Lets AFC's attitude controller use the control surfaces on the ascent. Off holds them at rest.");
    public static readonly BoolSpec LaunchDescending = new("LaunchDescending", "DESC NODE", P, false,
        "Launches at the descending node with no target.");
    /// <summary>
    /// ENGAGE and AUTO STAGE are Player tier and default on. In this class they are listed only in
    /// AllBools, not in a page array.
    /// </summary>
    public static readonly BoolSpec Engage = new("Engage", "AFC MAY STEER", P, true,
        "Lets AFC command attitude. Off ends a mode that holds it.");
    public static readonly BoolSpec AutoStage = new("AutoStage", "AFC MAY USE ENGINES", P, true,
        "Sets whether AFC lights the engines, throttles and stages.");
    /// <summary>
    /// Listed in LandBoostbackExpert after CLEARANCE AT SEPARATION, matching the order in flight:
    /// coast clear first, then the settling burn.
    /// </summary>
    public static readonly SettingSpec BoostbackSeparationS = new("BoostbackSeparationS", "SETTLING BURN", "s",
        E, 0.2, 0, 60, "%.1f",
        "Duration of the settling burn after separation, before the turn.");
    /// <summary>
    /// The range is asymmetric, from -180 to 90 deg. The negative side is open further because, by
    /// its hint, a very negative value switches the shaping off.
    /// </summary>
    public static readonly SettingSpec BoostbackPitchDeg = new("BoostbackPitchDeg", "MIN PITCH", "deg",
        E, 0, -180, 90, "%.1f",
        "Lowest pitch of the burn against the horizon. A very negative value switches the shaping off.");
    /// <summary>
    /// The default of 7.5 deg is three times GLIDE PLAN AoA's 2.5 deg. This leaves room above the
    /// planned angle for steering, and both share the 0 to 60 deg range.
    /// </summary>
    public static readonly SettingSpec GlideMaxAoaDeg = new("GlideMaxAoaDeg", "GLIDE MAX AoA", "deg",
        E, 7.5, 0, 60, "%.1f",
        "Largest angle of attack (AoA) the glide may fly to steer the impact point.");
    public static readonly SettingSpec GlideNominalAoaDeg = new("GlideNominalAoaDeg", "GLIDE PLAN AoA", "deg",
        E, 2.5, 0, 60, "%.1f",
        "Angle of attack that every impact prediction assumes for the glide, with the lift pointed up the trajectory. 0 plans an engine-first ballistic coast.");
    /// <summary>
    /// Together with LARGE BOOSTBACK FROM, this splits a predicted miss into three bands. With the
    /// defaults of 3 and 20 km, a 2 km miss glides only, a 10 km miss is a small boostback, and a
    /// 25 km miss is a large one.
    /// </summary>
    public static readonly SettingSpec BoostbackGlideMissKm = new("BoostbackGlideMissKm", "GLIDE ONLY WITHIN", "km",
        E, 3, 0, 10000, "%.1f",
        "A booster whose predicted impact misses its site by no more than this flies no boostback: the glide's lift corrects it. A booster that is still climbing is judged again once it starts to fall, and burns then if its miss has grown past this.");
    /// <summary>
    /// Shown with no decimals. The default of 100 m/s is counted on top of the boostback and
    /// landing burns.
    /// </summary>
    public static readonly SettingSpec BoosterCorrectionDvMs = new("BoosterCorrectionDvMs", "BOOSTER CORRECTION", "m/s",
        E, 100, 0, 1000, "%.0f",
        "Reserve every returning booster keeps for small corrections, on top of its boostback and landing burn, sized into the calculated climb.");
    public static readonly SettingSpec BoostbackLargeMissKm = new("BoostbackLargeMissKm", "LARGE BOOSTBACK FROM", "km",
        E, 20, 0, 100000, "%.0f",
        "A miss beyond this is a large boostback: it settles and turns on the lit engine's gimbal. Between the two it is a small one: no settle, a turn with the engine off, then the burn.");
    /// <summary>
    /// In metres, unlike the km miss thresholds beside it. The default of 30 m is coasted before
    /// the 0.2 s settling burn.
    /// </summary>
    public static readonly SettingSpec BoostbackClearanceM = new("BoostbackClearanceM", "CLEARANCE AT SEPARATION", "m",
        E, 30, 0, 10000, "%.1f",
        "Distance the booster coasts, engine off, away from the stage before the settling burn lights.");
    /// <summary>
    /// Tuning tier, listed in TuningBoostback with the three glide gains.
    /// </summary>
    public static readonly SettingSpec BoostbackSlewDegS = new("BoostbackSlewDegS", "SLEW RATE", "deg/s",
        T, 30, 0, 360, "%.2f",
        "Rotation rate of the turn after separation.");
    /// <summary>
    /// The unit is an empty string because the gain has none. With GLIDE KI and GLIDE KD defaulting
    /// to 0, the glide runs on the proportional term alone unless those two are raised.
    /// </summary>
    public static readonly SettingSpec GlideKp = new("GlideKp", "GLIDE KP", "",
        T, 15, 0, 1000, "%.3f", "Proportional gain of the glide on the miss distance.");
    public static readonly SettingSpec GlideKi = new("GlideKi", "GLIDE KI", "1/s",
        T, 0.0, 0, 1000, "%.3f", "Integral gain of the glide on the miss distance.");
    public static readonly SettingSpec GlideKd = new("GlideKd", "GLIDE KD", "s",
        T, 0.0, 0, 1000, "%.3f", "Derivative gain of the glide on the miss distance.");
    /// <summary>
    /// The format %.6f shows six decimals of a degree. Latitude is bounded at ±90 deg, while
    /// longitude below allows ±360 deg.
    /// </summary>
    public static readonly SettingSpec SiteLatDeg = new("SiteLatDeg", "LATITUDE", "deg",
        P, 0.67408, -90, 90, "%.6f",
        "Latitude of the landing site.");
    public static readonly SettingSpec SiteLonDeg = new("SiteLonDeg", "LONGITUDE", "deg",
        P, 23.47297, -360, 360, "%.6f",
        "Longitude of the landing site.");
    /// <summary>
    /// In km above the site. The default of 11 km is the start of braking, well above the 500 m
    /// VERTICAL GATE.
    /// </summary>
    public static readonly SettingSpec BrakingAltitudeKm = new("BrakingAltitudeKm", "BRAKING START ALTITUDE", "km",
        E, 11, 0, 10000, "%.1f",
        "Height above the landing site where the braking burn starts.");
    /// <summary>
    /// Used only while SET DEORBIT ARRIVAL ANGLE is on, and that switch defaults off. The range is
    /// capped at 30 deg.
    /// </summary>
    public static readonly SettingSpec DeorbitArrivalDescentDeg = new("DeorbitArrivalDescentDeg", "ARRIVAL ANGLE DOWN", "deg",
        E, 5, 0, 30, "%.1f",
        "Flight path angle at the braking point while SET DEORBIT ARRIVAL ANGLE is on.");
    public static readonly SettingSpec DescentRate = new("DescentRate", "DESCENT RATE", "m/s",
        E, 20, 0, 10000, "%.1f", "Sink rate at the gate.");
    /// <summary>
    /// In metres. The default of 500 m sits above the 100 m that its hint names for G-FOLD, but the
    /// range itself starts at 0.
    /// </summary>
    public static readonly SettingSpec LandingVerticalGateM = new("LandingVerticalGateM", "VERTICAL GATE", "m",
        E, 500, 0, 1000000, "%.1f",
        "Height above the site where the final vertical approach starts. DEORBIT + LAND with G-FOLD needs 100 m or more.");
    /// <summary>
    /// Worked example: a predicted braking distance of 50 km with the default of 1.2 lights the
    /// burn 60 km out.
    /// </summary>
    public static readonly SettingSpec DownrangeFactor = new("DownrangeFactor", "DOWNRANGE FACTOR", "",
        T, 1.2, 0, 100, "%.3f", "The braking burn lights at this multiple of the predicted braking distance.");
    /// <summary>
    /// In km, so the default of 0.1 means a high gate 100 m above the site.
    /// </summary>
    public static readonly SettingSpec AimAltKm = new("AimAltKm", "AIM ALTITUDE", "km",
        T, 0.1, 0, 10000, "%.2f", "Altitude of the high gate above the site.");
    /// <summary>
    /// A signed offset: the range ±10000 km lets the gate move either way along the approach. The
    /// default is 0.
    /// </summary>
    public static readonly SettingSpec GateUprangeKm = new("GateUprangeKm", "GATE UPRANGE", "km",
        T, 0, -10000, 10000, "%.1f", "Offset of the gate against the approach direction.");
    /// <summary>
    /// In seconds of time to the gate, despite the label DESCENT FROM. The default is 40 s.
    /// </summary>
    public static readonly SettingSpec GfoldHandoffTgo = new("GfoldHandoffTgo", "DESCENT FROM", "s",
        T, 40, 0, 10000, "%.1f", "Time to the gate at which the braking burn hands over to the powered descent.");
    /// <summary>
    /// Player tier. The typed value is used only with MEASURE COM ABOVE LEGS off, and that switch
    /// defaults on.
    /// </summary>
    public static readonly SettingSpec VehicleHeightM = new("VehicleHeightM", "COM ABOVE LEGS", "m",
        P, 15, 0, 10000, "%.1f",
        "Height of the center of mass (COM) above the legs, the reference for on the ground in every landing. Measured while MEASURE COM ABOVE LEGS is on, switch it off to type a value.");
    /// <summary>
    /// The only entry in LandGfoldPlayer. The default is 10 m.
    /// </summary>
    public static readonly SettingSpec GfoldHoverHandoffAltM = new("GfoldHoverHandoffAltM", "HOVER FROM", "m",
        P, 10, 0, 100000, "%.1f",
        "Height where G-FOLD hands the descent to the hover.");
    /// <summary>
    /// Listed in both LandEntryExpert and LandTouchdownExpert, so the same setting shows on two
    /// pages. Setting it to 0 removes the limit.
    /// </summary>
    public static readonly SettingSpec LandingAccelLimitG = new("LandingAccelLimitG", "MAX BURN ACCEL", "g",
        E, 3, 0, 100, "%.2f",
        "Largest thrust acceleration in the RETRO BURN and TOUCHDOWN plans, one value for both. 0 switches the limit off.");
    /// <summary>
    /// Worked example from its hint: if the legs took 3 s to deploy, the default 1 s buffer would
    /// start the deployment 4 s before touchdown.
    /// </summary>
    public static readonly SettingSpec LegsDeployBufferS = new("LegsDeployBufferS", "BUFFER", "s",
        P, 1.0, 0, 60, "%.1f",
        "Time the legs are fully down before the touchdown. A landing deploys them when its time to the touchdown is DEPLOY TIME plus this: the time of the plan that flies the landing, or without a plan the fall time of the legs to the ground.");
    /// <summary>
    /// A fraction bounded at 0.5. It is listed in TuningThreeDof, TuningSixDof and
    /// TuningSixDofLimits, and Distinct keeps a single copy in the combined tuning lists.
    /// </summary>
    public static readonly SettingSpec LandingPlanFloorMargin = new("LandingPlanFloorMargin", "PLAN MIN THROTTLE MARGIN", "frac",
        T, 0.05, 0, 0.5, "%.2f",
        "Throttle margin above the real engine minimum in the RETRO BURN and TOUCHDOWN plans, kept for thrust feedback. One value for both, 0 plans on the minimum itself.");
    public static readonly BoolSpec DeorbitArrivalAngleEnabled = new("DeorbitArrivalAngleEnabled", "SET DEORBIT ARRIVAL ANGLE", E, false,
        "Plans the deorbit for a given flight path angle at the braking point.");
    /// <summary>
    /// Expert tier, defaulting on. It is listed in LandFromOrbitExpertBools beside SET DEORBIT
    /// ARRIVAL ANGLE.
    /// </summary>
    public static readonly BoolSpec LandingGimbalSteers = new("LandingGimbalSteers", "STEER BURN WITH GIMBAL", E, true,
        "Switches RCS off while an engine on a gimbal burns under a landing mode, so that the gimbal alone points the craft. Off leaves RCS as it is. A craft whose gimbals cannot hold both pitch and yaw keeps RCS either way.");
    /// <summary>
    /// Paired with COM ABOVE LEGS. While this is on, the typed height is replaced by the measured
    /// one.
    /// </summary>
    public static readonly BoolSpec VehicleHeightAuto = new("VehicleHeightAuto", "MEASURE COM ABOVE LEGS", P, true,
        "Measures the COM above the legs from the colliders of the craft, with the legs deployed, and keeps it current.");
    /// <summary>
    /// Player tier, defaulting on. In this class it is listed only in AllBools.
    /// </summary>
    public static readonly BoolSpec ParkIdleEngines = new("ParkIdleEngines", "PARK IDLE ENGINES", P, true,
        "In a landing burn, tilts the gimbals of the engines that are off away from the lit ones, clear of each other. For looks: an engine that is off makes no thrust, and the lit engines steer as before.");
    /// <summary>
    /// Defaults on and is the only switch in LandLegsBools. Its timing comes from BUFFER, the only
    /// number in LandLegs.
    /// </summary>
    public static readonly BoolSpec LegsAutoDeploy = new("LegsAutoDeploy", "DEPLOY LEGS IN A LANDING", P, true,
        "A landing that AFC flies deploys every landing leg once, DEPLOY TIME plus BUFFER before the touchdown. A retract or a deploy by hand stands.");
    /// <summary>
    /// G-FOLD's glide slope. It shares its label with the touchdown GLIDE SLOPE but has its own key
    /// and a far smaller default, 1 deg against 10 deg.
    /// </summary>
    public static readonly SettingSpec GfoldGlideSlopeDeg = new("GfoldGlideSlopeDeg", "GLIDE SLOPE", "deg",
        T, 1.0, 0, 90, "%.1f",
        "Smallest angle above the horizon the descent may approach the site from.");
    /// <summary>
    /// One of three MAX TILT specs with separate keys. The defaults are 90 deg here, 120 deg for
    /// touchdown and 20 deg for the hover.
    /// </summary>
    public static readonly SettingSpec GfoldPointingDeg = new("GfoldPointingDeg", "MAX TILT", "deg",
        T, 90, 0, 180, "%.1f",
        "Largest angle of the thrust from vertical.");
    public static readonly SettingSpec GfoldVMaxMs = new("GfoldVMaxMs", "MAX SPEED", "m/s",
        T, 500, 0, 100000, "%.1f",
        "Speed limit of the planned descent.");
    /// <summary>
    /// A fraction of full thrust. The defaults of 0.05 and 0.90 for PLAN MAX THROTTLE leave a band
    /// of 0.85 for the plan to use.
    /// </summary>
    public static readonly SettingSpec GfoldThrottleMin = new("GfoldThrottleMin", "PLAN MIN THROTTLE", "frac",
        T, 0.05, 0, 1, "%.2f", "Lowest thrust the solver may plan, as a share of full thrust.");
    public static readonly SettingSpec GfoldThrottleMax = new("GfoldThrottleMax", "PLAN MAX THROTTLE", "frac",
        T, 0.90, 0, 1, "%.2f", "Highest thrust the solver may plan, as a share of full thrust.");
    /// <summary>
    /// Shares the label CONTROL SMOOTHING and the default 5.0e-2 with the touchdown spec, but it is
    /// a separate key, so the two change independently.
    /// </summary>
    public static readonly SettingSpec GfoldSlewReg = new("GfoldSlewReg", "CONTROL SMOOTHING", "weight", T,
        5.0e-2, 0, 100, "%.3f", "Weight on thrust changes in the plan. 0 switches it off.");
    /// <summary>
    /// The default of 0.25 s means four solves per second. Touchdown's RE-SOLVE EVERY defaults to
    /// 0.1 s, which is ten.
    /// </summary>
    public static readonly SettingSpec GfoldIntervalS = new("GfoldIntervalS", "RE-SOLVE EVERY", "s",
        T, 0.25, 0, 60, "%.2f", "Time between two solves during the descent.");
    /// <summary>
    /// Lower bound 2 and shown with no decimals, since it counts points. Touchdown's SOLVER POINTS
    /// is a separate key bounded from 5 to 50.
    /// </summary>
    public static readonly SettingSpec GfoldNodes = new("GfoldNodes", "SOLVER POINTS", "",
        T, 50, 2, 1000, "%.0f", "Number of points of the planned descent.");
    /// <summary>
    /// The units are 1/s^2 on position error and 1/s on velocity error, so both terms produce an
    /// acceleration.
    /// </summary>
    public static readonly SettingSpec GfoldKp = new("GfoldKp", "TRACK KP", "1/s^2",
        T, 8.0e-2, 0, 100, "%.3f", "Position feedback gain on the plan.");
    public static readonly SettingSpec GfoldKd = new("GfoldKd", "TRACK KD", "1/s",
        T, 0.3, 0, 100, "%.3f", "Velocity feedback gain on the plan.");
    public static readonly SettingSpec GfoldSmoothTau = new("GfoldSmoothTau", "COMMAND SMOOTHING", "s",
        T, 0.15, 0, 60, "%.2f", "Time constant of the command low-pass filter.");
    /// <summary>
    /// The default of 0.040 s is 40 ms per solve, shown with three decimals so that milliseconds
    /// stay visible.
    /// </summary>
    public static readonly SettingSpec GfoldSolveTimeLimitS = new("GfoldSolveTimeLimitS", "SOLVE TIME LIMIT", "s",
        T, 0.040, 0, 60, "%.3f", "Time limit of one solve. 0 means no limit.");
    /// <summary>
    /// A narrower range than G-FOLD's points, from 5 to 50 around a default of 25. The shared label
    /// SOLVER POINTS does not make the two specs the same.
    /// </summary>
    public static readonly SettingSpec SixDofNodes = new("SixDofNodes", "SOLVER POINTS", "",
        T, 25, 5, 50, "%.0f",
        "Number of points of the touchdown guidance plan.");
    /// <summary>
    /// Bounded from 0.1 to 1, so at least a tenth of the torque and travel is always available to
    /// the plan.
    /// </summary>
    public static readonly SettingSpec SixDofSurfaceShare = new("SixDofSurfaceShare", "PLAN RCS AND FLAPS", "frac",
        T, 0.75, 0.1, 1, "%.2f",
        "The share of the RCS's torque and of the control surfaces' travel touchdown's plans may use; the rest is left for flying the plan. Lower plans more gently and leaves turns the air, the flaps and the thrusters cannot do with room to spare to the gimbals, with the engine lit. Never above the gimbals' share.");
    public static readonly SettingSpec SixDofTiltDeg = new("SixDofTiltDeg", "MAX TILT", "deg",
        T, 120, 0, 180, "%.1f",
        "Largest tilt of the craft from vertical.");
    /// <summary>
    /// Used only while THROTTLE FLOOR FROM CRAFT is off. That switch defaults on, so the 0.4
    /// default has no effect until it is switched off.
    /// </summary>
    public static readonly SettingSpec SixDofThrottleFloor = new("SixDofThrottleFloor", "THROTTLE FLOOR", "frac",
        T, 0.4, 0, 1, "%.3f",
        "Lowest throttle of the plan while THROTTLE FLOOR FROM CRAFT is off.");
    public static readonly SettingSpec SixDofSigmaSeed = new("SixDofSigmaSeed", "FIRST BURN TIME GUESS", "s",
        T, 20, 0, 10000, "%.1f",
        "First guess of the burn time of the first plan.");
    /// <summary>
    /// A count shown with no decimals, from 1 to 12. It is read only with FIXED BURN TIME on, which
    /// defaults off.
    /// </summary>
    public static readonly SettingSpec SixDofSigmaSamples = new("SixDofSigmaSamples", "BURN-TIME SAMPLES", "",
        T, 5, 1, 12, "%.0f",
        "Burn times tried while FIXED BURN TIME is on.");
    public static readonly SettingSpec SixDofGlideSlopeDeg = new("SixDofGlideSlopeDeg", "GLIDE SLOPE", "deg",
        T, 10, 0, 90, "%.1f",
        "Smallest angle above the horizon of the approach. 0 switches it off.");
    /// <summary>
    /// The three funnel defaults widen with height: 20, 30 and 60 deg. The 89 deg cap stays short
    /// of 90, where the side offset, height times tan of the angle, would have no bound.
    /// </summary>
    public static readonly SettingSpec SixDofFunnelNearDeg = new("SixDofFunnelNearDeg", "FUNNEL AT CRAFT LENGTH", "deg",
        T, 20, 0, 89, "%.1f",
        "The landing funnel's half-angle from vertical, seen from the target, one craft length over it and below. The funnel narrows the approach so the last stretch comes down nearly straight; it shapes the plan rather than holding it to a corridor. 0 switches it off.");
    /// <summary>
    /// Worked example of the linear change: at 300 m, 30 deg allows about 173 m of offset (300 tan
    /// 30), and at 1000 m, 60 deg allows about 1732 m. Halfway, at 650 m, the allowed offset is
    /// about 953 m.
    /// </summary>
    public static readonly SettingSpec SixDofFunnel300Deg = new("SixDofFunnel300Deg", "FUNNEL AT 300 M", "deg",
        T, 30, 0, 89, "%.1f",
        "The landing funnel's half-angle from vertical, seen from the target, 300 m over it. Between heights the offset allowed changes linearly. 0 leaves this height out.");
    public static readonly SettingSpec SixDofFunnel1000Deg = new("SixDofFunnel1000Deg", "FUNNEL AT 1000 M", "deg",
        T, 60, 0, 89, "%.1f",
        "The landing funnel's half-angle from vertical, seen from the target, 1000 m over it; above, it widens at least as fast, inside the GLIDE SLOPE cone. 0 leaves this height out.");
    /// <summary>
    /// The range is 0 to 5 per metre, shown with two decimals. The default of 0 leaves the limit
    /// off.
    /// </summary>
    public static readonly SettingSpec SixDofSideSpeedPerM = new("SixDofSideSpeedPerM", "SIDE SPEED PER M", "1/s",
        T, 0.0, 0, 5, "%.2f",
        "The most sideways speed the plan may carry per metre of height over the target, plus 0.3 m/s: 0.3 allows 3.3 m/s at 10 m and 0.9 m/s at 2 m, so the craft comes down the last metres straight. Lower is straighter but costs accuracy when the burn starts low and moving sideways; at the ground only the 0.3 m/s floor is left, so a plan with a metre to go creeps it in a hover. Off (0) by default: the tip-over line limits the touchdown's sideways speed instead.");
    /// <summary>
    /// The range is 0 to 20, shown with two decimals. A value of 0 removes the cost entirely.
    /// </summary>
    public static readonly SettingSpec SixDofLastSecondsSmooth = new("SixDofLastSecondsSmooth", "LAST SECONDS SMOOTH", "x",
        T, 0.3, 0, 20, "%.2f",
        "How much the plan pays for tilt and turning over the last 3 s, ramping up to touchdown, so it kills the sideways speed early or lands with a little drift instead of leaning late and swinging back through upright. 1: two degrees of tilt or 4 deg/s held through the last second cost about a metre of miss. 0 switches it off. 0.3 by default: headless on 2026-11-27 it stood a booster upright at contact in 4 of 4 landings (0.1-0.2 deg, against 3-7 deg tilts without it, the plan leaning to the end and the legs touching first).");
    /// <summary>
    /// The default of 0 m/s with LIMIT CLIMB RATE on, which is also a default, means the default
    /// plan may not climb at all. The range admits negative values.
    /// </summary>
    public static readonly SettingSpec SixDofVzMaxMs = new("SixDofVzMaxMs", "MAX CLIMB RATE", "m/s",
        T, 0, -10000, 10000, "%.1f",
        "Largest climb rate while LIMIT CLIMB RATE is on.");
    /// <summary>
    /// Read only while FEWER POINTS ON APPROACH is on, and that switch defaults on.
    /// </summary>
    public static readonly SettingSpec SixDofNodeDtTarget = new("SixDofNodeDtTarget", "POINT SPACING", "s",
        T, 0.6, 0, 60, "%.2f",
        "Time between plan points the plan aims for while FEWER POINTS ON APPROACH is on.");
    /// <summary>
    /// Bounded at 1 s and read only with SPREAD FIRST PLAN on, which defaults on.
    /// </summary>
    public static readonly SettingSpec SixDofColdIntervalS = new("SixDofColdIntervalS", "ITERATION GAP", "s",
        T, 0.25, 0, 1, "%.2f",
        "Time between two iterations of a first plan spread over frames.");
    /// <summary>
    /// The default of 0.1 s means ten solves per second. These run on a worker thread while SOLVE
    /// ON WORKER THREAD is on, its default.
    /// </summary>
    public static readonly SettingSpec SixDofReplanSec = new("SixDofReplanSec", "RE-SOLVE EVERY", "s",
        T, 0.1, 0, 60, "%.2f",
        "Time between two solves while touchdown guidance flies.");
    /// <summary>
    /// The unit is a share of fuel use, with a small default of 2.0e-3 shown with three decimals.
    /// </summary>
    public static readonly SettingSpec SixDofRateDampShare = new("SixDofRateDampShare", "RATE DAMPING", "fuel share",
        T, 2.0e-3, 0, 10, "%.3f",
        "Weight of the rotation rate against the fuel use.");
    public static readonly SettingSpec SixDofControlSmooth = new("SixDofControlSmooth", "CONTROL SMOOTHING", "weight",
        T, 5.0e-2, 0, 100, "%.3f",
        "Weight on control changes between points.");
    /// <summary>
    /// Defaults to 0, so the proximal term is inactive unless it is raised.
    /// </summary>
    public static readonly SettingSpec SixDofProximal = new("SixDofProximal", "PROXIMAL CONDITIONING", "",
        T, 0, 0, 100, "%.3f",
        "Proximal weight that holds each iteration near the last.");
    /// <summary>
    /// The touchdown track gains default to 0.25 and 0.8, the same values as RETRO BURN's TRACK KP
    /// and TRACK KD. They are still separate keys.
    /// </summary>
    public static readonly SettingSpec SixDofTrackKp = new("SixDofTrackKp", "TRACK KP", "1/s^2",
        T, 0.25, 0, 100, "%.3f",
        "Position gain of the thrust feedback between re-solves.");
    public static readonly SettingSpec SixDofTrackKd = new("SixDofTrackKd", "TRACK KD", "1/s",
        T, 0.8, 0, 100, "%.3f",
        "Velocity gain of the thrust feedback between re-solves.");
    /// <summary>
    /// Tuning tier, defaulting on. It is listed in TuningSixDofBools and again, alone, in
    /// TuningSixDofCutBools.
    /// </summary>
    public static readonly BoolSpec CutSupervisorOn = new("CutSupervisorOn", "CUT SUPERVISOR", T, true,
        "Watches touchdown from outside the plan and cuts the engine when the craft stops coming down with its legs within CUT HEIGHT of the ground. The engine then stays off to contact.");
    /// <summary>
    /// The range is 0.05 to 5 m/s. Worked example: CUT SHORTFALL of 0.3 m at the default sink of
    /// 0.5 m/s is a 0.6 s hover, and raising the sink to 1.0 m/s halves that to 0.3 s.
    /// </summary>
    public static readonly SettingSpec CutSupervisorSinkMs = new("CutSupervisorSinkMs", "CUT SINK", "m/s",
        T, 0.5, 0.05, 5, "%.2f",
        "The sink the supervisor expects near the ground. Slower, a hover or a climb builds the shortfall.");
    public static readonly SettingSpec CutSupervisorShortfallM = new("CutSupervisorShortfallM", "CUT SHORTFALL", "m",
        T, 0.3, 0.05, 5, "%.2f",
        "The height not descended at CUT SINK that cuts the engine with the legs at CUT HEIGHT, while the craft is still short of CUT SINK: 0.3 m is a 0.6 s hover there. Lower down it takes less, in proportion, never under 0.1 m.");
    /// <summary>
    /// The range is 0 to 10 m. The default of 2 m sits below CUT WATCH HEIGHT's 5 m, giving the
    /// supervisor 3 m of watching before a cut is possible.
    /// </summary>
    public static readonly SettingSpec CutSupervisorMaxHeightM = new("CutSupervisorMaxHeightM", "CUT HEIGHT", "m",
        T, 2.0, 0, 10, "%.1f",
        "The highest the legs may be above the ground for a cut. From 2 m the drop lands at about 6.3 m/s.");
    public static readonly SettingSpec CutSupervisorWatchHeightM = new("CutSupervisorWatchHeightM", "CUT WATCH HEIGHT", "m",
        T, 5.0, 0, 50, "%.1f",
        "The height of the legs below which the supervisor counts the shortfall. Above CUT HEIGHT, so a stall just over it is cut as soon as the craft sinks into CUT HEIGHT.");
    /// <summary>
    /// Defaults on. It is listed with ESTIMATE UNMODELED ACCEL on the TRACKING page.
    /// </summary>
    public static readonly BoolSpec SixDofTrack = new("SixDofTrack", "TRACK PLAN THRUST", T, true,
        "Corrects the plan thrust by feedback between re-solves. Off flies it open loop, with the torques from the plan either way.");
    public static readonly BoolSpec SixDofFloorAuto = new("SixDofFloorAuto", "THROTTLE FLOOR FROM CRAFT", T, true,
        "Uses the real minimum throttle of the engine as the floor.");
    public static readonly BoolSpec SixDofGfoldSeed = new("SixDofGfoldSeed", "FIRST PLAN FROM G-FOLD", T, false,
        "Starts the first plan from a G-FOLD solution instead of a straight line.");
    /// <summary>
    /// Defaults off. FIRST BURN TIME GUESS and BURN-TIME SAMPLES belong with it on the SOLVER page.
    /// </summary>
    public static readonly BoolSpec SixDofFixedTime = new("SixDofFixedTime", "FIXED BURN TIME", T, false,
        "Holds the burn time fixed and samples it instead of solving for it.");
    public static readonly BoolSpec SixDofVzEnabled = new("SixDofVzEnabled", "LIMIT CLIMB RATE", T, true,
        "Limits the climb rate of the plan.");
    public static readonly BoolSpec SixDofNodeGates = new("SixDofNodeGates", "FEWER POINTS ON APPROACH", T, true,
        "Uses fewer points as the burn gets shorter.");
    public static readonly BoolSpec SixDofThreaded = new("SixDofThreaded", "SOLVE ON WORKER THREAD", T, true,
        "Solves on a worker thread, from where the craft will be a second on, its plan flown from then. A solve stops the simulation only if it is not back by then.");
    public static readonly BoolSpec ScvxClarabel = new("ScvxClarabel", "CLARABEL SOLVER", T, true,
        "Solves the 6-DOF and 3-DOF plans with Clarabel. Off solves them with SCS. One switch for every craft, the focused craft's; the same problem either way.");
    public static readonly BoolSpec SixDofSpreadCold = new("SixDofSpreadCold", "SPREAD FIRST PLAN", T, true,
        "Spreads the iterations of a first plan over several frames.");
    public static readonly BoolSpec SixDofBiasEnabled = new("SixDofBiasEnabled", "ESTIMATE UNMODELED ACCEL", T, true,
        "Estimates the acceleration the model does not include and corrects for it.");
    /// <summary>
    /// This and AT DYNAMIC PRESSURE are two triggers; whichever is met first hands over. With the
    /// defaults of 45 s and 1 kPa, a glide that reaches 1 kPa at 60 s to impact is taken over
    /// there.
    /// </summary>
    public static readonly SettingSpec ThreeDofEngageTgoS = new("ThreeDofEngageTgoS", "AT IMPACT T-", "s",
        P, 45, 0, 10000, "%.1f",
        "Predicted time to impact at which RETRO BURN takes over a boostback glide if the air has not reached AT DYNAMIC PRESSURE first.");
    /// <summary>
    /// Setting this to 0 leaves only the time trigger. The default of 1 kPa is above PLANS FROM's
    /// 0.5 kPa, so standby planning starts first.
    /// </summary>
    public static readonly SettingSpec ThreeDofEngageQkPa = new("ThreeDofEngageQkPa", "AT DYNAMIC PRESSURE", "kPa",
        P, 1, 0, 100, "%.2f",
        "Dynamic pressure at which RETRO BURN takes over a falling boostback glide: from there it flies the whole descent. 0 for the time to impact alone.");
    public static readonly SettingSpec ThreeDofSixDofTimeS = new("ThreeDofSixDofTimeS", "AT BURN LEFT", "s",
        P, 30, 0, 1000, "%.1f",
        "Burn left in the plan at which TOUCHDOWN takes over the burn, once its standby plan is ready.");
    /// <summary>
    /// The default of 0.05 s is shorter than G-FOLD's 0.15 s COMMAND SMOOTHING, and it is a
    /// separate key.
    /// </summary>
    public static readonly SettingSpec ThreeDofSmoothTau = new("ThreeDofSmoothTau", "COMMAND SMOOTHING", "s",
        T, 0.05, 0, 60, "%.2f",
        "Time constant of the low-pass filter on the plan attitude and throttle. 0 switches it off.");
    /// <summary>
    /// Three cases by sign: above 0 the value is the limit, 0 reads the craft's RCS value, and
    /// below 0 there is no limit. The range floor of -1 is the only negative room needed.
    /// </summary>
    public static readonly SettingSpec ThreeDofTurnAccelDegS2 = new("ThreeDofTurnAccelDegS2", "PLAN TURN ACCEL", "deg/s^2",
        T, 0, -1, 1000, "%.2f",
        "Largest turn acceleration of the plan. 0 uses the RCS turn acceleration of the craft, read when a first plan starts. A negative value sets no limit.");
    /// <summary>
    /// With the defaults of 0.88 here and 0.95 for BURN, feedback keeps 0.12 of throttle before
    /// commit and 0.05 after. The floor of 0.1 stops either ceiling from reaching 0.
    /// </summary>
    public static readonly SettingSpec ThreeDofGlideCeiling = new("ThreeDofGlideCeiling", "PLAN MAX THROTTLE, GLIDE", "frac",
        T, 0.88, 0.1, 1, "%.2f",
        "Highest throttle the plan uses before the ignition is committed. The burn feedback can use the rest. Read when a first plan starts.");
    public static readonly SettingSpec ThreeDofBurnCeiling = new("ThreeDofBurnCeiling", "PLAN MAX THROTTLE, BURN", "frac",
        T, 0.95, 0.1, 1, "%.2f",
        "Highest throttle the plan uses after the ignition is committed. The burn feedback can use the rest. Read when a first plan starts.");
    public static readonly SettingSpec ThreeDofTrackKp = new("ThreeDofTrackKp", "TRACK KP", "1/s^2",
        T, 0.25, 0, 100, "%.3f",
        "Position gain of the burn plan feedback.");
    public static readonly SettingSpec ThreeDofTrackKd = new("ThreeDofTrackKd", "TRACK KD", "1/s",
        T, 0.8, 0, 100, "%.3f",
        "Velocity gain of the burn plan feedback.");
    /// <summary>
    /// Bounded at 30 deg, a narrow cone. The default is 10 deg off the plan axis.
    /// </summary>
    public static readonly SettingSpec ThreeDofTrackTiltDeg = new("ThreeDofTrackTiltDeg", "TRACK MAX TILT", "deg",
        T, 10, 0, 30, "%.1f",
        "Largest tilt off the axis of the plan the burn feedback may command.");
    /// <summary>
    /// Entry limits are much lower than ascent's: 16 kPa here against MAX Q's 195 kPa. The value 0
    /// switches this limit off.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryQMaxKPa = new("OrbitalEntryQMaxKPa", "MAX DYNAMIC PRESSURE", "kPa",
        P, 16, 0, 1000, "%.1f",
        "The orbital entry plan stays above the altitude at which the air's dynamic pressure would pass this. 0 switches the limit off.");
    public static readonly SettingSpec OrbitalEntryGMax = new("OrbitalEntryGMax", "MAX LOAD", "g",
        P, 2.5, 0, 50, "%.2f",
        "The orbital entry plan stays above the altitude at which drag and lift together would pass this load. 0 switches the limit off.");
    /// <summary>
    /// Shown with no decimals, with a range up to 100000 kW/m^2. As with the other entry limits, 0
    /// switches it off.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryHeatMaxKWm2 = new("OrbitalEntryHeatMaxKWm2", "MAX HEATING", "kW/m^2",
        P, 440, 0, 100000, "%.0f",
        "Stagnation heating limit for the orbital entry plan, from the Sutton-Graves estimate on NOSE RADIUS: the game does not heat the craft yet, so this is an estimate of what a heat shield would see, and it keeps the plan higher where the heating peaks. 440 is the Space Shuttle's: STS-2's reference heating, 63.8 Btu/ft^2-s on a 1 ft sphere (NASA TM-84580), in this estimate at a 1 m nose. A craft that cannot loft that high flies as near it as it can. 0 switches the limit off.");
    /// <summary>
    /// In the Sutton-Graves estimate, heating scales with one over the square root of nose radius.
    /// A 4 m nose therefore sees half the heating of a 1 m nose, and the 0.05 m floor keeps the
    /// radius above 0.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryNoseRadiusM = new("OrbitalEntryNoseRadiusM", "NOSE RADIUS", "m",
        E, 1, 0.05, 100, "%.2f",
        "Nose radius for the heating estimate: a blunter nose heats less.");
    /// <summary>
    /// The defaults order the three bank limits: PLAN MIN 15 deg, PLAN MAX 100 deg and TRACKER MAX
    /// 120 deg. This leaves the tracker 20 deg beyond the plan.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBankMinDeg = new("OrbitalEntryBankMinDeg", "PLAN MIN BANK", "deg",
        E, 15, 0, 89, "%.0f",
        "The smallest bank the plan uses, so some lift always points sideways for the roll reversals to turn with.");
    public static readonly SettingSpec OrbitalEntryBankMaxDeg = new("OrbitalEntryBankMaxDeg", "PLAN MAX BANK", "deg",
        E, 100, 1, 180, "%.0f",
        "The largest bank the plan uses.");
    public static readonly SettingSpec OrbitalEntryOverbankDeg = new("OrbitalEntryOverbankDeg", "TRACKER MAX BANK", "deg",
        E, 120, 1, 180, "%.0f",
        "The largest bank the tracker may command: further than PLAN MAX BANK, so it has room to absorb a spike in lift or a climb the plan did not foresee.");
    /// <summary>
    /// Worked example: at the 5 deg/s default, the plan assumes 2.5 deg/s, and the attitude
    /// controller closes roll errors at up to 10 deg/s because of its floor.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryRollRateDegS = new("OrbitalEntryRollRateDegS", "ROLL RATE", "deg/s",
        E, 5, 0.5, 90, "%.1f",
        "The roll rate of a reversal, and the fastest the attitude controller closes a roll error at during entry (never under 10 deg/s); the plan uses half of it. Tracking slews at TRACKING ROLL RATE.");
    public static readonly SettingSpec OrbitalEntryTrackRollRateDegS = new("OrbitalEntryTrackRollRateDegS", "TRACKING ROLL RATE", "deg/s",
        E, 5, 0.5, 90, "%.1f",
        "The roll rate the tracker slews the bank at while it tracks the drag; reversals use ROLL RATE.");
    /// <summary>
    /// Bounded from 1 to 200 km. It works with HAND-OVER MACH, and both sit in
    /// LandOrbitalHandOvers.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryHandoverAltKm = new("OrbitalEntryHandoverAltKm", "HAND-OVER ALTITUDE", "km",
        P, 38, 1, 200, "%.1f",
        "Where orbital entry guidance ends, with HAND-OVER MACH: FLIP LANDING hands over to bellyflop, RETRO BURN hands over to the 3-DOF glide, and craft without usable engines arm parachutes or hold entry attitude.");
    /// <summary>
    /// The default of Mach 5 lies below BELLYFLOP FROM MACH's 10. With the defaults, bellyflop
    /// solves in the background from Mach 10 down to Mach 5.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryHandoverMach = new("OrbitalEntryHandoverMach", "HAND-OVER MACH", "",
        P, 5, 0.2, 20, "%.2f",
        "Airspeed over the sea-level speed of sound at the hand-over, as the aero tables measure Mach: where orbital entry guidance's plan ends. BELLYFLOP takes over at its first plan that reaches the site, from BELLYFLOP FROM MACH on, and the entry holds its attitude here until one comes.");
    /// <summary>
    /// With the default of Mach 10, plans made between Mach 10 and Mach 8 use the Mach 8 table
    /// values, by the hint's rule.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyflopArmMach = new("OrbitalEntryBellyflopArmMach", "BELLYFLOP FROM MACH", "",
        P, 10, 0.5, 20, "%.1f",
        "Bellyflop starts solving in the background from this Mach and takes over at its first plan that reaches the site. Its belly-first tables reach Mach 8; above it, it plans with their Mach 8 values.");
    /// <summary>
    /// In metres from 0 to 5000, whereas RETRO AIM SHORT is in km from 0 to 300. The two aims
    /// differ by a factor of 1000 in unit.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyflopAimUprangeM = new("OrbitalEntryBellyflopAimUprangeM", "BELLYFLOP AIM SHORT", "m",
        P, 50, 0, 5000, "%.0f",
        "How far short of the site, along the bearing to it, bellyflop aims its fall: the ground the flip and landing burn cover after it, so they end on the site rather than past it. A fixed distance for now; the entry's aim takes it into account. Not read for a catch whose catch point declares an overfly: bellyflop aims that far PAST the catch point on its open side instead.");
    public static readonly SettingSpec OrbitalEntryRetroAimShortKm = new("OrbitalEntryRetroAimShortKm", "RETRO AIM SHORT", "km",
        P, 30, 0, 300, "%.0f",
        "How far short of the site the entry aims its hand-over when RETRO BURN follows it: the ground the retro burn's glide covers from the hand-over, engine first, to its landing burn. A fixed distance, an estimate not yet flown; the retro burn's own plan takes the rest.");
    /// <summary>
    /// The range is 5 to 300 s, shown with no decimals. The default is 45 s.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyflopTouchdownS = new("OrbitalEntryBellyflopTouchdownS", "TOUCHDOWN FROM", "s",
        P, 45, 5, 300, "%.0f",
        "How long before bellyflop's plan reaches the ground touchdown guidance starts solving on standby for the flip and the landing burn. It takes the craft a second before touchdown's plan turns 5 deg away from the attitude bellyflop flies, or 5 s before touchdown's ignition at the latest.");
    public static readonly SettingSpec OrbitalEntryBellyflopAngleMaxDeg = new("OrbitalEntryBellyflopAngleMaxDeg", "BELLYFLOP PITCH DOWN", "deg",
        E, 20, 2, 45, "%.0f",
        "Bellyflop's largest pitch nose down past belly-first: the airflow's angle on the belly towards the tail.");
    /// <summary>
    /// Worked example of the hint's conversion: 40 deg of angle of attack is 50 here, and the
    /// default ENTRY AoA of 55 deg would be 35 here.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyflopPitchUpDeg = new("OrbitalEntryBellyflopPitchUpDeg", "BELLYFLOP PITCH UP", "deg",
        E, 55, 2, 80, "%.0f",
        "Bellyflop's largest pitch nose up from belly-first, the airflow's angle on the belly towards the nose: 90 deg less the angle of attack from nose-first. Above the entry's own (40 deg of angle of attack is 50 here), bellyflop can take over from the entry and glide on as it does, easing to belly-first as the range allows.");
    /// <summary>
    /// The default of 45 deg equals the range's maximum, which matches the 45 deg that the
    /// belly-first tables reach.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyflopBankMaxDeg = new("OrbitalEntryBellyflopBankMaxDeg", "BELLYFLOP BANK", "deg",
        E, 45, 2, 45, "%.0f",
        "Bellyflop's largest bank from belly-first, its sideways reach. Yaw is held to the bearing to the site at the take-over, and turned only once bank is at this limit. The belly-first tables reach 45 deg.");
    /// <summary>
    /// The default of 1 s is half of orbital entry's RE-SOLVE EVERY default of 2 s.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyflopResolveS = new("OrbitalEntryBellyflopResolveS", "BELLYFLOP RE-SOLVE", "s",
        T, 1, 0.25, 10, "%.2f",
        "Seconds between bellyflop's re-solves, each warm from the plan before.");
    /// <summary>
    /// The lower bound is 0.01 m/s^2. While ENGAGE IN AIR is on, which is its default, the tracker
    /// does not wait for this value.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryStartDragMs2 = new("OrbitalEntryStartDragMs2", "START DRAG", "m/s^2",
        E, 0.02, 0.01, 20, "%.2f",
        "Drag at which the tracker takes hold, latched once reached. Above the air the craft holds its entry attitude lift-up.");
    /// <summary>
    /// The default of 55 deg lies inside the TRIM AoA range of 40 to 70 deg. It is the fixed angle
    /// while TRIM AoA is off, which is the default.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryAoaDeg = new("OrbitalEntryAoaDeg", "ENTRY AoA", "deg",
        E, 55, 0, 180, "%.0f",
        "Angle of attack from nose-first: flown fixed throughout while TRIM AoA is off (default); with TRIM AoA on, the preferred angle when a Mach row has several trim zeros.");
    public static readonly SettingSpec OrbitalEntryAoaMinDeg = new("OrbitalEntryAoaMinDeg", "TRIM AoA MIN", "deg",
        E, 40, 0, 180, "%.0f",
        "Lowest pitch-trim angle of attack the schedule accepts.");
    public static readonly SettingSpec OrbitalEntryAoaMaxDeg = new("OrbitalEntryAoaMaxDeg", "TRIM AoA MAX", "deg",
        E, 70, 0, 180, "%.0f",
        "Highest angle of attack the schedule flies: towards 90 deg a belly-flop has almost no lift left, and so no crossrange.");
    /// <summary>
    /// An integer code from 0 to 5 stored as a number spec. The format %.0f shows it without
    /// decimals.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryBellyAxis = new("OrbitalEntryBellyAxis", "BELLY AXIS", "",
        E, 0, 0, 5, "%.0f",
        "Which body axis faces the air belly first: 0 the craft's own belly (+Z), 1 -Z, 2 +Z, 3 -Y, 4 +Y, 5 the best of the four by the sweep.");
    public static readonly SettingSpec OrbitalEntryResolveS = new("OrbitalEntryResolveS", "RE-SOLVE EVERY", "s",
        T, 2, 0.25, 60, "%.2f",
        "Seconds between orbital entry re-solves, each warm from the plan before.");
    public static readonly BoolSpec OrbitalEntryTrimAoa = new("OrbitalEntryTrimAoa", "TRIM AoA", E, false,
        "Fly the pitch-trim angle of attack at each Mach, from the belly-first sweep. Off flies ENTRY AoA throughout.");
    public static readonly BoolSpec OrbitalEntryOwnAttitude = new("OrbitalEntryOwnAttitude", "OWN ATTITUDE", E, true,
        "Fly the entry attitude with AFC's own attitude controller (surfaces and RCS). Off steers through the stock flight computer.");
    public static readonly BoolSpec OrbitalEntryUseRcs = new("OrbitalEntryUseRcs", "ENTRY RCS", E, true,
        "Let OWN ATTITUDE fire the RCS during orbital entry. Off steers on the flaps alone, which give nothing in air too thin for them (under 50 Pa).");
    /// <summary>
    /// Worked example: at the 4 deg default, on axes the flaps fly, the RCS watches a band three
    /// times wider, 12 deg. GLIDE RCS DEAD BAND is a separate key with a default of 1 deg.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryRcsDeadbandDeg = new("OrbitalEntryRcsDeadbandDeg", "RCS DEAD BAND", "deg",
        E, 4, 0, 20, "%.1f",
        "The width of the band the RCS holds an axis in, for orbital entry (the bellyflop flies its flaps, the RCS taking what they leave): it coasts across it, firing one small pulse at each edge, as the stock flight computer's attitude dead band (Balanced 1 deg). On axes the flaps fly, the RCS watches a band three times wider and fires only when the flaps are losing. 4 deg by default, to leave the flaps the work: at 1 deg a Starship entry burned 5 t of RCS propellant, 2.3 t of it above Mach 20 where the flaps can do nothing. Wider saves propellant and lets the attitude wander more.");
    /// <summary>
    /// A natural frequency of 0.03 rad/s corresponds to a period of about 209 s (2π/0.03). Doubling
    /// it halves that period.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryTrackOmega = new("OrbitalEntryTrackOmega", "DRAG TRACKING", "rad/s",
        T, 0.03, 0.01, 2, "%.3f",
        "Natural frequency of the drag and sink-rate loop that holds the plan's drag: higher pulls the drag onto the plan's faster, at the cost of more bank activity.");
    public static readonly SettingSpec OrbitalEntryMeasureSmoothS = new("OrbitalEntryMeasureSmoothS", "DRAG FILTER", "s",
        T, 4, 0, 30, "%.1f",
        "The time the tracker smooths the measured drag and sink rate over before it feeds back on them: longer passes less of the drag's flutter to the bank, but too long with a stiff DRAG TRACKING makes the loop swing.");
    /// <summary>
    /// Worked example: at 2 m/s^2 of drag, below the 10 m/s^2 default floor, the loop runs at a
    /// fifth of the speed the gains would give at the floor.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryGainDragFloor = new("OrbitalEntryGainDragFloor", "GAIN DRAG FLOOR", "m/s^2",
        T, 10, 0.1, 50, "%.1f",
        "The least drag the tracking gains are worked out at. Below it, in thin air where the bank buys little, the loop slows in proportion to the drag instead of banging the bank about; the re-plans take up the rest.");
    /// <summary>
    /// Worked example: the default 5 deg band narrows to 2.5 deg by 1 km/s.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryReversalBandDeg = new("OrbitalEntryReversalBandDeg", "REVERSAL BAND", "deg",
        E, 5, 0.5, 45, "%.1f",
        "The heading error to the site, the angle between the ground track and the way to the site, at which the bank reverses. It narrows below 2 km/s, to half at 1 km/s, so the craft lines up on the site at the end. Wider means fewer reversals.");
    public static readonly SettingSpec OrbitalEntryCorridorWeight = new("OrbitalEntryCorridorWeight", "CORRIDOR MARGIN", "",
        T, 1, 0, 100, "%.2f",
        "How hard the plan keeps its range to go near the middle of the corridor, against the heat load that pushes it to the high-energy edge. 0 plans for heat alone, with no margin left at the end.");
    /// <summary>
    /// Defaults to 0, so the low-pass is off and each new reference reaches the bank at once.
    /// </summary>
    public static readonly SettingSpec OrbitalEntrySmoothS = new("OrbitalEntrySmoothS", "COMMAND SMOOTHING", "s",
        T, 0, 0, 60, "%.1f",
        "Time constant of the low-pass on the vertical lift over drag the tracker asks for: a new plan, or a reference that changes faster than the craft can follow, is eased in rather than flipping the bank between its limits. 0 switches it off.");
    public static readonly BoolSpec OrbitalEntryEngageInAir = new("OrbitalEntryEngageInAir", "ENGAGE IN AIR", E, true,
        "The tracker takes hold as soon as the craft is below the top of the atmosphere, whatever the drag; off, it waits for START DRAG.");
    /// <summary>
    /// A fraction from 0 to 1 of the corridor. The default of 0.5 aims at its middle.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryAimFraction = new("OrbitalEntryAimFraction", "AIM IN CORRIDOR", "",
        E, 0.5, 0, 1, "%.2f",
        "Where the deorbit burn aims the site in the corridor at the start of the air: 0 the short end (most drag), 1 the long end (the glide), 0.5 the middle, the most margin both ways.");
    public static readonly SettingSpec OrbitalEntryAimMaxCrossKm = new("OrbitalEntryAimMaxCrossKm", "AIM MAX CROSSRANGE", "km",
        E, 200, 1, 5000, "%.0f",
        "The farthest the site may sit off a pass's ground track for the aimed burn to take that pass. Within 25 % extra delta-v, a Lambert burn can still trim crossrange to the entry point.");
    /// <summary>
    /// In hours, from 0.1 to 240. The default of 24 h searches one day ahead.
    /// </summary>
    public static readonly SettingSpec OrbitalEntryAimHorizonH = new("OrbitalEntryAimHorizonH", "AIM HORIZON", "h",
        E, 24, 0.1, 240, "%.1f",
        "How far ahead the aimed entry burn is searched for.");
    public static readonly BoolSpec OrbitalEntryAimDeorbit = new("OrbitalEntryAimDeorbit", "AIM AT SITE", P, true,
        "The deorbit burn before an orbital entry is timed so the site sits at AIM IN CORRIDOR of the entry's corridor when the craft reaches the air. Off, it burns at the next chance.");
    /// <summary>
    /// The two route switches have opposite defaults. LAND NOW starts with RETRO BURN, since this
    /// defaults off, while a landing after orbital entry starts with FLIP LANDING, since FLIP AFTER
    /// ENTRY defaults on.
    /// </summary>
    public static readonly BoolSpec LandFlip = new("LandFlip", "FLIP LANDING", P, false,
        "How LAND NOW falls through the air to the landing burn: RETRO BURN (the default) glides engine first and lights the engine for the landing burn; FLIP LANDING falls belly first with bellyflop and flips under power in touchdown guidance's plan. Touchdown guidance flies the end of either.");
    public static readonly BoolSpec EntryFlip = new("EntryFlip", "FLIP AFTER ENTRY", P, true,
        "How the craft falls to its landing burn after an orbital entry: FLIP LANDING (the default) falls belly first with bellyflop and flips under power in touchdown guidance's plan; RETRO BURN turns engine first at the hand-over and glides to the landing burn. Touchdown guidance flies the end of either.");
    /// <summary>
    /// The page arrays start here. Each one must come below every spec it names. Static fields
    /// initialise in textual order, so a spec declared further down would be captured as its
    /// field's default value rather than the spec.
    /// </summary>
    public static readonly SettingSpec[] LandOrbitalEntryPlayer = new SettingSpec[] { OrbitalEntryQMaxKPa, OrbitalEntryGMax, OrbitalEntryHeatMaxKWm2 };
    /// <summary>
    /// The hand-over sequence in flight order: altitude and Mach end the entry, then bellyflop's
    /// arming Mach, aim and touchdown lead time.
    /// </summary>
    public static readonly SettingSpec[] LandOrbitalHandOvers = new SettingSpec[] { OrbitalEntryHandoverAltKm, OrbitalEntryHandoverMach, OrbitalEntryBellyflopArmMach, OrbitalEntryBellyflopAimUprangeM, OrbitalEntryBellyflopTouchdownS };
    /// <summary>
    /// Sixteen Expert numbers for the entry page: attitude, bank, roll, drag start, RCS band and
    /// bellyflop limits.
    /// </summary>
    public static readonly SettingSpec[] LandOrbitalEntryExpert = new SettingSpec[] { OrbitalEntryAoaDeg, OrbitalEntryAoaMinDeg, OrbitalEntryAoaMaxDeg, OrbitalEntryBellyAxis, OrbitalEntryNoseRadiusM, OrbitalEntryBankMinDeg, OrbitalEntryBankMaxDeg, OrbitalEntryOverbankDeg, OrbitalEntryReversalBandDeg, OrbitalEntryRollRateDegS, OrbitalEntryTrackRollRateDegS, OrbitalEntryStartDragMs2, OrbitalEntryRcsDeadbandDeg, OrbitalEntryBellyflopAngleMaxDeg, OrbitalEntryBellyflopPitchUpDeg, OrbitalEntryBellyflopBankMaxDeg };
    public static readonly BoolSpec[] LandOrbitalEntryExpertBools = new BoolSpec[] { OrbitalEntryTrimAoa, OrbitalEntryEngageInAir, OrbitalEntryOwnAttitude, OrbitalEntryUseRcs };
    /// <summary>
    /// Declared among the page arrays but still above LandEntryExpertBools, which lists it.
    /// </summary>
    public static readonly BoolSpec ThreeDofNewAttitude = new("ThreeDofNewAttitude", "NEW ATTITUDE CONTROL", E, true,
        "Fly RETRO BURN's glide with orbital entry's attitude control: each axis flown by the flaps or by the RCS, whichever has the authority, the RCS coasting across GLIDE RCS DEAD BAND as the stock flight computer does, and turns planned on what the craft can do. Off flies the flaps and RCS together as before. The landing burn is not affected.");
    /// <summary>
    /// Defaults to 1 deg, narrower than the 4 deg entry band. It applies only under NEW ATTITUDE
    /// CONTROL, which defaults on.
    /// </summary>
    public static readonly SettingSpec ThreeDofRcsDeadbandDeg = new("ThreeDofRcsDeadbandDeg", "GLIDE RCS DEAD BAND", "deg",
        E, 1, 0, 20, "%.1f",
        "Under NEW ATTITUDE CONTROL, the band the RCS holds an axis in during the glide (stock's Balanced is 1 deg): it coasts across it and fires one small pulse at each edge. Wider saves propellant and lets the attitude wander more.");
    // Touchdown shaping. TOUCHDOWN RATE is the sink rate of the final meters.
    public static readonly SettingSpec TermTouchdownRate = new("TermTouchdownRate", "TOUCHDOWN RATE", "m/s",
        E, 0.5, 0, 100, "%.1f",
        "Constant sink rate of the final meters.");
    /// <summary>
    /// The default of 0.25 m is shown with two decimals, since the zone is a fraction of a metre.
    /// </summary>
    public static readonly SettingSpec TermConstAltM = new("TermConstAltM", "CONSTANT-RATE ZONE", "m",
        E, 0.25, 0, 10000, "%.2f",
        "Height of the zone flown at the touchdown rate.");
    /// <summary>
    /// The unit 1/(m s) multiplies a height to give a rate. Only the shape above the constant-rate
    /// zone depends on it.
    /// </summary>
    public static readonly SettingSpec TermQuadK = new("TermQuadK", "SINK CURVE", "1/(m s)",
        T, 0.2, 0, 100, "%.3f",
        "Shape of the sink rate profile above the constant-rate zone.");
    /// <summary>
    /// This caps the profile at 15 m/s, thirty times the 0.5 m/s TOUCHDOWN RATE.
    /// </summary>
    public static readonly SettingSpec TermMaxDescRate = new("TermMaxDescRate", "MAX DESCENT RATE", "m/s",
        E, 15, 0, 10000, "%.1f",
        "Cap of the sink rate profile.");
    /// <summary>
    /// The hover's tilt is bounded at 90 deg, with a default of 20 deg, the smallest of the three
    /// MAX TILT specs.
    /// </summary>
    public static readonly SettingSpec TermMaxTiltDeg = new("TermMaxTiltDeg", "MAX TILT", "deg",
        E, 20, 0, 90, "%.1f",
        "Largest tilt of the thrust from vertical during the hover.");
    public static readonly SettingSpec TermNudgeStep = new("TermNudgeStep", "NUDGE STEP", "m/s",
        E, 0.5, 0, 100, "%.1f",
        "Change of the aim per nudge.");
    /// <summary>
    /// The six hover gains have empty units. Only the two proportional gains are non-zero by
    /// default, 1.5 vertical and 0.1 lateral, so integral and derivative terms stay inactive until
    /// raised.
    /// </summary>
    public static readonly SettingSpec TermKpV = new("TermKpV", "VERTICAL KP", "",
        T, 1.5, 0, 1000, "%.3f", "Vertical proportional gain.");
    public static readonly SettingSpec TermKiV = new("TermKiV", "VERTICAL KI", "",
        T, 0, 0, 1000, "%.3f", "Vertical integral gain.");
    public static readonly SettingSpec TermKdV = new("TermKdV", "VERTICAL KD", "",
        T, 0, 0, 1000, "%.3f", "Vertical derivative gain.");
    public static readonly SettingSpec TermKpL = new("TermKpL", "LATERAL KP", "",
        T, 0.1, 0, 1000, "%.3f", "Lateral proportional gain.");
    public static readonly SettingSpec TermKiL = new("TermKiL", "LATERAL KI", "",
        T, 0, 0, 1000, "%.3f", "Lateral integral gain.");
    public static readonly SettingSpec TermKdL = new("TermKdL", "LATERAL KD", "",
        T, 0, 0, 1000, "%.3f", "Lateral derivative gain.");
    /// <summary>
    /// A spec shows on a page only by being listed in one of these arrays. PERIAPSIS, APOAPSIS,
    /// INCLINATION and LAN appear in none here, only in AllDoubles.
    /// </summary>
    public static readonly SettingSpec[] LaunchPlayer = new SettingSpec[] { ConvexQMaxKpa, MoonTransferPeKm, FairingAltitudeKm, FairingQKpa };
    public static readonly BoolSpec[] LaunchPlayerBools = new BoolSpec[] { FlyConvexAscent, LaunchDescending };
    /// <summary>
    /// The gravity turn's two values and ROLL ANGLE sit here with the insertion settings, so they
    /// stay off the Player page.
    /// </summary>
    public static readonly SettingSpec[] LaunchExpert = new SettingSpec[] { ChaseOffsetKm, ArgPeDeg, ConvexThrottleMinPct, TurnStartAltKm, TurnRateDegS, ForceRollDeg };
    /// <summary>
    /// Nine Expert switches for the launch page, in the order they show.
    /// </summary>
    public static readonly BoolSpec[] LaunchExpertBools = new BoolSpec[] { MatchTargetArgPe, ArgPeFixed, OptimiseInsertion, InsertBeforeApoapsis, ConvexOptimiseTiming, ShowConvexPlan, ForceRoll, AscentOwnAttitude, AscentAeroControl };
    /// <summary>
    /// Listed in flight order: coast, settle, then the two miss thresholds, the correction reserve,
    /// the pitch floor and the two glide angles.
    /// </summary>
    public static readonly SettingSpec[] LandBoostbackExpert = new SettingSpec[] {
        BoostbackClearanceM, BoostbackSeparationS, BoostbackGlideMissKm, BoostbackLargeMissKm,
        BoosterCorrectionDvMs, BoostbackPitchDeg, GlideMaxAoaDeg, GlideNominalAoaDeg };
    /// <summary>
    /// Declared here, below the earlier page arrays, yet above LandHandOvers, which names it. The
    /// default of 0.5 kPa precedes AT DYNAMIC PRESSURE's 1 kPa.
    /// </summary>
    public static readonly SettingSpec ThreeDofStandbyQkPa = new("ThreeDofStandbyQkPa", "PLANS FROM", "kPa",
        P, 0.5, 0, 100, "%.2f",
        "Dynamic pressure at which RETRO BURN starts planning on standby, the craft holding the planned glide, so it has a plan ready when it takes over at AT DYNAMIC PRESSURE.");
    /// <summary>
    /// Ordered as the glide meets them: standby planning, the pressure and time take-over triggers,
    /// then the burn time left for touchdown.
    /// </summary>
    public static readonly SettingSpec[] LandHandOvers = new SettingSpec[] { ThreeDofStandbyQkPa, ThreeDofEngageQkPa, ThreeDofEngageTgoS, ThreeDofSixDofTimeS };
    public static readonly SettingSpec[] LandGfoldPlayer = new SettingSpec[] { GfoldHoverHandoffAltM };
    public static readonly SettingSpec[] LandLegs = new SettingSpec[] { LegsDeployBufferS };
    public static readonly BoolSpec[] LandLegsBools = new BoolSpec[] { LegsAutoDeploy };
    /// <summary>
    /// Mixes deorbit braking and gate values with the three AIM values of orbital entry, on one
    /// Expert page.
    /// </summary>
    public static readonly SettingSpec[] LandFromOrbitExpert = new SettingSpec[] {
        BrakingAltitudeKm, DeorbitArrivalDescentDeg, DescentRate, LandingVerticalGateM,
        OrbitalEntryAimFraction, OrbitalEntryAimMaxCrossKm, OrbitalEntryAimHorizonH };
    public static readonly BoolSpec[] LandFromOrbitExpertBools = new BoolSpec[] { DeorbitArrivalAngleEnabled, LandingGimbalSteers };
    /// <summary>
    /// LandEntryExpert and LandTouchdownExpert both list MAX BURN ACCEL, the same spec, so the
    /// value is shared across pages.
    /// </summary>
    public static readonly SettingSpec[] LandEntryExpert = new SettingSpec[] { LandingAccelLimitG, ThreeDofRcsDeadbandDeg };
    public static readonly BoolSpec[] LandEntryExpertBools = new BoolSpec[] { ThreeDofNewAttitude };
    public static readonly SettingSpec[] LandTouchdownExpert = new SettingSpec[] { LandingAccelLimitG };
    /// <summary>
    /// Declared with an array initializer and no new expression, so its length is 0 and a page
    /// drawn from it has no number rows.
    /// </summary>
    public static readonly SettingSpec[] LandGfoldExpert = { };
    /// <summary>
    /// The Expert hover page holds the sink profile, tilt and nudge. The shape and gains are in
    /// TuningHover.
    /// </summary>
    public static readonly SettingSpec[] HoverExpert = new SettingSpec[] {
        TermTouchdownRate, TermConstAltM, TermMaxDescRate, TermMaxTiltDeg, TermNudgeStep };
    // Every tuning spec, grouped by the screen its TUNING picture belongs to.
    public static readonly SettingSpec[] TuningAscent = new SettingSpec[] {
        ConvexQAlphaMax, ConvexHandoverAltKm };
    /// <summary>
    /// Boostback tuning: slew rate and the three glide gains.
    /// </summary>
    public static readonly SettingSpec[] TuningBoostback = new SettingSpec[] {
        BoostbackSlewDegS, GlideKp, GlideKi, GlideKd};
    /// <summary>
    /// The approach tuning page holds four values.
    /// </summary>
    public static readonly SettingSpec[] TuningApproach = new SettingSpec[] {
        DownrangeFactor, AimAltKm, GateUprangeKm, GfoldHandoffTgo};
    /// <summary>
    /// Includes LandingPlanFloorMargin, which TuningSixDof lists again, so Distinct keeps this copy
    /// in TuningLanding and AllTuning.
    /// </summary>
    public static readonly SettingSpec[] TuningThreeDof = new SettingSpec[] {
        ThreeDofSmoothTau, ThreeDofTurnAccelDegS2, ThreeDofGlideCeiling,
        ThreeDofBurnCeiling, LandingPlanFloorMargin, ThreeDofTrackKp, ThreeDofTrackKd,
        ThreeDofTrackTiltDeg};
    /// <summary>
    /// Twelve entries. The three arrays below split exactly these twelve, 5 limits, 4 tracking and
    /// 3 solver, so a new G-FOLD tuning spec belongs in this array and in one of them.
    /// </summary>
    public static readonly SettingSpec[] TuningGfold = new SettingSpec[] {
        GfoldGlideSlopeDeg, GfoldPointingDeg, GfoldVMaxMs, GfoldThrottleMin,
        GfoldThrottleMax, GfoldSlewReg, GfoldIntervalS, GfoldNodes, GfoldKp,
        GfoldKd, GfoldSmoothTau, GfoldSolveTimeLimitS};
    public static readonly SettingSpec[] TuningGfoldLimits = new SettingSpec[] {
        GfoldGlideSlopeDeg, GfoldPointingDeg, GfoldVMaxMs, GfoldThrottleMin, GfoldThrottleMax};
    public static readonly SettingSpec[] TuningGfoldTracking = new SettingSpec[] {
        GfoldKp, GfoldKd, GfoldSmoothTau, GfoldIntervalS};
    public static readonly SettingSpec[] TuningGfoldSolver = new SettingSpec[] {
        GfoldNodes, GfoldSlewReg, GfoldSolveTimeLimitS};
    /// <summary>
    /// Twenty-six entries. The four touchdown pages divide them exactly: 11 limits, 3 tracking, 4
    /// cut and 8 solver. A new spec belongs in this array and on one page.
    /// </summary>
    public static readonly SettingSpec[] TuningSixDof = new SettingSpec[] {
        SixDofNodes, SixDofTiltDeg, SixDofThrottleFloor, SixDofSigmaSeed,
        SixDofSigmaSamples, SixDofGlideSlopeDeg, SixDofFunnelNearDeg,
        SixDofFunnel300Deg, SixDofFunnel1000Deg, SixDofSideSpeedPerM,
        SixDofLastSecondsSmooth,
        SixDofVzMaxMs, SixDofNodeDtTarget, SixDofColdIntervalS,
        SixDofReplanSec, SixDofRateDampShare, SixDofControlSmooth,
        SixDofProximal, SixDofTrackKp, SixDofTrackKd, LandingPlanFloorMargin,
        SixDofSurfaceShare, CutSupervisorSinkMs, CutSupervisorShortfallM,
        CutSupervisorMaxHeightM, CutSupervisorWatchHeightM};
    /// <summary>
    /// Eleven switches. The page arrays divide them exactly: 2 limits, 2 tracking, 1 cut and 6
    /// solver.
    /// </summary>
    public static readonly BoolSpec[] TuningSixDofBools = new BoolSpec[] {
        SixDofFloorAuto, SixDofGfoldSeed, SixDofFixedTime, SixDofVzEnabled,
        SixDofNodeGates, SixDofThreaded, SixDofSpreadCold, SixDofBiasEnabled,
        SixDofTrack, ScvxClarabel, CutSupervisorOn};
    // The touchdown tile's LIMITS page: envelope, floor, approach shaping.
    public static readonly SettingSpec[] TuningSixDofLimits = new SettingSpec[] {
        SixDofTiltDeg, SixDofThrottleFloor, SixDofGlideSlopeDeg,
        SixDofFunnelNearDeg, SixDofFunnel300Deg, SixDofFunnel1000Deg,
        SixDofSideSpeedPerM, SixDofLastSecondsSmooth,
        SixDofVzMaxMs, LandingPlanFloorMargin, SixDofSurfaceShare};
    /// <summary>
    /// Switches on the LIMITS page.
    /// </summary>
    public static readonly BoolSpec[] TuningSixDofLimitBools = new BoolSpec[] {
        SixDofFloorAuto, SixDofVzEnabled};
    // The touchdown tile's TRACKING page: between-plan feedback.
    public static readonly SettingSpec[] TuningSixDofTracking = new SettingSpec[] {
        SixDofTrackKp, SixDofTrackKd, SixDofReplanSec};
    /// <summary>
    /// Switches on the TRACKING page.
    /// </summary>
    public static readonly BoolSpec[] TuningSixDofTrackingBools = new BoolSpec[] {
        SixDofTrack, SixDofBiasEnabled};
    /// <summary>
    /// The four cut supervisor values, listed without their on switch, which is in
    /// TuningSixDofCutBools.
    /// </summary>
    public static readonly SettingSpec[] TuningSixDofCut = new SettingSpec[] {
        CutSupervisorSinkMs, CutSupervisorShortfallM, CutSupervisorMaxHeightM,
        CutSupervisorWatchHeightM};
    public static readonly BoolSpec[] TuningSixDofCutBools = new BoolSpec[] { CutSupervisorOn };
    // The touchdown tile's SOLVER page: the optimiser, threaded or not.
    public static readonly SettingSpec[] TuningSixDofSolver = new SettingSpec[] {
        SixDofNodes, SixDofNodeDtTarget, SixDofSigmaSeed, SixDofSigmaSamples,
        SixDofColdIntervalS, SixDofRateDampShare, SixDofControlSmooth,
        SixDofProximal};
    /// <summary>
    /// Six solver switches, completing the eleven in TuningSixDofBools.
    /// </summary>
    public static readonly BoolSpec[] TuningSixDofSolverBools = new BoolSpec[] {
        SixDofNodeGates, SixDofGfoldSeed, SixDofFixedTime, SixDofThreaded,
        SixDofSpreadCold, ScvxClarabel};
    /// <summary>
    /// Hover tuning: the sink curve and the six gains.
    /// </summary>
    public static readonly SettingSpec[] TuningHover = new SettingSpec[] {
        TermQuadK, TermKpV, TermKiV, TermKdV, TermKpL, TermKiL, TermKdL};
    /// <summary>
    /// Seven entry tuning values, including bellyflop's re-solve interval.
    /// </summary>
    public static readonly SettingSpec[] TuningOrbitalEntry = new SettingSpec[] {
        OrbitalEntryTrackOmega, OrbitalEntryMeasureSmoothS, OrbitalEntryGainDragFloor,
        OrbitalEntrySmoothS, OrbitalEntryCorridorWeight, OrbitalEntryResolveS,
        OrbitalEntryBellyflopResolveS};
    /// <summary>
    /// Joins approach, entry, 3-DOF, G-FOLD, touchdown and hover in that order, 4+7+8+12+26+7 = 64
    /// specs. Distinct drops the second LandingPlanFloorMargin, leaving 63. Every array joined here
    /// must already be initialised above this line.
    /// </summary>
    public static readonly SettingSpec[] TuningLanding = Distinct(Concat(
        Concat(Concat(TuningApproach, TuningOrbitalEntry), TuningThreeDof),
        Concat(Concat(TuningGfold, TuningSixDof), TuningHover)));
    /// <summary>
    /// Adds ascent (2) and boostback (4) in front of the landing lists, 70 specs before Distinct
    /// and 69 after, the one repeat being LandingPlanFloorMargin again.
    /// </summary>
    public static readonly SettingSpec[] AllTuning = Distinct(Concat(
        Concat(Concat(TuningAscent, TuningBoostback),
            Concat(Concat(TuningApproach, TuningOrbitalEntry), TuningThreeDof)),
        Concat(Concat(TuningGfold, TuningSixDof), TuningHover)));
    /// <summary>
    /// Assigns the same array instance, not a copy, so a write to an element of either field shows
    /// in both.
    /// </summary>
    public static readonly BoolSpec[] AllTuningBools = TuningSixDofBools;
    /// <summary>
    /// A flat list of number specs, written by hand rather than built with Concat. A new number
    /// spec appears here only if it is added by hand.
    /// </summary>
    public static readonly SettingSpec[] AllDoubles = new SettingSpec[] {
        PeKm, ApKm, IncDeg, LanDeg, ArgPeDeg, ChaseOffsetKm, MoonTransferPeKm, GLimitG,
        TurnStartAltKm, TurnRateDegS, ForceRollDeg, ConvexQMaxKpa, ConvexThrottleMinPct,
        ConvexQAlphaMax, ConvexHandoverAltKm, FairingAltitudeKm, FairingQKpa,
        BoostbackSeparationS, BoostbackPitchDeg, GlideMaxAoaDeg, GlideNominalAoaDeg,
        BoostbackClearanceM, BoostbackGlideMissKm, BoostbackLargeMissKm, BoosterCorrectionDvMs,
        BoostbackSlewDegS, GlideKp, GlideKi, GlideKd, SiteLatDeg, SiteLonDeg,
        BrakingAltitudeKm, DeorbitArrivalDescentDeg, DescentRate, LandingVerticalGateM,
        DownrangeFactor, AimAltKm, GateUprangeKm, GfoldHandoffTgo, VehicleHeightM,
        GfoldHoverHandoffAltM, LegsDeployBufferS, LandingAccelLimitG, LandingPlanFloorMargin,
        GfoldGlideSlopeDeg, GfoldPointingDeg, GfoldVMaxMs, GfoldThrottleMin, GfoldThrottleMax,
        GfoldSlewReg, GfoldIntervalS, GfoldNodes, GfoldKp, GfoldKd, GfoldSmoothTau,
        GfoldSolveTimeLimitS, SixDofNodes, SixDofTiltDeg, SixDofThrottleFloor, SixDofSigmaSeed,
        SixDofSigmaSamples, SixDofGlideSlopeDeg, SixDofFunnelNearDeg, SixDofFunnel300Deg,
        SixDofFunnel1000Deg, SixDofSideSpeedPerM, SixDofLastSecondsSmooth, SixDofVzMaxMs,
        SixDofNodeDtTarget, SixDofColdIntervalS, SixDofReplanSec, SixDofRateDampShare,
        SixDofControlSmooth, SixDofProximal, SixDofTrackKp, SixDofTrackKd, SixDofSurfaceShare,
        CutSupervisorSinkMs, CutSupervisorShortfallM, CutSupervisorMaxHeightM,
        CutSupervisorWatchHeightM, ThreeDofStandbyQkPa, ThreeDofEngageQkPa, ThreeDofEngageTgoS,
        ThreeDofSixDofTimeS, ThreeDofSmoothTau, ThreeDofTurnAccelDegS2, ThreeDofGlideCeiling,
        ThreeDofBurnCeiling, ThreeDofTrackKp, ThreeDofTrackKd, ThreeDofTrackTiltDeg,
        ThreeDofRcsDeadbandDeg, TermTouchdownRate, TermConstAltM, TermQuadK, TermMaxDescRate,
        TermMaxTiltDeg, TermNudgeStep, TermKpV, TermKiV, TermKdV, TermKpL, TermKiL, TermKdL,
        OrbitalEntryQMaxKPa, OrbitalEntryGMax, OrbitalEntryHeatMaxKWm2, OrbitalEntryNoseRadiusM,
        OrbitalEntryHandoverAltKm, OrbitalEntryHandoverMach, OrbitalEntryBellyflopArmMach,
        OrbitalEntryBellyflopAimUprangeM, OrbitalEntryRetroAimShortKm, OrbitalEntryBellyflopTouchdownS,
        OrbitalEntryBellyflopAngleMaxDeg, OrbitalEntryBellyflopPitchUpDeg, OrbitalEntryBellyflopBankMaxDeg,
        OrbitalEntryBellyflopResolveS, OrbitalEntryAoaDeg, OrbitalEntryAoaMinDeg, OrbitalEntryAoaMaxDeg,
        OrbitalEntryBellyAxis, OrbitalEntryBankMinDeg, OrbitalEntryBankMaxDeg, OrbitalEntryOverbankDeg,
        OrbitalEntryReversalBandDeg, OrbitalEntryRollRateDegS, OrbitalEntryTrackRollRateDegS,
        OrbitalEntryStartDragMs2, OrbitalEntryResolveS, OrbitalEntryRcsDeadbandDeg,
        OrbitalEntryTrackOmega, OrbitalEntryGainDragFloor, OrbitalEntryMeasureSmoothS,
        OrbitalEntryCorridorWeight, OrbitalEntrySmoothS, OrbitalEntryAimFraction,
        OrbitalEntryAimMaxCrossKm, OrbitalEntryAimHorizonH};
    /// <summary>
    /// A flat list of switch specs, also written by hand.
    /// </summary>
    public static readonly BoolSpec[] AllBools = new BoolSpec[] {
        GLimitEnabled, AutoLaunch, MatchTargetArgPe, ArgPeFixed, OptimiseInsertion,
        InsertBeforeApoapsis, FlyConvexAscent, ConvexOptimiseTiming, ShowConvexPlan, ForceRoll,
        AscentOwnAttitude, AscentAeroControl, LaunchDescending, Engage, AutoStage,
        DeorbitArrivalAngleEnabled, LandingGimbalSteers, VehicleHeightAuto, LegsAutoDeploy,
        ParkIdleEngines, SixDofFloorAuto, SixDofGfoldSeed, SixDofFixedTime, SixDofVzEnabled,
        SixDofNodeGates, SixDofThreaded, SixDofSpreadCold, SixDofBiasEnabled, SixDofTrack,
        ScvxClarabel, CutSupervisorOn, ThreeDofNewAttitude, OrbitalEntryTrimAoa,
        OrbitalEntryEngageInAir, OrbitalEntryAimDeorbit, OrbitalEntryOwnAttitude,
        OrbitalEntryUseRcs, LandFlip, EntryFlip};
}
