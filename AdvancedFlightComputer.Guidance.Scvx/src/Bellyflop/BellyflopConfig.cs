/*
 * The bellyflop planner's settings, each a settable property with its default, so that 002's
 * AFC_XBF_ overrides can set any of them by name. Angles are in degrees, rates in degrees per
 * second, heights and distances in metres and times in seconds. Weights price the subproblem in
 * degrees and kilometres; a cone whose angle is not positive is switched off.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

/// <summary>Settings of <see cref="BellyflopPlanner"/>.</summary>
public sealed class BellyflopConfig
{
    // Solver.
    /// <summary>Nodes over the fall (never under 6).</summary>
    public int Nodes { get; set; } = 21;
    /// <summary>RK4 steps per node interval.</summary>
    public int SubSteps { get; set; } = 4;
    /// <summary>Iteration budget from a cold seed.</summary>
    public int ColdIterations { get; set; } = 25;
    /// <summary>Iteration budget warm from the previous plan.</summary>
    public int WarmIterations { get; set; } = 8;
    /// <summary>Largest scaled dynamics defect a plan may publish with.</summary>
    public double GateDefect { get; set; } = 0.25;
    /// <summary>Largest miss of the site a plan may publish with, metres.</summary>
    public double GateMissM { get; set; } = 100.0;
    /// <summary>Shortest flight time planned, seconds.</summary>
    public double SigmaMin { get; set; } = 5.0;
    /// <summary>Longest flight time planned, seconds.</summary>
    public double SigmaMax { get; set; } = 400.0;
    /// <summary>Height above the site the fall ends at, metres.</summary>
    public double TargetAltitude { get; set; } = 1000.0;

    // Angle limits and rates.
    /// <summary>Largest pitch down past belly-first.</summary>
    public double AngleMaxDeg { get; set; } = 20.0;
    /// <summary>Largest pitch up from belly-first (never under <see cref="AngleMaxDeg"/>).</summary>
    public double PitchUpMaxDeg { get; set; } = 55.0;
    /// <summary>Largest bank from belly-first.</summary>
    public double BankMaxDeg { get; set; } = 45.0;
    /// <summary>Largest yaw about the airstream.</summary>
    public double YawMaxDeg { get; set; } = 30.0;
    /// <summary>The yaw the plan is pulled to; 0 or non-finite leaves the yaw to the body.</summary>
    public double YawRefDeg { get; set; }
    /// <summary>Pitch and bank rate.</summary>
    public double AngleRateDegS { get; set; } = 5.0;
    /// <summary>Yaw rate.</summary>
    public double YawRateDegS { get; set; } = 2.0;

    // Weights.
    /// <summary>Quadratic price on pitch.</summary>
    public double EffortWeight { get; set; } = 1.0;
    /// <summary>Quadratic price on bank; non-finite uses <see cref="EffortWeight"/>.</summary>
    public double BankWeight { get; set; } = double.NaN;
    /// <summary>L1 price on the yaw off its reference.</summary>
    public double YawWeight { get; set; } = 1.0;
    /// <summary>Quadratic price on the yaw off its reference.</summary>
    public double YawQuadWeight { get; set; }
    /// <summary>Endgame price on bank and yaw; 0 switches it off.</summary>
    public double EndLevelWeight { get; set; }
    /// <summary>Endgame price on pitch; 0 switches it off.</summary>
    public double EndLevelPitchWeight { get; set; }
    /// <summary>Price on the change of every angle between nodes.</summary>
    public double RateWeight { get; set; } = 0.1;
    /// <summary>Pull of the subproblem towards its reference.</summary>
    public double ProximalWeight { get; set; } = 0.001;
    /// <summary>Price on the scaled dynamics defects and the end-height slack.</summary>
    public double PenaltyWeight { get; set; } = 1000.0;
    /// <summary>Price on the miss, per kilometre.</summary>
    public double MissWeight { get; set; } = 1000.0;
    /// <summary>Price on the mean offset across the bearing's line, per kilometre.</summary>
    public double CrossWeight { get; set; } = 10.0;
    /// <summary>Ceiling on the approach cone's price, per kilometre of excess.</summary>
    public double ConeWeight { get; set; } = 50.0;
    /// <summary>Price on the lateral cone's excess, per kilometre.</summary>
    public double LateralConeWeight { get; set; } = 100.0;
    /// <summary>Share of <see cref="PenaltyWeight"/> the approach cone's charged nodes share.</summary>
    public double ConeShareOfPenalty { get; set; } = 0.1;
    /// <summary>Pitch at which the yaw price has faded to <see cref="YawGlideScale"/>.</summary>
    public double YawGlideFromDeg { get; set; } = 20.0;
    /// <summary>Share of the yaw price left while gliding pitched up.</summary>
    public double YawGlideScale { get; set; } = 0.4;

    // Cones and timing.
    /// <summary>Half-angle of the approach cone over the site; not positive switches it off.</summary>
    public double ApproachConeDeg { get; set; } = 45.0;
    /// <summary>Nodes at or below this height are charged for the approach cone, metres.</summary>
    public double ApproachConeTopM { get; set; } = 2000.0;
    /// <summary>The approach cone's radius at the site, metres.</summary>
    public double ApproachConeFloorM { get; set; } = 20.0;
    /// <summary>Half-angle of the lateral cone about the bearing's line; not positive switches it off.</summary>
    public double LateralConeDeg { get; set; }
    /// <summary>The lateral cone's half-width at the site, metres.</summary>
    public double LateralConeFloorM { get; set; } = 50.0;
    /// <summary>Time left at which the endgame prices start, seconds; 0 switches them off.</summary>
    public double EndLevelS { get; set; } = 10.0;
    /// <summary>Nodes later than this keep a margin off the angle limits, seconds.</summary>
    public double MarginAfterS { get; set; } = 30.0;
    /// <summary>Share of each angle limit the later nodes may use (held in [0.1, 1]).</summary>
    public double LimitMargin { get; set; } = 0.9;
    /// <summary>Seconds of the angle rates the first node may stray from the measured attitude.</summary>
    public double StartSlackS { get; set; } = 0.2;
}
