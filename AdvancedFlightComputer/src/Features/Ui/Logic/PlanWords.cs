/*
 * Decides the status words the planner pages show, and their ink flags, from plain numbers and
 * flags, so nothing here draws. Fixed words are shared static instances, while Tracking, Yours and
 * FlyingPlan build text that carries a distance or a time. AscentReadout combines these for the
 * ascent page: Margin derives the spare velocity, and Word turns it and the plan state into one of
 * the shared words.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// One short word and its ink: orange for a warning, green for a result that holds, plain
/// when it neither warns nor shows a result. The words themselves are decided here, once,
/// where nothing draws and a test can read them.
/// </summary>
/// <param name="Text">Empty when there is nothing to show.</param>
/// <param name="Warns">The word needs orange ink.</param>
/// <param name="Good">The word needs green ink.</param>
internal readonly record struct PlanWord(string Text, bool Warns = false, bool Good = false)
{
    /// <summary>
    /// A default PlanWord has a null Text and so does not show. Miss returns exactly that for a
    /// miss that is not a number.
    /// </summary>
    public bool Shows => !string.IsNullOrEmpty(Text);
}

/// <summary>
/// The short words the planner's pages carry beside their buttons and numbers — one place
/// for what each one says, so the planner and every test read the same source.
/// </summary>
internal static class PlanWords
{
    /// <summary>A miss at or under this reads as on target. Kilometers.</summary>
    public const double OnTargetKm = 1.0;

    /// <summary>Off the plan by this much or less still reads as on plan. Meters.</summary>
    public const double OffPlanM = 100.0;

    /// <summary>A miss at or past this counts as far off for the miss ink. Kilometers.</summary>
    public const double FarMissKm = 400.0;

    /// <summary>The word beside the plan button: planning, no plan, the last plan, or on
    /// plan.</summary>
    public static PlanWord Of(bool hasPlan, bool noPlanLasts, bool lastPlan = false) => !hasPlan
        ? noPlanLasts ? NoPlan : Planning
        : lastPlan ? LastPlan : OnPlan;

    /// <summary>How off the plan the engines have got: on plan up to
    /// <see cref="OffPlanM"/>, or when the distance is not a number.</summary>
    public static PlanWord Tracking(double offM) => !double.IsFinite(offM) || offM <= OffPlanM
        ? OnPlan
        : new PlanWord("OFF PLAN " + Fmt.Distance(offM), Warns: true);

    /// <summary>The word for a miss: on target up to <see cref="OnTargetKm"/>, off target
    /// past it, nothing when the miss is not a number.</summary>
    public static PlanWord Miss(double km) => double.IsFinite(km)
        ? km <= OnTargetKm ? OnTarget : OffTarget
        : default;

    /// <summary>The ink for a miss, with <see cref="FarMissKm"/> marking it far off.</summary>
    public static PlanTone MissTone(double km, bool flying) =>
        ColorRules.MissTone(km, flying, km >= FarMissKm, OnTargetKm);

    /// <summary>The word beside the manual button while the pilot flies.</summary>
    public static PlanWord Yours(string until) => new("MANUAL UNTIL " + until);

    /// <summary>The word while AFC flies the plan, with the distance to go when it is a
    /// number.</summary>
    public static PlanWord FlyingPlan(double toKm) =>
        new(double.IsFinite(toKm) ? "AFC: PLAN TO " + Fmt.Km(toKm) : "AFC: PLAN");

    /// <summary>
    /// Plain ink. Of returns this word when there is no plan and noPlanLasts is false.
    /// </summary>
    public static readonly PlanWord Planning = new("PLANNING");

    /// <summary>The burn is the plan and the engines are doing what it says.</summary>
    public static readonly PlanWord OnPlan = new("ON PLAN", Warns: false, Good: true);

    /// <summary>No plan is running and the last one is what the page names.</summary>
    public static readonly PlanWord LastPlan = new("LAST PLAN");

    /// <summary>No plan at all. The word warns.</summary>
    public static readonly PlanWord NoPlan = new("NO PLAN", Warns: true);

    /// <summary>The craft is turning to the plan's heading before the burn. Nothing is
    /// wrong, so the word is plain.</summary>
    public static readonly PlanWord Turning = new("SLEW TO PLAN");

    /// <summary>The flown path lands where the plan says. Green.</summary>
    public static readonly PlanWord OnTarget = new("ON TARGET", Warns: false, Good: true);

    /// <summary>The flown path misses its objective.</summary>
    public static readonly PlanWord OffTarget = new("OFF TARGET");

    /// <summary>
    /// A gravity turn the rocket flies itself. Plain ink: a craft doing what it was asked is
    /// not a warning.
    /// </summary>
    public static readonly PlanWord FlyingTurn = new("AFC: GRAVITY TURN");

    /// <summary>
    /// The velocity needed is more than the tank carries. The word warns.
    /// </summary>
    public static readonly PlanWord DvShort = new("DV SHORT", Warns: true);

    /// <summary>
    /// The craft has slipped off its plan. The word warns.
    /// </summary>
    public static readonly PlanWord OffPlan = new("OFF PLAN", Warns: true);
}

/// <summary>What the ascent page reads out about its plan and the fuel it has left.</summary>
internal static class AscentReadout
{
    /// <summary>The velocity on board beyond what the plan still needs, or NaN unless a
    /// converged closed loop is burning and both numbers are known.</summary>
    public static double Margin(bool closedLoop, bool converged, bool thrustOn, double onBoardMs, double toGoMs)
    {
        // The non-short-circuit & needs all three flags true. An infinite or NaN reading of either
        // speed also gives NaN, which Word then treats as on plan, since NaN <= 0 is false.
        if (!(closedLoop & converged & thrustOn) || !double.IsFinite(onBoardMs) || !double.IsFinite(toGoMs))
        {
            return double.NaN;
        }
        // Example: 1500 m/s on board against 1200 m/s still to go leaves 300; a negative result
        // means the tank falls short.
        return onBoardMs - toGoMs;
    }

    /// <summary>The ascent page's plan word: off plan when unbound, the plan button's word
    /// before convergence, the last plan while the engines are off, and short of velocity
    /// when the margin is gone.</summary>
    public static PlanWord Word(bool converged, bool noPlanLasts, bool thrustOn, bool bound, double marginMs)
    {
        // The order of checks decides the word: an unbound plan reads off plan even when it is
        // converged and burning, before any other flag is looked at.
        if (!bound)
        {
            return PlanWords.OffPlan;
        }
        if (!converged)
        {
            // Passes hasPlan as false, so the word is NO PLAN or PLANNING, never LAST PLAN.
            return PlanWords.Of(false, noPlanLasts);
        }
        // A converged plan with the engines off reads as the last plan, whatever the margin.
        if (!thrustOn)
        {
            return PlanWords.LastPlan;
        }
        // A margin of exactly zero already reads DV SHORT; a NaN margin reads ON PLAN.
        return marginMs <= 0.0 ? PlanWords.DvShort : PlanWords.OnPlan;
    }
}
