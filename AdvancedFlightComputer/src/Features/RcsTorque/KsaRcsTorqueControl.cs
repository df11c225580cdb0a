/*
 * Keeps one reaction-control command per burn plan and turns demanded torques into thruster pulse
 * duties for the pulser worker to fire. A caller measures the live thruster table with Measure,
 * then commits duties through one of three paths: Command (the allocator, with the jet map as a
 * fallback), CommandDuties (raw duties), or CommandPhasePlane (a law whose per-axis jet sets come
 * from BuildJetSets). Each path publishes a Pulses object into the plan's Slot, and Release
 * withdraws it. RunPhasePlane evaluates the three axis laws each period and writes per-jet end
 * times into the slot. TakeDelivered later integrates those end times against the mapped torque
 * and flow to report what was fired. FiredTorqueAlong and FiredFlow read the thrusters' commanded
 * pulse times directly, without using the slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.RcsTranslation;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTorque;

internal static class KsaRcsTorqueControl
{
    /// <summary>
    /// One Slot per burn plan, and the weak table lets a slot go when its plan is collected. Every
    /// entry point reaches the slot through vehicle.FlightComputer.BurnPlan, so a vehicle without a
    /// plan keeps no state here.
    /// </summary>
    private static readonly ConditionalWeakTable<KSA.BurnPlan, Slot> ByBurnPlan = new();

    internal const double PeriodSec = 0.1; // the pulser's grid
    private const int LawRows = 12;   // the phase-plane jet sets: 3 axes x 2 sides x weak/strong
    /// <summary>
    /// The row index just past the twelve law rows, so the thirteen rows counted in Rows are the
    /// law sets plus this one.
    /// </summary>
    private const int DutyRow = 12;
    private const int Rows = 13;      // jet-state rows the pulser keeps end times for
    private const double JetSetShare = 0.1;        // the weak set's share of an axis's reach
    private const double JetSetStrongShare = 0.95; // the strong set's share
    /// <summary>
    /// How many slots hold a non-null command. Publish moves it only when a slot goes from no
    /// command to a command or back, and Reset sets it to zero.
    /// </summary>
    private static int _live;
    private const double JetMapShare = 0.1; // the least share of the best jet the jet map still uses
    private const double WakeS = 0.01;

    /// <summary>
    /// One published command as the worker sees it: module list, duties and the mapped torque and
    /// flow columns. Law is set only on the phase-plane path, where Duty is empty and the law's jet
    /// sets carry the duties instead.
    /// </summary>
    private sealed class Pulses
    {
        public readonly KSA.ThrusterController[] Modules;
        public readonly double[] Duty; // 0..1 of a period, in Modules order
        public readonly Dictionary<KSA.ThrusterController, int> Index;
        public readonly double[] MinPulseS; // the minimum pulse, per module
        public readonly double[] Torque; // N·m per unit duty, mapped for routing
        public readonly double[] Flow;   // kg/s per unit duty, mapped
        public readonly PhasePlaneLaw? Law; // the phase-plane law owns the jets
        // Which thrusters are measured and resolved; the solved duties ride along.
        public Pulses(KSA.ThrusterController[] modules, double[] duty, RcsTorqueAllocator alloc,
            Dictionary<KSA.ThrusterController, int>? sharedIndex = null)
        {
            Modules = modules;
            Duty = duty;
            // A caller whose previous command used the same modules, by reference and in the same
            // order, passes that command's index so the dictionary is not rebuilt.
            Index = sharedIndex ?? IndexOf(modules);
            MinPulseS = MinPulses(modules);
            Torque = alloc.Torque;
            Flow = alloc.Flow;
        }

        // The phase-plane law's firing: the jets, minima, torques and flows of its jet sets.
        public Pulses(PhasePlaneLaw law)
        {
            Modules = law.Jets.Modules;
            Duty = Array.Empty<double>();
            Index = law.Jets.Index;
            MinPulseS = law.Jets.MinPulseS;
            Torque = law.Jets.Torque;
            Flow = law.Jets.Flow;
            Law = law;
        }
    }

    // The row of an axis's jet set: per axis, the positive and negative side, each weak and strong.
    internal static int JetRow(int axis, int way, bool strongest)
        => 4 * axis + 2 * way + (strongest ? 1 : 0);

    /// <summary>
    /// Maps each module to its position by reference identity, not by any equality the controller
    /// type defines. A module listed twice keeps its last position.
    /// </summary>
    private static Dictionary<KSA.ThrusterController, int> IndexOf(KSA.ThrusterController[] modules)
    {
        var index = new Dictionary<KSA.ThrusterController, int>(modules.Length, ReferenceEqualityComparer.Instance);
        for (int i = 0; i < modules.Length; i++)
            index[modules[i]] = i;
        return index;
    }

    /// <summary>
    /// Minimum pulse in seconds per module, with negative values raised to zero and a null entry
    /// given zero.
    /// </summary>
    private static double[] MinPulses(KSA.ThrusterController[] modules)
    {
        double[] min = new double[modules.Length];
        for (int i = 0; i < modules.Length; i++)
            min[i] = modules[i] is not null ? Math.Max(modules[i].MinimumPulseTime, 0f) : 0.0;
        return min;
    }

    // The phase-plane law's jet sets: per axis and side, a weak and a strong share of the
    // axis's reach solved by the allocator (the jet map where it gives under half), each
    // normalised to its busiest jet, with the torque the set gives along its axis. A strong
    // set that would give less than its weak one takes the weak one's duties instead.
    internal static JetSets? BuildJetSets(RcsTorqueAllocator alloc, KSA.ThrusterController[] modules,
        double[] plus, double[] minus, double3 minImpulseNms)
    {
        // Refuses a missing, empty or mismatched table, so every row built below holds exactly n
        // jets in module order.
        if (alloc is null || modules is null || modules.Length != alloc.Count || alloc.Count == 0)
            return null;
        int n = alloc.Count;
        // Twelve rows of n duties laid one after another, indexed by JetRow. A row skipped below
        // stays all zero, and its set torque stays zero.
        double[] duty = new double[LawRows * n];
        double[] setTorque = new double[LawRows];
        double[] scratch = new double[n];
        // The same priority on all three axes when solving each set.
        ReadOnlySpan<double> even = [1.0, 1.0, 1.0];
        for (int axis = 0; axis < 3; axis++)
            for (int way = 0; way < 2; way++)
                for (int s = 0; s < 2; s++)
                {
                    bool strongest = s == 1;
                    int row = JetRow(axis, way, strongest);
                    double sign = way == 0 ? 1.0 : -1.0;
                    double reach = way == 0 ? plus[axis] : minus[axis];
                    // A side with no reach, or a NaN reach, gets no set.
                    if (!(reach > 0.0)) continue;
                    // Example: a plus reach of 200 N·m asks the weak set for 20 N·m and the strong
                    // set for 190 N·m along the axis, with the other two components asked to be
                    // zero.
                    double want = sign * (strongest ? JetSetStrongShare : JetSetShare) * reach;
                    double dx = axis == 0 ? want : 0.0;
                    double dy = axis == 1 ? want : 0.0;
                    double dz = axis == 2 ? want : 0.0;
                    // Cleared so the previous set's duties cannot carry over into this solve.
                    Array.Clear(scratch);
                    RcsTorqueAllocator.Result result = alloc.Allocate(dx, dy, dz, even, scratch);
                    double along = !result.Solved ? 0.0
                        : sign * (axis == 0 ? result.TorqueX : axis == 1 ? result.TorqueY : result.TorqueZ);
                    // An unsolved answer, or one giving under half the wanted torque along the
                    // axis, is replaced by the jet map's duties. The negated test also sends a NaN
                    // torque there.
                    if (!(along >= 0.5 * Math.Abs(want)))
                        JetMapDuties(alloc, dx, dy, dz, scratch);
                    // Dividing by the busiest jet puts it at full duty and keeps the others in
                    // proportion, so the wanted share fixes only the mix of jets, not their level.
                    // Example: duties 0.2 and 0.1 become 1 and 0.5. A set whose duties are all
                    // zero is dropped.
                    double peak = 0.0;
                    for (int j = 0; j < n; j++)
                        peak = Math.Max(peak, scratch[j]);
                    if (!(peak > 0.0)) continue;
                    double given = 0.0;
                    for (int j = 0; j < n; j++)
                    {
                        double d = scratch[j] / peak;
                        duty[row * n + j] = d;
                        // The set's torque along its own axis at the normalised duties, signed so
                        // the wanted side is positive. A set that pushes the wrong way overall
                        // counts as zero.
                        given += sign * alloc.Torque[3 * j + axis] * d;
                    }
                    setTorque[row] = given > 0.0 ? given : 0.0;
                }
        for (int axis = 0; axis < 3; axis++)
            for (int way = 0; way < 2; way++)
            {
                int weak = JetRow(axis, way, false);
                int strong = JetRow(axis, way, true);
                // Keeps each strong set at least as strong as its weak set, so choosing the strong
                // set never gives less torque.
                if (setTorque[strong] < setTorque[weak])
                {
                    setTorque[strong] = setTorque[weak];
                    Array.Copy(duty, weak * n, duty, strong * n, n);
                }
            }
        // Torque and flow are cloned, so the sets keep the values they were built with even if the
        // allocator's arrays change later.
        return new JetSets(modules, duty, setTorque, (double[])alloc.Torque.Clone(),
            (double[])alloc.Flow.Clone(), minImpulseNms);
    }

    /// <summary>
    /// Forgets every slot, so the next command for any plan starts from a fresh Slot with its
    /// epochs, sequence and baselines unset.
    /// </summary>
    internal static void Reset()
    {
        ByBurnPlan.Clear();
        Volatile.Write(ref _live, 0);
    }

    private static void Publish(Slot slot, Pulses? cmd)
    {
        Pulses? before = slot.Cmd;
        slot.Cmd = cmd; // one reference write: the worker takes the old law or the new
        // The counter changes only when a slot gains or loses a command. Replacing one command
        // with another leaves it alone.
        if (before is null && cmd is not null) Interlocked.Increment(ref _live);
        else if (before is not null && cmd is null) Interlocked.Decrement(ref _live);
    }

    /// <summary>
    /// Everything kept for one burn plan: the published command the worker reads, the issuing
    /// loop's last Report, and the pulser's per-jet timing used by RunPhasePlane and TakeDelivered.
    /// </summary>
    private sealed class Slot
    {
        /// <summary>
        /// Volatile because the worker reads it while the issuing side replaces it. Publish is the
        /// only place that writes it.
        /// </summary>
        internal volatile Pulses? Cmd;
        internal volatile Vehicle? Owner;
        internal Report Last;
        /// <summary>
        /// Set to zero by Release and returned by Reached.
        /// </summary>
        internal volatile int Reached;
        // The pulse accounting for the issuing loop, rewritten every period.
        internal KSA.ThrusterController[]? LastModules;
        /// <summary>
        /// The time origin of the pulser's seconds: End, LastRunS and CountedAtS are measured from
        /// it. TakeDelivered reports nothing until EpochValid is set.
        /// </summary>
        internal UniverseTime Epoch;
        internal bool EpochValid;
        internal double[] End = [];     // when each jet state's firing ends
        internal double[] OnTotal = []; // seconds each state has been fired, as known then
        internal double[] Owed = [];
        internal double[] DutyInForce = [];
        internal int Runs;               // transitions since the last drain
        internal int FiringBits;
        internal double[]? CountedFor;  // the state totals Counted is about
        /// <summary>
        /// Each jet's on-time already reported. TakeDelivered subtracts it from the newest total to
        /// get the increment.
        /// </summary>
        internal double[] Counted = [];
        internal bool[] Flying = [];     // whether each state is mid-flight, before this scan
        internal double3 AskedNms; // the torque the newest law asked for since the last drain
        // The phase-plane law keeps its three independent axis states between periods.
        internal readonly PhasePlaneRcs.State[] Pp = new PhasePlaneRcs.State[3];
        /// <summary>
        /// Starts at int.MinValue, so a first law with any other epoch resets each axis to Inside
        /// on first use.
        /// </summary>
        internal readonly int[] PpEpoch =
        [
            int.MinValue, int.MinValue, int.MinValue,
        ];
        internal int AskedSeq = int.MinValue; // the law the jets were last asked for
        internal double LastRunS = double.NaN; // the pulser's delivery grid, end to end
        internal double CountedAtS = double.NaN; // the grid point Counted is about
        internal (KSA.ThrusterController[] Modules, double[] Pulse)? Fired; // the pulse times last written, until taken
    }

    // The phase-plane law's jets: the duty rows, the torque of each set along its axis, the
    // per-axis torque columns, and the minima its windows are carved with.
    internal sealed class JetSets
    {
        internal readonly KSA.ThrusterController[] Modules;
        internal readonly Dictionary<KSA.ThrusterController, int> Index;
        internal readonly int Count;
        /// <summary>
        /// LawRows rows of Count duties, indexed by JetRow, each row normalised so its busiest jet
        /// is at 1.
        /// </summary>
        internal readonly double[] Duty;
        /// <summary>
        /// The torque of each set along its own axis, never negative, indexed by JetRow.
        /// </summary>
        internal readonly double[] SetTorqueNm;
        internal readonly double[] Torque;
        internal readonly double[] AxisTorque; // Torque transposed: one row of Count per axis
        internal readonly double[] Flow;
        internal readonly double[] MinPulseS;
        internal readonly double3 MinImpulseNms;

        internal JetSets(KSA.ThrusterController[] modules, double[] duty, double[] setTorque,
            double[] torque, double[] flow, double3 minImpulse)
        {
            Modules = modules;
            Index = IndexOf(modules);
            Count = modules.Length;
            Duty = duty;
            SetTorqueNm = setTorque;
            Torque = torque;
            // Example with two jets: [t0x,t0y,t0z,t1x,t1y,t1z] becomes [t0x,t1x,t0y,t1y,t0z,t1z],
            // so one axis's column is a contiguous span that the scheduler can slice.
            AxisTorque = new double[3 * Count];
            for (int j = 0; j < Count; j++)
                for (int axis = 0; axis < 3; axis++)
                    AxisTorque[axis * Count + j] = torque[3 * j + axis];
            Flow = flow;
            MinPulseS = MinPulses(modules);
            MinImpulseNms = minImpulse;
        }
    }

    // One phase-plane command: the target columns and rate at T0, the command frame's axes
    // and inertia, the three axis laws and the jet sets they fire.
    internal sealed class PhasePlaneLaw
    {
        /// <summary>
        /// Compared with the slot's AskedSeq. A number the slot has not seen marks a newly issued
        /// command, whose asked torque is recorded once.
        /// </summary>
        internal readonly int Seq;
        internal readonly UniverseTime T0;
        /// <summary>
        /// The target attitude columns at T0. Each period they are advanced by the law's age at
        /// TargetRateCci.
        /// </summary>
        internal readonly double3 C0;
        internal readonly double3 C1;
        internal readonly double3 C2;
        internal readonly double3 TargetRateCci;
        /// <summary>
        /// The command frame's axes. Each axis law takes its error and rate error as components
        /// along one of them.
        /// </summary>
        internal readonly double3 Mx;
        internal readonly double3 My;
        internal readonly double3 Mz;
        internal readonly double3 Inertia;
        internal readonly bool RollFree;
        internal readonly PhasePlaneRcs.Axis[] Axes;
        /// <summary>
        /// Per axis: true runs the law's own step, and false runs the backup law over
        /// BackupHalfBandRad.
        /// </summary>
        internal readonly bool[] Owns;
        internal readonly double[] BackupHalfBandRad;
        /// <summary>
        /// The command epoch per axis. A change resets that axis's phase-plane state.
        /// </summary>
        internal readonly int[] Epoch;
        internal readonly JetSets Jets;

        internal PhasePlaneLaw(int seq, UniverseTime t0, double3 c0, double3 c1, double3 c2,
            double3 targetRateCci, double3 mx, double3 my, double3 mz, double3 inertia,
            bool rollFree, PhasePlaneRcs.Axis[] axes, bool[] owns, double[] backupHalfBandRad,
            int[] epoch, JetSets jets)
        {
            Seq = seq;
            T0 = t0;
            C0 = c0;
            C1 = c1;
            C2 = c2;
            TargetRateCci = targetRateCci;
            Mx = mx;
            My = my;
            Mz = mz;
            Inertia = inertia;
            RollFree = rollFree;
            Axes = axes;
            Owns = owns;
            BackupHalfBandRad = backupHalfBandRad;
            Epoch = epoch;
            Jets = jets;
        }
    }

    // The phase-plane law's firing: the three independent axis laws, each evaluated against
    // the attitude and rate error of the present period, and each firing its own jet sets.
    private static void RunPhasePlane(Slot st, PhasePlaneLaw law,
        in FlightComputerNavigation nav, double now, int n)
    {
        JetSets jets = law.Jets;
        if (jets.Count != n)
            return; // the sets were built for another airframe
        // The target columns are propagated across the law's age to the present instant.
        double3 c0 = law.C0, c1 = law.C1, c2 = law.C2;
        double3 targetRateCci = law.TargetRateCci;
        UniverseTime age = nav.Time - law.T0;
        AttitudeController.AdvanceColumns(
            ref c0, ref c1, ref c2, targetRateCci, age.Seconds());
        // The inverse body attitude takes inertial vectors into the body frame, where the errors
        // and rates are compared.
        doubleQuat cci2Body = doubleQuat.Inverse(nav.Body2Cci);
        AttitudeController.ErrorFromColumns(
            c0, c1, c2, cci2Body, law.Mz, law.RollFree, out _, out double3 qErr, out double3 wErr0);
        // The attitude error and the rate term from ErrorFromColumns are summed into one vector.
        // Each axis below takes the negated component along its command-frame axis.
        double3 feedback = qErr + wErr0;
        // Rate error in body axes: the measured body rate less the target rate carried into the
        // body frame.
        double3 wErr = nav.BodyRates - Double3Ex.Transform(law.TargetRateCci, cci2Body);
        // Which jet states are mid-flight: a jet still firing in any set past now.
        for (int j = 0; j < n; j++)
        {
            bool flying = false;
            for (int r = 0; r < LawRows && !flying; r++)
                flying = st.End[r * n + j] > now + 1e-9;
            st.Flying[j] = flying;
        }
        bool launched = law.Seq != st.AskedSeq; // a new command: its torque is to be said
        st.AskedSeq = law.Seq;
        double gridS = FrameClock.GridS; // one period: nothing switches faster
        for (int m = 0; m < 3; m++)
        {
            // The first law on an axis, or a new epoch there, starts that axis's phase-plane state
            // at Inside. The same epoch keeps the state across periods.
            if (law.Epoch[m] != st.PpEpoch[m])
            {
                st.Pp[m] = PhasePlaneRcs.State.Inside; // a new command epoch on this axis
                st.PpEpoch[m] = law.Epoch[m];
            }
            double3 mCol = m == 0 ? law.Mx : m == 1 ? law.My : law.Mz;
            double inertia = m == 0 ? law.Inertia.X : m == 1 ? law.Inertia.Y : law.Inertia.Z;
            double err = -double3.Dot(feedback, mCol);
            double rateErr = double3.Dot(wErr, mCol);
            // The axis law steps on the pulser grid, not on its configured step.
            PhasePlaneRcs.Axis axis = law.Axes[m] with { StepS = gridS };
            double u;
            double rateBiasRadS = 0.0;
            if (law.Owns[m])
            {
                // Both Step and Backup return the command u and the rate bias that the firing
                // below uses to size its pulses.
                u = PhasePlaneRcs.Step(in axis, err, rateErr, ref st.Pp[m], out rateBiasRadS);
            }
            else
            {
                // An axis the law does not own: its backup law over the half band, where
                // the axis has any authority.
                u = axis.AuthorityRadS2 > 0.0
                    ? PhasePlaneRcs.Backup(law.BackupHalfBandRad[m], axis.RateBitRadS,
                        err, rateErr, ref st.Pp[m], out rateBiasRadS)
                    : 0.0;
            }
            // A u of exactly zero counts as the positive side. The side is used only to pick which
            // weak set's torque is tested.
            int side = u >= 0.0 ? 0 : 1;
            // The strong sets fire when the weak set has no torque on this side or cannot
            // take out the rate bias within one period; the other sets' windows are closed.
            double weakTorque = jets.SetTorqueNm[JetRow(m, side, false)];
            // Example: inertia 1000 kg·m² and a rate bias of 0.01 rad/s need 10 N·m·s. A 50 N·m
            // weak set takes 0.2 s, so against a 0.1 s grid the strong sets fire. A weak set with
            // no torque also forces the strong sets.
            bool strong = !(weakTorque > 0.0) || inertia * Math.Abs(rateBiasRadS) / weakTorque > gridS;
            // The on and off rows are the positive and negative sides of the chosen strength, and
            // both go to the scheduler together.
            int onRow = JetRow(m, 0, strong);
            int offRow = JetRow(m, 1, strong);
            // Cutting the other strength's windows at now means an axis's weak and strong sets do
            // not both stay open past this instant.
            EndRow(st, JetRow(m, 0, !strong), n, now);
            EndRow(st, JetRow(m, 1, !strong), n, now);
            double minImpulse = m == 0 ? jets.MinImpulseNms.X
                : m == 1 ? jets.MinImpulseNms.Y : jets.MinImpulseNms.Z;
            bool fired = RcsPulseScheduler.FireAxis(
                now, u, rateBiasRadS, inertia, minImpulse,
                jets.AxisTorque.AsSpan(m * n, n), jets.Duty.AsSpan(onRow * n, n),
                jets.SetTorqueNm[onRow],
                jets.Duty.AsSpan(offRow * n, n), jets.SetTorqueNm[offRow],
                jets.MinPulseS, st.Flying,
                st.End.AsSpan(onRow * n, n), st.End.AsSpan(offRow * n, n));
            // An axis that fired sets its bit in FiringBits, which TakeDelivered clears. On a new
            // command, the signed torque inertia times u is added once, and only for axes that
            // fired in that first period.
            if (!fired) continue;
            st.FiringBits |= 1 << m;
            if (launched) // the torque asked of this axis by the new command
                st.AskedNms += m == 0 ? new double3(Math.CopySign(inertia * Math.Abs(u), u), 0, 0)
                    : m == 1 ? new double3(0, Math.CopySign(inertia * Math.Abs(u), u), 0)
                    : new double3(0, 0, Math.CopySign(inertia * Math.Abs(u), u));
        }
    }

    /// <summary>
    /// Ends every window in the row at now without extending any: a window already over keeps its
    /// earlier end.
    /// </summary>
    private static void EndRow(Slot st, int row, int n, double now)
    {
        for (int j = 0; j < n; j++)
            st.End[row * n + j] = Math.Min(st.End[row * n + j], now);
    }

    // What was fired since the last drain, as an impulse and its propellant: the integral
    // is the dot of each jet's on-time against its mapped torque and flow, and the time it
    // covers is the pulser's own grid, end to end.
    internal readonly record struct Delivered(
        bool Known, double3 ImpulseNms, double PropellantKg, double SpanS,
        int Runs, int FiringBits, double3 AskedNms);

    // The loop's accounting of what it asked for and what came out: the torque it asked the
    // axes for against the torque the solved duties give, for the diagnostics.
    internal readonly record struct Report(
        bool Active, double3 DemandNm, double3 GivenNm, double3 ForceN,
        double FlowKgS, double ShortfallNm, int Firing, int Thrusters);

    /// <summary>
    /// True only when both lists hold the same controller objects in the same order. A null first
    /// list never matches.
    /// </summary>
    private static bool SameModules(KSA.ThrusterController[]? a, KSA.ThrusterController[] b)
    {
        if (a is null || a.Length != b.Length) return false;
        for (int i = 0; i < b.Length; i++)
            if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>
    /// Counts active thruster modules first so the result is sized exactly, then fills it in the
    /// vehicle's module order. That order is the column order of every table built from this list.
    /// </summary>
    private static KSA.ThrusterController[] Thrusters(KSA.Vehicle vehicle)
    {
        Span<KSA.ThrusterController> modules = vehicle.Parts.Modules.Get<KSA.ThrusterController>();
        int count = 0;
        foreach (KSA.ThrusterController m in modules)
            if (m.IsActive) count++;
        KSA.ThrusterController[] result = new KSA.ThrusterController[count];
        int k = 0;
        foreach (KSA.ThrusterController m in modules)
            if (m.IsActive) result[k++] = m;
        return result;
    }

    // The authority each axis has either way, measured from the live table without
    // commanding anything.
    internal static bool TryCharacterise(Vehicle vehicle, double3 ax, double3 ay,
        double3 az, Span<RcsTorqueAllocator.AxisAuthority> six)
    {
        // Cleared first, so a false return leaves all six authorities at zero.
        six.Clear();
        RcsTorqueAllocator? a = Measure(vehicle, ax, ay, az, out _);
        if (a is null) return false;
        bool any = false;
        for (int axis = 0; axis < 3; axis++)
            for (int way = 0; way < 2; way++)
            {
                // Entry 2*axis+way holds one side: way 0 is the positive direction and way 1 the
                // negative.
                RcsTorqueAllocator.AxisAuthority au = a.Characterise(axis, way == 0 ? 1 : -1);
                six[2 * axis + way] = au;
                any |= au.MaxTorqueNm > 0.0;
            }
        return any;
    }

    // The per-module force, torque and flow table, measured live and resolved onto the
    // given axes. Null when nothing is active or nothing has usable thrust and flow.
    internal static RcsTorqueAllocator? Measure(Vehicle vehicle, double3 ax,
        double3 ay, double3 az, out KSA.ThrusterController[] modules)
    {
        // modules is set before every return, so a null result can still come with a filled module
        // list when no thruster has usable flow.
        modules = [];
        if (vehicle?.Parts is null) return null;
        modules = Thrusters(vehicle);
        if (modules.Length == 0) return null;
        ReadOnlySpan<RocketState> states = RocketStates.Of(vehicle.Parts);
        float3 com = vehicle.TotalMassPropsAsmb.Offset;
        float pressure = vehicle.PhysicsEnvironment.AtmosphericPressure;
        // The control frame is the identity, and the projection onto ax, ay and az below does the
        // resolving.
        RcsCtrlFrame ident = new(floatQuat.Identity);
        int n = modules.Length;
        var alloc = new RcsTorqueAllocator(n);
        int active = 0;
        for (int i = 0; i < n; i++)
        {
            RcsWrenchTable.ComputeLive(modules[i], states, com, pressure, in ident,
                out float3 force, out float3 torque, out float flow);
            var f = new double3(force.X, force.Y, force.Z);
            var t = new double3(torque.X, torque.Y, torque.Z);
            // Each entry is the dot product with one axis. Force and Torque hold three entries per
            // module, in x, y, z order.
            alloc.Force[3 * i + 0] = double3.Dot(f, ax);
            alloc.Force[3 * i + 1] = double3.Dot(f, ay);
            alloc.Force[3 * i + 2] = double3.Dot(f, az);
            alloc.Torque[3 * i + 0] = double3.Dot(t, ax);
            alloc.Torque[3 * i + 1] = double3.Dot(t, ay);
            alloc.Torque[3 * i + 2] = double3.Dot(t, az);
            // A thruster with no positive finite flow, or with exactly zero force, keeps its force
            // and torque but gets zero flow. JetMapDuties and CommandDuties then leave it out.
            bool good = flow > 0f && !Float3Ex.IsExactlyZero(force) && Single.IsFinite(flow);
            alloc.Flow[i] = good ? flow : 0.0;
            if (good) active++;
        }
        // Null when no module has usable flow.
        return active > 0 ? alloc : null;
    }

    // The torque the thrusters are commanded to fire along an axis this step, from each live
    // module's commanded pulse time over the step, and the most all of them could give
    // either way along it.
    internal static bool FiredTorqueAlong(Vehicle vehicle, double3 axisAsmb, double stepS,
        out double firedNm, out double maxPosNm, out double maxNegNm)
    {
        firedNm = maxPosNm = maxNegNm = 0.0;
        if (vehicle?.Parts is null) return false;
        KSA.ThrusterController[] modules = Thrusters(vehicle);
        if (modules.Length == 0
            || !ModuleStateful<KSA.ThrusterController, KSA.ThrusterControllerState,
                KSA.ThrusterControllerGlobalState, EmptyStruct>.TryGetFrom(
                vehicle.Parts.States, out var stateList))
            return false;
        ReadOnlySpan<RocketState> states = RocketStates.Of(vehicle.Parts);
        float3 com = vehicle.TotalMassPropsAsmb.Offset;
        float pressure = vehicle.PhysicsEnvironment.AtmosphericPressure;
        RcsCtrlFrame ident = new(floatQuat.Identity);
        // The step is floored at a millisecond, so a zero or negative step still divides cleanly.
        double period = Math.Max(stepS, 1e-3);
        foreach (KSA.ThrusterController module in modules)
        {
            RcsWrenchTable.ComputeLive(module, states, com, pressure, in ident,
                out _, out float3 moment, out _);
            double tAxis = double3.Dot(new double3(moment.X, moment.Y, moment.Z), axisAsmb);
            if (!Double.IsFinite(tAxis)) continue;
            // Authority sums every live module's torque, split by sign, whether or not it is
            // fuelled or commanded.
            if (tAxis > 0.0)
                maxPosNm += tAxis;
            else
                maxNegNm += -tAxis;
            ref readonly KSA.ThrusterControllerState gs = ref stateList.States[module.StatesIdx];
            // Example: a 0.03 s commanded pulse over a 0.1 s step is duty 0.3, and at 40 N·m along
            // the axis it adds 12 N·m.
            double dSet = Math.Clamp(gs.CommandPulseTime / period, 0.0, 1.0);
            if (!gs.IsPropellantAvailable || dSet <= 0.0) continue;
            firedNm += dSet * tAxis;
        }
        // True whenever the thruster states were found, even if nothing fires.
        return true;
    }

    // The propellant flow the thrusters are commanded to draw this step, from each live
    // module's commanded pulse time over the step, and how many of them fire.
    internal static bool FiredFlow(Vehicle vehicle, double stepS,
        out double flowKgS, out int firing)
    {
        flowKgS = 0.0;
        firing = 0;
        if (vehicle?.Parts is null) return false;
        KSA.ThrusterController[] modules = Thrusters(vehicle);
        if (modules.Length == 0
            || !ModuleStateful<KSA.ThrusterController, KSA.ThrusterControllerState,
                KSA.ThrusterControllerGlobalState, EmptyStruct>.TryGetFrom(
                vehicle.Parts.States, out var stateList))
            return false;
        ReadOnlySpan<RocketState> states = RocketStates.Of(vehicle.Parts);
        float3 com = vehicle.TotalMassPropsAsmb.Offset;
        float pressure = vehicle.PhysicsEnvironment.AtmosphericPressure;
        RcsCtrlFrame ident = new(floatQuat.Identity);
        double period = Math.Max(stepS, 1e-3);
        for (int i = 0; i < modules.Length; i++)
        {
            ref readonly KSA.ThrusterControllerState gs = ref stateList.States[modules[i].StatesIdx];
            double dSet = Math.Clamp(gs.CommandPulseTime / period, 0.0, 1.0);
            // Only fuelled modules with a positive commanded duty count toward the flow and the
            // firing count. A module whose live flow is not finite is skipped as well.
            if (!gs.IsPropellantAvailable || dSet <= 0.0) continue;
            RcsWrenchTable.ComputeLive(modules[i], states, com, pressure, in ident,
                out _, out _, out float f);
            if (!Single.IsFinite(f)) continue;
            flowKgS += dSet * f;
            firing++;
        }
        return true;
    }

    // Measures the table, then commits the allocator's duties for the demanded torque.
    internal static Report Command(Vehicle vehicle, double3 torqueAsmb,
        double3 ax, double3 ay, double3 az,
        ReadOnlySpan<double> priority, bool jetMapFallback = false)
    {
        RcsTorqueAllocator? alloc;
        KSA.ThrusterController[] modules;
        using (PerfTracker.Scope _ = new PerfTracker.Scope("Rcs.Measure"))
            alloc = Measure(vehicle, ax, ay, az, out modules);
        return Command(vehicle, torqueAsmb, ax, ay, az, priority, alloc, modules,
            jetMapFallback);
    }

    // The same, with the per-vehicle work already done: a caller holding the measured
    // table pays for one measurement, not several.
    internal static Report Command(Vehicle vehicle, double3 torqueAsmb,
        double3 ax, double3 ay, double3 az,
        ReadOnlySpan<double> priority, RcsTorqueAllocator? alloc,
        KSA.ThrusterController[] modules, bool jetMapFallback = false)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        // Without a burn plan there is no slot, so nothing is published or recorded.
        if (vehicle is null || plan is null) return default;
        using PerfTracker.Scope perf = new("Rcs.Command");
        Slot st = ByBurnPlan.GetValue(plan, _ => new Slot());
        st.Owner = vehicle;
        // A missing or mismatched table withdraws any command already published, so the worker
        // stops firing the old duties.
        if (alloc is null || modules.Length != alloc.Count)
        {
            Publish(st, null);
            st.Last = default;
            return default;
        }
        // The demanded torque resolved onto the three axes the table was measured on.
        double demX = double3.Dot(torqueAsmb, ax);
        double demY = double3.Dot(torqueAsmb, ay);
        double demZ = double3.Dot(torqueAsmb, az);
        double[] duty = new double[alloc.Count];
        RcsTorqueAllocator.Result result;
        using (PerfTracker.Scope __ = new("Rcs.Allocate"))
            result = alloc.Allocate(demX, demY, demZ, priority, duty);
        // Did the answer give back what was asked, along the dominant demanded axis? An
        // unsolved answer counts as "gave nothing".
        double demMax = Math.Max(Math.Abs(demX), Math.Max(Math.Abs(demY), Math.Abs(demZ)));
        // Ties pick X before Y before Z. The torque is signed so that a positive value went the
        // demanded way. Example: for demand (0, 5000, -2000) N·m, Y is dominant, and a solved
        // TorqueY of 300 gives 300, under 500, so it counts as a refusal.
        double dom = !result.Solved ? 0.0
            : Math.Abs(demX) >= demMax ? result.TorqueX * Math.Sign(demX)
            : Math.Abs(demY) >= demMax ? result.TorqueY * Math.Sign(demY)
            : result.TorqueZ * Math.Sign(demZ);
        // Demands of 1000 N·m or less never count as refusals. The jet map replaces the duties
        // only when the caller allowed it, and its result always counts as solved.
        if (demMax > 1000.0 && dom < 0.1 * demMax)
        {
            DumpRefusal(vehicle, alloc, demX, demY, demZ, priority, result.Solved);
            if (jetMapFallback) result = JetMapDuties(alloc, demX, demY, demZ, duty);
        }
        // A still-unsolved answer withdraws the command rather than leaving the previous duties in
        // force.
        if (!result.Solved)
        {
            Publish(st, null);
            st.Last = default;
            return default;
        }
        // Reuses the previous command's index when it covers the same modules.
        Pulses? before = st.Cmd;
        Dictionary<KSA.ThrusterController, int>? shared = before is not null
            && SameModules(before.Modules, modules) ? before.Index : null;
        Publish(st, new Pulses(modules, duty, alloc, shared));
        st.Last = new Report(true,
            new double3(demX, demY, demZ),
            new double3(result.TorqueX, result.TorqueY, result.TorqueZ),
            new double3(result.ForceX, result.ForceY, result.ForceZ),
            result.FlowKgS, result.ShortfallNm, result.Firing, alloc.Count);
        return st.Last;
    }

    // The raw-matrix firing for a diagnostic, committed the same way as the demand-driven
    // paths: one duty per thruster in module order, clamped to 0..1 and dropped below 1e-4
    // or where the thruster has no flow.
    internal static Report CommandDuties(Vehicle vehicle, double3 torqueAsmb,
        double3 ax, double3 ay, double3 az,
        RcsTorqueAllocator? alloc, KSA.ThrusterController[] modules, ReadOnlySpan<double> duties)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        if (vehicle is null || plan is null) return default;
        using PerfTracker.Scope perf = new("Rcs.CommandDuties");
        Slot st = ByBurnPlan.GetValue(plan, _ => new Slot());
        st.Owner = vehicle;
        // Too few duties withdraws any command, the same as a missing table does.
        if (alloc is null || modules.Length != alloc.Count || duties.Length < alloc.Count)
        {
            Publish(st, null);
            st.Last = default;
            return default;
        }
        double demX = double3.Dot(torqueAsmb, ax);
        double demY = double3.Dot(torqueAsmb, ay);
        double demZ = double3.Dot(torqueAsmb, az);
        int n = alloc.Count;
        var duty = new double[n];
        double tx = 0, ty = 0, tz = 0, fx = 0, fy = 0, fz = 0, flow = 0;
        int firing = 0;
        for (int i = 0; i < n; i++)
        {
            // Example: 1.3 becomes 1, NaN and -0.2 become 0, 0.00005 is dropped, and any duty on a
            // thruster with no flow is dropped.
            double d = Double.IsFinite(duties[i]) ? Math.Clamp(duties[i], 0.0, 1.0) : 0.0;
            if (d < 1e-4 || !(alloc.Flow[i] > 0.0)) d = 0.0;
            duty[i] = d;
            if (d <= 0.0) continue;
            firing++;
            tx += alloc.Torque[3 * i] * d;
            ty += alloc.Torque[3 * i + 1] * d;
            tz += alloc.Torque[3 * i + 2] * d;
            fx += alloc.Force[3 * i] * d;
            fy += alloc.Force[3 * i + 1] * d;
            fz += alloc.Force[3 * i + 2] * d;
            flow += alloc.Flow[i] * d;
        }
        // The shortfall is the length of the unmet torque. Demand (100,0,0) against given
        // (80,0,-20) leaves (20,0,20), about 28.3 N·m.
        double reX = demX - tx, reY = demY - ty, reZ = demZ - tz;
        double shortfall = Math.Sqrt(reX * reX + reY * reY + reZ * reZ);
        Pulses? before = st.Cmd;
        Dictionary<KSA.ThrusterController, int>? shared = before is not null
            && SameModules(before.Modules, modules) ? before.Index : null;
        Publish(st, new Pulses(modules, duty, alloc, shared));
        st.Last = new Report(true,
            new double3(demX, demY, demZ),
            new double3(tx, ty, tz),
            new double3(fx, fy, fz),
            flow, shortfall, firing, n);
        return st.Last;
    }

    // The per-axis jet map: for each demanded axis, find the module that gives the most
    // torque about it, then share the demand evenly over every fuelled jet that gives at
    // least JetMapShare of that best, capped at full duty. Returns what the duties give.
    internal static RcsTorqueAllocator.Result JetMapDuties(RcsTorqueAllocator alloc,
        double dx, double dy, double dz, double[] duty)
    {
        // Starts from zero duties, so whatever the caller held in duty is overwritten.
        Array.Clear(duty);
        int n = alloc.Count;
        double[] demands = [dx, dy, dz];
        for (int axis = 0; axis < 3; axis++)
        {
            double demand = demands[axis];
            if (Math.Abs(demand) < 1.0) continue; // about no demanded torque
            // best is the largest torque any fuelled jet gives in the demanded direction.
            double best = 0.0;
            for (int m = 0; m < n; m++)
                if (alloc.Flow[m] > 0.0
                    && alloc.Torque[3 * m + axis] * Math.Sign(demand) > best)
                    best = alloc.Torque[3 * m + axis] * Math.Sign(demand);
            if (best <= 0.0) continue; // no jet gives torque that way
            // Example: demand 30 N·m about x, with fuelled jets giving 40, 20 and 3. best is 40
            // and the cut is 4, so the 3 N·m jet is left out. The sum is 60, each of the other two
            // gets load 0.5, and together they give 30.
            double sameWaySum = 0.0;
            for (int m = 0; m < n; m++)
                if (alloc.Flow[m] > 0.0
                    && alloc.Torque[3 * m + axis] * Math.Sign(demand) >= JetMapShare * best)
                    sameWaySum += alloc.Torque[3 * m + axis] * Math.Sign(demand);
            // Every qualifying jet gets the same load, capped at 1 when the demand exceeds what
            // all of them give together.
            double load = Math.Min(Math.Abs(demand) / sameWaySum, 1.0);
            for (int m = 0; m < n; m++)
                if (alloc.Flow[m] > 0.0
                    && alloc.Torque[3 * m + axis] * Math.Sign(demand) >= JetMapShare * best)
                    duty[m] = Math.Min(duty[m] + load, 1.0);
        }
        // The totals count each firing jet's torque on all three axes, so one axis's jets show up
        // in the others' torque and in the shortfall.
        double tx = 0, ty = 0, tz = 0, fx = 0, fy = 0, fz = 0, flow = 0;
        int firing = 0;
        for (int i = 0; i < n; i++)
        {
            if (!(duty[i] > 0.0)) continue;
            firing++;
            tx += alloc.Torque[3 * i] * duty[i];
            ty += alloc.Torque[3 * i + 1] * duty[i];
            tz += alloc.Torque[3 * i + 2] * duty[i];
            fx += alloc.Force[3 * i] * duty[i];
            fy += alloc.Force[3 * i + 1] * duty[i];
            fz += alloc.Force[3 * i + 2] * duty[i];
            flow += alloc.Flow[i] * duty[i];
        }
        double rx = dx - tx, ry = dy - ty, rz = dz - tz;
        // Always reported as solved, even when no jet qualified and every duty is zero.
        return new RcsTorqueAllocator.Result(true, tx, ty, tz, fx, fy, fz, flow,
            Math.Sqrt(rx * rx + ry * ry + rz * rz), firing);
    }

    // Names the refusal the instant it happens, with everything the table says: the
    // demand, the priority tuple, and each thruster's torque and flow. Warn, not debug:
    // a silent firing stage is a debugging blind spot.
    private static void DumpRefusal(Vehicle vehicle, RcsTorqueAllocator alloc,
        double dx, double dy, double dz, ReadOnlySpan<double> priority, bool solved)
    {
        var sb = new System.Text.StringBuilder();
        // Invariant formatting writes numbers the same way under any culture.
        sb.Append(FormattableString.Invariant(
            $"[AFC] RCS refused a torque on '{vehicle.Id}' ({(solved ? "solved, gave under a tenth" : "unsolved")}): demand {dx:F0} {dy:F0} {dz:F0} N m, priority"));
        foreach (double p in priority) sb.Append(FormattableString.Invariant($" {p:G4}"));
        sb.Append(FormattableString.Invariant(
            $"; {alloc.Count} thrusters, torque x y z N m / flow kg/s:"));
        for (int m = 0; m < alloc.Count; m++)
            sb.Append(FormattableString.Invariant(
                $" [{alloc.Torque[3 * m]:G6} {alloc.Torque[3 * m + 1]:G6} {alloc.Torque[3 * m + 2]:G6} / {alloc.Flow[m]:G6}]"));
        // Keyed on the vehicle and on solved versus unsolved, so the two kinds of refusal are
        // logged under separate keys.
        LogHelper.WarnOnce("rcs-refusal-" + vehicle.Id + "-" + (solved ? "solved" : "unsolved"), sb.ToString());
    }

    // Hands the jets to a phase-plane law.
    internal static void CommandPhasePlane(Vehicle vehicle, PhasePlaneLaw law)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        // A law without jet sets is ignored, and the previous command stays.
        if (vehicle is null || plan is null || law?.Jets is null) return;
        Slot st = ByBurnPlan.GetValue(plan, _ => new Slot());
        st.Owner = vehicle;
        // The issuing loop's Last report is left as it was; only the command changes.
        Publish(st, new Pulses(law));
    }

    // Frees the jets, so the worker never keeps firing a stale command.
    internal static void Release(Vehicle vehicle)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        // Does nothing for a plan with no slot. Otherwise it withdraws the command and clears
        // owner, report and Reached, while the pulser's timing and baselines stay.
        if (plan is not null && ByBurnPlan.TryGetValue(plan, out Slot? st))
        {
            Publish(st, null);
            st.Owner = null;
            st.Last = default;
            st.Reached = 0;
        }
    }

    // The issuing loop's accounting: the last command's torque demand, the torque it
    // gives, what it draws.
    internal static Report Last(Vehicle vehicle)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        // Default when there is no plan or slot, so Active reads false.
        return plan is not null && ByBurnPlan.TryGetValue(plan, out Slot? st)
            ? st.Last : default;
    }

    internal static int Reached(Vehicle vehicle)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        // Zero when there is no plan or slot.
        return plan is not null && ByBurnPlan.TryGetValue(plan, out Slot? st) ? st.Reached : 0;
    }

    /// <summary>
    /// The pulser worker, run on each vehicle tick: takes the vehicle's published command, retires
    /// the time since its last run from the jets' end times, plans the new ones (the phase-plane law
    /// through RunPhasePlane, plain duties through PlanDuty over one grid period) and fires each
    /// thruster for its on-time within the coming step by writing its commanded pulse time. A new
    /// set of modules starts fresh tables; with no command nothing is written.
    /// </summary>
    internal static void RunPulser(Vehicle vehicle)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        if (plan is null || !ByBurnPlan.TryGetValue(plan, out Slot? st)) return;
        Pulses? cmd = st.Cmd;
        if (cmd is null || vehicle!.Parts is null
            || !ModuleStateful<KSA.ThrusterController, KSA.ThrusterControllerState,
                KSA.ThrusterControllerGlobalState, EmptyStruct>.TryGetFrom(vehicle.Parts.States, out var stateList))
            return;
        UniverseTime time = Universe.GetElapsedTime();
        if (!st.EpochValid)
        {
            st.Epoch = time;
            st.EpochValid = true;
        }
        double nowS = (time - st.Epoch).Seconds();
        int n = cmd.Modules.Length;
        if (!SameModules(st.LastModules, cmd.Modules) || st.OnTotal.Length != n)
        {
            st.LastModules = cmd.Modules;
            st.End = new double[Rows * n];
            st.OnTotal = new double[n];
            st.Owed = new double[n];
            st.DutyInForce = new double[n];
            st.Flying = new bool[n];
            st.LastRunS = nowS;
        }
        RcsPulseScheduler.Elapse(st.LastRunS, nowS, st.End, Rows, n, st.OnTotal, DutyRow, st.DutyInForce, st.Owed);
        double gridS = FrameClock.GridS;
        if (cmd.Law is { } law)
        {
            FlightComputerNavigation nav = new() { Body2Cci = vehicle.GetAsmb2Cci(), BodyRates = vehicle.BodyRates, Time = time };
            RunPhasePlane(st, law, in nav, nowS, n);
        }
        else
        {
            RcsPulseScheduler.PlanDuty(nowS, gridS, cmd.Duty, cmd.MinPulseS,
                st.End.AsSpan(DutyRow * n, n), st.Owed, st.DutyInForce, gridS);
        }
        st.Runs++;
        st.Reached++;
        st.LastRunS = nowS;
        // Each thruster fires for its on-time in any row within the coming step.
        double stepS = double.IsFinite(FrameClock.SpanS) && FrameClock.SpanS > 0.0 ? FrameClock.SpanS : gridS;
        double[] fired = new double[n];
        for (int j = 0; j < n; j++)
        {
            double on = 0.0;
            for (int r = 0; r < Rows; r++)
                on += RcsPulseScheduler.OnBetween(st.End[r * n + j], nowS, nowS + stepS);
            stateList!.States[cmd.Modules[j].StatesIdx].CommandPulseTime = fired[j] = Math.Min(on, stepS);
        }
        st.Fired = (cmd.Modules, fired);
    }

    /// <summary>
    /// The pulse times (s) the pulser last wrote for the vehicle's jets, in its modules' order, taken
    /// once: null when it wrote none since the last take.
    /// </summary>
    internal static (KSA.ThrusterController[] Modules, double[] Pulse)? TakeFired(Vehicle vehicle)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        if (plan is null || !ByBurnPlan.TryGetValue(plan, out Slot? st)) return null;
        var fired = st.Fired;
        st.Fired = null;
        return fired;
    }

    // Everything the pulser fired since the last drain: each jet's on-time up to now,
    // less what was already counted, against its mapped torque and flow. The first drain
    // against a new set of state totals only sets the baseline and reports unknown.
    internal static Delivered TakeDelivered(Vehicle vehicle)
    {
        var plan = vehicle?.FlightComputer?.BurnPlan;
        if (plan is null || !ByBurnPlan.TryGetValue(plan, out Slot? st)) return default;
        // Reads the command once, so one drain works against a single published command.
        Pulses? cmd = st.Cmd;
        int runs = st.Runs;
        int firingBits = st.FiringBits;
        double3 asked = st.AskedNms;
        // The counters are drained before any check, so a drain that reports nothing still clears
        // them.
        st.Runs = 0;
        st.FiringBits = 0;
        st.AskedNms = default;
        // Nothing is known until the pulser has run against this command's modules, set its epoch
        // and recorded a finite grid point.
        if (cmd is null || !SameModules(st.LastModules, cmd.Modules) || !st.EpochValid
            || !double.IsFinite(st.LastRunS))
            return default;
        int n = cmd.Modules.Length;
        // Refuses totals or columns sized for another module count.
        if (st.OnTotal.Length != n || cmd.Torque.Length < 3 * n || cmd.Flow.Length < n)
            return default;
        FrameClock.Frame? frame = FrameClock.Current;
        // Now on the pulser's own clock, never earlier than its last run, so the span given to
        // FiredBetween never runs backward.
        double nowS = Math.Max(
            ((frame is not null ? frame.Start : Universe.GetElapsedTime()) - st.Epoch).Seconds(),
            st.LastRunS);
        // CountedFor is compared by reference: a new OnTotal array from the pulser means a new
        // baseline.
        bool fresh = st.CountedFor != st.OnTotal || st.Counted.Length != n;
        if (fresh)
        {
            st.Counted = new double[n];
            st.CountedFor = st.OnTotal;
        }
        double ix = 0, iy = 0, iz = 0, propellant = 0;
        for (int j = 0; j < n; j++)
        {
            double on = st.OnTotal[j]
                + RcsPulseScheduler.FiredBetween(st.End, Rows, n, j, st.LastRunS, nowS);
            // Example: 1.5 s on now against 1.2 s counted is 0.3 s, and a jet giving 50 N·m about
            // x adds 15 N·m·s there. A fresh baseline reports zero for every jet.
            double delta = fresh ? 0.0 : on - st.Counted[j];
            st.Counted[j] = on;
            // A total that fell or did not move adds nothing, but it still becomes the new
            // baseline.
            if (!(delta > 0.0)) continue;
            ix += cmd.Torque[3 * j] * delta;
            iy += cmd.Torque[3 * j + 1] * delta;
            iz += cmd.Torque[3 * j + 2] * delta;
            propellant += cmd.Flow[j] * delta;
        }
        // The span runs from the previous drain's grid point. After a fresh baseline it is zero
        // and Known is false.
        double span = fresh || !double.IsFinite(st.CountedAtS) ? 0.0 : nowS - st.CountedAtS;
        st.CountedAtS = nowS;
        return new Delivered(!fresh, new double3(ix, iy, iz), propellant, span,
            runs, firingBits, asked);
    }
}
