/*
 * Draws the staging console page. Without the AutoStage hooks it shows a notice and offers no
 * commit. Otherwise it draws the stage diagram for the subject craft, the AutoStage switch row,
 * the drop-spent row, and a DELAYS fold that holds per craft override rows and the default tables.
 * Two pieces of static state last between draws: a flag that opens the fold on the next draw, and
 * the box list that ReadBoxes rebuilds and the diagram helpers index by position. Draw returns a
 * SAVE DEFAULTS commit while the defaults are unsaved, else a launch status note in one narrow
 * case, else nothing.
 */
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using CommunityToolkit.HighPerformance;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages;

// AutoStage and its delay rule in one place. A diagram at the top shows the
// staging sequence and the delta v on each stage. Both delay tables sit in the
// DELAYS fold. The defaults save with SAVE DEFAULTS and the per craft delays
// save at once.

internal static partial class StagingPage
{
    // Opens the DELAYS fold on the next draw.
    private static bool _openExpertNext;

    // The hint on the default delay headers and the save button.
    private const string SaveDefaultsTip =
        "Writes DROP SPENT STAGES EARLY and the default delays to autostage.toml.\n"
        + "Saved with SAVE DEFAULTS.";

    private const int MostSplits = 4;

    /// <summary>
    /// Sets the flag before the page opens, so the next Draw opens the DELAYS fold once.
    /// </summary>
    internal static void OpenWithDelays()
    {
        _openExpertNext = true;
        AfcConsole.Open(ConsolePage.Staging);
    }

    /// <summary>
    /// Clears the pending fold opening and the cached diagram rows, so the next draw starts with no
    /// rows left from an earlier read.
    /// </summary>
    public static void Reset()
    {
        _openExpertNext = false;
        _boxes.Clear();
    }

