/*
 * Decides frame by frame whether to shut the engine off just above the ground, and separately
 * estimates the speed a free fall would reach at touchdown. The settings give the thresholds and
 * derive the height-scaled cut shortfall and its cap. Step reads and updates a caller-owned state
 * (Armed, ShortfallM, Cut, CutAtPlanEnd) and returns an action for the caller to carry out. The
 * screen rect at the end is an unrelated value type.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Tunables for the engine cut (<see cref="CutSupervisor"/>): the shortfall
/// supervisor that owns the cut near the ground and the plan-end cut in the
/// last metres.
/// </summary>
public readonly record struct CutSupervisorSettings(
    // Sink the craft is supposed to hold near contact.
    double TargetSinkMs,
    // Shortfall (m) that, inside MaxCutHeightM, finally cuts. The accumulator
    // is the integral of (TargetSinkMs − sink)·dt, held between zero and
    // ShortfallCapM, so this maps to roughly (ShortfallCutM / TargetSinkMs)
    // seconds of sinking no faster than zero.
    double ShortfallCutM,
    // The supervisor may only cut inside this height above the legs.
    double MaxCutHeightM,
    // Height above the legs below which shortfall is counted at all (never
    // below MaxCutHeightM).
    double WatchHeightM,
    // Sink that arms the supervisor: until the craft has sunk faster than
    // this once, no action is taken.
    double ArmSinkMs = 1.0)
{
    // Height above the legs at or below which an ended plan cuts at once;
    // clamped to MaxCutHeightM when that is smaller.
    public const double PlanEndCutHeightM = 0.1;

    // Floor on the shortfall a cut needs, whatever the height mapping derives.
    public const double MinShortfallM = 0.05;

    // Shortfall → cut threshold mapping: proportional to the legs height
    // (clamped to MaxCutHeightM), reaching ShortfallCutM at MaxCutHeightM,
    // floored at MinShortfallM.
    public double ShortfallToCutM(double legsHeightM) =>
        MaxCutHeightM > 0.0
            ? Math.Max(MinShortfallM, ShortfallCutM * Math.Clamp(legsHeightM, 0.0, MaxCutHeightM) / MaxCutHeightM)
            : MinShortfallM;

    // Hard cap on the accumulated shortfall: twice the larger of ShortfallCutM
    // and MinShortfallM.
    public double ShortfallCapM => 2.0 * Math.Max(ShortfallCutM, MinShortfallM);
}

/// <summary>
/// The shortfall-supervised engine cut. Rather than predicting the cut height,
/// the supervisor cuts only on demonstrated over-braking near the ground: the
/// shortfall (the integral of (TargetSinkMs − sink)·dt, held between zero and
/// the cap, armed on the first observed descent) grows while the craft sinks
/// slower than the target and decays while it sinks faster. Once it reaches
/// the height-mapped threshold inside MaxCutHeightM, the cut is ordered and
/// latched. The caller owns the state and turns the returned
/// <see cref="CutSupervisorAction"/> into its own side effects.
/// </summary>
public static class CutSupervisor
{
    // verticalSpeedMs is negative downward, so a climb is positive; sink is
    // its negation and is positive while descending.
    public static CutSupervisorAction Step(
        ref CutSupervisorState state,
        in CutSupervisorSettings settings,
        double legsHeightM,
        double verticalSpeedMs,
        double dt,
        bool engineLit,
        bool contact,
        bool planEnded = false)
    {
        // Once Cut is latched, every later call returns HoldOff without touching the state, even
        // on contact. Only the caller resetting the state clears it.
        if (state.Cut)
            return CutSupervisorAction.HoldOff;

        // Touchdown clears the shortfall but leaves Armed as it is.
        if (contact)
        {
            state.ShortfallM = 0.0;
            return CutSupervisorAction.Idle;
        }

        // With the engine out or a non-finite speed, the shortfall is frozen, neither growing nor
        // decaying.
        if (!engineLit || !double.IsFinite(verticalSpeedMs))
            return state.Armed ? CutSupervisorAction.Watching : CutSupervisorAction.Idle;

        if (!state.Armed)
        {
            // Arming needs sink strictly faster than ArmSinkMs. With 1.0, a speed of −0.8 stays
            // Idle, while −1.2 arms and carries on in this same frame.
            if (!(verticalSpeedMs < -settings.ArmSinkMs))
                return CutSupervisorAction.Idle;
            state.Armed = true;
        }

        // The counted zone is never lower than the cut zone. For example, with WatchHeightM 5 and
        // MaxCutHeightM 8, watching starts at 8.
        double watchTopM = Math.Max(settings.WatchHeightM, settings.MaxCutHeightM);
        // An unknown height, or one above the zone, discards the shortfall, so charge built while
        // high is never carried down.
        if (!double.IsFinite(legsHeightM) || legsHeightM > watchTopM)
        {
            state.ShortfallM = 0.0;
            return CutSupervisorAction.Watching;
        }

        // The plan-end cut bypasses the shortfall and the speed test. With MaxCutHeightM 0.05 it
        // fires at 0.05 rather than 0.1.
        if (planEnded && legsHeightM <= Math.Min(settings.MaxCutHeightM, CutSupervisorSettings.PlanEndCutHeightM))
        {
            state.Cut = true;
            state.CutAtPlanEnd = true;
            return CutSupervisorAction.Cut;
        }

        // A hitchy frame must not dump a huge step into the state.
        double stepS = Math.Clamp(dt, 0.0, 0.25);
        // Example: with TargetSinkMs 1.0, a sink of 0.4 and dt 0.02, the shortfall adds 0.012. A
        // dt of 1.0 is clamped to 0.25 and adds 0.15. With ShortfallCutM 0.3, the total saturates
        // at a cap of 0.6.
        double sinkMs = -verticalSpeedMs;
        state.ShortfallM = Math.Clamp(
            state.ShortfallM + (settings.TargetSinkMs - sinkMs) * stepS,
            0.0,
            settings.ShortfallCapM);

        // Even a full accumulator cannot cut while the craft is sinking at or above the target.
        bool slowerThanTarget = sinkMs < settings.TargetSinkMs;
        // Example: with MaxCutHeightM 2 and ShortfallCutM 0.3, at 1.0 m the threshold is 0.15. At
        // 0.2 m the mapping gives 0.03, which is floored to 0.05.
        if (legsHeightM <= settings.MaxCutHeightM
            && slowerThanTarget
            && state.ShortfallM >= settings.ShortfallToCutM(legsHeightM))
        {
            state.Cut = true;
            return CutSupervisorAction.Cut;
        }

        // The label follows this frame's sink only, not the accumulator's size.
        return slowerThanTarget ? CutSupervisorAction.Building : CutSupervisorAction.Watching;
    }

    // Contact speed after an engine-off free fall from the current state: any
    // climb speed first turns into extra height, then everything falls.
    public static double ImpactSpeedMs(double legsHeightM, double verticalSpeedMs, double gravity)
    {
        // Gravity is taken as a positive magnitude. Example: legs height 2 m, vertical speed +1,
        // gravity 9.81 gives a fall height of 2 + 1/19.62 ≈ 2.051 m and an impact speed of √40.24
        // ≈ 6.34 m/s.
        double sinkMs = Math.Max(-verticalSpeedMs, 0.0);
        double climbMs = Math.Max(verticalSpeedMs, 0.0);
        double fallHeightM = Math.Max(legsHeightM, 0.0) + climbMs * climbMs / (2.0 * gravity);
        return Math.Sqrt(sinkMs * sinkMs + 2.0 * gravity * fallHeightM);
    }
}

/// <summary>
/// A screen rect in the flight computer window's own coordinates. Pure
/// struct with structural equality, so snapshot records can carry rects and
/// two answers compare directly.
/// </summary>
internal readonly record struct DockRect(float X, float Y, float W, float H)
{
    /// <summary>
    /// The right edge is X plus width, for example X 10 and W 200 give 210.
    /// </summary>
    public float Right => X + W;
}
