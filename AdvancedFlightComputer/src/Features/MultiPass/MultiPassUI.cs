/*
 * The MANEUVER page's pass split: the PER PASS row's choice (how many passes, and whether they take
 * equal burn time or equal delta-v), the preview of the passes for the tool's burn, and the facts
 * the page reads from them. The preview fires every pass at the burn point of the single burn
 * (the same true anomaly, so at the same apsis or node on each revolution) along the single burn's
 * direction, planned forward pass by pass (ApseBurnPlanner); it is kept in MultiPassPreviewCache
 * and recomputed only when the tool's burn or the choice changes. A split is armed when the choice
 * asks for passes and the preview planned every one of them. For a running split the page reads
 * the remaining passes the same way, from the craft's orbit now, and the fuel shortfall its burn
 * bars noted.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static partial class MultiPassUI
{
    /// <summary>The most passes a burn is split into.</summary>
    public const int MaxPasses = 6;

    // Below this eccentricity an orbit's true anomaly does not mark a point (as for the orbit tools).
    private const double CircularEccentricity = 0.001;

    /// <summary>The pass row's split: none, or how the passes share the burn.</summary>
    internal enum SplitMode
    {
        Off,
        EqualBurnTime,
        EqualDv,
    }

    private static int _passCount = 1;
    private static SplitMode _splitMode = SplitMode.Off;

    // what the kept preview was planned for
    private static string? _previewKey;
    private static string _previewSource = "";
    private static Orbit? _previewOrbit;
    private static OrbitManeuvers.ManeuverResult _previewBurn;
    private static int _previewCount;
    private static SplitMode _previewMode;
    private static bool _previewFailed;

    // the running passes read last, per run
    private static MultiPassExecution? _runningFor;
    private static int _runningIndex = -1;
    private static Burn? _runningBurn;
    private static PassPreview[] _running = Array.Empty<PassPreview>();
    private static readonly Dictionary<(string SaveId, string CraftId), double> _runningShort = new();

    /// <summary>Whether the passes can run at all (their game hooks loaded).</summary>
    public static bool Enabled => SharedVehicleHooks.MultiPassEnabled;

    /// <summary>How many passes the burn is split into; 1 is no split.</summary>
    public static int PassCount
    {
        get => _passCount;
        set
        {
            _passCount = Math.Clamp(value, 1, MaxPasses);
            if (_passCount == 1)
                _splitMode = SplitMode.Off;
            else if (_splitMode == SplitMode.Off)
                _splitMode = SplitMode.EqualBurnTime;
        }
    }

    /// <summary>How the passes share the burn; Off with one pass.</summary>
    public static SplitMode CurrentSplitMode
    {
        get => _splitMode;
        set
        {
            _splitMode = value;
            if (value == SplitMode.Off)
                _passCount = 1;
            else if (_passCount == 1)
                _passCount = 2;
        }
    }

    /// <summary>The split a run flies with the row's choice.</summary>
    public static MultiPass.SplitMode ExecutionMode
        => _splitMode == SplitMode.EqualDv ? MultiPass.SplitMode.EqualDv : MultiPass.SplitMode.EqualBurnTime;

    /// <summary>Whether a preview of several passes is kept.</summary>
    public static bool HasMultiPassPreview => _previewKey is not null && MultiPassPreviewCache.PreviewPasses.Length > 1;

    /// <summary>The forecast after the last previewed pass; null without a preview.</summary>
    public static FlightPlan? LastPassFlightPlan
        => HasMultiPassPreview ? MultiPassPreviewCache.PreviewPasses[^1].FlightPlan : null;

    /// <summary>The PER PASS fold's closed line.</summary>
    public static string SplitSummary => _passCount <= 1
        ? "1 PASS"
        : string.Create(Fmt.Inv, $"{_passCount} PASSES, {(_splitMode == SplitMode.EqualDv ? "EQUAL Δv" : "EQUAL TIME")}");

    private static bool Wants => _passCount > 1 && _splitMode != SplitMode.Off;

    /// <summary>Whether CREATE BURN of <paramref name="key"/> starts passes: asked for, and every pass previewed.</summary>
    public static bool IsArmed(string key)
        => Enabled && Wants && key == _previewKey && HasMultiPassPreview && !_previewFailed;

    /// <summary>Passes are asked for on <paramref name="key"/> but cannot start: unavailable, or the preview failed.</summary>
    public static bool WantsMultiPassButCannot(string key)
        => Wants && OrbitToolCatalog.IsTool(key) && (!Enabled || (key == _previewKey && _previewFailed));

    /// <summary>Whether the PER PASS row shows: the passes can run, the tool splits, the craft orbits and runs none.</summary>
    public static bool SplitRowShown(Vehicle vehicle, string key)
        => Enabled && OrbitToolCatalog.IsTool(key) && vehicle.Orbit is { IsBound: true } && !MultiPassRegistry.Has(vehicle.Id);

    /// <summary>
    /// The fuel fact of the previewed passes of <paramref name="key"/>: what they need against what
    /// is on board, "" when the stages cover them or no split is previewed.
    /// </summary>
    public static string FuelShortFact(string key, double dvMs)
    {
        if (!Wants || key != _previewKey || MultiPassPreviewCache.Last is not { ShortMs: { } shortMs })
            return "";
        double needed = 0.0;
        foreach (PassPreview pass in MultiPassPreviewCache.PreviewPasses)
            needed += pass.DvVlf.Length();
        return PageText.FuelShort(Math.Max(needed, dvMs), Math.Max(needed, dvMs) - shortMs);
    }

    /// <summary>The fuel the running passes lack, as the page's burn bars last noted it; null when none.</summary>
    public static double? RunningShortMs(MultiPassExecution execution)
        => _runningShort.TryGetValue((execution.SaveId, execution.VehicleId), out double shortMs) && shortMs > 0 ? shortMs : null;

    /// <summary>Notes the shortfall the burn bars found for the running passes.</summary>
    public static void NoteRunningShort(MultiPassExecution execution, double shortMs)
        => _runningShort[(execution.SaveId, execution.VehicleId)] = shortMs;

    /// <summary>
    /// The passes a run has still to fly, from the current one: its node while it waits, then the
    /// rest planned forward from the craft's orbit now.
    /// </summary>
    public static PassPreview[] RunningPasses(Vehicle vehicle, MultiPassExecution execution)
    {
        if (ReferenceEquals(execution, _runningFor) && execution.PassIndex == _runningIndex
            && ReferenceEquals(execution.CurrentBurn, _runningBurn))
            return _running;
        _runningFor = execution;
        _runningIndex = execution.PassIndex;
        _runningBurn = execution.CurrentBurn;
        _running = PlanRunning(vehicle, execution);
        return _running;
    }

    public static void Reset()
    {
        _passCount = 1;
        _splitMode = SplitMode.Off;
        ClearPreview();
        _runningFor = null;
        _runningIndex = -1;
        _runningBurn = null;
        _running = Array.Empty<PassPreview>();
        _runningShort.Clear();
    }

    /// <summary>
    /// Keeps the preview of the split of <paramref name="impulsive"/> (the tool <paramref name="key"/>'s
    /// single burn); none when no split is asked for, the tool does not split or the craft is not in space.
    /// </summary>
    internal static void Preview(Vehicle source, in OrbitManeuvers.ManeuverResult impulsive, string key, bool inSpace)
    {
        NoteSaving(source, in impulsive);
        if (!Enabled || !Wants || !inSpace || !OrbitToolCatalog.IsTool(key) || source.Orbit is not { } orbit)
        {
            ClearPreview();
            return;
        }
        if (key == _previewKey && source.Id == _previewSource && ReferenceEquals(orbit, _previewOrbit)
            && impulsive == _previewBurn && _passCount == _previewCount && _splitMode == _previewMode)
            return;

        double total = impulsive.DvVlf.Length();
        ReadOnlySpan<FiniteBurnPhase> phases = FiniteBurns.FullThrottlePhases(source);
        PassAllocation[] allocations = Allocations(phases, total, 0.0, _passCount, ExecutionMode);
        PassPreviewResult result = PlanPasses(source, orbit, in impulsive, allocations);
        MultiPassPreviewCache.Store(in result);
        _previewKey = key;
        _previewSource = source.Id;
        _previewOrbit = orbit;
        _previewBurn = impulsive;
        _previewCount = _passCount;
        _previewMode = _splitMode;
        _previewFailed = result.Stopped || result.Passes.Length < _passCount;
    }

    /// <summary>Why the kept preview failed; "" when it did not.</summary>
    internal static string PreviewProblem
        => _previewFailed && MultiPassPreviewCache.Last is { } last
            ? (last.Reason.Length > 0 ? last.Reason : "PASS PREVIEW FAILED")
            : "";

    // The pass shares of a burn of totalMs split count ways, the first firstMs when it is already
    // set (a queued node); equal burn time draws the phases down pass by pass.
    private static PassAllocation[] Allocations(ReadOnlySpan<FiniteBurnPhase> phases, double totalMs, double firstMs,
        int count, MultiPass.SplitMode mode)
    {
        var allocations = new PassAllocation[count];
        double done = 0.0;
        int from = 0;
        if (firstMs > 0)
        {
            allocations[0] = new PassAllocation(firstMs);
            done = firstMs;
            from = 1;
        }
        double seconds = MultiPassForwardChainPlanner.BurnSeconds(phases, totalMs);
        double doneSeconds = MultiPassForwardChainPlanner.BurnSeconds(phases, done);
        bool byTime = mode == MultiPass.SplitMode.EqualBurnTime && double.IsFinite(seconds) && double.IsFinite(doneSeconds);
        for (int i = from; i < count; i++)
        {
            int left = count - i;
            double share = (totalMs - done) / left;
            if (byTime)
            {
                double until = doneSeconds + (seconds - doneSeconds) / left;
                share = MultiPassForwardChainPlanner.DvInSeconds(phases, until) - done;
                doneSeconds = until;
            }
            allocations[i] = new PassAllocation(Math.Max(0.0, share));
            done += share;
        }
        return allocations;
    }

    private static PassPreview[] PlanRunning(Vehicle vehicle, MultiPassExecution execution)
    {
        int left = execution.PassCountTotal - execution.PassIndex;
        if (left <= 0 || vehicle.Orbit is not { } orbit || execution.Intent.ComputeManeuver(vehicle) is not { } single)
            return Array.Empty<PassPreview>();
        Burn? current = execution.CurrentBurn;
        double firstMs = current?.DeltaVVlf.Length() ?? 0.0;
        double total = Math.Max(single.DvVlf.Length(), firstMs);
        ReadOnlySpan<FiniteBurnPhase> phases = FiniteBurns.FullThrottlePhases(vehicle);
        PassAllocation[] allocations = Allocations(phases, total, firstMs, left, execution.Mode);
        PassPreview[] passes = PlanPasses(vehicle, orbit, in single, allocations).Passes;
        if (current is not null && passes.Length > 0)
            passes[0] = new PassPreview(current.Time, current.DeltaVVlf, current.FlightPlan,
                MultiPassForwardChainPlanner.BurnSeconds(phases, firstMs));
        return passes;
    }

    // Every pass at the single burn's point: on an eccentric orbit at its true anomaly (an apsis or
    // a node keeps its anomaly from pass to pass); on a circular one, whose anomaly is only a
    // reference, at the direction of the burn point, where the first pass puts the new apsis.
    private static PassPreviewResult PlanPasses(Vehicle source, Orbit orbit, in OrbitManeuvers.ManeuverResult single,
        PassAllocation[] allocations)
    {
        UniverseTime now = Universe.GetElapsedTime();
        if (orbit.Eccentricity >= CircularEccentricity)
            return ApseBurnPlanner.Plan(source, single.DvVlf, orbit.GetTrueAnomaly(single.BurnTime), allocations, now);
        Brutal.Numerics.double3 dvDir = single.DvVlf.NormalizeOrZero();
        if (dvDir.LengthSquared() < 0.5)
            return new PassPreviewResult(Array.Empty<PassPreview>(), true, "zero dV direction", PassPlanFailure.None, null);
        Brutal.Numerics.double3 point = orbit.GetStateVectorsAt(single.BurnTime).PositionCci;
        return MultiPassForwardChainPlanner.PlanForwardChain(source, allocations, now,
            (passOrbit, dvCap, earliest) =>
            {
                StateVectors at = passOrbit.GetStateVectorsAt(earliest);
                Brutal.Numerics.double3 normal = passOrbit.GetOrbitNormalCci();
                double ahead = Math.Atan2(Brutal.Numerics.double3.Dot(Brutal.Numerics.double3.Cross(at.PositionCci, point), normal),
                    Brutal.Numerics.double3.Dot(at.PositionCci, point));
                if (ahead < 0)
                    ahead += 2.0 * Math.PI;
                var anomaly = new TrueAnomaly(passOrbit.GetTrueAnomaly(earliest).Radians + ahead);
                return passOrbit.TimeOfTrueAnomaly(anomaly, earliest, true) is { } time
                    ? new PassStep(time, dvDir * dvCap, FiniteBurnGoal.Apsis)
                    : null;
            },
            false);
    }

    private static void ClearPreview()
    {
        if (_previewKey is not null)
            MultiPassPreviewCache.Reset();
        _previewKey = null;
        _previewSource = "";
        _previewOrbit = null;
        _previewFailed = false;
    }
}