    public static CommitSpec Draw(in PageContext ctx)
    {
        // Without the hooks nothing else on the page draws and no commit is offered.
        if (!SharedVehicleHooks.AutoStageEnabled)
        {
            ConsoleUi.MutedWrapped("AUTOSTAGE UNAVAILABLE: GAME HOOKS NOT LOADED OR STANDALONE MOD INSTALLED.");
            return CommitSpec.None;
        }

        Vehicle? vehicle = ctx.Frame.Subject;
        if (vehicle != null) DrawPicture(vehicle);

        ctx.ToInputs();

        // Live means a subject craft outside the editor. Editor craft get no AutoStage row and
        // never count as unarmed.
        bool live = vehicle != null && !ctx.Frame.Editor;
        // The idle note is set only for a live craft with no later engine sequence. The empty
        // string stands for "not idle" in the checks below.
        string dormant = live && !StagingHelpers.HasNextEngineSequence(vehicle!)
            ? "No later stage lights an engine. AutoStage is idle."
            : "";

        if (live)
            GuidanceWindow.DrawAutoStageRow(
                vehicle!,
                ctx.Frame.Activity.AnyGuidanceLive,
                "AUTOSTAGE",
                dormant,
                false,
                "Stages when the active engines run out of propellant. Drops spent "
                + "boosters while the rest fires. The AUTOSTAGE button on the engine "
                + "gauge panel sets the same switch.");

        // Unarmed is false whenever the craft is not live, so the dimming and the note apply only
        // to a live craft whose AutoStage is not armed.
        bool unarmed = live && !StagingDetector.IsArmed(vehicle!);
        using (ConsoleUi.Dim(unarmed))
        {
            AutoStageDefaults.DrawDropSpentRow();
        }

        // The note shows only for an unarmed craft that still has a later engine stage. An idle
        // craft already carries the idle note.
        bool dropNote = unarmed && dormant.Length == 0;
        ConsoleUi.NoteShape("AfcStagingDropNote", dropNote ? 1 : 0);
        if (dropNote)
            ConsoleUi.MutedWrapped("Acts only with AutoStage on.");

        // The flag is cleared once it is used, so later draws leave the fold as the user sets it.
        if (_openExpertNext)
        {
            ConsoleUi.OpenFold(PageKit.FoldId("staging"));
            _openExpertNext = false;
        }

        ConsoleUi.Gap();
        // The fold badge is the number of per craft overrides, or zero with no subject. The GNC
        // SWITCHES part shows only when a craft exists, which is why its lambda can use vehicle!.
        // The fold opens by default when folds are set open or in the editor.
        ConsoleUi.PartsFold("DELAYS", PageKit.FoldId("staging"),
            [
                new FoldPart("", true, () => ConsoleUi.MutedWrapped(
                    "Delays count from the staging trigger. A decoupler with a shorter "
                    + "delay than the engine fires first.")),
                new FoldPart("GNC SWITCHES", vehicle != null, () => DrawThisCraftDelays(vehicle!)),
                new FoldPart("DEFAULTS FOR NEW CRAFT", true, () => DrawDefaultDelays(vehicle)),
            ],
            vehicle != null ? CraftOverrideCount(vehicle) : 0,
            ctx.FoldsOpen || ctx.Frame.Editor,
            "Delay from the staging trigger to the firing of a part, per craft and "
            + "as defaults. The part window also shows the delays of its stages.", "");

        // The delay defaults change with the craft, not with the page. So they
        // commit from any page.
        if (AutoStageDefaults.Unsaved)
        {
            // Unsaved defaults take precedence over the launch note below.
            return new CommitSpec(
                "SAVE DEFAULTS",
                FlownBy: "-",
                Refusal: "",
                Status: "DEFAULTS NOT SAVED",
                StatusPending: true,
                Tooltip: SaveDefaultsTip,
                NeedsTakeOver: false,
                Act: AutoStageDefaults.SaveDefaults,
                Owner: Owner.Settings,
                Outcome: "Saves the delays as defaults for every new craft.");
        }

        // Every condition must hold: unarmed with a later engine stage, guidance on, on the
        // ground, and a non-empty flown-by note. Unarmed implies live, so vehicle is not null
        // here.
        return unarmed && dormant.Length == 0 && ctx.Frame.GuidanceOn
               && ctx.Frame.Situation.Where == CraftSituation.Ground
               && GuidanceWindow.LaunchFlownByNote(vehicle!).Length > 0
            ? CommitSpec.StatusOnly("A launch arms AutoStage at lift-off.")
            : CommitSpec.None;
    }

    private static void DrawThisCraftDelays(Vehicle vehicle)
    {
        // Editing the table saves at once, so there is no save button. RESET
        // drops the override and returns to the part default.
        ConsoleUi.SectionHead("GNC SWITCHES", "SECONDS, SAVED AT ONCE");

        DrawCraftDelays(vehicle);
    }

    private static void DrawDefaultDelays(Vehicle? vehicle)
    {
        // SAVE DEFAULTS writes the default tables.
        if (ConsoleUi.SectionHeadButton("DEFAULTS FOR NEW CRAFT", "SECONDS", "SAVE DEFAULTS",
            "AfcStagingSave", SaveDefaultsTip))
            AutoStageDefaults.SaveDefaults();
        AutoStageDefaults.DrawDefaultTables(vehicle);
    }

    // The stages the diagram shows.
    private readonly record struct Box(int Number, double Dv, bool Active, bool Next,
        StageHueRange Hue, double Ignition, double Decoupler, bool Burning);

    /// <summary>
    /// Invariant culture keeps the labels the same whatever the system locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The diagram rows, rebuilt by ReadBoxes.
    private static readonly List<Box> _boxes = new();

