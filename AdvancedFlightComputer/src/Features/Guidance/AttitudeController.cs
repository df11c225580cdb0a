/*
 * Holds per-vehicle attitude-control state and turns a target orientation into body torque demands
 * for gimbals, reaction jets and fins. State lives in one Slot per Vehicle inside a weak table, so
 * it goes away with the vehicle, and Release resets it while bumping the per-axis RCS epochs. The
 * target is carried as three CCI column vectors: TargetColumns builds them, AdvanceColumns turns
 * them at the target rate, and ErrorFromColumns splits the error into pointing and roll parts.
 * WorkerFeedback freezes one capture of columns, axes, inertias and gains, and its DemandAt
 * repeats that error and PD shaping at each navigation sample. BuildPhasePlaneLaw packs jet
 * accelerations and bands into a law for the RCS path.
 */
using Brutal.Logging;
using Brutal.Numerics;
using KSA;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AeroControl;
using AdvancedFlightComputer.Features.RcsTorque;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Features.Guidance
{
    /// <summary>
    /// PD title holding. Proportional wants PHASE PLANE: sign(p)*sqrt(2*a*|p|),
    /// speed equal to sqrt(2*a*remaining) all the way in. Its first form used one
    /// gain for peak 5 deg and for 0.18 deg, so it arrived at about 5 cm/s and
    /// coasted, and it read the demand after the engines had used it, so it would
    /// have accepted torque nearer the limits that were never there. It stopped at
    /// 0.9 deg meaning off target, rose to 57.3 deg when most of the work was
    /// done, and read "Saturated" about eight thirds of the time it flew. Now the
    /// speed is measured in terms of step response: a surface throw that rings at
    /// w x D x K has K = -ln(0.05)/2 and peak 1-5/(4 K w D) less the pointing
    /// error so far, a gimbal K = -ln(0.05) and peak 1-5/(4 K w), a jet axis stops
    /// at arm x impulse/I, removes error near two thirds of a jet width by
    /// command. The deceleration taper bites only when the jets stack behind what
    /// the cancellation cannot restore. The demand is still
    /// capped last so the look still asks only what is there.
    /// </summary>
    internal static class AttitudeController
    {
        // One step can be slow, and a JIT or a recompile can stop the program
        // for a second or two; integrating that in one jump would slew the rates
        // it was meant to hold by a quarter of the limit.
        private const double MaxStepGapS = 1.0;

        // Under the engines, how much of each axis's combat payload the RCS is
        // trimmed by, AND the regime floor: the RCS holds the position below
        // LoadShare of airTop through second stage so the fins see coast
        // dynamic pressure there. One fraction of one measured number; coast
        // restores the freedom.
        private const double RcsTrimShiftS = 10.0;

        // The RCS owns the axes near the target. The authority deadband followed
        // the jets' minimum torque, full size on this vehicle, and left the
        // attitude loop commanding zero over a band of a few degrees, with the
        // rate error uncontrolled underneath; the RCS close-band owner then read
        // its route "off" instead of too big and waited out its rebuild. A band
        // the loop owns cannot be far smaller than the band the owner gives up
        // on phase and channel basis when the measure is unknown,
        // the band has to follow the axis the loop sees. Far from
        // attitude it still follows the jets; within it, the jets stay off
        // except for a bit the don't-rebuild band owes, clearly unallocated
        // minimum bursts, and division by zero the torque number was never
        // about.
        private const double OwnershipBandDeg = 1.0;

        // Minus the fraction either way for the whole close mode, one step
        // wide (7/10 of a grid step, against a boundary that never moved) so
        // one band sample is never both.
        private const double RcsOwnerLeaveShare = 0.7;

        // When the axis is not being measured the measured falling edges are
        // gone, so the close owner keeps its command that much wider; the
        // band already sits next to the deadband, one check-then-raise pair
        // apart for the owner.
        private const double RcsBackupBandScale = 3;

        // Near one second across the onset gap below, so the commanded rate
        // shows only through the fraction of 20 s it is commanded.
        private const double RcsDriftCrossS = 20;

        /// <summary>
        /// Lower bound, in seconds, on the jets' minimum pulse. BuildPhasePlaneLaw takes the larger
        /// of this and the slot's measured pulse, so a slot whose pulse is still zero uses 0.02 s.
        /// The fallback rate bit accel × pulse is then never zero while the jets have authority.
        /// </summary>
        private const double RcsMinPulseFloorS = 0.02;

        // Measured residual drift can correct no torque at all below this
        // share of the jets' minimum torque; release sleeps then, off target.
        // The bit is applied to the demand, so the fins are offered
        // it through the nudge route the same head.
        private const double RcsBitShare = 0.1;

        // The square root may use the larger of this share of the axis's
        // arrest authority, which has the share of it to stop the jets when
        // they cannot be torqued, and the slew that 1% of AttitudeErrorDeg
        // measures off its torque and inertia when that horizon is gone,
        // equal to the title's floor but apiece to their own torque and rate
        // limit. Without the floor the arrest collapsed to zero wherever the
        // jets had gone bad and the square root with it; beside it, a line
        // with no intersection the closed form misses, started once at entry
        // and read with drained RCS it came to rest a fifth of a degree, 18
        // nozzle-seconds of down-track offset, short of nothing at all.
        // The floor is the loop's own proportional route with its ceiling
        // withdrawn: a command that, on the load the loop actually sees,
        // would slew the arrest channels at this rate the instant it is
        // given; the ceiling stays short of it on every axis that can carry
        // any. The brief overshoot it is allowed (its own overshoot with
        // nothing else added, one boundary holding the peak against the
        // drag the banking measure leaves in the law: the
        // margin holds in the regimes that issue, a stall maroon flies at
        // whatever speed it shoots
        // corrects itself once thrust lands and the load sequence replans
        // the seed; dynamically impossible stretches repair within the
        // control block's bounded-failure window on that replan rather than
        // this floor.
        private const double AuthorityShare = 0.5;
        /// <summary>
        /// Lower bound, in rad/s², on the arrest deceleration SqrtCapture uses. Because it is
        /// combined with Math.Max, an axis whose measured authority is zero or negative still gets
        /// a positive arrest, so the knee arrest/k² stays finite and the square-root branch never
        /// collapses to a zero rate.
        /// </summary>
        private const double AuthorityFloorRadS2 = 0.0034906585039886591;

        // The fin command holds through MissionHealth stand-downs long after
        // its budget expired, and the air axis of the report is built from
        // it, so the turbulence that could not be infilled read as fin torque
        // that never arrived; the projections move with the flow the measurement is valid
        // on. The guard (5% Mach) comes from
        // KsaAeroSweep's measured linear-lift range (8.9% at Mach 12) against
        // 5% across the shipped bodies, the angle guard is the sweep's own
        // solve range; the doublet term is the linear-model build-time
        // sensitivity (per-vehicle at admission), and the altitude
        // feeding it is the body's own truth, not a packet integer.
        private const double FinRemeasureMachShare = 0.05;
        private const double FinRemeasureMachMin = 0.05;
        private const double FinRemeasureAirDeg = 2;

        // Watching that the projections move with the flow is not the same
        // as the projections having changed. When the bodies move, Mach, q,
        // the attack angle and SideslipDeg all move the projections across
        // their whole train's range,
        // and the flow changing does not. Measure where the wind says the
        // geometry is going before believing the snapshot is stale instead:
        // run a turn past the refresh window (3 s at escape), without a deep
        // basin, and both the leased label, which keeps counting its
        // measures, and the AUTO rider pull ahead of it. The snapshot is
        // allowed to be this long without that measure: five seconds past
        // its measure, while the air stops moving the projections it has and
        // the body can no longer answer in a step.
        // First one consumer used it, the attitude loop, held inside its old
        // four-second re-arming, a measure twice old can still believe the
        // air settled when it has not, called without a fin model, back off,
        // read one sample that crossed whatever the loop keys its build
        // release on, and flew trim with no measure.
        // The consumers that read the wedge recorded on the vehicle's
        // model status stop trusting the PRODUCING measure instead
        // of this age: a fresh sample of a broken model is still absent. The
        // follow-the-flow panel below keeps the two-second bar the model and
        // its limit set.
        // The launch list before measuring: seconds of each axis's absent
        // command a conservative estimate of the turn can exceed. The rates
        // were small next to the limits, and the steady state cap is the
        // shipped kinematic one, no more than 20 deg/s held (attitude
        // refusal, 43.3 s at the cap); the recalibrated throw sets the
        // transient peak itself, measured across elevators, canards half in,
        // and the +-20 yaw geometry it was captured on. The roll estimate
        // salvage speed is the booster's drag build; the cost-scale
        // recalibration of it is deferred.
        private const double FinRemeasureS = 5;
        // Floor under that scaled window: a probe carrying a moment bound
        // that dips under v_a x q_a x A x D / |moment at the throw| times
        // five seconds would otherwise still ride the watched triple.
        private const double FinRemeasureMinS = 0.5;

        // The moment overshoot this is bounded at is the sweep's own
        // zero-crossing root, not cmd*|A||d_mid| against the sphere's one
        // ceiling moment: that holds only while d_mid behaves like a plain
        // lever arm, and on the spin
        // probe the ceiling was the regime this path exists for. Below twice
        // the production floor the pressure seen is, the band collapses to
        // nothing and the adaptive rule prices what is left, the way it
        // already does below the sweep's own altitude band and below the
        // input normalisation's guard at the sweep's ceiling altitude.
        private const double FinMeasureMinQPa = 50.0;

        // When RCS is not firing, remeasure periodically even if attitude
        // error is small; the cost is one coupled backward sweep every
        // ~RcsRemeasureS of idle operation (predictions move with mass, fuel
        // state, and attitude history).
        // Ownership and rate-control altitude both act below this; phase
        // along the attitude track blew through the measure-only rebuild at
        // 50 km and then sat at the authority limits.
        private const double RcsRemeasureShare = 0.02;

        // The fins stop helping near 15% of their own combined authority (the
        // P51 limit descent's floor), above it the fins stepped in and the
        // equivalence object rose to 40 deg over the last hundreds of metres.
        private const double SaturatedShare = 0.15;

        // Half the usable body + down reserve pairs mapped onto the measured
        // moment about one axis, apiece at their own limits, the reserve when
        // the route is off. One buffer for both roll and standby bounds, so
        // the value changed for the roll axis does not drift its standby twin.
        private const double RollBrakingShare = 0.5;

        // Roll's authority moves with mass and fin aero, refreshed at a slow
        // clock since no camera travel or swept-lift rule exists for it as
        // the pitch and yaw one has.
        private const double RollAuthorityEveryS = 0.5;

        // How far around a derived authority direction the far-edge search
        // probes, each way.
        private const double RollSearchStepDeg = 5.0;

        /// <summary>
        /// PD step settings. Defaults are the live loop's own constants, and the
        /// loop takes this record rather than global state.
        /// </summary>
        internal readonly record struct Settings(
            double BandwidthRadS,
            double Damping,
            double DeadbandDeg,
            double RateDeadbandDegS,
            double IntegralPerS = 0.1, double CaptureRateDegS = 5.0,
            double RateFilterS = 0.0, double IntegralWithinDeg = 3.0,
            double IntegralMaxDegS = 8.0, bool UseSurfaces = true,
            bool UseGimbals = false, bool RollFree = false,
            double RollCaptureRateDegS = double.NaN, double RollBandwidthRadS = double.NaN,
            bool AuthorityCapture = false,
            double SurfaceSmoothS = 0.0, bool UseRcs = true,
            bool PhasePlaneRcs = false, double RcsAngleBandDeg = OwnershipBandDeg,
            double RcsRateLimitDegS = 5.0,
            double RollPriority = 0.3)
        {
            /// <summary>
            /// Bandwidth 1 rad/s, damping 0.8, no angle deadband and a 0.5 deg/s rate deadband;
            /// every other member keeps its declared default.
            /// </summary>
            public static readonly Settings Default = new(1.0, 0.8, 0.0, 0.5);
        }

        /// <summary>
        /// One step's diagnostics as Last hands them out. A default(Report), which Last returns for
        /// an unknown vehicle and which Release stores, ignores the declared parameter defaults:
        /// AirAxisAccelRadS2 reads 0 rather than NaN, the arrays are null and every flag is false.
        /// </summary>
        internal readonly record struct Report(
            double ErrorDeg,
            double RateErrorDegS,
            bool InDeadband,
            double3 DemandNm,
            double3 AirNm,
            double3 SurfacesNm,
            double3 RcsAskedNm,
            double3 RcsNm,
            double RcsFlowKgS,
            bool AirKnown,
            double3 IntegralNm = default,
            /// <summary>The fin angles last put on the API, one per
            /// actuator, mix order, or null when no fin fit is current.
            /// </summary>
            double[]? FinCommandDeg = null,
            /// <summary>The fin angles read back at the report, or null
            /// without the surface state.</summary>
            double[]? FinNowDeg = null,
            /// <summary>The three nozzles' own push in the requested sense,
            /// the actuator's share beside the fins'.</summary>
            double3 GimbalsNm = default,
            /// <summary>Each model axis's headroom remaining after the
            /// loop's own command, radians per second squared: the lit
            /// nozzles', the fins' and the jets' torque in the axis's
            /// weaker sense, as far as the step uses them, less what the
            /// command took, over the axis's inertia; zero where nothing
            /// is left. Hand flying scales its rate by it.
            /// </summary>
            double3 SpareAccelRadS2 = default,
            double AirAxisAccelRadS2 = double.NaN,
            /// <summary>Whether the error was being throttled then.
            /// </summary>
            bool Saturated = false,
            int RcsAxes = 0, int RcsFiring = 0,
            /// <summary>What is left of each axis after the loop's own
            /// engine torque, both RCS torques, and the fins' part when the
            /// allocation's rebalancing answers it, radians per second
            /// squared: the spare the consider hands the title's worth
            /// question, which is the whole of the road rather than only
            /// the fin slice. NaN per axis where no motion measure that moves
            /// is in hand. The zero default is what a report built without
            /// the road (the direct Step consumers) reads back; the road
            /// writer sets both vectors.
            /// </summary>
            double3 SpareTotalRadS2 = default);

        // One vehicle's attitude state. The RCS epoch is a
        // per-axis generation so a pulse already handed to the API dies with its
        // decision; the hardware has no disable, so zero is the OFF the planner
        // reads align demands without moving, a 6.4 s gap after 784 which by then
        // was the wrong moment to shut them off.
        private sealed class Slot
        {
            /// <summary>
            /// NaN marks "no step yet"; Release puts it back to NaN so the next step starts without
            /// a previous time.
            /// </summary>
            public double LastT = double.NaN;
            public bool Feedback;
            /// <summary>
            /// The report Last(vehicle) returns; Release replaces it with default.
            /// </summary>
            public Report Last;
            /// <summary>
            /// Release clears RateKnown and Integral but leaves RateErrorFiltered holding its old
            /// value; only the flag marks it stale.
            /// </summary>
            public bool RateKnown;
            public double3 RateErrorFiltered;
            public double3 Integral;
            /// <summary>
            /// While true, Release calls KsaGimbalControl.Disengage and then clears the flag, so
            /// one ownership leads to exactly one disengage.
            /// </summary>
            public bool GimbalsOwned;
            /// <summary>
            /// Release clears FinKnown only; the stored fin torques stay in place and the flag
            /// alone marks them stale.
            /// </summary>
            public double3 FinPlusNm, FinMinusNm;
            public bool FinKnown;

            // The dynamic pressure's projection onto each fin train over a
            // throw, recorded for what each throw saw rather than always this
            // stack's own projection onto its +a: a surface whose sign
            // carries the command carries its huge projection at one end of
            // the travel and is near NaN at the other. Stored per
            // recording above
            // after the pitch train acted to roll.
            public double FinQEff, FinMach;

            // Measured local air direction at the recording report, low mach
            // modes rotate the fin moment off the scalar derivative
            // projection; one blend scalar still decides lock-to-release.
            public double3 FinAirDir;
            public long FinAtTicks;

            // The RCS's two sides of the two signed impulse slopes, applied
            // at their own bits, apiece at their own jet
            // masks; the demand cap and the reported torque follow the chosen
            // side.
            public double3 RcsPlusNm, RcsMinusNm;

            // The command the assembled nozzles are asymmetric around, set
            // while the RCS order carries their transverse product (the
            // roll-balanced route).
            public double3 RcsComAsmb;
            /// <summary>
            /// Per-axis generation counters. BuildPhasePlaneLaw hands each law a cloned copy, and
            /// Release increments every element afterwards. The copy a law holds therefore stops
            /// matching the slot once the slot is released, and later increments cannot change it.
            /// </summary>
            public readonly int[] RcsEpoch = new int[3];
            /// <summary>
            /// Per-axis RCS ownership flags. They are cloned into each law, and Release clears all
            /// three with Array.Clear.
            /// </summary>
            public readonly bool[] RcsOwns = new bool[3];
            public bool RcsKnown;
            public bool Saturated;
            public double[] RcsTrimNm = new double[3];
            /// <summary>
            /// Vectors in the model frame, that is, components along mx, my and mz as Model
            /// projects them. Release zeroes both.
            /// </summary>
            public double3 LastDemandModel, LastShortfallModel;
            /// <summary>
            /// Reused list; the readonly field keeps one list instance for the slot's whole life.
            /// </summary>
            public readonly List<ControlSurface> Scratch = new();
            /// <summary>
            /// Stays zero until a pulse is measured; BuildPhasePlaneLaw floors it at
            /// RcsMinPulseFloorS.
            /// </summary>
            public double RcsMinPulseS;
            /// <summary>
            /// Per-axis minimum impulse. When an axis's value is zero, not finite, or the inertia
            /// is not positive, BuildPhasePlaneLaw falls back to accel × minimum pulse for that
            /// axis's rate bit.
            /// </summary>
            public double3 RcsMinImpulseNms;
            public double RcsMassKg = double.NaN;

            // The roll corner's own stuff: the pitch-yaw
            // question is the bimodal attitude the gimballed cases flew, the roll
            // one is the clock that doubled with it, for one vehicle on one body.
            public double RollAccel = double.NaN;
            /// <summary>
            /// Time of the last roll-authority refresh. NaN forces RollAuthority to measure on its
            /// first call.
            /// </summary>
            public double RollAccelAt = double.NaN;
            public double3 AeroSpareNm;
            /// <summary>
            /// Must be set before BuildPhasePlaneLaw runs, which dereferences it with the
            /// null-forgiving operator. Release sets it back to null.
            /// </summary>
            public KsaRcsTorqueControl.JetSets? Jets;
            /// <summary>
            /// Pre-incremented for each law built, so the first law is number 1. Release does not
            /// reset it, so the numbers keep rising for the slot's whole life.
            /// </summary>
            public int LawSeq;
        }

        /// <summary>
        /// Builds one RCS phase-plane law from the slot's jet torques and the settings. Each axis
        /// gets its weaker-side acceleration, its minimum rate change, its band, rate limit, grid
        /// step and drift rate. The law also gets snapshots of ownership and epoch, the target
        /// columns, axes and inertias, and a fresh sequence number. Requires slot.Jets to be set.
        /// </summary>
        private static KsaRcsTorqueControl.PhasePlaneLaw BuildPhasePlaneLaw(Slot slot,
            double3 c0, double3 c1, double3 c2, double3 targetRateCci,
            double3 mx, double3 my, double3 mz, double ixx, double iyy, double izz,
            in Settings settings)
        {
            // Math.Max replaces a zero pulse with the 0.02 s floor.
            var minPulseS = Math.Max(slot.RcsMinPulseS, RcsMinPulseFloorS);
            var gridS = FrameClock.GridS;
            var axes = new PhasePlaneRcs.Axis[3];
            var leaveBands = new double[3];
            for (var axis = 0; axis < 3; axis++)
            {
                // Index order matches Axis: 0 is ixx (mx), 1 is iyy (my), 2 is izz (mz).
                var inertia = axis == 1 ? iyy : axis == 0 ? ixx : izz;
                // Row (axis, 0) is read as the plus-sense torque and row (axis, 1) as the
                // minus-sense torque of the axis's jet set.
                var plusNm = slot.Jets!.SetTorqueNm[KsaRcsTorqueControl.JetRow(axis, 0, true)];
                var minusNm = slot.Jets.SetTorqueNm[KsaRcsTorqueControl.JetRow(axis, 1, true)];
                // The weaker sense sets the acceleration, so the law never counts on more than
                // both directions can deliver. For example, 400 and 300 N m on 1000 kg m² give 0.3
                // rad/s². A non-positive inertia yields 0.
                var accel = inertia > 0.0 ? Math.Min(plusNm, minusNm) / inertia : 0.0;
                // The band setting is in degrees; the default OwnershipBandDeg of 1 becomes about
                // 0.01745 rad.
                var bandRad = settings.RcsAngleBandDeg * Math.PI / 180.0;
                var impulseNms = Axis(slot.RcsMinImpulseNms, axis);
                // Smallest rate change one minimum burst makes. For example, 50 N m s on 1000 kg
                // m² gives 0.05 rad/s. Without a usable impulse it falls back to accel × pulse,
                // e.g. 0.3 × 0.02 = 0.006 rad/s.
                var rateBit = inertia > 0.0 && impulseNms > 0.0 && double.IsFinite(impulseNms)
                    ? impulseNms / inertia : accel * minPulseS;
                // The last argument is the band divided by RcsDriftCrossS, a drift rate that
                // crosses the whole band in 20 s. For the 1° default that is 0.05 deg/s.
                axes[axis] = new PhasePlaneRcs.Axis(accel, rateBit, 0.0, bandRad,
                    settings.RcsRateLimitDegS * Math.PI / 180.0, gridS, bandRad / RcsDriftCrossS);
                // The leave band is 1.5 times the entry band, so an axis that has just entered
                // does not drop straight back out on the next sample at the edge.
                leaveBands[axis] = 1.5 * bandRad;
            }

            // Pre-increment, so the stored and returned sequence numbers always agree.
            var seq = ++slot.LawSeq;
            // The clones freeze ownership and epoch as they were at build time; later changes to
            // the slot's arrays do not reach this law.
            return new KsaRcsTorqueControl.PhasePlaneLaw(seq, Universe.GetElapsedTime(),
                c0, c1, c2, targetRateCci, mx, my, mz, new double3(ixx, iyy, izz), settings.RollFree,
                axes, (bool[])slot.RcsOwns.Clone(), leaveBands, (int[])slot.RcsEpoch.Clone(), slot.Jets);
        }

        /// <summary>
        /// Maps an index to a component. Only 0 and 1 are tested explicitly, so every other index,
        /// including out-of-range ones, returns Z.
        /// </summary>
        private static double Axis(double3 v, int i)
        {
            return i switch
            {
                1 => v.Y,
                0 => v.X,
                _ => v.Z,
            };
        }

        /// <summary>
        /// Hands every actuator back and resets the slot. A null vehicle is ignored.
        /// </summary>
        internal static void Release(Vehicle? vehicle)
        {
            if (vehicle is null)
            {
                return;
            }

            // Aero and RCS are released even when no slot exists, so a vehicle with no recorded
            // state still loses its fin and jet commands.
            KsaAeroTorqueControl.Release(vehicle);
            KsaRcsTorqueControl.Release(vehicle);
            if (!Slots.TryGetValue(vehicle, out var slot))
            {
                return;
            }

            // Only a slot that took the gimbals disengages them, so gimbals held by other code are
            // left alone.
            if (slot.GimbalsOwned)
            {
                KsaGimbalControl.Disengage(vehicle);
                slot.GimbalsOwned = false;
            }

            slot.Feedback = false;
            for (var i = 0; i < 3; i++)
            {
                // Bumping every axis epoch makes any pulse or law tagged with the old generation
                // stale at once.
                slot.RcsEpoch[i]++;
            }

            // The slot itself stays in the table; only its fields return to the state of a fresh
            // slot.
            Array.Clear(slot.RcsOwns);
            slot.Jets = null;
            slot.Last = default;
            slot.LastT = double.NaN;
            slot.RateKnown = false;
            slot.Integral = default;
            slot.Saturated = false;
            slot.LastDemandModel = default;
            slot.LastShortfallModel = default;
            slot.FinKnown = false;
            slot.RcsKnown = false;
        }

        /// <summary>
        /// Returns the slot's last report, or default(Report) when the vehicle is null or has no
        /// slot.
        /// </summary>
        internal static Report Last(Vehicle? vehicle)
        {
            return vehicle is not null && Slots.TryGetValue(vehicle, out var slot) ? slot.Last : default;
        }

        /// <summary>
        /// The steering entry the guidance modes call: turns a commanded attitude (body to CCI) and
        /// rate (CCI) into a body torque demand and hands it to the actuators in turn, the gimbals of
        /// the lit engines first, then the fins (with an aero sweep), then the RCS jets, each taking
        /// what the ones before could not give (with PhasePlaneRcs, the jets fly the axes on which they
        /// give more than the fins by the phase-plane law within RcsAngleBandDeg, and watch the fins'
        /// axes over a wider band). The demand is the PD law of WorkerFeedback (capture
        /// rate capped, inertia-scaled, gyroscopic term and the error's integral added) sampled at the present attitude and
        /// rates, less the air's moment on the craft read from its aero model when one is given; inside
        /// both deadbands nothing is demanded. The jets' duties are published for the
        /// pulser (KsaRcsTorqueControl.RunPulser). Returns and keeps the step's Report.
        /// </summary>
        internal static Report Steer(Vehicle vehicle, doubleQuat targetBody2Cci, double3 targetRateCci,
            in Settings settings, KsaAeroSweep.Result? aero = null, double momentLimiterPerPa = double.NaN)
        {
            var slot = Slots.GetValue(vehicle, static _ => new Slot());
            var time = Universe.GetElapsedTime();
            var now = time.Seconds();
            var stepS = double.IsFinite(slot.LastT) && now > slot.LastT ? Math.Min(now - slot.LastT, MaxStepGapS) : 0.0;
            KsaFrameBridge.BodyAxes(vehicle, out var mx, out var my, out var mz);
            Inertias(vehicle, mx, my, mz, out var ixx, out var iyy, out var izz);
            TargetColumns(targetBody2Cci, out var c0, out var c1, out var c2);
            var body2Cci = vehicle.GetAsmb2Cci();
            var cci2Body = doubleQuat.Inverse(body2Cci);
            ErrorFromColumns(c0, c1, c2, cci2Body, mz, settings.RollFree, out var theta, out var thetaPoint, out var thetaRoll);
            var rateError = KSA.Double3Ex.Transform(targetRateCci, cci2Body) - vehicle.BodyRates;
            var errorDeg = theta.Length() * 180.0 / Math.PI;
            var rateErrorDegS = rateError.Length() * 180.0 / Math.PI;
            // Out of its band, the nose is let be while the way it turns carries it back within it.
            var turning = double3.NormalizeOrZero(rateError - double3.Dot(rateError, mz) * mz);
            var inDeadband = (errorDeg <= settings.DeadbandDeg || settings.DeadbandDeg > 0.0 && double3.Dot(theta, turning) < 0.0
                    && (theta - double3.Dot(theta, turning) * turning).Length() * 180.0 / Math.PI <= settings.DeadbandDeg)
                && rateErrorDegS <= settings.RateDeadbandDegS;

            // PD gains from the bandwidth and damping; roll takes its own bandwidth when one is set.
            var kp = settings.BandwidthRadS * settings.BandwidthRadS;
            var kd = 2.0 * settings.Damping * settings.BandwidthRadS;
            var rollBw = double.IsFinite(settings.RollBandwidthRadS) ? settings.RollBandwidthRadS : settings.BandwidthRadS;
            // The integral of the error on each model axis, held inside the deadbands and while the last
            // step fell short against it; its torque is IntegralPerS of the proportional term on it.
            AttitudeControlMath.UpdateIntegral(slot.Integral.X, slot.Integral.Y, slot.Integral.Z,
                double3.Dot(thetaPoint, mx), double3.Dot(thetaPoint, my), double3.Dot(thetaRoll, mz), settings.RollFree,
                settings.IntegralWithinDeg * Math.PI / 180.0, settings.IntegralMaxDegS * Math.PI / 180.0, inDeadband ? 0.0 : stepS,
                slot.LastDemandModel.X, slot.LastDemandModel.Y, slot.LastDemandModel.Z,
                slot.LastShortfallModel.X, slot.LastShortfallModel.Y, slot.LastShortfallModel.Z, SaturatedShare,
                out var ix, out var iy, out var iz);
            slot.Integral = new double3(ix, iy, iz);
            var integralNm = inDeadband ? default : Inertia(settings.IntegralPerS * (kp * (ix * mx + iy * my) + rollBw * rollBw * iz * mz),
                mx, my, mz, ixx, iyy, izz);
            var law = new WorkerFeedback(time, c0, c1, c2, targetRateCci, mx, my, mz, ixx, iyy, izz,
                settings.RollFree, kp, kd, rollBw * rollBw, 2.0 * settings.Damping * rollBw,
                settings.CaptureRateDegS * Math.PI / 180.0,
                settings.RollCaptureRateDegS * Math.PI / 180.0, double.NaN,
                settings.AuthorityCapture, new double3(double.NaN, double.NaN, double.NaN), !inDeadband, integralNm);
            var nav = new FlightComputerNavigation { Body2Cci = body2Cci, BodyRates = vehicle.BodyRates, Time = time };
            // The air's moment on the craft is fed forward: the actuators are asked for the feedback less it (demand = feedback
            // + gyroscopic - air), so that the fins trim it, not the error.
            var airNm = inDeadband || aero is null ? default : AirMoment(vehicle, aero, cci2Body);
            var demand = inDeadband ? default : law.DemandAt(in nav) - airNm;

            // The actuators in turn, each asked for what is left.
            var left = demand;
            double3 gimbalsNm = default, surfacesNm = default, rcsNm = default, rcsAsked = default;
            if (settings.UseGimbals)
            {
                gimbalsNm = KsaGimbalControl.Command(vehicle, left).AchievedTorque;
                slot.GimbalsOwned = true;
                left -= gimbalsNm;
            }
            else if (slot.GimbalsOwned)
            {
                KsaGimbalControl.Disengage(vehicle);
                slot.GimbalsOwned = false;
            }
            // The phase-plane RCS: the jets fly the axes they own by their own law, the fins the others.
            var phasePlane = settings.UseRcs && settings.PhasePlaneRcs
                && OwnAxes(vehicle, slot, aero, in settings, momentLimiterPerPa, mx, my, mz);
            KsaAeroTorqueControl.Report fins = default;
            if (settings.UseSurfaces && aero is not null)
            {
                var finsAsked = left;
                if (phasePlane)
                {
                    var m = Model(left, mx, my, mz);
                    finsAsked = (slot.RcsOwns[0] ? 0 : m.X) * mx + (slot.RcsOwns[1] ? 0 : m.Y) * my + (slot.RcsOwns[2] ? 0 : m.Z) * mz;
                }
                fins = KsaAeroTorqueControl.Command(vehicle, aero, finsAsked, mx, my, mz, RcsPriority,
                    momentLimiterPerPa, stepS, smoothS: settings.SurfaceSmoothS);
                surfacesNm = fins.GivenNm.X * mx + fins.GivenNm.Y * my + fins.GivenNm.Z * mz;
                left -= surfacesNm;
            }
            KsaRcsTorqueControl.Report jets = default;
            if (phasePlane)
            {
                rcsAsked = left;
                KsaRcsTorqueControl.CommandPhasePlane(vehicle, BuildPhasePlaneLaw(slot, c0, c1, c2, targetRateCci,
                    mx, my, mz, ixx, iyy, izz, in settings));
            }
            else if (settings.UseRcs)
            {
                rcsAsked = left;
                jets = KsaRcsTorqueControl.Command(vehicle, left, mx, my, mz, RcsPriority, jetMapFallback: true);
                rcsNm = jets.GivenNm.X * mx + jets.GivenNm.Y * my + jets.GivenNm.Z * mz;
                left -= rcsNm;
            }
            else
            {
                KsaRcsTorqueControl.Release(vehicle);
            }

            var demandModel = Model(demand, mx, my, mz);
            var shortfallModel = Model(left, mx, my, mz);
            slot.Saturated = demand.Length() > 0.0 && left.Length() > SaturatedShare * demand.Length();
            slot.LastDemandModel = demandModel;
            slot.LastShortfallModel = shortfallModel;
            slot.Feedback = !inDeadband;
            slot.LastT = now;
            slot.Last = new Report(errorDeg, rateErrorDegS, inDeadband, demand, airNm, surfacesNm, rcsAsked, rcsNm,
                jets.FlowKgS, aero is not null, integralNm,
                FinCommandDeg: fins.CommandDeg, FinNowDeg: fins.NowDeg, GimbalsNm: gimbalsNm,
                SpareAccelRadS2: Spare(vehicle, in settings, aero, momentLimiterPerPa, mx, my, mz,
                    new double3(ixx, iyy, izz), Model(demand - left, mx, my, mz)),
                Saturated: slot.Saturated, RcsAxes: phasePlane ? slot.RcsOwns.Count(o => o) : jets.Active ? 3 : 0, RcsFiring: jets.Firing);
            return slot.Last;
        }

        // The phase-plane law's jet sets from the measured jets, and on each model axis whether the
        // jets own it: they give more than the fins in its weaker sense. False without jets.
        private static bool OwnAxes(Vehicle vehicle, Slot slot, KsaAeroSweep.Result? aero, in Settings settings,
            double momentLimiterPerPa, double3 mx, double3 my, double3 mz)
        {
            var alloc = KsaRcsTorqueControl.Measure(vehicle, mx, my, mz, out var modules);
            if (alloc is null)
            {
                return false;
            }

            double[] plus = new double[3], minus = new double[3];
            for (var a = 0; a < 3; a++)
            {
                plus[a] = alloc.Characterise(a, 1).MaxTorqueNm;
                minus[a] = alloc.Characterise(a, -1).MaxTorqueNm;
            }
            slot.Jets = KsaRcsTorqueControl.BuildJetSets(alloc, modules, plus, minus, slot.RcsMinImpulseNms);
            if (slot.Jets is null)
            {
                return false;
            }

            Span<AeroTorqueAllocator.AxisAuthority> fins = stackalloc AeroTorqueAllocator.AxisAuthority[6];
            if (settings.UseSurfaces && aero is not null)
            {
                KsaAeroTorqueControl.TryCharacterise(vehicle, aero, mx, my, mz, momentLimiterPerPa, fins);
            }
            for (var a = 0; a < 3; a++)
            {
                var owns = Math.Min(plus[a], minus[a]) > Math.Min(fins[2 * a].MaxTorqueNm, fins[2 * a + 1].MaxTorqueNm);
                if (owns != slot.RcsOwns[a])
                {
                    // A change of owner starts the axis's law afresh.
                    slot.RcsOwns[a] = owns;
                    slot.RcsEpoch[a]++;
                }
            }
            return true;
        }

        // What each model axis has left, rad/s²: the torque the actuators the loop uses (the lit
        // nozzles, the fins, the jets) give in the axis's weaker sense, less what the step's command
        // took, over the axis's inertia; zero where nothing is left.
        private static double3 Spare(Vehicle vehicle, in Settings settings, KsaAeroSweep.Result? aero,
            double momentLimiterPerPa, double3 mx, double3 my, double3 mz, double3 inertia, double3 usedModel)
        {
            var jets = new RcsTorqueAllocator.AxisAuthority[6];
            var fins = new AeroTorqueAllocator.AxisAuthority[6];
            if (settings.UseRcs) KsaRcsTorqueControl.TryCharacterise(vehicle, mx, my, mz, jets);
            if (settings.UseSurfaces && aero is not null)
                KsaAeroTorqueControl.TryCharacterise(vehicle, aero, mx, my, mz, momentLimiterPerPa, fins);
            var gimbals = settings.UseGimbals;
            double Left(int a, double3 unit)
            {
                var nm = Math.Min(jets[2 * a].MaxTorqueNm, jets[2 * a + 1].MaxTorqueNm)
                    + Math.Min(fins[2 * a].MaxTorqueNm, fins[2 * a + 1].MaxTorqueNm);
                if (gimbals)
                {
                    var probe = unit * Math.Max(vehicle.TotalMass * 9.81 * 1000.0, 1.0);
                    nm += Math.Max(Math.Min(double3.Dot(KsaGimbalControl.PredictLsq(vehicle, probe, out _), unit),
                        -double3.Dot(KsaGimbalControl.PredictLsq(vehicle, -probe, out _), unit)), 0.0);
                }
                return Math.Max(nm - Math.Abs(Axis(usedModel, a)), 0.0) / Axis(inertia, a);
            }
            return new double3(Left(0, mx), Left(1, my), Left(2, mz));
        }

        /// <summary>
        /// The vehicle's principal inertias about the model axes through the centre of mass, with
        /// each part's mass (dry and its tanks' propellant) at its origin; floored at one square
        /// metre times the mass so a point-like craft still turns at a finite rate.
        /// </summary>
        internal static void Inertias(Vehicle vehicle, double3 mx, double3 my, double3 mz,
            out double ixx, out double iyy, out double izz)
        {
            var comF = vehicle.CenterOfMassAsmbF;
            var com = new double3(comF.X, comF.Y, comF.Z);
            ixx = iyy = izz = 0.0;
            foreach (var part in vehicle.Parts.Parts)
            {
                var m = part.DryMass + part.Modules.Get<Tank>().ToArray().Sum(t => vehicle.Parts.PropellantOf(t));
                var r = part.PositionVehicleAsmb - com;
                var r2 = double3.Dot(r, r);
                ixx += m * (r2 - Math.Pow(double3.Dot(r, mx), 2));
                iyy += m * (r2 - Math.Pow(double3.Dot(r, my), 2));
                izz += m * (r2 - Math.Pow(double3.Dot(r, mz), 2));
            }
            var floor = vehicle.TotalMass;
            ixx = Math.Max(ixx, floor);
            iyy = Math.Max(iyy, floor);
            izz = Math.Max(izz, floor);
        }

        // G8, driven by design, not by measurements. Scaled back toward the title's max turn
        // rate when the demand exceeds it. body-model target demand cap, every
        // arm that runs the loop is capped by the one claim it was built on, in
        // the model's own frame where the sphere is measured and the buffer is
        // applied; the cap falls open when the measure is not valid.
        // ---------------------------------------------------------------------

        private static double3 Capped(double3 v, double max)
        {
            // Shrinks v to length max and keeps its direction. A max that is zero, negative or NaN
            // leaves v unchanged. For example, (3, 4, 0) with max 2.5 has length 5 and is scaled
            // by 0.5 to (1.5, 2, 0).
            return max > 0.0 && v.Length() > max ? v * (max / v.Length()) : v;
        }

        // The capture rate for an angle error: the proportional line k*|theta|
        // near the target, and past the knee where it meets the phase plane the
        // square root that arrests on the share of the axis's authority (never
        // below the floor), so the two branches meet rather than cross; the cap
        // bounds both.
        internal static double3 SqrtCapture(double3 theta, double k, double cap, double accel)
        {
            // Works on the error's magnitude and returns the shaped rate along the same direction
            // as theta.
            var angle = theta.Length();
            // A zero or NaN angle, or a gain that is not positive, gives no capture rate; this
            // also keeps the final division by angle away from zero.
            if (!(angle > 0.0) || !(k > 0.0))
            {
                return default;
            }

            // Proportional branch; it is the whole answer whenever accel is not finite.
            var rate = k * angle;
            if (double.IsFinite(accel))
            {
                // Half the axis's acceleration, raised to the floor, is the deceleration the
                // square-root branch assumes.
                var arrest = Math.Max(AuthorityShare * accel, AuthorityFloorRadS2);
                // At this angle the line k·θ meets √(2a(θ − knee/2)) with the same value a/k and
                // the same slope k, so the switch has no jump and no kink. For example, k = 1.25
                // and accel = 0.1 give arrest 0.05 and knee 0.032 rad.
                var knee = arrest / (k * k);
                if (angle > knee)
                {
                    // Continuing that example at θ = 0.1 rad: √(2·0.05·0.084) ≈ 0.092 rad/s, below
                    // the linear 0.125 rad/s, so large errors close no faster than the arrest can
                    // stop.
                    rate = Math.Sqrt(2.0 * arrest * (angle - 0.5 * knee));
                }
            }

            // A cap of zero or less means no cap.
            if (cap > 0.0)
            {
                rate = Math.Min(rate, cap);
            }

            return theta * (rate / angle);
        }

        // The roll authority the nozzles and the jets share, refreshed on the
        // slow roll clock.
        private static double RollAuthority(Vehicle vehicle, Slot slot, double now,
            double3 mx, double3 my, double3 mz, double izz)
        {
            // The cached value is reused for up to RollAuthorityEveryS. A clock that has moved
            // backwards (now < stamp) forces a fresh measurement.
            if (double.IsFinite(slot.RollAccelAt) && now - slot.RollAccelAt < RollAuthorityEveryS
                && now >= slot.RollAccelAt)
            {
                return slot.RollAccel;
            }

            // Stamped before measuring, so even a NaN result is held for the full interval instead
            // of being retried every step.
            slot.RollAccelAt = now;
            var torqueNm = 0.0;
            // The probe is a torque along the roll axis scaled by mass × 9.81 × 1000, with a
            // minimum of 1; only the predicted response to it is used.
            var probe = mz * Math.Max(vehicle.TotalMass * 9.81 * 1000.0, 1.0);
            // Predicts the gimbal torque for the probe in both senses. The smaller roll component,
            // floored at zero, counts, so authority in one direction only adds nothing.
            torqueNm += Math.Max(Math.Min(
                double3.Dot(KsaGimbalControl.PredictLsq(vehicle, probe, out _), mz),
                -double3.Dot(KsaGimbalControl.PredictLsq(vehicle, -probe, out _), mz)), 0.0);
            var allocator = KsaRcsTorqueControl.Measure(vehicle, mx, my, mz, out _);
            if (allocator != null)
            {
                // Characterise(2, ±1) is taken as the jets' roll capacity in each sense; again
                // only the weaker sense, floored at zero, is added.
                torqueNm += Math.Max(Math.Min(allocator.Characterise(2, 1).MaxTorqueNm,
                    allocator.Characterise(2, -1).MaxTorqueNm), 0.0);
            }

            // Dividing by the roll inertia gives rad/s². A non-positive izz or a non-finite torque
            // leaves NaN, which callers treat as "no roll authority known".
            slot.RollAccel = izz > 0.0 && double.IsFinite(torqueNm) ? torqueNm / izz : double.NaN;
            return slot.RollAccel;
        }

        /// <summary>
        /// Keyed weakly on the Vehicle, so a slot lives only as long as its vehicle; Release resets
        /// a slot but never removes it.
        /// </summary>
        private static readonly ConditionalWeakTable<Vehicle, Slot> Slots = new();

        // The RCS priorities the loop always uses, the same on both paths, so the two can
        // be read against each other the way the close-band case is read today:
        // pitch 1.0, yaw 1.0, roll 0.3, where roll is the axis short of DV along the body
        // x.
        private static readonly double[] RcsPriority = { 1.0, 1.0, 0.3 };

        /// <summary>
        /// Formats one axis's jet figures for display. The acceleration uses the weaker of the two
        /// torques. The rate bit is the impulse over the inertia. The turnaround is the larger of
        /// bit²/accel and RcsTrimShiftS × bit. For example, 300/200 kN m on 1e6 kg m² gives 0.2
        /// rad/s² (11.46 deg/s²). A 5000 N m s bit gives 0.005 rad/s, and the turnaround is
        /// max(0.000125, 0.05) = 0.05 rad, about 2.86°.
        /// </summary>
        internal static string FormatFixedRateAccels(double plusNmS, double minusNmS,
            double inertiaKgM2, double bitNms)
        {
            var accel = inertiaKgM2 > 0.0 ? Math.Min(plusNmS, minusNmS) / inertiaKgM2 : 0.0;
            var bit = inertiaKgM2 > 0.0 && double.IsFinite(bitNms) ? bitNms / inertiaKgM2 : double.NaN;
            var trim = accel > 0.0 && double.IsFinite(bit)
                ? Math.Max(bit * bit / accel, RcsTrimShiftS * bit) : double.NaN;
            const double degrees = 180.0 / Math.PI;
            // Invariant formatting keeps the decimal point the same in every locale; inputs that
            // are not usable show up as NaN in the text.
            return FormattableString.Invariant(
                $"{plusNmS / 1000.0:F0}/{minusNmS / 1000.0:F0} kN m, {accel * degrees:F2} deg/s2, rate bit {bit * degrees:F3} deg/s, turnaround {trim * degrees:F2} deg");
        }

        internal static double FixedRateDifferentialNmForTest(double upNmS, double downNmS, double trimNmS)
        {
            // The trim takes torque from the up side and adds it to the down side; whichever side
            // is left weaker sets the usable figure, floored at zero. For example, up 100, down 80
            // and trim 30 give min(70, 110) = 70, while trim 120 gives 0.
            return Math.Max(Math.Min(upNmS - trimNmS, downNmS + trimNmS), 0.0);
        }

        internal static double FixedRateAccelDifferentialNmForTest(double upNmS, double downNmS,
            double trimNmS, double inertiaKgM2)
        {
            // A zero, negative or NaN inertia gives NaN rather than a division.
            if (!(inertiaKgM2 > 0.0))
            {
                return double.NaN;
            }

            return FixedRateDifferentialNmForTest(upNmS, downNmS, trimNmS) / inertiaKgM2;
        }

        /// <summary>
        /// The nav view's body-to-global axes are rotationally equivalent to the
        /// filter's CCI axes at the shared epoch; the RK4 navigation output has no
        /// per-step unit norm, which corrupted the columns' orthonormality and
        /// paid the three extracted angles off proportionally.
        /// </summary>
        internal static void TargetColumns(doubleQuat targetBody2Cci,
            out double3 c0, out double3 c1, out double3 c2)
        {
            // Each column is the image of one body unit axis under the target rotation, so
            // together c0, c1 and c2 are the target's body axes written in CCI.
            c0 = KSA.Double3Ex.Transform(new double3(1.0, 0.0, 0.0), targetBody2Cci);
            c1 = KSA.Double3Ex.Transform(new double3(0.0, 1.0, 0.0), targetBody2Cci);
            c2 = KSA.Double3Ex.Transform(new double3(0.0, 0.0, 1.0), targetBody2Cci);
        }

        internal static void AdvanceColumns(ref double3 c0, ref double3 c1, ref double3 c2,
            double3 rateCci, double dtS)
        {
            // Rodrigues' formula: rotates v about the unit axis by the angle whose cosine and sine
            // are given.
            static double3 Turn(double3 v, double3 unit, double c, double s)
            {
                return v * c + double3.Cross(unit, v) * s + unit * (double3.Dot(unit, v) * (1.0 - c));
            }

            // The turn angle is |rate| × dt; for example, 0.1 rad/s for 2 s turns the columns 0.2
            // rad about the rate direction.
            var mag = rateCci.Length();
            var angle = mag * dtS;
            // A near-zero or non-finite angle leaves the columns as they are; this also avoids
            // dividing by a zero rate magnitude below.
            if (Math.Abs(angle) <= 1e-12 || !double.IsFinite(angle))
            {
                return;
            }

            var unit = rateCci / mag;
            var cs = Math.Cos(angle);
            var sn = Math.Sin(angle);
            // All three columns get the same rigid rotation, so their mutual angles and lengths
            // are preserved.
            c0 = Turn(c0, unit, cs, sn);
            c1 = Turn(c1, unit, cs, sn);
            c2 = Turn(c2, unit, cs, sn);
        }

        internal static void ErrorFromColumns(double3 c0, double3 c1, double3 c2,
            doubleQuat cci2Body, double3 mz, bool rollFree,
            out double3 theta, out double3 thetaPoint, out double3 thetaRoll)
        {
            // Brings the target axes into the current body frame; the three results are the
            // columns of the target's attitude relative to the body.
            var m0 = KSA.Double3Ex.Transform(c0, cci2Body);
            var m1 = KSA.Double3Ex.Transform(c1, cci2Body);
            var m2 = KSA.Double3Ex.Transform(c2, cci2Body);
            // The three components this returns, taken together, form the full error vector theta.
            So3AxisAngle.FromBasisColumns(m0.X, m0.Y, m0.Z, m1.X, m1.Y, m1.Z, m2.X, m2.Y, m2.Z,
                out var tx, out var ty, out var tz);
            theta = new double3(tx, ty, tz);
            // With roll free, the component along the roll axis mz is removed from theta itself.
            if (rollFree)
            {
                theta -= double3.Dot(theta, mz) * mz;
            }

            // thetaPoint always drops the mz component, whether or not roll is free.
            thetaPoint = theta - double3.Dot(theta, mz) * mz;
            // The roll error comes from RollAngle's own measure, not from theta's mz component,
            // and is zero when roll is free.
            thetaRoll = rollFree ? default : RollAngle(c0, c1, c2, cci2Body, mz) * mz;
        }

        // The axis and roll study's secondary read: the
        // angle of attack that drives zero roll moment under the exact model
        // the allocator is built on, summed over the solid nozzles as found,
        // voided nozzles dropped exactly as the build drops them. The
        // TargetDeg the attempts were flown at has no physical meaning; this
        // one is what (0,1) cannot trim, or what (0,2) nulls.
        internal static bool TryLeastRollMoment(KsaAeroSweep.Result? aero, double3 airVelocityBody,
            double rho, double momentLimiterPerPa,
            out double deltaRad, out double momentNowNm, out double momentAtNm, double altitude = 0.0)
        {
            // The out values are set first, so every false return leaves a zero delta and NaN
            // moments.
            deltaRad = 0.0;
            momentAtNm = momentNowNm = double.NaN;
            // A missing moment model or atmosphere, or a reference area or length that is not
            // positive, ends the search.
            if (aero?.BodyMoment is null || aero.Atmosphere is null
                || !(aero.ReferenceArea > 0.0) || !(aero.ReferenceLength > 0.0))
            {
                return false;
            }

            var speedNow = airVelocityBody.Length();
            var qNow = 0.5 * rho * speedNow * speedNow;
            // The limiter factor one angle reads at, the at-the-angle
            // reading adapts the roll factor's exposure.
            if (!(speedNow > 1.0) || !(qNow > FinMeasureMinQPa))
            {
                return false;
            }

            var airHat = airVelocityBody / speedNow;
            // Requires the air to arrive along negative body x, that is, from ahead; flow from
            // behind or fully sideways returns false.
            if (!(-airHat.X > 0.0))
            {
                return false;
            }

            var mach = aero.Atmosphere.Mach(speedNow, altitude);
            var guardRad = KsaAeroSweep.BodyAngleMaxDeg * Math.PI / 180.0;
            // The limiter divides the moment scale by 1 + limiter × q. A missing or non-positive
            // limiter leaves the factor at 1.
            var moderation = 1.0 + (double.IsFinite(momentLimiterPerPa) && momentLimiterPerPa > 0.0
                ? momentLimiterPerPa * qNow : 0.0);
            var scale = qNow * aero.ReferenceArea * aero.ReferenceLength / moderation;

            const int N = 72;
            const double StepRad = 5.0 * Math.PI / 180.0;
            var moments = new double[N];
            var deltas = new double[N];
            for (var k = 0; k < N; k++)
            {
                // Rolls the flow about body x in 5° steps from −180° to +175°, 72 samples in all.
                // Index 36 is zero roll, the current flow.
                var delta = (-180 + (k * 5)) * Math.PI / 180.0;
                deltas[k] = delta;
                var cd = Math.Cos(delta);
                var sd = Math.Sin(delta);
                var alpha = airHat.Y * cd + airHat.Z * sd;
                var beta = Math.Atan2(-airHat.Y * sd + airHat.Z * cd, -airHat.X);
                var trim = Math.Atan2(alpha, -airHat.X);
                // One sample outside the sweep's angle range abandons the whole search, so a false
                // return can come midway.
                if (Math.Abs(beta) > guardRad || Math.Abs(trim) > guardRad)
                {
                    return false;
                }

                aero.BodyMoment.Coefficients(mach, beta, trim, out var roll, out _, out _);
                moments[k] = scale * roll;
            }

            // Index 36 is delta 0, so momentNowNm is the roll moment in the flow as it is now.
            var zero = N / 2;
            momentNowNm = moments[zero];
            double best = double.NaN;
            for (var k = 0; k < N; k++)
            {
                var k1 = (k + 1) % N;
                // Only a positive-to-non-positive change marks a root. The pair (71, 0) wraps
                // across ±180°, and negative-to-positive changes are never used.
                if (!(moments[k] > 0.0 && moments[k1] <= 0.0))
                {
                    continue;
                }

                // Linear interpolation inside the 5° step. For example, moments of 30 and −10 give
                // f = 0.75, so the root is delta_k + 3.75°.
                var f = moments[k] / (moments[k] - moments[k1]);
                // IEEERemainder wraps the estimate into [−π, π]; among several roots the one
                // nearest zero roll wins.
                var estimate = Math.IEEERemainder(deltas[k] + f * StepRad, 2.0 * Math.PI);
                if (double.IsNaN(best) || Math.Abs(estimate) < Math.Abs(best))
                {
                    best = estimate;
                }
            }

            // Without a crossing, the sample with the smallest moment is taken. Near-ties within
            // 1e-9 go to the smaller roll angle, and momentAtNm reports the moment left there.
            if (double.IsNaN(best))
            {
                var argmin = zero;
                for (var k = 0; k < N; k++)
                {
                    if (Math.Abs(moments[k]) < Math.Abs(moments[argmin]) - 1e-9
                        || (Math.Abs(moments[k]) <= Math.Abs(moments[argmin]) + 1e-9
                            && Math.Abs(deltas[k]) < Math.Abs(deltas[argmin])))
                    {
                        argmin = k;
                    }
                }

                best = deltas[argmin];
                momentAtNm = moments[argmin];
            }
            else
            {
                // A found crossing is taken as exactly zero moment.
                momentAtNm = 0.0;
            }

            deltaRad = best;
            return true;
        }

        private static double RollAngle(double3 c0, double3 c1, double3 c2,
            doubleQuat cci2Body, double3 mz)
        {
            // The reference axis is chosen so that it is never nearly parallel to mz: x unless mz
            // leans mostly along x, then y.
            var reference = Math.Abs(mz.X) < 0.6 ? new double3(1.0, 0.0, 0.0) : new double3(0.0, 1.0, 0.0);
            // e1 is a fixed unit vector perpendicular to the roll axis, used as the zero of the
            // roll angle.
            var e1 = double3.Normalize(double3.Cross(mz, reference));
            // Combining the columns with e1's components gives the target's own e1 in CCI, which
            // is then mapped into the body frame.
            var b1 = KSA.Double3Ex.Transform(e1.X * c0 + e1.Y * c1 + e1.Z * c2, cci2Body);
            b1 -= double3.Dot(b1, mz) * mz;
            // The signed angle from e1 to b1 about mz, in (−π, π]. If the projected vector almost
            // vanishes, the roll is reported as 0 rather than an arbitrary angle.
            return !(b1.Length() > 1e-9)
                ? 0.0
                : Math.Atan2(double3.Dot(double3.Cross(e1, b1), mz), double3.Dot(e1, b1));
        }

        private static double3 Inertia(double3 v, double3 mx, double3 my, double3 mz,
            double ixx, double iyy, double izz)
        {
            // Applies a diagonal inertia along the axes mx, my and mz, so the axes must be
            // orthonormal. For example, v = mx with ixx = 2000 returns 2000·mx.
            return ixx * double3.Dot(v, mx) * mx + iyy * double3.Dot(v, my) * my + izz * double3.Dot(v, mz) * mz;
        }

        // The air's moment on the craft (body axes, N m) about its centre of mass as it moves through the air now, its control
        // surfaces at neutral: read from the craft's own aero model, as the sweep reads it.
        private static double3 AirMoment(Vehicle vehicle, KsaAeroSweep.Result aero, doubleQuat cci2Body)
        {
            var body = (IParentBody)vehicle.Parent;
            var r = vehicle.PositionCci;
            var density = aero.Atmosphere.Density(Math.Max(r.Length() - body.MeanRadius, 0.0));
            if (!(density > 0.0)) return default;
            var airVelocity = KSA.Double3Ex.Transform(vehicle.VelocityCci - double3.Cross(body.GetAngularVelocityCci(), r), cci2Body);
            var model = new KSA.Aero.Aerodynamics(vehicle.Parts.Parts);
            foreach (var s in aero.Surfaces) model.Pose(s.Part, 0.0);
            var com = vehicle.CenterOfMassAsmbF;
            model.Forces(-airVelocity, density, new double3(com.X, com.Y, com.Z), out _, out var moment);
            return moment;
        }

        // Project-to-model dot for an axis triple.
        private static double3 Model(double3 v, double3 mx, double3 my, double3 mz)
        {
            // Returns v's components along the three axes in x, y, z order, the frame the slot's
            // model vectors use.
            return new double3(double3.Dot(v, mx), double3.Dot(v, my), double3.Dot(v, mz));
        }

        /// <summary>
        /// Set when the environment variable AFC_X_ATTITUDE_FRAME is "1".
        /// </summary>
        internal static readonly bool WorkerLawOff = Environment.GetEnvironmentVariable("AFC_X_ATTITUDE_FRAME") == "1";

        /// <summary>
        /// What one gimbal-worker attitude sample needs, frozen at the task's
        /// capture.
        /// </summary>
        internal sealed class WorkerFeedback : IGimbalTorqueLaw
        {
            internal readonly UniverseTime T0;
            internal readonly double3 C0, C1, C2, TargetRateCci, Mx, My, Mz;
            internal readonly double Ixx, Iyy, Izz;
            internal readonly bool RollFree;
            internal readonly double Kp, Kd, KpRoll, KdRoll, CaptureMaxRadS, RollCaptureRadS;

            // The rate under which the square root switches to the proportional line, body inertia,
            // for the roll channel the RCS's measured solid-body scale and the fins' at the
            // scalar aero-lift acceleration; NaN when no channel is allowed.
            internal readonly double RollAccelRadS2;
            /// <summary>
            /// Selects the square-root capture (SqrtCapture with Spare) instead of the linear
            /// capture limited by Capped.
            /// </summary>
            internal readonly bool AuthorityCapture;

            /// <summary>
            /// Per-axis accelerations in model order: pointing uses the smaller of X and Y, and
            /// roll uses Z.
            /// </summary>
            internal readonly double3 Spare;
            /// <summary>
            /// When false, Feedback returns zero, so DemandAt gives only the gyroscopic term plus
            /// ConstantNm.
            /// </summary>
            internal readonly bool FeedbackOn;
            /// <summary>
            /// Added to every demand, and returned on its own when the sum is not finite.
            /// </summary>
            internal readonly double3 ConstantNm;

            internal WorkerFeedback(UniverseTime t0, double3 c0, double3 c1, double3 c2,
                double3 targetRateCci, double3 mx, double3 my, double3 mz,
                double ixx, double iyy, double izz, bool rollFree,
                double kp, double kd, double kpRoll, double kdRoll,
                double captureMaxRadS, double rollCaptureRadS, double rollAccelRadS2,
                bool authorityCapture, double3 spare, bool feedbackOn, double3 constantNm)
            {
                T0 = t0;
                C0 = c0;
                C1 = c1;
                C2 = c2;
                TargetRateCci = targetRateCci;
                Mx = mx;
                My = my;
                Mz = mz;
                Ixx = ixx;
                Iyy = iyy;
                Izz = izz;
                RollFree = rollFree;
                Kp = kp;
                Kd = kd;
                KpRoll = kpRoll;
                KdRoll = kdRoll;
                CaptureMaxRadS = captureMaxRadS;
                RollCaptureRadS = rollCaptureRadS;
                RollAccelRadS2 = rollAccelRadS2;
                AuthorityCapture = authorityCapture;
                Spare = spare;
                FeedbackOn = feedbackOn;
                ConstantNm = constantNm;
            }

            /// <summary>
            /// Splits the rate error into its roll part along Mz and the perpendicular rest. Each
            /// part is added to a capture rate (Kp/Kd)·θ, and the sum is scaled by Kd, which gives
            /// Kp·θ + Kd·rate error before any cap. Inertia turns the result into torque. For
            /// example, Kp = 1 and Kd = 1.6 give 0.0625 rad/s for a 0.1 rad error.
            /// </summary>
            internal double3 Feedback(double3 thetaPoint, double3 thetaRoll, double3 rateError)
            {
                if (!FeedbackOn)
                {
                    return default;
                }

                var rollRate = double3.Dot(rateError, Mz) * Mz;
                var perpendicular = rateError - rollRate;
                double3 cPoint;
                double3 cRoll;
                if (AuthorityCapture)
                {
                    // thetaRoll is already zero for RollFree, so the channel's gains carry
                    // no roll torque then.
                    var rollCap = double.IsFinite(RollCaptureRadS) ? RollCaptureRadS : CaptureMaxRadS;
                    // A zero or negative Kd turns the proportional slope to zero, so only the rate
                    // term acts.
                    cPoint = SqrtCapture(thetaPoint, Kd > 0.0 ? Kp / Kd : 0.0, CaptureMaxRadS,
                        Math.Min(Spare.X, Spare.Y));
                    cRoll = SqrtCapture(thetaRoll, KdRoll > 0.0 ? KpRoll / KdRoll : 0.0, rollCap, Spare.Z);
                }
                else
                {
                    // Without the authority path, roll uses its own cap when one is set. It is
                    // lowered toward √(2·0.5·a·|θroll|) but never below CaptureMaxRadS. For
                    // example, a = 0.02 and θroll = 0.5 give 0.1 rad/s.
                    double rollCap = CaptureMaxRadS;
                    if (double.IsFinite(RollCaptureRadS))
                    {
                        rollCap = RollCaptureRadS;
                        if (double.IsFinite(RollAccelRadS2))
                        {
                            rollCap = Math.Min(rollCap,
                                Math.Max(Math.Sqrt(2 * RollBrakingShare * RollAccelRadS2 * thetaRoll.Length()),
                                    CaptureMaxRadS));
                        }
                    }

                    cPoint = Capped(Kd > 0.0 ? Kp / Kd * thetaPoint : default, CaptureMaxRadS);
                    cRoll = Capped(KdRoll > 0.0 ? KpRoll / KdRoll * thetaRoll : default, rollCap);
                }

                // Pointing and roll keep their own gains, and the sum goes through the diagonal
                // inertia, so each body axis is asked for inertia × desired rate change.
                return Inertia(Kd * (cPoint + perpendicular) + KdRoll * (cRoll + rollRate),
                    Mx, My, Mz, Ixx, Iyy, Izz);
            }

            /// <summary>
            /// The demand at one navigation sample's time: the target columns
            /// advanced to the sample, the error against the sampled attitude, the
            /// gyroscopic term and the constant part; the constant part alone when
            /// the sum is not finite.
            /// </summary>
            public double3 DemandAt(in KSA.FlightComputerNavigation nav)
            {
                // Copies the frozen columns so every sample starts from the capture and the stored
                // fields are never advanced.
                var c0 = C0;
                var c1 = C1;
                var c2 = C2;
                // Moves the target on by the time between the capture and this sample, so a later
                // sample is compared with where the target is by then.
                AdvanceColumns(ref c0, ref c1, ref c2, TargetRateCci, (nav.Time - T0).Seconds());
                var cci2Body = doubleQuat.Inverse(nav.Body2Cci);
                ErrorFromColumns(c0, c1, c2, cci2Body, Mz, RollFree,
                    out _, out var thetaPoint, out var thetaRoll);
                // The target rate expressed in body axes minus the measured body rates.
                var rateErrorNow = KSA.Double3Ex.Transform(TargetRateCci, cci2Body) - nav.BodyRates;
                var angularMomentum = Inertia(nav.BodyRates, Mx, My, Mz, Ixx, Iyy, Izz);
                // ω × (Iω), the gyroscopic torque of the current spin, is added so the feedback
                // does not have to cancel it.
                var gyroscopic = double3.Cross(nav.BodyRates, angularMomentum);

                var result = Feedback(thetaPoint, thetaRoll, rateErrorNow) + gyroscopic + ConstantNm;
                // Any non-finite component drops the feedback and gyroscopic parts, so a bad
                // sample still gives a finite demand.
                if (!double.IsFinite(result.X) || !double.IsFinite(result.Y) || !double.IsFinite(result.Z))
                {
                    return ConstantNm;
                }

                return result;
            }

            /// <summary>
            /// The interface call forwards to the public DemandAt, so both routes give the same
            /// result.
            /// </summary>
            double3 IGimbalTorqueLaw.DemandAt(in KSA.FlightComputerNavigation nav) => DemandAt(in nav);
        }
    }
}
