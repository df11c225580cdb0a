/*
 * Stateless guidance predicates and estimators for the climb cut, vacuum climb hold, aero sweep
 * start, emergency brake and docking catch, where non-finite inputs mostly lead to the do-nothing
 * answer. The only carried state is the stall timer pair passed by ref to CatchStallState or
 * ShouldCutStalledOnCatch, which the caller must keep between calls and may start as NaN. For the
 * catch, CatchLateralAccelMs2 feeds CatchBackToAxisS and CatchWaveOffBudgetS gives the seconds
 * budget. CatchLivePlanWaveOff and CatchNoPlanWaveOff combine these with the arrival, miss and
 * affordability tests into one wave-off decision. The emergency brake pairs a trigger test with a
 * thrust-demand law.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Pure guidance decisions: climb cut, vacuum climb hold, emergency brake and the
/// catch stall / wave-off predicates, kept free of state so they can be tested directly.
/// </summary>
public static class GuidanceModeGuards {

    /// <summary>Dynamic pressure below which the vacuum climb hold applies.</summary>
    public const double VacuumClimbHoldMaxQPa = 10.0;

    /// <summary>Multiplier on the stopping distance for the emergency brake trigger.</summary>
    public const double EmergencyBrakeMargin = 1.35;

    /// <summary>Lead time added to the emergency brake trigger distance.</summary>
    public const double EmergencyBrakeLeadS = 0.5;

    /// <summary>Minimum sink rate before the emergency brake may arm.</summary>
    public const double EmergencyBrakeMinSinkMs = 5.0;

    /// <summary>Net deceleration at or below which the engine cannot usefully stop the fall.</summary>
    public const double EmergencyBrakeMinNetDecelMs2 = 0.5;

    /// <summary>|v| below this with the engine lit counts as stationary.</summary>
    public const double CatchStallMs = 0.2;

    /// <summary>Movement of the pins since arming that restarts the stall watch.</summary>
    public const double CatchStallMoveM = 0.05;

    /// <summary>How long the pins may stay stationary before the cut.</summary>
    public const double CatchStallForS = 1.0;

    /// <summary>Allowed height of the pins above the strip top for the stall watch.</summary>
    public const double CatchStallDropM = 0.45;

    /// <summary>Off-axis distance beyond which the pins are not over the rails.</summary>
    public const double CatchStallOffAxisM = 0.8;

    /// <summary>Twist beyond which the pins are not over the rails.</summary>
    public const double CatchStallTwistDeg = 8.0;

    /// <summary>Re-solves allowed for a held cut before waving off.</summary>
    public const int CatchOffArmsReSolves = 1;

    /// <summary>
    /// Outcome of CatchLivePlanWaveOff: None keeps the catch, LastLine comes from the
    /// budget-versus-way-back test, and PredictedMiss comes from pins predicted to stay off-axis
    /// when no re-solve is affordable.
    /// </summary>
    public enum CatchLiveWaveOff { None, LastLine, PredictedMiss }

    /// <summary>
    /// Result of CatchOffArmsAction: Solving while a re-solve runs, None when no cut is held,
    /// otherwise ReSolve or WaveOff.
    /// </summary>
    public enum CatchOffArms { None, Solving, ReSolve, WaveOff }

    /// <summary>
    /// Band reported by CatchPinsState; the off-axis test runs first, so pins that are both
    /// off-axis and twisted report OffAxis.
    /// </summary>
    public enum CatchPins { OverRails, OffAxis, Twisted }

    /// <summary>
    /// Result of CatchStallState: No when the watch does not apply, Waiting while the timer runs,
    /// Cut once it has run long enough, and OffAxis or Twisted when the pins are not over the
    /// rails.
    /// </summary>
    public enum CatchStall { No, Waiting, Cut, OffAxis, Twisted }

    /// <summary>
    /// Climb cut: never when a climb is intended; always once the minimum thrust-to-weight exceeds
    /// the hover limit and the craft is not sinking; otherwise only when there is no live plan and
    /// the craft rises faster than climbCutMs. Example: vs 3, climbCutMs 2, no plan and minTwr
    /// within the limit gives true, while the same case with a live plan gives false.
    /// </summary>
    public static bool ShouldCutSixDofOnClimb(double verticalSpeedMs,
                                              double minTwr,
                                              bool hasLivePlan,
                                              double climbCutMs,
                                              double hoverMaxMinTwr,
                                              bool climbIntended = false) {
        if (climbIntended) return false;

        // A vertical speed of exactly zero passes this test, and a NaN vertical speed fails both
        // this test and the one below, giving false.
        if (minTwr > hoverMaxMinTwr &&
            verticalSpeedMs >= 0.0) {
            return true;
        }

        return !hasLivePlan &&
               verticalSpeedMs > climbCutMs;
    }

    /// <summary>
    /// Stall watch for a catch: engine lit, pins stationary over the rails near the catch point.
    /// Returns <see cref="CatchStall.Cut"/> once the pins have not moved for <see cref="CatchStallForS"/>.
    /// </summary>
    public static CatchStall CatchStallState(bool catchAim, bool held, bool waveOff,
                                             bool engineLit, double verticalSpeedMs,
                                             double pinsAboveCatchM, double stripTopM,
                                             double pinsOffAxisM, double twistDeg,
                                             double now,
                                             ref double stalledSinceS, ref double stalledFromM) {
        // Any failed condition ends the watch, and clearing stalledSinceS makes the next
        // qualifying call restart the timer instead of counting from an older stall. stalledFromM
        // is left alone because the restart below sets it together with the start time.
        if (!catchAim || held || waveOff || !engineLit ||
            !double.IsFinite(verticalSpeedMs) || Math.Abs(verticalSpeedMs) >= CatchStallMs ||
            !double.IsFinite(pinsAboveCatchM) || !double.IsFinite(stripTopM) ||
            pinsAboveCatchM > stripTopM + CatchStallDropM ||
            !double.IsFinite(now)) {
            stalledSinceS = double.NaN;
            return CatchStall.No;
        }
        // Pins that are not over the rails also clear the timer, so a cut needs an unbroken run of
        // qualifying calls with the pins over the rails.
        var pins = CatchPinsState(pinsOffAxisM, twistDeg);
        if (pins != CatchPins.OverRails) {
            stalledSinceS = double.NaN;
            return pins == CatchPins.OffAxis ? CatchStall.OffAxis : CatchStall.Twisted;
        }
        // The timer restarts on the first qualifying call and whenever the pins have moved more
        // than CatchStallMoveM from its starting height, so creep within 0.05 m still counts as
        // stalled.
        if (!double.IsFinite(stalledSinceS) || !double.IsFinite(stalledFromM) ||
            Math.Abs(pinsAboveCatchM - stalledFromM) > CatchStallMoveM) {
            stalledSinceS = now;
            stalledFromM = pinsAboveCatchM;
        }
        // Example: the timer started at 10.0 with the pins at 0.30 m; a call at 10.6 with the pins
        // at 0.32 gives Waiting, and one at 11.0 gives Cut; had the pins reached 0.36, the timer
        // would restart at that call.
        return now - stalledSinceS >= CatchStallForS ? CatchStall.Cut : CatchStall.Waiting;
    }

    /// <summary>Classifies the pins against the off-axis and twist bands.</summary>
    public static CatchPins CatchPinsState(double pinsOffAxisM, double twistDeg) {
        // A non-finite distance counts as off-axis, while a negative distance passes; twist is
        // compared by magnitude, so both +8° and −8° pass.
        if (!double.IsFinite(pinsOffAxisM) || !(pinsOffAxisM <= CatchStallOffAxisM)) {
            return CatchPins.OffAxis;
        }
        return !double.IsFinite(twistDeg) || !(Math.Abs(twistDeg) <= CatchStallTwistDeg)
            ? CatchPins.Twisted : CatchPins.OverRails;
    }

    /// <summary>True when an aimed, lit catch has pins that are not over the rails.</summary>
    public static bool CatchHoldsPostPlanCut(bool catchAim, bool held, bool waveOff, bool engineLit,
                                             double pinsOffAxisM, double twistDeg) {
        return catchAim && !held && !waveOff && engineLit && CatchPinsState(pinsOffAxisM, twistDeg) != CatchPins.OverRails;
    }

    /// <summary>
    /// A running re-solve takes precedence over everything. With CatchOffArmsReSolves at 1, only a
    /// held cut with no re-solve tried yet and the pins above the catch point gets ReSolve; pins at
    /// or below the point, or a NaN height, wave off.
    /// </summary>
    public static CatchOffArms CatchOffArmsAction(bool cutHeld,
                                                  bool reSolving, int reSolvesTried,
                                                  double pinsAboveCatchM) {
        if (reSolving) return CatchOffArms.Solving;
        if (!cutHeld) return CatchOffArms.None;
        return reSolvesTried < CatchOffArmsReSolves && pinsAboveCatchM > 0
            ? CatchOffArms.ReSolve : CatchOffArms.WaveOff;
    }

    /// <summary>
    /// Seconds of hold the remaining propellant buys after the least climb and the divert
    /// reserve are paid for.
    /// </summary>
    public static double CatchWaveOffBudgetS(double propellantKg, double comAboveCatchM,
                                             double leastClimbM, double climbKgPerM,
                                             double divertKg, double holdKgS) {
        // The height still to climb is the least climb minus the current height, floored at zero.
        // Example: least climb 50 m, height 20 m, 2 kg/m, divert 10 kg and propellant 200 kg give
        // 200 − 60 − 12 = 128 kg, which is 32 s at a 4 kg/s hold.
        var climb = double.IsFinite(leastClimbM) && double.IsFinite(comAboveCatchM)
            ? Math.Max(leastClimbM - comAboveCatchM, 0.0) : 0.0;
        // The divert reserve carries a 1.2 factor, and negative or non-finite rates and reserves
        // cost nothing.
        var propellant = propellantKg
            - climb * Math.Max(double.IsFinite(climbKgPerM) ? climbKgPerM : 0.0, 0.0)
            - 1.2 * Math.Max(double.IsFinite(divertKg) ? divertKg : 0.0, 0.0);
        // Only a non-finite propellant figure yields NaN, which CatchReSolveAffordable treats as a
        // failure and CatchWaveOffDue treats as due.
        if (!double.IsFinite(propellant)) return double.NaN;
        if (holdKgS > 0 && double.IsFinite(holdKgS)) return propellant / holdKgS;
        // With no usable hold rate the budget is unbounded: +∞ while propellant remains, and −∞
        // when it is zero or overdrawn.
        return propellant > 0 ? double.PositiveInfinity : double.NegativeInfinity;
    }

    /// <summary>
    /// Seconds of lateral burn back to the axis, `2·sqrt(dist/lateralA)`.
    /// </summary>
    public static double CatchBackToAxisS(double offAxisM, double lateralAccelMs2) {
        // Without usable lateral acceleration the way back never ends. Otherwise the craft
        // accelerates half way and brakes half way: 0.8 m at 0.2 m/s² gives 2·sqrt(4) = 4 s, and a
        // NaN or negative distance counts as zero.
        if (!(lateralAccelMs2 > 0) || !double.IsFinite(lateralAccelMs2)) return double.PositiveInfinity;
        return 2.0 * Math.Sqrt(Math.Max(double.IsFinite(offAxisM) ? offAxisM : 0, 0) / lateralAccelMs2);
    }

    /// <summary>Lateral acceleration available at the given tilt: `max(thrust/m, g)·sin(tilt)`.</summary>
    public static double CatchLateralAccelMs2(double thrustN, double massKg, double gravityMs2,
                                              double tiltDeg) {
        // Tilt is clamped to 0..90°, and non-finite thrust falls back to gravity alone. Example:
        // 12000 N on 1000 kg under 10 m/s² at 30° gives 12·0.5 = 6 m/s².
        if (!(massKg > 0) || !double.IsFinite(tiltDeg)) return double.NaN;
        var sinTilt = Math.Sin(Math.Clamp(tiltDeg, 0.0, 90.0) * Math.PI / 180.0);
        return Math.Max(double.IsFinite(thrustN) ? thrustN / massKg : 0.0, Math.Max(gravityMs2, 0.0)) * sinTilt;
    }

    /// <summary>True when the budget covers a re-solve plus the way back to the axis; a NaN budget fails it.</summary>
    public static bool CatchReSolveAffordable(double budgetS, double solveS, double backS)
    {
        // Example: a 10 s budget, a 3 s solve and a 4 s way back give true, since 10 > 7; negative
        // times count as zero.
        return !double.IsNaN(budgetS) && budgetS > Math.Max(solveS, 0.0) + Math.Max(backS, 0.0);
    }

    /// <summary>True when the budget no longer exceeds the time back to the axis.</summary>
    public static bool CatchWaveOffDue(double budgetS, double backS)
    {
        // The comparison is negated, so a NaN budget or NaN back time counts as due.
        return !(budgetS > Math.Max(backS, 0.0));
    }

    /// <summary>True when the pins, off-axis beyond the gate, are predicted to still be outside it when time runs out.</summary>
    public static bool CatchPinsMissPredicted(double offAxisM, double openingMs, double leftS,
                                              double lateralAccelMs2, double gateM)
    {
        // Applies only to finite distances already beyond the gate with a non-negative time left,
        // and treats the lateral acceleration as fully closing. Example: 1.2 m off, opening 0.1
        // m/s, 2 s left and 0.2 m/s² give 1.2 + 0.2 − 0.4 = 1.0 > 0.8, a miss.
        if (!double.IsFinite(offAxisM) || !double.IsFinite(leftS) || leftS < 0 || !(offAxisM > gateM))
            return false;
        var o = double.IsFinite(openingMs) ? openingMs : 0.0;
        var a = lateralAccelMs2 > 0 && double.IsFinite(lateralAccelMs2) ? lateralAccelMs2 : 0.0;
        return offAxisM + o * leftS - 0.5 * a * leftS * leftS > gateM;
    }

    /// <summary>
    /// Last-line wave-off with a live plan: only when the pins are beyond the gate and the budget
    /// no longer covers the way back. It is excused only when the closing rate alone, without
    /// lateral acceleration, brings the pins to the gate in the time left.
    /// </summary>
    public static bool CatchLivePlanWaveOffDue(double budgetS, double backS,
                                               double offAxisM, double openingMs,
                                               double leftS, double gateM)
    {
        if (!double.IsFinite(offAxisM) || !(offAxisM > gateM)) return false;
        if (!CatchWaveOffDue(budgetS, backS)) return false;
        var o = double.IsFinite(openingMs) ? openingMs : 0.0;
        // A closing measure that reaches the gate within the time left needs no wave-off.
        if (o < 0 && double.IsFinite(leftS) && leftS >= 0 && offAxisM + o * leftS <= gateM) return false;
        return true;
    }

    /// <summary>Catch reach: the smaller of funnel radius and capture radius, never below the off-axis band.</summary>
    public static double CatchReachM(double funnelRadiusM, double captureM)
    {
        // Each positive finite radius narrows the reach down from +∞; with neither usable, the
        // reach is the off-axis band, which is also its floor. Example: funnel 2 m and capture 0.5
        // m give max(0.5, 0.8) = 0.8 m.
        var reach = double.PositiveInfinity;
        if (funnelRadiusM > 0 && double.IsFinite(funnelRadiusM)) reach = funnelRadiusM;
        if (captureM > 0 && double.IsFinite(captureM)) reach = Math.Min(reach, captureM);
        if (!double.IsFinite(reach)) return CatchStallOffAxisM;
        return Math.Max(reach, CatchStallOffAxisM);
    }

    /// <summary>
    /// True when the pins are inside the reach and reach the catch point within the time left
    /// while still inside the reach.
    /// </summary>
    public static bool CatchArrivingInReach(double offAxisM, double openingMs, double pinsAboveM,
                                            double sinkMs, double leftS,
                                            double lateralAccelMs2, double reachM)
    {
        if (!double.IsFinite(offAxisM) || !double.IsFinite(pinsAboveM) || !(reachM > 0) ||
            !(offAxisM <= reachM) || !double.IsFinite(leftS) || leftS < 0) return false;
        double toPin;
        // Pins at or below the catch point arrive now; otherwise the arrival time is height over
        // sink rate, and a craft that is not sinking never arrives.
        if (pinsAboveM <= 0) { toPin = 0; }
        else if (sinkMs > 0 && double.IsFinite(sinkMs)) { toPin = pinsAboveM / sinkMs; }
        else { return false; }
        if (toPin > leftS) return false;
        double o = double.IsFinite(openingMs) ? openingMs : 0.0;
        double a = lateralAccelMs2 > 0 && double.IsFinite(lateralAccelMs2) ? lateralAccelMs2 : 0.0;
        // Parabola in time: offAxis + o·t - ½a·t².
        return offAxisM + o * toPin - 0.5 * a * toPin * toPin <= reachM;
    }

    /// <summary>
    /// Checked in priority order: a predicted arrival inside the reach vetoes any wave-off, then
    /// the budget last line, then a predicted miss with no affordable re-solve. Both wave-off tests
    /// use the fixed CatchStallOffAxisM gate, not reachM.
    /// </summary>
    public static CatchLiveWaveOff CatchLivePlanWaveOff(double budgetS, double backS, double solveS,
                                                        double offAxisM, double openingMs, double leftS,
                                                        double lateralAccelMs2,
                                                        double pinsAboveM, double sinkMs, double reachM)
    {
        if (CatchArrivingInReach(offAxisM, openingMs, pinsAboveM, sinkMs, leftS, lateralAccelMs2, reachM))
            return CatchLiveWaveOff.None;
        if (CatchLivePlanWaveOffDue(budgetS, backS, offAxisM, openingMs, leftS, CatchStallOffAxisM))
            return CatchLiveWaveOff.LastLine;
        if (CatchPinsMissPredicted(offAxisM, openingMs, leftS, lateralAccelMs2, CatchStallOffAxisM) &&
            !CatchReSolveAffordable(budgetS, solveS, backS))
            return CatchLiveWaveOff.PredictedMiss;
        return CatchLiveWaveOff.None;
    }

    /// <summary>
    /// Wave-off without a live plan: budget spent, convergence taking longer than allowed,
    /// or too little height left above the catch to cover the way back to the axis.
    /// </summary>
    public static bool CatchNoPlanWaveOff(double budgetS, double backS,
                                          double convergingS, double allowanceS,
                                          double comAboveCatchM, double sinkMs)
    {
        if (CatchWaveOffDue(budgetS, backS)) return true;
        // A finite convergence time at or past the allowance waves off; NaN in either value skips
        // this test.
        if (double.IsFinite(convergingS) && double.IsFinite(allowanceS) && convergingS >= allowanceS)
            return true;
        // 2·height/sink is the time to cover the remaining height if the sink rate eased evenly to
        // zero. Example: 4 m above at 2 m/s gives 4 s, so a 5 s way back waves off.
        return comAboveCatchM > 0 && sinkMs > 0 && 2.0 * comAboveCatchM / sinkMs < backS;
    }

    /// <summary>
    /// Boolean wrapper that still advances the caller's timer state; only Cut counts, so OffAxis
    /// and Twisted return false.
    /// </summary>
    public static bool ShouldCutStalledOnCatch(bool catchAim, bool held, bool waveOff,
                                               bool engineLit, double verticalSpeedMs,
                                               double pinsAboveCatchM, double stripTopM,
                                               double pinsOffAxisM, double twistDeg,
                                               double now,
                                               ref double stalledSinceS, ref double stalledFromM)
        => CatchStallState(catchAim, held, waveOff, engineLit, verticalSpeedMs,
                           pinsAboveCatchM, stripTopM, pinsOffAxisM, twistDeg,
                           now, ref stalledSinceS, ref stalledFromM) == CatchStall.Cut;

    /// <summary>
    /// Applies only below 10 Pa of dynamic pressure while rising; NaN in either input, or a
    /// vertical speed of zero, gives false.
    /// </summary>
    public static bool ShouldHoldVacuumClimbAttitude(double dynamicPressurePa,
                                                     double verticalSpeedMs) {
        return double.IsFinite(dynamicPressurePa) &&
               dynamicPressurePa < VacuumClimbHoldMaxQPa &&
               double.IsFinite(verticalSpeedMs) &&
               verticalSpeedMs > 0.0;
    }

    /// <summary>
    /// Vacuum climb hold heading: the velocity with its radial component kept and its
    /// horizontal component reversed, as a unit vector; <c>false</c> when degenerate.
    /// </summary>
    public static bool VacuumClimbHoldDirection(double vx, double vy, double vz,
                                                double rx, double ry, double rz,
                                                out double ux, out double uy, out double uz) {
        ux = uy = uz = 0;
        var rMag = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        // A near-zero radius, or below a velocity that is zero, leaves the outputs at zero and
        // returns false.
        if (!(rMag > 1e-9)) return false;
        var nrx = rx / rMag; var nry = ry / rMag; var nrz = rz / rMag;
        var vr = vx * nrx + vy * nry + vz * nrz;

        // h = −v + 2·vr·n̂, so the radial part becomes −vr + 2vr = vr and is kept, while the part
        // across the radius changes sign. Example: with r along z, v = (3, 0, 4) gives h = (−3, 0,
        // 4), which is (−0.6, 0, 0.8) as a unit vector.
        var hx = -(vx - 2 * vr * nrx);
        var hy = -(vy - 2 * vr * nry);
        var hz = -(vz - 2 * vr * nrz);
        var hMag = Math.Sqrt(hx * hx + hy * hy + hz * hz);
        if (!(hMag > 1e-9)) return false;
        ux = hx / hMag; uy = hy / hMag; uz = hz / hMag;
        return true;
    }

    /// <summary>
    /// Decide whether a new aero sweep should start.
    /// </summary>
    public static bool ShouldStartAeroSweep(bool force, double now, double retryAt,
                                            bool hasError, bool meshActivelyRebuilding,
                                            bool wrongKind, bool isStale) {
        // Force overrides the retry wait, and nothing else starts inside it; after the wait, a
        // wrong-kind or stale result starts regardless of mesh rebuild, while an error waits until
        // the mesh is not being rebuilt.
        if (force) return true;
        if (now < retryAt) return false;
        if (wrongKind || isStale) return true;
        return hasError && !meshActivelyRebuilding;
    }

    /// <summary>
    /// Emergency brake trigger: the altitude has dropped below a margin times the stopping
    /// distance v²/(2·(T/m − g)) plus a lead.
    /// </summary>
    public static bool ShouldTriggerEmergencyBrake(double legsAltM, double verticalSpeedMs,
                                                   double maxThrustN, double massKg,
                                                   double gravityMs2) {
        // Any non-finite input, non-positive mass or thrust, negative gravity, or a sink slower
        // than 5 m/s keeps the brake off.
        if (!double.IsFinite(legsAltM) || !double.IsFinite(verticalSpeedMs) ||
            !double.IsFinite(maxThrustN) || !double.IsFinite(massKg) ||
            !double.IsFinite(gravityMs2)) {
            return false;
        }
        if (massKg <= 0 || maxThrustN <= 0 || gravityMs2 < 0) return false;
        if (verticalSpeedMs >= -EmergencyBrakeMinSinkMs) return false;
        var sink = -verticalSpeedMs;
        var net = maxThrustN / massKg - gravityMs2;
        // Example: sinking at 8 m/s with net deceleration at or below 0.5 triggers at 80 m.
        if (net <= EmergencyBrakeMinNetDecelMs2) {
            // Too little net deceleration for the stop-distance law: use a fixed multiple of the sink rate.
            return legsAltM <= sink * VacuumClimbHoldMaxQPa;
        }
        // Example: 20000 N on 1000 kg under 10 m/s² gives a net of 10 m/s², and sinking at 20 m/s
        // needs 400/20 = 20 m, so the trigger is 1.35·20 + 20·0.5 = 37 m.
        var stopMinimum = sink * sink / (2 * net);
        var commitTrigger = EmergencyBrakeMargin * stopMinimum + sink * EmergencyBrakeLeadS;
        return legsAltM <= commitTrigger;
    }

    /// <summary>
    /// Thrust demand for the emergency brake:
    /// - vs &gt;= 0: zero when the minimum thrust-to-weight exceeds the hover limit, else a little below hover.
    /// - a slow descent: exactly hover.
    /// - otherwise v²/(2d) + g times mass.
    /// All divided by the vertical cosine (at least 0.5).
    /// </summary>
    public static double ComputeEmergencyBrakeDemandN(double legsAltM, double verticalSpeedMs,
                                                      double massKg, double gravityMs2,
                                                      double verticalCos,
                                                      double minTwr, double hoverMaxMinTwr) {
        // Invalid mass or gravity, NaN included, demands nothing; a cosine below 0.5 is raised to
        // 0.5, so tilt at most doubles the demand.
        if (!(massKg > 0) || !(gravityMs2 >= 0)) return 0;

        var effCos = Math.Max(verticalCos, 0.5);

        if (verticalSpeedMs >= 0) {
            if (minTwr > hoverMaxMinTwr) return 0;
            // While rising, the demand sits 1 m/s² below gravity, so the craft settles back
            // slowly.
            return Math.Max(0, massKg * Math.Max(gravityMs2 - 1.0, 0.0) / effCos);
        }
        // The height is floored at 0.5 m so the v²/(2d) term stays bounded near the ground.
        var legs = Math.Max(legsAltM, 0.5);
        var sink = -verticalSpeedMs;
        // A slow sink holds hover unless the minimum thrust-to-weight exceeds the hover limit, in
        // which case it falls through to the braking law.
        if (sink <= 0.5 && !(minTwr > hoverMaxMinTwr)) return massKg * gravityMs2 / effCos;
        var decel = sink * sink / (2 * legs);
        // Example: 1000 kg under 10 m/s², sinking at 10 m/s at 25 m with cosine 1, gives a
        // deceleration of 100/50 = 2 and a demand of 1000·12 = 12000 N.
        return massKg * (decel + gravityMs2) / effCos;
    }
}
