/*
 * Picks one frame's ascent throttle near cutoff, and whether thrust must stop, from burn time
 * left, step length, engine floor and orbit energies. After the input guards, it runs an energy
 * test in the last three seconds, which cuts or scales the throttle so the next step does not
 * overshoot the target orbit energy. It then scales down when less than one step is left, and
 * otherwise returns the base throttle clamped between the floor and one.
 */
namespace AdvancedFlightComputer.Features.Guidance.Upfg;

/// <summary>
/// The closed-loop terminal stanza, extracted pure so its selection and brake-cap behaviour are
/// testable without the planner; this class is the single source of truth the planner calls.
/// </summary>
internal static class AscentTerminalCutoff
{
    /// <summary>
    /// Once the remaining burn time drops to or below this, the vehicle's live specific energy is
    /// compared against the target orbit's before the throttle is chosen.
    /// </summary>
    internal const double EnergyGateSeconds = 3.0;

    /// <summary>
    /// Resolves the terminal throttle for one frame: a cut when no burn time remains, an
    /// energy-gated cut or scaled throttle inside <see cref="EnergyGateSeconds"/>, a throttle
    /// scaled to the part of the last step still left, and the capped base throttle for every other
    /// frame. The callers either commit the resolved value or zero the output when cutNow is set:
    /// cutNow asserts the burn must deliver no thrust. A non-positive or non-finite remaining gives
    /// zero with cutNow; a non-finite or non-positive base gives zero without it. base is the
    /// caller's effective throttle, the solved value or the solve-skip hold.
    /// Pure: the caller supplies the burn remaining, the last step, the engine floor, the orbit and
    /// body, and the expected speed gain of a full-throttle step along u.
    /// </summary>
    internal static double Evaluate(
        double remainingSeconds,
        double dtStep,
        double minThrottle,
        double baseThrottle,
        bool hasOrbit,
        double mu,
        double bodyRadius,
        double peKm,
        double apKm,
        double rMag,
        double vMag,
        double vDotU,
        double fullVacuumAccel,
        out bool cutNow)
    {
        cutNow = false;
        if (!double.IsFinite(remainingSeconds) || remainingSeconds <= 0.0)
        {
            cutNow = true;
            return 0.0;
        }

        if (!double.IsFinite(baseThrottle) || baseThrottle <= 0.0)
            return 0.0;

        // The step is clamped to 1/120 through 1 s, and a non-finite step falls back to 1/60 s, so
        // the divisions below never see zero.
        double dt = double.IsFinite(dtStep)
            ? Math.Clamp(dtStep, 1.0 / 120.0, 1.0)
            : 1.0 / 60.0;
        double floor = double.IsFinite(minThrottle)
            ? Math.Clamp(minThrottle, 0.01, 1.0)
            : 0.01;
        // The cap never drops below the floor, so a base under the floor is raised to it.
        double cap = Math.Clamp(baseThrottle, floor, 1.0);

        if (remainingSeconds <= EnergyGateSeconds && hasOrbit && mu > 0.0 && bodyRadius > 0.0)
        {
            double a = bodyRadius + 500.0 * (peKm + apKm);
            double targetE = -0.5 * mu / Math.Max(a, bodyRadius);
            if (double.IsFinite(targetE) && targetE < 0.0
                && double.IsFinite(rMag) && rMag > 0.0
                && double.IsFinite(vMag) && vMag > 1.0)
            {
                double curE = 0.5 * vMag * vMag - mu / rMag;
                // Reaching the target energy at all ends the burn, whatever burn time remains.
                if (curE >= targetE)
                {
                    cutNow = true;
                    return 0.0;
                }

                double vacGain = double.IsFinite(fullVacuumAccel) && fullVacuumAccel > 0.0
                    ? fullVacuumAccel * cap
                    : 0.0;
                // The velocity along u is kept at least a tenth of speed, so a sideways or
                // backward u still predicts some gain; a non-finite dot product uses full speed.
                double effectiveVDotU = double.IsFinite(vDotU) ? Math.Max(vDotU, 0.1 * vMag) : vMag;
                double gravAccelAlong = 0.5 * dt * (mu / (rMag * rMag * rMag)) * vMag;
                double gravAccelAlongTwice = dt * gravAccelAlong * vMag;
                double stepGain = dt * vacGain * effectiveVDotU;
                // The energy gap still to close, reduced by the gravity term from the two lines
                // above; at or below zero the burn is cut.
                double remaining = targetE - curE - gravAccelAlongTwice;
                if (remaining <= 0.0)
                {
                    cutNow = true;
                    return 0.0;
                }
                if (stepGain > 0.0 && remaining < stepGain)
                {
                    // Scales the cap by the share of a full step's gain still wanted. Example: cap
                    // 1, remaining 40 and stepGain 100 give 0.4; with floor 0.1 that is returned,
                    // while 0.04 would be under half the floor and cut.
                    double controlled = cap * (remaining / stepGain);
                    if (controlled < 0.5 * floor)
                    {
                        cutNow = true;
                        return 0.0;
                    }
                    return Math.Clamp(controlled, floor, cap);
                }
            }
        }

        // Example: dt 0.02 s, 0.005 s left and cap 0.8 give 0.2; a floor of 0.5 puts that under
        // 0.25, so it cuts.
        if (remainingSeconds < dt)
        {
            // Less than one step left: scale to the remaining fraction of the step, or cut
            // when that falls below half the engine floor.
            double controlled = cap * (remainingSeconds / dt);
            if (controlled < 0.5 * floor)
            {
                cutNow = true;
                return 0.0;
            }
            return Math.Clamp(controlled, floor, cap);
        }

        // With more than a step left and no energy decision taken, the clamped base throttle
        // passes through.
        return cap;
    }
}
