/*
 * The MANEUVER page's drawing of the pass split: the PER PASS rows (how many passes, and the split
 * of a burn into them), the preview's problem under the tool's form, and the card of a running
 * split. The pass row says when splitting saves less than a metre a second: the single burn's
 * finite-burn loss less that of half the burn (FormRules.PassesSaving).
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.MultiPass;

internal static partial class MultiPassUI
{
    private static readonly string[] PassLabels = ["1", "2", "3", "4", "5", "6"];
    private static readonly string[] SplitLabels = ["EQUAL TIME", "EQUAL Δv"];
    private static readonly string[] SplitCards =
    [
        "Every pass burns as long as the others. A lighter craft gains more in the later passes.",
        "Every pass gives the same Δv. The later passes burn for less time.",
    ];

    // what splitting the tool's single burn would save, m/s; NaN when it cannot be priced
    private static double _saving = double.NaN;

    /// <summary>The tool's form half of the split: the preview of the passes, and its problem when it failed.</summary>
    public static void Draw(Vehicle source, OrbitManeuvers.ManeuverResult impulsive, string key, bool inSpace)
    {
        Preview(source, in impulsive, key, inSpace);
        string problem = PreviewProblem;
        if (problem.Length > 0)
            ConsoleUi.WarningWrapped(problem);
    }

    /// <summary>The PER PASS rows: the pass count, and with several passes how they share the burn.</summary>
    public static void DrawSplitRow(Vehicle vehicle, string key)
    {
        bool savingKnown = double.IsFinite(_saving);
        bool small = savingKnown && _saving < FormRules.PassesMatterMs;
        int picked = ConsoleUi.ChoiceRow("PASSES", "AfcPassCount", PassLabels, _passCount - 1,
            note: PageText.PassesRowDetail(_passCount, small), tip: PageText.PassesRowTip(savingKnown));
        if (picked >= 0)
            PassCount = picked + 1;
        if (_passCount <= 1)
            return;
        int split = ConsoleUi.ChoiceRow("SPLIT", "AfcPassSplit", SplitLabels, _splitMode == SplitMode.EqualDv ? 1 : 0,
            cards: SplitCards);
        if (split >= 0)
            CurrentSplitMode = split == 1 ? SplitMode.EqualDv : SplitMode.EqualBurnTime;
    }

    /// <summary>The card of the craft's running split: which pass is next and when.</summary>
    public static void DrawRunning(Vehicle source, string key)
    {
        if (!MultiPassRegistry.TryGet(source.Id, out MultiPassExecution? execution))
            return;
        ConsoleUi.Readout("PASSES", string.Create(Fmt.Inv, $"PASS {execution.PassIndex + 1} OF {execution.PassCountTotal}"));
        if (execution.CurrentBurn is { } burn)
        {
            double inS = Math.Max(0.0, (burn.Time - Universe.GetElapsedTime()).Seconds());
            ConsoleUi.Readout("NEXT PASS", Fmt.Dv(burn.DeltaVVlf.Length()) + " IN " + FormatHelper.FormatDuration(inS));
        }
        else
        {
            ConsoleUi.Readout("NEXT PASS", "PLANNING");
        }
        if (RunningShortMs(execution) is { } shortMs)
            ConsoleUi.WarningWrapped(PageText.PassesShort(shortMs));
    }

    // the saving a split of the single burn would make, from its delta-v, burn time and the period
    private static void NoteSaving(Vehicle source, in OrbitManeuvers.ManeuverResult impulsive)
    {
        double dv = impulsive.DvVlf.Length();
        double seconds = MultiPassForwardChainPlanner.BurnSeconds(FiniteBurns.FullThrottlePhases(source), dv);
        _saving = FormRules.PassesSaving(dv, seconds, source.Orbit?.Period ?? double.NaN);
    }
}