    // Reads one box per stage that shows in the diagram. The first stage not
    // yet fired is the next one.
    private static void ReadBoxes(Vehicle vehicle, SequenceList list)
    {
        // The list is rebuilt from scratch, so box i matches the i-th sequence that passes HasBox.
        _boxes.Clear();
        SequenceBurnState state = MultiPassPreviewCache.GetSequenceState(vehicle);
        int active = list.ActiveSequence;
        bool nextFound = false;
        // An engine state that is not known to be off counts as burning.
        bool burning = !ConsoleFrame.EngineKnownOff(vehicle);
        ReadOnlySpan<Sequence> seqs = list.Sequences;
        for (int i = 0; i < seqs.Length; i++)
        {
            Sequence seq = seqs[i];
            double dv = state.DeltaVOf(seq.Number);
            // Stages that fail HasBox leave no gap in _boxes, so positions in the list are
            // positions in the diagram.
            if (!StagingRules.HasBox(seq.Activated, seq.Number, active, dv)) continue;

            // Only the first unfired stage that shows becomes Next. For fired, unfired, unfired,
            // only the second box is Next.
            bool next = !seq.Activated && !nextFound;
            nextFound |= next;
            // A stage that holds no delta v gets no hue.
            StageHueRange hue = StagingRules.HoldsDv(dv)
                ? StageHues.Of(vehicle, seq.Number)
                : StageHueRange.None;
            // Burning is set only on fired stages while the engines run.
            _boxes.Add(new Box(seq.Number, dv, seq.Activated, next, hue,
                StagingConfig.GetSequenceEngineDelay(vehicle, seq.Number),
                StagingConfig.GetSequenceDecouplerDelay(vehicle, seq.Number),
                seq.Activated && burning));
        }
    }

    // Fills a box in one hue, or splits it across the hues of its parts by
    // their shares when the stage holds two hues.
    private static void DrawBoxFill(in PictureFrame f, Vehicle vehicle, in Box box,
        Span<float> shares, Span<int> hues, float left, float right, float top,
        float bottom)
    {
        StageHueRange hue = box.Hue;
        // Split rows are computed only for two-hue stages. StageHues.Rows fills the shares and
        // hues spans and returns how many it wrote.
        int rows = hue.TwoHues
            ? StageHues.Rows(vehicle, box.Number, shares, hues)
            : 0;

        // Fewer than two rows falls back to one fill in the first hue.
        if (rows < 2)
        {
            f.Dl.AddRectFilled(new float2(left, top), new float2(right, bottom),
                Palette.Stage(box.Hue.First), 0f);
            return;
        }

        float x0 = left;
        for (int i = 0; i < rows; i++)
        {
            // The last slice ends exactly at right, so rounding in the shares leaves no gap. With
            // left 0, right 100 and shares 0.3 and 0.7, the slices run 0 to 30 and 30 to 100.
            float x1 = i == rows - 1 ? right : x0 + ((right - left) * shares[i]);
            f.Dl.AddRectFilled(new float2(x0, top), new float2(x1, bottom),
                Palette.Stage(hues[i]), 0f);
            x0 = x1;
        }
    }

    // Writes the delay of each box along one lane. Without room for the word
    // only the number shows.
    private static void DrawDelayLane(in PictureFrame f, ReadOnlySpan<float> widths,
        float left, float y, string word, Func<Box, double> delay)
    {
        float s = f.Scale;
        float x = left;
        for (int i = 0; i < widths.Length; i++)
        {
            // A box with no positive delay draws nothing but still moves x on by its width.
            if (delay(_boxes[i]) <= 0.0)
            {
                x += widths[i];
                continue;
            }

            // The room runs to the next box that shows a delay, or to the right
            // edge when none follows.
            float room = f.Max.X - x - (2f * s);

            // The limit starts at this box's right edge and grows over each following box that has
            // no delay, so the text can spread into empty neighbours. With widths 40, 40, 40,
            // delays on boxes 0 and 2, and scale 1, the limit reaches 80 and room is 80 - 0 - 6 =
            // 74.
            float limit = x + widths[i];
            for (int j = i + 1; j < widths.Length; j++)
            {
                if (delay(_boxes[j]) <= 0.0)
                {
                    limit += widths[j];
                    continue;
                }
                room = limit - x - (6f * s);
                break;
            }

            // Too wide with the word, the text is retried as a bare number. FitEllipsis then trims
            // whatever still does not fit.
            string text = StagingRules.Delay(word, delay(_boxes[i]));
            if (ImGui.CalcTextSize(text).X > room)
                text = StagingRules.Delay("", delay(_boxes[i]));

            f.Dl.AddText(new float2(x + (2f * s), y), Palette.Dim.Solid,
                ConsoleUi.FitEllipsis(text, room));
            x += widths[i];
        }
    }

