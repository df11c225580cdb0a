/*
 * Turns a KSA vehicle into solver input for idle-engine parking, and turns the solver's answer
 * back into gimbal commands. Build groups nozzles into engines, one per gimbal module and one per
 * loose nozzle. It derives the stack axis from the live engines, drops engines more than 2.5 m
 * past the aft-most live exit along that axis, and samples each gimballed engine's reachable exits
 * by running Swing over the candidate commands. It then solves and packs the chosen commands into
 * a Plan, or returns null with LastNoPlanReason set. Signature fingerprints which modules exist
 * and which engines are active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
///     Idle gimballed engines near the aft-most live exit, carried as solver input and parked onto exits clear of the
///     live engines.
/// </summary>
internal static class KsaIdleEngineParking
{
    /// <summary>Why the last <see cref="Build"/> declined, or the empty string when nothing was wrong.</summary>
    internal static string LastNoPlanReason = "";

    internal const float SlewRangePerS = 0.5f;

    internal const float ParkFrequency = 6.7957044f;

    private const float SettledRad = 1e-4f;

    /// <summary>Hash of the gimbal and engine controllers and of each engine's activity.</summary>
    internal static int Signature(KSA.Vehicle vehicle)
    {
        // RuntimeHelpers.GetHashCode hashes object identity, so the value changes, barring
        // collisions, when a controller instance is replaced or reordered, or when an engine's
        // IsActive flips.
        HashCode h = default;
        foreach (KSA.GimbalController gc in vehicle.Parts.Modules.Get<KSA.GimbalController>())
            h.Add(RuntimeHelpers.GetHashCode(gc));
        foreach (KSA.EngineController ec in vehicle.Parts.Modules.Get<KSA.EngineController>())
        {
            h.Add(RuntimeHelpers.GetHashCode(ec));
            h.Add(ec.IsActive);
        }
        return h.ToHashCode();
    }

    /// <summary>One engine or gimbal module at its neutral position.</summary>
    private sealed class Entry
    {
        internal KSA.GimbalController Gimbal;
        internal bool Live;
        /// <summary>
        /// Running sum of nozzle exits until Build divides it by the count.
        /// </summary>
        internal double3 Exit;
        /// <summary>
        /// Sum of negated exhaust directions, never normalised; it only feeds the stack axis, where
        /// modules with more nozzles weigh more.
        /// </summary>
        internal double3 Direction;
        internal double RadiusM;
    }

    /// <summary>
    ///     Nozzles of one gimbal module count as one engine, live if any of them is active. Returns null, with
    ///     <see cref="LastNoPlanReason"/> set, when there is no live engine or no idle gimballed engine to park.
    /// </summary>
    internal static Plan? Build(KSA.Vehicle vehicle)
    {
        const double TankStageClearanceM = 2.5;

        LastNoPlanReason = "";
        List<Entry> parts = [];
        HashSet<KSA.RocketNozzle> handled = [];

        foreach (KSA.GimbalController gc in vehicle.Parts.Modules.Get<KSA.GimbalController>())
        {
            // A module with a null Gimbal doesn't mark its nozzles handled, so they come back
            // below as fixed engines.
            if (gc.Data.Nozzles.Count == 0 || gc.Gimbal == null) continue;
            Entry g = new() { Gimbal = gc };
            int exits = 0;
            foreach (KSA.RocketNozzle nozzle in gc.Data.Nozzles)
            {
                if (nozzle.Rocket?.Controller?.IsActive ?? false) g.Live = true;
                // Marked even if Add fails, so the nozzle can't return below as a fixed engine.
                handled.Add(nozzle);
                if (Add(g, nozzle)) exits++;
            }
            if (exits == 0) continue;
            // One plume per module; averaging keeps Score and the clearance test agreeing about where it exits.
            g.Exit /= exits;
            parts.Add(g);
        }

        foreach (KSA.RocketNozzle nozzle in vehicle.Parts.Modules.Get<KSA.RocketNozzle>())
        {
            if (handled.Contains(nozzle) || nozzle.Rocket == null) continue;
            Entry p = new() { Live = nozzle.Rocket.Controller?.IsActive ?? false };
            if (Add(p, nozzle)) parts.Add(p);
        }

        double3 axis = double3.Zero;
        foreach (Entry e in parts)
            if (e.Live) axis += e.Direction;

        // Without a live engine there is no stack axis to measure along.
        if (axis.LengthSquared() < 1e-12)
        {
            // Also reached when the live directions cancel out.
            LastNoPlanReason = "no live engine";
            return null;
        }
        axis = axis.Normalized();

        double aft = double.PositiveInfinity;
        foreach (Entry e in parts)
            if (e.Live) aft = Math.Min(aft, double3.Dot(e.Exit, axis));
        // Only the excess over the smallest live projection counts, so exits below it are always
        // kept. Example: with aft at −3.0, an exit at −0.2 is 2.8 m beyond and is dropped, while
        // one at −1.0 is kept. Dropped live engines neither score nor constrain.
        parts.RemoveAll(e => double3.Dot(e.Exit, axis) - aft > TankStageClearanceM);

        IdleEngineParking.Engine[] solverEngines = new IdleEngineParking.Engine[parts.Count];
        int idle = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            Entry p = parts[i];
            KSA.GimbalController? gc = p.Gimbal;
            if (gc is null)
            {
                // Loose nozzles get one exit and zero commands, so they are never moved and, even
                // when live, get no reach margin.
                solverEngines[i] = new IdleEngineParking.Engine(p.Live, p.RadiusM, [ToV3(p.Exit)], [0.0], [0.0]);
                continue;
            }
            var candidates = IdleEngineParking.Commands(gc.Gimbal.ConstrainToCircle);
            IdleEngineParking.V3[] exits = new IdleEngineParking.V3[candidates.Length];
            for (int k = 0; k < candidates.Length; k++)
                exits[k] = ToV3(Swing(gc, p.Exit, candidates[k].y, candidates[k].z));
            if (p.Live)
            {
                // A live engine stays at rest; how far its exit can swing widens the clearance others keep from it.
                double reach = 0;
                // Reach is the farthest any sampled exit lands from the neutral one.
                foreach (IdleEngineParking.V3 v in exits) reach = Math.Max(reach, IdleEngineParking.V3.Distance(v, exits[0]));
                solverEngines[i] = new IdleEngineParking.Engine(true, p.RadiusM, [exits[0]], [0.0], [0.0], ReachM: reach);
            }
            else
            {
                solverEngines[i] = new IdleEngineParking.Engine(false, p.RadiusM, exits,
                    candidates.Select(c => c.y).ToArray(),
                    candidates.Select(c => c.z).ToArray());
                // Only gimballed idle engines count, since loose ones can't move; this count sizes
                // the Plan arrays.
                idle++;
            }
        }

        // No idle gimballed engine: there is nothing to park, so decline rather than publish an empty plan.
        if (idle == 0)
        {
            LastNoPlanReason = FormattableString.Invariant(
                $"no idle gimballed engine within {TankStageClearanceM:F1} m of the aft-most live exit ({parts.Count} engines considered)");
            return null;
        }

        int[] chosen = IdleEngineParking.Solve(solverEngines);

        // Filled in parts order with every idle gimballed engine, including those left at neutral
        // with (0, 0), so n ends equal to idle.
        KSA.GimbalController[] gimbals = new KSA.GimbalController[idle];
        float[] commandY = new float[idle];
        float[] commandZ = new float[idle];
        int n = 0, parked = 0;
        double largest = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            KSA.GimbalController? gc = parts[i].Gimbal;
            if (gc is null || solverEngines[i].Live) continue;
            double cy = solverEngines[i].CommandY[chosen[i]];
            double cz = solverEngines[i].CommandZ[chosen[i]];
            gimbals[n] = gc;
            commandY[n] = (float)cy;
            commandZ[n] = (float)cz;
            n++;
            if (chosen[i] == 0) continue;
            parked++;
            // Commands become radians per axis and combine as one angle: cy = 0.5 on a 0.1 rad
            // limit with cz = 0 gives 0.05 rad, about 2.86°, while a square-corner (1, 1) on equal
            // limits gives √2 times the limit.
            double dy = cy * gc.Gimbal.AxisY.MaxAngle, dz = cz * gc.Gimbal.AxisZ.MaxAngle;
            largest = Math.Max(largest, Math.Sqrt(dy * dy + dz * dz) * 180 / Math.PI);
        }

        return new Plan(gimbals, commandY, commandZ, parked, largest);
    }

    private static bool Add(Entry entry, KSA.RocketNozzle nozzle)
    {
        KSA.Part? parent = nozzle.Parent;
        if (parent is null) return false;
        // Vehicle frame shares the asmb origin, so no reference part is needed.
        float3 exitAsmb = nozzle.FxLocationAsmb, exhaustAsmb, exhaustVehicle;
        double4x4 assembly = parent.MatrixAsmb2VehicleAsmb;
        // The position goes through the full assembly matrix; the exhaust direction below uses
        // only the rotation, as a direction must not be translated.
        exitAsmb = exitAsmb.Transform(float4x4.Pack(ref assembly));
        exhaustAsmb = -nozzle.ExhaustDirectionAsmb;
        doubleQuat orient = parent.Asmb2VehicleAsmb;
        exhaustVehicle = exhaustAsmb.Transform(floatQuat.Pack(ref orient));

        entry.Exit += new double3(exitAsmb.X, exitAsmb.Y, exitAsmb.Z);
        entry.Direction += new double3(exhaustVehicle.X, exhaustVehicle.Y, exhaustVehicle.Z);
        // A module takes its widest nozzle's radius.
        entry.RadiusM = Math.Max(entry.RadiusM, nozzle.FxExitRadius);
        return true;
    }

    /// <summary>Point <paramref name="restVehicle"/> lands on at the given command.</summary>
    /// <remarks>
    ///     Each command is clamped to [-1, 1] and scaled by its axis limit; the rest point is then rotated about the
    ///     gimbal pivot.
    /// </remarks>
    internal static double3 Swing(KSA.GimbalController gc, double3 restVehicle, double commandY, double commandZ)
    {
        KSA.Gimbal gimbal = gc.Gimbal;
        doubleQuat g2v = doubleQuat.Unpack(ref gc.Data.Gimbal2VehicleAsmb);
        double3 pivot = KsaTvcAllocator.GimbalPivot(gc);
        // Moving the point into the gimbal frame, relative to the pivot, lets the deflection turn
        // it about the gimbal axes before it is mapped back.
        double3 localRest = (restVehicle - pivot).Transform(doubleQuat.Inverse(g2v));
        double yRad = Math.Clamp(commandY, -1.0, 1.0) * gimbal.AxisY.MaxAngle;
        double zRad = Math.Clamp(commandZ, -1.0, 1.0) * gimbal.AxisZ.MaxAngle;
        return pivot + localRest.Transform(KSA.Gimbal.ComputeGimbal2Asmb(yRad, zRad)).Transform(g2v);
    }

    private static IdleEngineParking.V3 ToV3(double3 v) => new(v.X, v.Y, v.Z);

    /// <summary>The plan in force on a vehicle and the module signature it was built for.</summary>
    private sealed class Parked
    {
        internal int Signature;
        internal bool Built;
        internal Plan? Plan;
        internal double LastT = double.NaN;
    }

    private static readonly ConditionalWeakTable<KSA.Vehicle, Parked> ParkedBy = new();

    /// <summary>
    ///     Runs on each vehicle tick: while some engines are lit and some gimballed ones idle, the idle ones are slewed
    ///     (at <see cref="SlewRangePerS"/> of their range a second) onto the exits the plan chose. The plan is built again
    ///     whenever the modules or the lit set change; when no plan is left, the engines it parked go back to neutral.
    /// </summary>
    internal static void Tick(KSA.Vehicle vehicle)
    {
        if (vehicle?.Parts is null) return;
        Parked parked = ParkedBy.GetValue(vehicle, static _ => new Parked());
        int signature = Signature(vehicle);
        if (!parked.Built || signature != parked.Signature)
        {
            Plan? before = parked.Plan;
            parked.Plan = Build(vehicle);
            parked.Signature = signature;
            parked.Built = true;
            // Engines the old plan held and the new one does not go back to rest.
            if (before is not null)
                foreach (KSA.GimbalController gc in before.Gimbals)
                    if (parked.Plan is null || Array.IndexOf(parked.Plan.Gimbals, gc) < 0) gc.Command = float2.Zero;
        }
        double now = KSA.Universe.GetElapsedTime().Seconds();
        double dt = double.IsFinite(parked.LastT) && now > parked.LastT ? now - parked.LastT : Core.FrameClock.GridS;
        parked.LastT = now;
        if (parked.Plan is not { } plan) return;
        float step = (float)(SlewRangePerS * dt);
        for (int i = 0; i < plan.Gimbals.Length; i++)
        {
            float2 current = plan.Gimbals[i].Command;
            plan.Gimbals[i].Command = new float2(
                current.X + Math.Clamp(plan.CommandY[i] - current.X, -step, step),
                current.Y + Math.Clamp(plan.CommandZ[i] - current.Y, -step, step));
        }
    }

    /// <param name="Gimbals">Gimballed idle engines the plan commands.</param>
    /// <param name="CommandY">Chosen normalised command.</param>
    /// <param name="CommandZ">Chosen normalised command.</param>
    /// <param name="Parked">How many engines have a non-neutral command.</param>
    /// <param name="LargestDeg">Largest shift, degrees.</param>
    internal sealed record Plan(
        KSA.GimbalController[] Gimbals,
        float[] CommandY,
        float[] CommandZ,
        int Parked,
        double LargestDeg);
}
