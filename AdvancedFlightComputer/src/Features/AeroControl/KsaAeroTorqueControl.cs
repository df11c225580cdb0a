/*
 * Turns a demanded vehicle torque into control-surface angles once per beat. Command gets the
 * vehicle's Slot, passes Measure the slot's surface list to obtain an allocator, and projects the
 * demand onto the allocator's axes. It then takes one of three paths: fins alone, fins plus priced
 * backup thruster columns from FillBackupColumns, or smooth mode, where the fins are asked for the
 * demand minus the part the backup can cover. On success every surface is commanded and the
 * outcome is stored as the slot's Report. On failure Release sends every surface to neutral. All
 * working arrays live in the Slot and are reused across beats.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Guidance.Numerics.Flight;
using Brutal.Numerics;
using KSA;
using StarMap.API;

namespace AdvancedFlightComputer.Features.AeroControl;

/// <summary>
/// Drives the stock control surfaces from measured aero tables: builds the torque allocator's
/// per-surface tables, allocates the demanded torque across the surfaces (optionally sharing it with
/// backup thrusters) and commands each surface to its angle.
/// </summary>
internal static partial class KsaAeroTorqueControl
{
    /// <summary>Below this dynamic pressure the surfaces have no bite.</summary>
    private const double MinQPa = 50.0;

    /// <summary>Base price per Nm handed to the backup pricing.</summary>
    private const double BackupPricePerNm = 0.02;

    /// <summary>Floor of the backup price per Nm.</summary>
    private const double MinBackupPricePerNm = 0.004;

    /// <summary>Shortfall share cap handed to the backup pricing.</summary>
    private const double BackupShortfallCapShare = 0.25;

    /// <summary>Share of a backup block's one-beat reach that may be dispatched.</summary>
    private const double BackupFastShare = 0.5;

    /// <summary>
    /// Keyed by vehicle; each Slot is created on first use by SlotOf and lives as long as its
    /// vehicle is referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<Vehicle, Slot> Slots = new();
    /// <summary>
    /// Shared by TryCharacterise and Release, which clear it before and after use, so it holds
    /// nothing between calls.
    /// </summary>
    private static readonly List<ControlSurface> ScratchSurfaces = new();

    /// <summary>
    /// Built from Measure's breakdown with the allocation outcome layered on by a with-expression;
    /// failure paths fill only ShortfallNm.
    /// </summary>
    internal readonly record struct Report(
        int Surfaces,            // fins that fed the tables
        double3 GivenNm,         // torque per axis the fins were told to give (vehicle frame, Nm)
        double ShortfallNm,      // demand the fins could not reach (Nm)
        double3 ForceN,          // resultant body force the fins commit (N)
        double Mach,             // regime read this call
        double QPa,              // dynamic pressure (Pa)
        double AlphaDeg,         // angle of attack, signed (chord up positive), deg
        double BetaDeg,          // sideslip, signed (right-of-chord positive), deg
        bool InTable,            // the regime the fins are reading is on their grid
        double[]? CommandDeg = null,    // each fin's signed deflection commanded, already applied (deg)
        double[]? NowDeg = null,        // each fin's deflection now, the state it was asked to move from (deg)
        double[]? BackupDuty = null);   // per backup thruster the use the allocator asked for; null when no backup was allocated

    /// <summary>Per-vehicle reusable buffers, held alongside the surface list.</summary>
    private sealed class Slot
    {
        /// <summary>
        /// Command indexes this list in step with the allocator's surface index, so entry i is the
        /// fin that column i commands.
        /// </summary>
        public readonly List<ControlSurface> Surfaces = new();
        /// <summary>
        /// Reusable list kept with the surfaces; Release empties it.
        /// </summary>
        public readonly List<ControlSurface> LiveScratch = new();
        /// <summary>
        /// BuildCore's fin-to-table pairs when a slot is supplied; always emptied again before
        /// BuildCore returns.
        /// </summary>
        public readonly List<(ControlSurface Surface, KsaAeroSweep.SurfaceTable Table)> RowsScratch = new();
        /// <summary>
        /// Overwritten for each surface in BuildCore; only the first 3×samples entries are
        /// meaningful.
        /// </summary>
        public double[]? TorqueScratch;
        public double[]? ForceScratch;
        /// <summary>
        /// The Report's CommandDeg points at this same array, so an earlier Report's values change
        /// on the next Command.
        /// </summary>
        public double[]? CommandDeg;
        /// <summary>
        /// Shared with the Report's NowDeg in the same way as CommandDeg.
        /// </summary>
        public double[]? NowDeg;
        /// <summary>
        /// Zero when no beat length or no rate is known.
        /// </summary>
        public double[]? Reach;                    // this beat's travel per surface
        /// <summary>
        /// Laid out x,y,z per thruster, so thruster n occupies entries 3n to 3n+2.
        /// </summary>
        public double[]? BackupTorque;             // per-thruster torque, vehicle frame (3 per thruster)
        /// <summary>
        /// NaN for a thruster whose flow is not positive and finite.
        /// </summary>
        public double[]? BackupCost;               // per-thruster price of one more unit fire
        public double[]? BackupUse;                // filled by the allocator: per-thruster use
        public Report Last;                        // what this vehicle's fins were last asked for

        // --- smooth mode: the lagged torque target of this vehicle's fins ---
        public bool LaggedKnown;
        /// <summary>
        /// Valid only while LaggedKnown is true; reset whenever smooth mode is left or the vehicle
        /// is released.
        /// </summary>
        public double3 LaggedNm;                   // vehicle frame, Nm
    }

    /// <summary>
    /// Builds the allocator's per-surface torque and force tables at the given flight condition,
    /// projected on the given axes.
    /// </summary>
    internal static AeroTorqueAllocator Build(KsaAeroSweep.Result aero,
        IReadOnlyList<ControlSurface> live, double mach, double q,
        double alpha, double beta, double divisor, double3 comShift,
        double3 ax, double3 ay, double3 az, List<ControlSurface> surfaces, bool noseFirst = false) =>
        BuildCore(aero, live, mach, q, alpha, beta, divisor, comShift, ax, ay, az, surfaces,
            noseFirst ? KsaAeroSweep.TableSet.NoseForward : KsaAeroSweep.TableSet.Primary, null);

    /// <summary>
    /// The same build with the table set chosen by the caller.
    /// </summary>
    internal static AeroTorqueAllocator Build(KsaAeroSweep.Result aero,
        IReadOnlyList<ControlSurface> live, double mach, double q,
        double alpha, double beta, double divisor, double3 comShift,
        double3 ax, double3 ay, double3 az, List<ControlSurface> surfaces, KsaAeroSweep.TableSet set) =>
        BuildCore(aero, live, mach, q, alpha, beta, divisor, comShift, ax, ay, az, surfaces, set, null);

    /// <summary>
    /// Pairs each live fin with its first usable table, then fills the allocator with one torque
    /// and one force sample per tabulated deflection. Returns null when there is no aero data, a
    /// reference size is not positive, or no fin has a usable table.
    /// </summary>
    private static AeroTorqueAllocator BuildCore(KsaAeroSweep.Result aero,
        IReadOnlyList<ControlSurface> live, double mach, double q,
        double alpha, double beta, double divisor, double3 comShift,
        double3 ax, double3 ay, double3 az, List<ControlSurface> surfaces,
        KsaAeroSweep.TableSet set, Slot? slot)
    {
        // Cleared first so that every null return leaves the caller's list empty.
        surfaces.Clear();
        // Written as !(x > 0) so NaN reference sizes are rejected as well.
        if (aero?.Surfaces is null || !(aero.ReferenceArea > 0.0) || !(aero.ReferenceLength > 0.0))
        {
            return null;
        }

        // Coefficients scale by q*S for force and q*S*L for moment; the moment is moved onto the
        // given CoM offset and divided by the divisor.
        double a = q * aero.ReferenceArea;
        // a is q·S (force scale) and b is q·S·L (moment scale); for q = 2000 Pa, S = 3 m², L = 2 m
        // this gives a = 6000 and b = 12000.
        double b = a * aero.ReferenceLength;
        double3 c = comShift;
        // Zero, negative, NaN and infinite divisors all fall back to 1, so the torque is left
        // unscaled.
        divisor = divisor > 0.0 && double.IsFinite(divisor) ? divisor : 1.0;

        // Without a slot, a fresh list is built for this call.
        List<(ControlSurface Surface, KsaAeroSweep.SurfaceTable Table)> rows =
            slot is not null ? slot.RowsScratch : new List<(ControlSurface, KsaAeroSweep.SurfaceTable)>();
        rows.Clear();

        // The finally clears the rows on every exit, so the slot list keeps no references to
        // surfaces.
        try
        {
            // Surfaces without a usable table drop out.
            foreach (ControlSurface fin in live)
            {
                foreach (KsaAeroSweep.SurfaceTable table in aero.Surfaces)
                {
                    // A table is taken only if it belongs to the same part object, has at least
                    // two deflection samples, and has one force table per sample.
                    if (!ReferenceEquals(table.Part, fin.Part) || table.DeflectionDeg.Length <= 1 ||
                        table.ForceTables(set).Length != table.DeflectionDeg.Length)
                    {
                        continue;
                    }

                    rows.Add((fin, table));
                    // Only the first matching table per fin is used; later duplicates are ignored.
                    break;
                }
            }

            if (rows.Count == 0)
            {
                return null;
            }

            // Sized to the fins that found a table, not to all live fins.
            AeroTorqueAllocator allocator = new(rows.Count);
            for (int s = 0; s < rows.Count; s++)
            {
                KsaAeroSweep.SurfaceTable table = rows[s].Table;
                int n = table.DeflectionDeg.Length;
                // Three axis values per deflection sample; a fin tabulated at 5 deflections needs
                // 15 entries.
                int need = 3 * n;
                double[] torque = slot is not null
                    ? EnsureCapacity(ref slot.TorqueScratch, need)
                    : new double[need];
                double[] force = slot is not null
                    ? EnsureCapacity(ref slot.ForceScratch, need)
                    : new double[need];
                for (int i = 0; i < n; i++)
                {
                    BodyAeroTable ce = table.ForceTables(set)[i];
                    BodyAeroTable cf = table.MomentTables(set)[i];
                    // Mach is clamped to the force table's range, and that same value is fed to
                    // the moment table.
                    double machIn = Math.Clamp(mach, ce.MachMin, ce.MachMax);
                    ce.Coefficients(machIn, alpha, beta, out double cx, out double cy, out double cz);
                    cf.Coefficients(machIn, alpha, beta, out double cu, out double cv, out double cw);
                    double3 fb = new(a * cx, a * cy, a * cz);
                    // The moment about the reference point plus c × F moves it onto the shifted
                    // CoM. With c = (1,0,0) m and F = (0,0,100) N, the cross term is (0,−100,0)
                    // Nm. Only the torque, not the force, is divided by the divisor.
                    double3 tau = (new double3(b * cu, b * cv, b * cw) + double3.Cross(c, fb)) / divisor;
                    // Torque and force are stored as their dot products with ax, ay and az, i.e.
                    // along the allocator's three axes.
                    torque[3 * i + 0] = double3.Dot(tau, ax);
                    torque[3 * i + 1] = double3.Dot(tau, ay);
                    torque[3 * i + 2] = double3.Dot(tau, az);
                    force[3 * i + 0] = double3.Dot(fb, ax);
                    force[3 * i + 1] = double3.Dot(fb, ay);
                    force[3 * i + 2] = double3.Dot(fb, az);
                }

                // Spans are cut to need because the scratch arrays may be longer than this
                // surface's samples.
                allocator.SetSurface(s, table.DeflectionDeg,
                    new ReadOnlySpan<double>(torque, 0, need),
                    new ReadOnlySpan<double>(force, 0, need));
                // Added in the same order as allocator index s, which keeps the caller's list
                // aligned with the allocator.
                surfaces.Add(rows[s].Surface);
            }

            return allocator;
        }
        finally
        {
            rows.Clear();
        }
    }

    /// <summary>
    /// The characterisation alone: the per-axis authority, both signs, with no command and no
    /// mutation of the surfaces.
    /// </summary>
    internal static bool TryCharacterise(Vehicle vehicle, KsaAeroSweep.Result aero,
        double3 ax, double3 ay, double3 az, double momentLimiterPerPa,
        Span<AeroTorqueAllocator.AxisAuthority> six)
    {
        // Cleared first so a false return leaves all six entries at their defaults.
        six.Clear();
        ScratchSurfaces.Clear();
        try
        {
            AeroTorqueAllocator? allocator = Measure(
                vehicle, aero, ax, ay, az, momentLimiterPerPa, ScratchSurfaces, out _);
            if (allocator is null)
            {
                return false;
            }

            // Layout is [2a] for the positive sign and [2a+1] for the negative sign of axis a, so
            // six must hold at least six entries.
            for (int a = 0; a < 3; a++)
            {
                six[2 * a] = allocator.Characterise(a, +1);
                six[2 * a + 1] = allocator.Characterise(a, -1);
            }

            return true;
        }
        finally
        {
            ScratchSurfaces.Clear();
        }
    }

    /// <summary>
    /// Characterise, allocate against the demand, command each surface, keep a breakdown. On a
    /// failed cycle the surfaces are released to neutral so no deflection is stranded.
    /// </summary>
    internal static Report Command(Vehicle vehicle, KsaAeroSweep.Result aero,
        double3 torqueAsmb, double3 mx, double3 my, double3 mz, ReadOnlySpan<double> priority,
        double momentLimiterPerPa, double stepS = 0.0,
        RcsTorque.RcsTorqueAllocator backup = null, double smoothS = 0.0,
        double3 backupReachPlusNm = default, double3 backupReachMinusNm = default)
    {
        // Clamps a wanted torque to half of what the backup can reach in one beat, per sign.
        static double Take(double want, double plus, double minus) =>
            Math.Clamp(want, -0.5 * Math.Max(minus, 0.0), 0.5 * Math.Max(plus, 0.0));

        using PerfTracker.Scope scope = new("Fins.Command");
        // Creates the slot on the vehicle's first command.
        Slot slot = SlotOf(vehicle);
        AeroTorqueAllocator allocator;
        Report breakdown;
        using (new PerfTracker.Scope("Fins.Measure"))
        {
            allocator = Measure(vehicle, aero, mx, my, mz, momentLimiterPerPa,
            slot.Surfaces, out breakdown);
        }

        // With no allocator the whole demand magnitude is reported as shortfall. Release runs
        // first because it resets Last.
        if (allocator is null)
        {
            Release(vehicle);
            slot.Last = breakdown with { ShortfallNm = torqueAsmb.Length() };
            return slot.Last;
        }

        // Project the demanded torque onto the allocator's axes.
        double demandX = double3.Dot(torqueAsmb, mx);
        double demandY = double3.Dot(torqueAsmb, my);
        double demandZ = double3.Dot(torqueAsmb, mz);

        int n = allocator.Count;
        // Length-exact buffers, so arrays handed out in Reports match the fin count.
        double[] command = EnsureExact(ref slot.CommandDeg, n);
        double[] now = EnsureExact(ref slot.NowDeg, n);
        double[] reach = EnsureExact(ref slot.Reach, n);
        // The allocator writes deflections into command, so it starts from zero each beat.
        Array.Clear(command);
        for (int i = 0; i < n; i++)
        {
            // Rate 60 deg/s over a 0.02 s beat gives a reach of 1.2 deg; without a beat length or
            // rate, reach is 0.
            now[i] = slot.Surfaces[i].DeflectionDeg;
            // The largest change the surface can make this cycle at its rate.
            reach[i] = stepS > 0.0 && slot.Surfaces[i].RateDegS > 0.0
                ? slot.Surfaces[i].RateDegS * stepS
                : 0.0;
        }

        // Smooth mode: the fins follow a lagged copy of the demand, and the backup takes what the
        // lag leaves behind, within its reach.
        bool smooth = smoothS > 0.0 && stepS > 0.0 && backup is not null && backup.Count > 0;
        double[]? duty = null;
        AeroTorqueAllocator.Result result;
        if (smooth)
        {
            // On the first smooth beat the lag is seeded with the torque the current deflections
            // give, so it starts from what the fins deliver rather than from zero.
            if (!slot.LaggedKnown)
            {
                AeroTorqueAllocator.Result delivered = allocator.Evaluate(now, 0.0, 0.0, 0.0, true);
                slot.LaggedNm = new double3(delivered.TorqueX, delivered.TorqueY, delivered.TorqueZ);
                slot.LaggedKnown = true;
            }

            // κ = step/(lag + step) is always between 0 and 1; for a 0.02 s beat and a 0.18 s lag,
            // κ = 0.1, so the lag closes 10% of the gap each beat.
            double kappa = stepS / (smoothS + stepS);
            double3 demand = new(demandX, demandY, demandZ);
            slot.LaggedNm += kappa * (demand - slot.LaggedNm);

            // The part of the demand the lag has not reached yet, limited to what the backup can
            // cover this beat.
            double3 residual = demand - slot.LaggedNm;
            double3 deliverable = new(
                Take(residual.X, backupReachPlusNm.X, backupReachMinusNm.X),
                Take(residual.Y, backupReachPlusNm.Y, backupReachMinusNm.Y),
                Take(residual.Z, backupReachPlusNm.Z, backupReachMinusNm.Z));

            // The fins are asked for the demand net of what the backup covers.
            double3 leftover = demand - deliverable;
            using (new PerfTracker.Scope("Fins.Allocate"))
            {
                result = allocator.Allocate(leftover.X, leftover.Y, leftover.Z, priority, command,
                now, reach);
            }

            // The lag is reset to what the fins achieved, so the next beat lags from there. The
            // result is then re-evaluated at the commanded deflections against the full demand.
            if (result.Solved)
            {
                slot.LaggedNm = new double3(result.TorqueX, result.TorqueY, result.TorqueZ);
                result = allocator.Evaluate(command, demandX, demandY, demandZ, true);
            }
        }
        else
        {
            // Leaving smooth mode forgets the lag, so the next smooth entry reseeds it from the
            // current deflections.
            slot.LaggedKnown = false;

            // The backup thrusters' torque and price are handed to the allocator as extra columns
            // past the surfaces'.
            int backupCount = FillBackupColumns(backup, priority, slot);

            if (backupCount > 0)
            {
                // The allocator fills within; it is zeroed first so no earlier beat's use carries
                // over.
                double[] use = EnsureExact(ref slot.BackupUse, backupCount);
                System.Span<double> within = use.AsSpan(0, backupCount);
                within.Clear();
                using (new PerfTracker.Scope("Fins.Allocate"))
                {
                    result = allocator.Allocate(demandX, demandY, demandZ, priority, command, now, reach,
                    new ReadOnlySpan<double>(slot.BackupTorque, 0, 3 * backupCount),
                    new ReadOnlySpan<double>(slot.BackupCost, 0, backupCount),
                    within);
                }

                if (result.Solved)
                {
                    // The slot's own array is exposed as the duty, so it changes on the next beat;
                    // on the smooth path duty stays null.
                    duty = slot.BackupUse;
                }
            }
            else
            {
                using (new PerfTracker.Scope("Fins.Allocate"))
                {
                    result = allocator.Allocate(demandX, demandY, demandZ, priority, command, now, reach);
                }
            }
        }

        // An unsolved allocation leaves nothing commanded: surfaces go neutral and the whole
        // demand is reported as shortfall.
        if (!result.Solved)
        {
            Release(vehicle);
            slot.Last = breakdown with { ShortfallNm = torqueAsmb.Length() };
            return slot.Last;
        }

        // Apply the signed deflections.
        for (int i = 0; i < slot.Surfaces.Count; i++)
        {
            slot.Surfaces[i].Command(command[i]);
        }

        // CommandDeg, NowDeg and BackupDuty are references to slot arrays, not copies.
        slot.Last = breakdown with
        {
            GivenNm = new double3(result.TorqueX, result.TorqueY, result.TorqueZ),
            ShortfallNm = result.ShortfallNm,
            ForceN = new double3(result.ForceX, result.ForceY, result.ForceZ),
            CommandDeg = command,
            NowDeg = now,
            BackupDuty = duty
        };
        return slot.Last;
    }

    /// <summary>
    /// Fills the per-thruster columns the allocator dispatches with and returns how many thrusters
    /// the block carries: each one's torque, and the price of one more unit fire (its flow times the
    /// backup price). A thruster without a usable flow gets zero torque and a NaN cost; a price that
    /// cannot be computed offers no backup at all.
    /// </summary>
    private static int FillBackupColumns(RcsTorque.RcsTorqueAllocator? backup,
        ReadOnlySpan<double> priority, Slot slot)
    {
        // An absent or empty backup gives no extra columns.
        if (backup is null || backup.Count == 0)
        {
            return 0;
        }

        int thrusters = backup.Count;
        // A single price per unit flow for the whole block, worked out from the block's torque,
        // flow and the axis priority.
        double pricePerNm = AttitudeControlMath.BackupPricePerKgS(
            backup.Torque, backup.Flow, priority,
            BackupPricePerNm, MinBackupPricePerNm, BackupShortfallCapShare);
        // A NaN or infinite price withdraws the whole backup rather than pricing thrusters with
        // it.
        if (!double.IsFinite(pricePerNm))
        {
            return 0;
        }

        // Capacity-only buffers; Command slices exactly 3×thrusters and thrusters entries from
        // them.
        double[] torque = EnsureCapacity(ref slot.BackupTorque, 3 * thrusters);
        double[] cost = EnsureCapacity(ref slot.BackupCost, thrusters);
        for (int n = 0; n < thrusters; n++)
        {
            double flow = backup.Flow[n];
            // NaN flow fails the > 0 test, so it counts as unknown like zero or negative flow.
            bool known = flow > 0.0 && double.IsFinite(flow);
            for (int a = 0; a < 3; a++)
            {
                // An unusable thruster keeps its column with zero torque, so its index still lines
                // up with backup's thrusters.
                torque[3 * n + a] = known ? backup.Torque[3 * n + a] : 0.0;
            }

            // A flow of 0.5 kg/s at a price of 0.02 costs 0.01 per unit fire.
            cost[n] = known ? flow * pricePerNm : double.NaN;
        }

        return thrusters;
    }

    /// <summary>
    /// The report from the vehicle's last command, or the default when there is none.
    /// </summary>
    internal static Report Last(Vehicle vehicle) =>
        vehicle is not null && Slots.TryGetValue(vehicle, out Slot slot) ? slot.Last : default;

    /// <summary>
    /// Drops the vehicle's cached state and returns its control surfaces to neutral.
    /// </summary>
    internal static void Release(Vehicle vehicle)
    {
        // A null vehicle is ignored entirely, with no state reset and no surface commanded.
        if (vehicle is null)
        {
            return;
        }

        // The slot itself stays in the table; only its contents are reset.
        if (Slots.TryGetValue(vehicle, out Slot slot))
        {
            slot.Last = default;
            slot.Surfaces.Clear();
            slot.LiveScratch.Clear();
            slot.RowsScratch.Clear();

            // The lagged torque must not outlive the reset.
            slot.LaggedKnown = false;
        }

        // When ControlSurfaces.Any is false no surface is commanded.
        if (!ControlSurfaces.Any)
        {
            return;
        }

        // The surfaces are collected afresh rather than taken from the slot's list, which was just
        // cleared.
        ScratchSurfaces.Clear();
        try
        {
            ControlSurfaces.Collect(vehicle, ScratchSurfaces);
            foreach (ControlSurface surface in ScratchSurfaces)
            {
                // Zero is neutral, so no deflection is left stranded after a reset.
                surface.Command(0.0);
            }
        }
        finally
        {
            ScratchSurfaces.Clear();
        }
    }

    /// <summary>
    /// GetValue runs the factory only when the vehicle has no entry yet.
    /// </summary>
    private static Slot SlotOf(Vehicle vehicle) => Slots.GetValue(vehicle, static _ => new Slot());

    /// <summary>Buffer of exactly the given length, reallocated only when the length changes.</summary>
    private static double[] EnsureExact(scoped ref double[]? buf, int length)
    {
        // Going from length 4 to 5 allocates a zeroed array and drops the old contents; an equal
        // length keeps the array untouched.
        if (buf is null || buf.Length != length)
        {
            buf = new double[length];
        }

        return buf;
    }

    /// <summary>
    /// Buffer of at least the given length; callers read only the prefix they need.
    /// </summary>
    private static double[] EnsureCapacity(scoped ref double[]? buf, int length)
    {
        // A larger buffer is kept: an array of 30 serves a request for 15 without allocating.
        if (buf is null || buf.Length < length)
        {
            buf = new double[length];
        }

        return buf;
    }
}
