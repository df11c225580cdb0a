/*
 * Plans the passes of a split burn forward, each from the orbit the one before it leaves. For
 * every allocation the step factory is asked for the pass's burn (time and delta-v) on the orbit
 * so far, no earlier than the end of the last pass's burn; the finite burn is laid on a flight
 * plan of its own, whose burn conic is the orbit the next pass starts from. The engines' staged
 * full-throttle phases are drawn down pass by pass, so each pass's burn time is the one the
 * lighter craft will need and the chain knows how much delta-v the stages on board cannot cover.
 * A preview plans on past a shortfall and reports it; an execution stops there (FuelShort).
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static class MultiPassForwardChainPlanner
{
    /// <summary>Seconds after a pass's cutoff before the next pass may fire.</summary>
    private const double PassGapS = 1.0;

    /// <summary>
    /// One pass per allocation, planned forward from the craft's trajectory at <paramref name="now"/>.
    /// With <paramref name="execution"/> set, a pass the stages cannot pay for ends the chain.
    /// </summary>
    public static PassPreviewResult PlanForwardChain(Vehicle source, PassAllocation[] allocations, UniverseTime now,
        PassStepFactory stepFactory, bool execution)
    {
        PatchedConic? patch = source.FlightPlan.TryFindPatch(now)
            ?? (source.Orbit is { } orbit ? new PatchedConic(orbit, null, UniverseTime.EndOfTime) : null);
        if (patch is null)
            return new PassPreviewResult(Array.Empty<PassPreview>(), true, "NO ORBIT", PassPlanFailure.Other, null);

        FiniteBurnPhase[] phases = FiniteBurns.FullThrottlePhases(source).ToArray();
        double onBoard = OnBoardDv(phases);
        double planned = 0.0;
        var passes = new List<PassPreview>(allocations.Length);
        UniverseTime earliest = now;
        for (int i = 0; i < allocations.Length; i++)
        {
            PassStep? step = stepFactory(patch.Orbit, allocations[i].DvCapMs, earliest);
            if (step is not { } s)
                return Stopped(passes, string.Create(Fmt.Inv, $"PASS {i + 1} HAS NO BURN POINT"), PassPlanFailure.Other, onBoard, planned);

            double dv = s.DvVlf.Length();
            if (execution && planned + dv > onBoard * (1.0 + 0.001))
                return Stopped(passes, PageText.FuelShort(planned + dv, onBoard), PassPlanFailure.FuelShort, onBoard, planned + dv);

            var (plan, after) = BuildPassFlightPlan(source, patch, s.BurnTime, s.DvVlf, phases);
            if (after is null)
                return Stopped(passes, string.Create(Fmt.Inv, $"PASS {i + 1} COULD NOT BE LAID ON THE PLAN"), PassPlanFailure.Other, onBoard, planned);

            passes.Add(new PassPreview(s.BurnTime, s.DvVlf, plan, BurnSeconds(phases, dv)));
            planned += dv;
            phases = AfterBurn(phases, dv);
            patch = after;
            earliest = (after.BurnTrajectory?.Cutoff ?? s.BurnTime) + PassGapS;
        }
        return new PassPreviewResult(passes.ToArray(), false, "", PassPlanFailure.None, Short(onBoard, planned));
    }

    /// <summary>
    /// The forecast of one pass: <paramref name="patch"/> up to the burn, then the conic the finite
    /// burn of <paramref name="dvVlf"/> at <paramref name="time"/> leaves (the craft's phases now).
    /// The second item is that conic; null when the burn could not be laid on the plan.
    /// </summary>
    public static (FlightPlan Plan, PatchedConic? AfterBurn) BuildPassFlightPlan(Vehicle source, PatchedConic? patch,
        UniverseTime time, double3 dvVlf)
        => BuildPassFlightPlan(source, patch, time, dvVlf, FiniteBurns.FullThrottlePhases(source));

    private static (FlightPlan Plan, PatchedConic? AfterBurn) BuildPassFlightPlan(Vehicle source, PatchedConic? patch,
        UniverseTime time, double3 dvVlf, ReadOnlySpan<FiniteBurnPhase> phases)
    {
        FlightPlan plan = FlightPlan.CreateUninitialized(source.Hash);
        Orbit? orbit = patch?.Orbit ?? source.Orbit;
        if (orbit is null)
            return (plan, null);
        var before = new PatchedConic(orbit, patch?.StartTime, UniverseTime.EndOfTime);
        plan.Patches.Add(before);
        PatchedConic? after = FiniteBurns.TryAddFiniteBurn(plan, before, time, dvVlf, phases, out _);
        return (plan, after);
    }

    /// <summary>Seconds at full throttle for <paramref name="dvMs"/>; infinity when the phases cannot give it, NaN without thrust.</summary>
    public static double BurnSeconds(ReadOnlySpan<FiniteBurnPhase> phases, double dvMs)
    {
        if (!FiniteBurns.HasThrust(phases))
            return double.NaN;
        double elapsed = 0.0;
        foreach (FiniteBurnPhase p in phases)
        {
            if (p.Thrust <= 0 || p.MassFlowRate <= 0)
                continue;
            double ve = p.Thrust / p.MassFlowRate;
            double phaseDv = PhaseDv(p);
            if (dvMs <= phaseDv)
                return elapsed + p.StartMass / p.MassFlowRate * (1.0 - Math.Exp(-dvMs / ve));
            dvMs -= phaseDv;
            elapsed += p.Duration;
        }
        return double.PositiveInfinity;
    }

    /// <summary>The delta-v <paramref name="seconds"/> of full throttle give; the whole on board when it runs out first.</summary>
    public static double DvInSeconds(ReadOnlySpan<FiniteBurnPhase> phases, double seconds)
    {
        double dv = 0.0;
        foreach (FiniteBurnPhase p in phases)
        {
            if (p.Thrust <= 0 || p.MassFlowRate <= 0 || seconds <= 0)
                continue;
            double t = Math.Min(seconds, p.Duration);
            dv += p.Thrust / p.MassFlowRate * Math.Log(p.StartMass / (p.StartMass - p.MassFlowRate * t));
            seconds -= t;
        }
        return dv;
    }

    /// <summary>The delta-v the phases hold; infinity when a phase never ends.</summary>
    public static double OnBoardDv(ReadOnlySpan<FiniteBurnPhase> phases)
    {
        double sum = 0.0;
        foreach (FiniteBurnPhase p in phases)
        {
            if (p.Thrust > 0 && p.MassFlowRate > 0)
                sum += PhaseDv(p);
        }
        return sum;
    }

    // the delta-v of one phase burnt to its end
    private static double PhaseDv(in FiniteBurnPhase p)
    {
        double endMass = p.StartMass - p.MassFlowRate * p.Duration;
        return double.IsFinite(p.Duration) && endMass > 0
            ? p.Thrust / p.MassFlowRate * Math.Log(p.StartMass / endMass)
            : double.PositiveInfinity;
    }

    // the phases left once dvMs has been burnt at full throttle
    private static FiniteBurnPhase[] AfterBurn(FiniteBurnPhase[] phases, double dvMs)
    {
        double seconds = BurnSeconds(phases, dvMs);
        if (!double.IsFinite(seconds))
            return double.IsNaN(seconds) ? phases : Array.Empty<FiniteBurnPhase>();
        var left = new List<FiniteBurnPhase>(phases.Length);
        foreach (FiniteBurnPhase p in phases)
        {
            if (seconds >= p.Duration)
            {
                seconds -= p.Duration;
                continue;
            }
            double burnt = Math.Max(0.0, seconds);
            left.Add(new FiniteBurnPhase(p.Thrust, p.MassFlowRate, p.StartMass - p.MassFlowRate * burnt,
                p.Duration - burnt, p.EndsWithStaging));
            seconds = 0.0;
        }
        return left.ToArray();
    }

    private static double? Short(double onBoard, double planned)
        => planned > onBoard * (1.0 + 0.001) ? planned - onBoard : null;

    private static PassPreviewResult Stopped(List<PassPreview> passes, string reason, PassPlanFailure failure,
        double onBoard, double planned)
        => new(passes.ToArray(), true, reason, failure, Short(onBoard, planned));
}