    /// <summary>
    /// Shows the card only for the first box under the mouse and stops there. Widths must follow
    /// the order of _boxes.
    /// </summary>
    private static void DrawBoxCard(ReadOnlySpan<float> widths, float left, float top,
        float bottom)
    {
        float x = left;
        for (int i = 0; i < widths.Length; i++)
        {
            if (ConsoleUi.Hovering(new float2(x, top),
                new float2(x + widths[i], bottom)))
            {
                Box box = _boxes[i];
                // Fired stages show zero delays on the card.
                ConsoleUi.Tooltip(StagingRules.Card(box.Number, box.Dv, box.Burning,
                    box.Next, box.Active ? 0.0 : box.Ignition,
                    box.Active ? 0.0 : box.Decoupler));
                return;
            }

            x += widths[i];
        }
    }

    private static void DrawCraftDelays(Vehicle vehicle)
    {
        SequenceList? list = vehicle.Parts?.SequenceList;
        // A craft with no parts or no sequence list draws nothing, not even the fired note.
        if (list == null) return;

        // Both tables come back per craft before the rows run.
        StagingConfig.LoadVehicleOverrides(vehicle.Id);

        // One row per delay a stage holds. A delay that fires no part is
        // left out.
        ReadOnlySpan<Sequence> seqs = list.Sequences;
        // This tracks unfired stages, not rows. A stage with neither an engine nor a decoupler
        // still keeps ALL STAGES FIRED from showing.
        bool any = false;
        for (int i = 0; i < seqs.Length; i++)
        {
            Sequence seq = seqs[i];
            if (seq.Activated) continue;

            any = true;
            if (Fires(seq, DelayKind.Engine))
                DelayRow(vehicle, seq.Number, DelayKind.Engine);
            if (Fires(seq, DelayKind.Decoupler))
                DelayRow(vehicle, seq.Number, DelayKind.Decoupler);
        }

        if (!any) ConsoleUi.Muted("ALL STAGES FIRED");
    }

    /// <summary>
    /// Counts engine and decoupler overrides on unfired stages, zero to two per stage. It does not
    /// check Fires, so an override on a stage without that module still counts.
    /// </summary>
    private static int CraftOverrideCount(Vehicle vehicle)
    {
        SequenceList? list = vehicle.Parts?.SequenceList;
        if (list == null) return 0;

        // The overrides load before the Has checks read them.
        StagingConfig.LoadVehicleOverrides(vehicle.Id);
        int count = 0;
        ReadOnlySpan<Sequence> seqs = list.Sequences;
        for (int i = 0; i < seqs.Length; i++)
        {
            Sequence seq = seqs[i];
            if (seq.Activated) continue;
            count += StagingConfig.HasSequenceEngineOverride(vehicle, seq.Number) ? 1 : 0;
            count += StagingConfig.HasSequenceDecouplerOverride(vehicle, seq.Number) ? 1 : 0;
        }

        return count;
    }

    // Whether the stage holds a part of the given module.
    private static bool Fires(Sequence seq, DelayKind kind)
    {
        ReadOnlySpan<Part> parts = seq.Parts;
        for (int i = 0; i < parts.Length; i++)
        {
            // Returns on the first matching module and never looks at the later parts.
            foreach (ISequenced module in SequencedModules.InSequence(parts[i], seq.Number))
            {
                if (SequencedModules.Matches(module, kind)) return true;
            }
        }

        return false;
    }

