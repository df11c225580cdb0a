/*
 * Estimates how long the next executable burn will run and asks BurnTurnRules whether the craft
 * can hold its pointing through it. CheckNextNode picks the burn's delta-v and throttle. It turns
 * that delta-v into full-throttle seconds with the rocket equation, then scales the result to the
 * throttle actually flown. Check reads which systems drive pitch and yaw and passes them, with a
 * stall edge and a minimum burn length, to BurnTurnRules.Classify. The minimum length depends on a
 * gimbal settle time that is cached in a static field shared by all calls.
 */
using System;
using System.Linq;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Logging;
using KSA;

namespace AdvancedFlightComputer.Features.Burns;

internal static class BurnPointing
{
        /// <summary>
        /// Both constants are fixed inputs to the gimbal settle computation in SettleSeconds: the
        /// control period and the settle tolerance.
        /// </summary>
        private const double GimbalControlPeriod = 0.1;
        private const double GimbalSettleTolerance = 0.0017453292519943296;

        public static PointingCheck CheckNextNode(Vehicle craft)
        {
            {
                var fc = craft.FlightComputer;
                if (fc == null)
                    return PointingCheck.None;

                var burn = fc.BurnPlan.FindFirstExecutableBurn();
                if (burn == null)
                    return PointingCheck.None;

                // The flight computer's loaded burn is preferred when it matches the plan's first
                // executable burn, and its delta-v and throttle are then used; otherwise the plan
                // entry's own values are.
                var planned = StockBurnIdentity.IsLoaded(fc.Burn, burn)
                    ? fc.Burn
                    : null;
                var deltaV = planned != null
                    ? planned.DeltaVTargetCci.Length()
                    : burn.DeltaVVlf.Length();
                var authored = planned != null
                    ? planned.PlannedThrottle
                    : burn.PlannedThrottle;
                // Full-throttle seconds are converted to the seconds flown at this throttle before
                // classification.
                var throttle = BurnTurnRules.LowestThrottle(authored,
                    fc.ActiveEnginePerformanceMax.MinThrottle);
                return Check(
                    fc,
                    BurnTurnRules.FlownSeconds(FullThrottleSeconds(fc, deltaV), throttle),
                    throttle);
            }
        }

        public static PointingCheck Check(
            FlightComputer computer,
            double burnSeconds,
            double throttle)
        {
            var pitch = computer.ActiveControlSystem.Y;
            var yaw = computer.ActiveControlSystem.Z;
            // Thrust vectoring counts if either axis uses it, but RCS counts only when both pitch
            // and yaw use it.
            var thrust = pitch == AttitudeControlSystem.ThrustVectorControl
                || yaw == AttitudeControlSystem.ThrustVectorControl;
            var rcs = pitch == AttitudeControlSystem.Rcs
                && yaw == AttitudeControlSystem.Rcs;
            return BurnTurnRules.Classify(
                thrust,
                rcs,
                computer.RCSMode == RcsMode.Off,
                computer.AngleDeadband,
                RestingStallEdge(computer),
                burnSeconds,
                MinimumBurnSeconds(computer, throttle));
        }

        // The larger stall edge of the pitch and yaw axes.
        public static double RestingStallEdge(FlightComputer computer)
        {
            return Math.Max(
                BurnTurnRules.StallEdge(
                    computer.AngleDeadband,
                    computer.RateBit.Y,
                    computer.RcsTorqueAuthority.Y),
                BurnTurnRules.StallEdge(
                    computer.AngleDeadband,
                    computer.RateBit.Z,
                    computer.RcsTorqueAuthority.Z));
        }

        public static double MinimumBurnSeconds(FlightComputer computer, double throttle = 1d)
        {
            {
                // The weaker axis sets the authority and the natural frequency. The deadband is
                // scaled by √2, the length of an error that sits at the deadband on both axes at
                // once: sqrt(d² + d²) = √2·d.
                var authority = MathF.Min(
                    computer.TvcTorqueAuthorityMax.Y,
                    computer.TvcTorqueAuthorityMax.Z);
                var natural = MathF.Min(
                    computer.TvcNaturalFrequency.Y,
                    computer.TvcNaturalFrequency.Z);
                var deadband = MathF.Sqrt(2f) * computer.AngleDeadband;
                return BurnTurnRules.MinimumBurnSeconds(
                    authority,
                    deadband,
                    SettleSeconds(authority, natural, deadband),
                    throttle);
            }
        }

        // The settle duration is cached and recomputed only when an input changes.
        private static (float Authority, float Frequency, float Deadband, double Seconds) Settle =
            (float.NaN, float.NaN, float.NaN, 0d);

        private static double SettleSeconds(float authority, float frequency, float pointingError)
        {
            // Non-finite inputs give zero and leave the cache untouched. The cache starts with NaN
            // fields, and NaN never compares equal, so the first finite call always computes.
            if (!float.IsFinite(authority) || !float.IsFinite(frequency) ||
                !float.IsFinite(pointingError))
                return 0d;
            if (Settle.Authority != authority || Settle.Frequency != frequency ||
                Settle.Deadband != pointingError)
                Settle = (authority, frequency, pointingError,
                    FlightComputer.ComputeTvcTrackSettleDuration(GimbalControlPeriod, authority, frequency,
                        pointingError, GimbalSettleTolerance));
            return Settle.Seconds;
        }

        private static double FullThrottleSeconds(FlightComputer computer, double deltaV)
        {
            {
                var engine = computer.ActiveEnginePerformanceMax;
                var exhaust = engine.ExhaustVelocity;
                var mass = computer.TotalMassPropsBody.Mass;
                // Written as !(x > 0), so NaN as well as zero or negative values yields zero
                // seconds.
                if (!(engine.MassFlowRate > 0f) ||
                    !(exhaust > 0) ||
                    !(mass > 0))
                    return 0;

                // Time to burn the propellant mass for deltaV at a constant flow rate. Example:
                // mass 1000 and deltaV/exhaust = ln 2 give 1000 × 0.5 = 500 burned; at a flow rate
                // of 10 that is 50 seconds.
                return mass * (1 - Math.Exp(-deltaV / exhaust)) / engine.MassFlowRate;
            }
        }
}
