/*
 * The TRANSFER page's pass split: the PER PASS rows (how many passes, how they share the burn),
 * the preview of the passes to the session's destination, and the state TransferCommitter reads to
 * start them. The passes before the last raise (or lower) the far apsis at the next burn point of
 * the orbit the pass before left; the last is the phased departure from the orbit the earlier
 * passes leave (HohmannMultiPassPlanner), so the preview is planned forward pass by pass. It is
 * recomputed when the craft's orbit, the destination or the choice changes. A split is armed when
 * passes are asked for and the preview planned every one of them.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static partial class HohmannMultiPassUI
{
    private static readonly string[] PassLabels = ["1", "2", "3", "4", "5", "6"];
    private static readonly string[] SplitLabels = ["EQUAL TIME", "EQUAL Δv"];

    private static int _passCount = 1;
    private static SplitMode _mode = SplitMode.EqualBurnTime;

    // what the kept preview was planned for
    private static PassPreview[] _preview = Array.Empty<PassPreview>();
    private static Orbit? _previewOrbit;
    private static string _previewTarget = "";
    private static int _previewCount;
    private static SplitMode _previewMode;
    private static bool _previewFailed;
    private static string _previewProblem = "";
    private static double? _previewShort;

    /// <summary>Whether the passes can run at all (their game hooks loaded).</summary>
    public static bool Enabled => SharedVehicleHooks.MultiPassEnabled;

    /// <summary>How many passes the departure is split into; 1 is no split.</summary>
    public static int PassCount => _passCount;

    /// <summary>Passes are asked for.</summary>
    public static bool WantsMultiPass => _passCount > 1;

    /// <summary>The previewed passes; empty without a preview.</summary>
    public static PassPreview[] PreviewPasses => WantsMultiPass ? _preview : Array.Empty<PassPreview>();

    public static bool HasMultiPassPreview => WantsMultiPass && _preview.Length > 1;

    /// <summary>Whether the PER PASS rows show: the passes can run and the destination orbits the craft's body.</summary>
    public static bool SplitRowShown
        => Enabled && TransferSession.Source is { Orbit: { IsBound: true } orbit }
           && TransferSession.Destination?.Orbit is { } target && ReferenceEquals(target.Parent, orbit.Parent);

    /// <summary>The PER PASS fold's closed line.</summary>
    public static string SplitSummary => _passCount <= 1
        ? "1 PASS"
        : string.Create(Fmt.Inv, $"{_passCount} PASSES, {(_mode == SplitMode.EqualDv ? "EQUAL Δv" : "EQUAL TIME")}");

    /// <summary>How many fold rows differ from their defaults.</summary>
    public static int ChangedInFold => _passCount > 1 ? 1 : 0;

    /// <summary>The last pass of the transfer's running split has its node.</summary>
    public static bool FinalPassQueued
        => TransferSession.Source is { } source && MultiPassRegistry.TryGet(source.Id, out MultiPassExecution? run)
           && run.Intent is HohmannTransferIntent && run.CurrentBurn is not null
           && run.PassIndex == run.PassCountTotal - 1;

    /// <summary>Passes were asked for but cannot start: unavailable, or the preview failed.</summary>
    public static bool WantedMultiPassButPreviewFailed() => WantsMultiPass && (!Enabled || _previewFailed);

    /// <summary>The fuel fact of the previewed passes; "" when the stages cover them.</summary>
    public static string FuelShortFact()
    {
        if (!WantsMultiPass || _previewShort is not { } shortMs)
            return "";
        double needed = 0.0;
        foreach (PassPreview pass in _preview)
            needed += pass.DvVlf.Length();
        return PageText.FuelShort(needed, needed - shortMs);
    }

    /// <summary>
    /// The split CREATE BURN starts for <paramref name="vehicle"/>: the pass count, the transfer to the
    /// session's destination and the split. False when no split is armed for it.
    /// </summary>
    public static bool TryGetArmedState(Vehicle vehicle, out int passCount, out HohmannTransferIntent intent, out SplitMode mode)
    {
        passCount = _passCount;
        mode = _mode;
        intent = null!;
        if (!Enabled || !HasMultiPassPreview || _previewFailed || !ReferenceEquals(vehicle, TransferSession.Source)
            || TransferSession.Destination is not { } destination)
            return false;
        intent = new HohmannTransferIntent(destination);
        return true;
    }

    /// <summary>The craft whose passes the map shows: the previewed or running transfer passes of the session's craft.</summary>
    public static bool ShouldRenderOverlay(out Vehicle vehicle)
    {
        vehicle = TransferSession.Source;
        return vehicle is not null && (HasMultiPassPreview
            || (MultiPassRegistry.TryGet(vehicle.Id, out MultiPassExecution? run) && run.Intent is HohmannTransferIntent));
    }

    /// <summary>Keeps the preview current; the page draws it before its results.</summary>
    public static void DrawInputs() => Refresh();

    /// <summary>The preview's problem, or the passes' count and their delta-v.</summary>
    public static void DrawResults()
    {
        if (!WantsMultiPass)
            return;
        if (_previewProblem.Length > 0)
        {
            ConsoleUi.WarningWrapped(_previewProblem);
            return;
        }
        if (_preview.Length == 0)
            return;
        double total = 0.0;
        foreach (PassPreview pass in _preview)
            total += pass.DvVlf.Length();
        ConsoleUi.Readout("PASSES", string.Create(Fmt.Inv, $"{_preview.Length} PASSES, {Fmt.Dv(total)}"));
    }

    /// <summary>The PER PASS rows: the pass count, and with several passes how they share the burn.</summary>
    public static void DrawSplitRow()
    {
        int picked = ConsoleUi.ChoiceRow("PASSES", "AfcTransferPassCount", PassLabels, _passCount - 1,
            tip: PageText.PassesRowTip(false));
        if (picked >= 0)
            _passCount = picked + 1;
        if (_passCount <= 1)
            return;
        int split = ConsoleUi.ChoiceRow("SPLIT", "AfcTransferPassSplit", SplitLabels, _mode == SplitMode.EqualDv ? 1 : 0);
        if (split >= 0)
            _mode = split == 1 ? SplitMode.EqualDv : SplitMode.EqualBurnTime;
    }

    public static void Reset()
    {
        _passCount = 1;
        _mode = SplitMode.EqualBurnTime;
        ClearPreview();
    }

    // Plans the passes to the destination again when what they were planned for changed.
    private static void Refresh()
    {
        Vehicle source = TransferSession.Source;
        IOrbiter? destination = TransferSession.Destination;
        if (!Enabled || !WantsMultiPass || source?.Orbit is not { } orbit || destination?.Orbit is not { } target)
        {
            ClearPreview();
            return;
        }
        if (ReferenceEquals(orbit, _previewOrbit) && destination.Id == _previewTarget && _passCount == _previewCount
            && _mode == _previewMode)
            return;
        _previewOrbit = orbit;
        _previewTarget = destination.Id;
        _previewCount = _passCount;
        _previewMode = _mode;

        UniverseTime now = Universe.GetElapsedTime();
        if (HohmannMultiPassPlanner.Departure(orbit, target, now + IntentPass.LeadS, false, source.Id, destination.Id) is not { } single)
        {
            Fail("NO TRANSFER TO THIS DESTINATION FROM THIS ORBIT");
            return;
        }
        ReadOnlySpan<FiniteBurnPhase> phases = FiniteBurns.FullThrottlePhases(source);
        double total = single.DvVlf.Length();
        var allocations = new PassAllocation[_passCount];
        double left = total;
        for (int i = 0; i < _passCount; i++)
        {
            double share = IntentPass.Share(phases, left, _passCount - i, _mode);
            allocations[i] = new PassAllocation(share);
            left -= share;
        }
        int pass = 0;
        int count = _passCount;
        PassPreviewResult result = MultiPassForwardChainPlanner.PlanForwardChain(source, allocations, now,
            (passOrbit, dvCap, earliest) =>
            {
                bool last = ++pass == count;
                if (HohmannMultiPassPlanner.Departure(passOrbit, target, earliest, last, source.Id, destination.Id) is not { } burn)
                    return null;
                double dv = burn.DvVlf.Length();
                // The last pass is the whole departure left; the others fire their share.
                Brutal.Numerics.double3 step = last || dv <= 0 ? burn.DvVlf : burn.DvVlf * (Math.Min(dvCap, dv) / dv);
                return new PassStep(burn.BurnTime, step, FiniteBurnGoal.Apsis);
            },
            false);
        _preview = result.Passes;
        _previewShort = result.ShortMs;
        _previewFailed = result.Stopped || result.Passes.Length < _passCount;
        _previewProblem = _previewFailed ? (result.Reason.Length > 0 ? result.Reason : "PASS PREVIEW FAILED") : "";
    }

    private static void Fail(string problem)
    {
        _preview = Array.Empty<PassPreview>();
        _previewShort = null;
        _previewFailed = true;
        _previewProblem = problem;
    }

    private static void ClearPreview()
    {
        _preview = Array.Empty<PassPreview>();
        _previewOrbit = null;
        _previewTarget = "";
        _previewFailed = false;
        _previewProblem = "";
        _previewShort = null;
    }
}