    // A per stage override. RESET drops the override so the stage goes back to
    // the part default.
    private static void DelayRow(Vehicle vehicle, int sequence, DelayKind kind)
    {
        bool engine = kind == DelayKind.Engine;
        double current = engine
            ? StagingConfig.GetSequenceEngineDelay(vehicle, sequence)
            : StagingConfig.GetSequenceDecouplerDelay(vehicle, sequence);
        // The computed part default, shown in the RESET tooltip. The current value may be an
        // override of it.
        double defaultValue = engine
            ? StagingConfig.ComputeSequenceEngineDelay(vehicle, sequence)
            : StagingConfig.ComputeSequenceDecouplerDelay(vehicle, sequence);
        bool overridden = engine
            ? StagingConfig.HasSequenceEngineOverride(vehicle, sequence)
            : StagingConfig.HasSequenceDecouplerOverride(vehicle, sequence);

        const string label = "SEQ {0} {1}";
        string labelText = string.Format(Inv, label, sequence,
            engine ? "IGNITION" : "DECOUPLER");

        // Reserve room for the field and, when applicable, "RESET".
        float field = ConsoleUi.FieldWidth;
        // The row reserves the field width, plus RESET and one gap only when an override exists.
        float reset = overridden ? KSA.ConsoleWidgets.ButtonWidth("RESET") : 0f;
        float gap = ImGui.GetStyle().ItemSpacing.X;
        ConsoleUi.BeginRow(labelText, field + (overridden ? reset + gap : 0f));
        // A stage with no hue gets no swatch.
        StageHueRange hue = StageHues.Of(vehicle, sequence);
        if (hue.Any)
        {
            (Rgb8 A, Rgb8? B) swatch = (ColorRules.Stage(hue.First),
                hue.TwoHues ? ColorRules.Stage(hue.Second) : null);

            ConsoleUi.SwatchAfterLabel(swatch.A, swatch.B);
        }

        // The cursor is saved so that after RESET draws at the right edge, the field can go back
        // to the same line, right-aligned before it.
        float2 cursor = ImGui.GetCursorScreenPos();
        if (overridden)
        {
            ConsoleUi.RowRight(field + reset + gap);

            if (KSA.ConsoleWidgets.Button("RESET", $"AfcDelayReset{kind}{sequence}"))
            {
                if (engine) StagingConfig.ClearSequenceEngineOverride(vehicle, sequence);
                else StagingConfig.ClearSequenceDecouplerOverride(vehicle, sequence);
                // RESET is a single click, so it flushes at once rather than waiting for an edit
                // to end.
                StagingConfig.FlushPendingSaves();
            }

            if (ImGui.IsItemHovered())
            {
                ConsoleUi.Tooltip("Resets to the part default of " + defaultValue.ToString("F1",
                    CultureInfo.InvariantCulture) + " s.");
            }

            ImGui.SetCursorScreenPos(cursor);
        }

        ConsoleUi.RowRight(field);
        // InputFloat works in float, so the stored double is narrowed and the edited value goes
        // back as a float. Steps are 0.1 and 1, shown to one decimal.
        float delay = (float)current;
        ImGui.SetNextItemWidth(field);
        if (ImGui.InputFloat($"##AfcDelay{kind}{sequence}", ref delay, 0.1f, 1f, "%.1f"))
        {
            // Each change sets the override in memory at once. Writing it to storage waits until
            // the edit ends.
            if (engine)
                StagingConfig.SetSequenceEngineOverride(vehicle, sequence, delay);
            else
                StagingConfig.SetSequenceDecouplerOverride(vehicle, sequence, delay);
        }

        if (ImGui.IsItemHovered())
        {
            ConsoleUi.Tooltip("Delay of this sequence from the staging trigger. "
                + "Saved at once.\nSaved per craft design.");
        }

        // Flushes once when the field loses focus after an edit, not on every change.
        if (ImGui.IsItemDeactivatedAfterEdit())
            StagingConfig.FlushPendingSaves();

        ConsoleUi.EndRow();
    }
}
