using System;
using System.Collections.Generic;
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Ui;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using KSA;
using static AdvancedFlightComputer.Core.ConsoleUi;

namespace AdvancedFlightComputer.Features.Ui.Console;

/// <summary>
/// The console's head section: recent messages, the open craft's GNC switches
/// and running efforts, and an OTHER VEHICLES list of everything else GNC is
/// flying, each with its STOP.
/// </summary>
internal static class HeadDrawer
{
    private static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;
    private static readonly List<CraftRow> _others = new();

    /// <summary>Vehicles in the other-vehicles list as of the last scan.</summary>
    public static int OtherCraftCount => _others.Count;

    private static readonly HashSet<string> _seen = new(System.StringComparer.Ordinal);

    /// <summary>Seconds between scans unless a refresh is forced.</summary>
    private const double ScanSeconds = 0.5;

    /// <summary>Messages shown before the rest fold away under LOG.</summary>
    private const int NewestShown = 3;

    private static System.DateTime _nextScan;

    public static void Refresh(KSA.Vehicle? subject, bool force)
    {
        System.DateTime now = System.DateTime.UtcNow;
        if (!force && now < _nextScan) return;
        _nextScan = now.AddSeconds(ScanSeconds);

        _others.Clear();
        // The open craft shows in its own head, not again in the list.
        _seen.Clear();
        if (subject != null) _seen.Add(subject.Id);

        // Everything else with an autopilot state and a live effort.
        if (SharedVehicleHooks.GuidanceEnabled)
            foreach (KeyValuePair<KSA.Vehicle, VehicleAutopilotState> state in VehicleAutopilotState.Snapshot())
            {
                KSA.Vehicle? vehicle = state.Key;
                if (vehicle == null || vehicle.IsDisposed || _seen.Contains(vehicle.Id)) continue;
                ModeReadout read = GuidanceWindow.ReadMode(vehicle, state.Value);
                CraftActivity activity = read.Activity;
                if (activity.AnyLive) Add(vehicle, read);
            }

        // Vehicles in the frame not listed yet, read without an autopilot state.
        foreach (KSA.Vehicle? vehicle in KSA.Program.VehiclesInFrame)
        {
            if (vehicle is null || _seen.Contains(vehicle.Id)) continue;
            ModeReadout read = GuidanceWindow.ReadMode(vehicle, null);
            CraftActivity activity = read.Activity;
            if (activity.AnyLive)
                Add(vehicle, read);
        }

        if (SharedVehicleHooks.MultiPassEnabled)
        {
            string save = SaveLoadObserver.CurrentSaveId;
            foreach (KeyValuePair<(string SaveId, string CraftId), MultiPassExecution> pass
                     in MultiPassRegistry.Snapshot)
            {
                if (pass.Key.SaveId != save || _seen.Contains(pass.Key.CraftId)) continue;
                MultiPassExecution exec = pass.Value;
                _seen.Add(pass.Key.CraftId);
                _others.Add(new CraftRow(
                    Vehicle: null,
                    Id: pass.Key.CraftId,
                    Mode: "PASSES",
                    Detail: string.Format(Inv, "PASS {0} OF {1}", exec.PassIndex + 1, exec.PassCountTotal),
                    Activity: new CraftActivity { MultiPassActive = true }));
            }
        }

        // A craft that newly shows BOOSTBACK is queued once; the first scan
        // only records what is already there.
        foreach (CraftRow row in _others)
        {
            if (row.Mode == "BOOSTBACK" && _boostersSeen.Add(row.Id) && _boostersPrimed)
                _newBoosters.Add(row.Id);
        }

        _boostersPrimed = true;
    }

    private static readonly HashSet<string> _boostersSeen = new(System.StringComparer.Ordinal);
    private static readonly List<string> _newBoosters = new();
    private static bool _boostersPrimed;

    private static void Add(KSA.Vehicle vehicle, in ModeReadout mode)
    {
        _seen.Add(vehicle.Id);

        // The phase only when it says more than the mode name, then the TGO.
        string detail = mode.Phase != mode.ModeName ? mode.Phase : "";
        if (double.IsFinite(mode.TgoSeconds) && mode.TgoLabel.Length > 0)
            detail += (detail.Length > 0 ? "   " : "")
                + PageText.Tgo(mode.TgoLabel,
                    FormatHelper.FormatDuration(System.Math.Max(0.0, mode.TgoSeconds)));

        _others.Add(new CraftRow(vehicle, vehicle.Id, mode.ModeName, detail, mode.Activity));
    }

    /// <summary>
    /// Exactly one other craft has a stoppable effort live: returns that craft
    /// and its STOP. With none, or two or more, returns false.
    /// </summary>
    public static bool TryGetSingleOtherStop(out KSA.Vehicle? vehicle, out StopSpec stop)
    {
        vehicle = null;
        stop = StopSpec.None;
        foreach (CraftRow row in _others)
        {
            if (row.Vehicle is null || row.Vehicle.IsDisposed) continue;
            StopSpec candidate = ConsoleFrame.StopFor(row.Vehicle, row.Activity);
            if (!candidate.Enabled) continue;
            if (vehicle != null) return false;
            vehicle = row.Vehicle;
            stop = candidate;
        }

        return vehicle != null;
    }

    /// <summary>The boosters that flipped into BOOSTBACK since the last call.</summary>
    public static IEnumerable<string> NewBoosters()
    {
        if (_newBoosters.Count == 0) yield break;
        string[] ids = _newBoosters.ToArray();
        _newBoosters.Clear();
        foreach (string id in ids) yield return id;
    }

    /// <summary>
    /// The messages, the open craft's switches and running efforts, the other
    /// vehicles, the older messages and the RELEASE ALL control.
    /// </summary>
    public static void Draw(ConsoleFrame f)
    {
        KSA.Vehicle? subject = f.Subject;

        // A message about another craft carries that craft's id.
        string subjectId = subject?.Id ?? "";

        IReadOnlyList<ConsoleMessages.Entry> messages = ConsoleMessages.Entries;
        if (messages.Count > 0)
        {
            SectionHead("MESSAGES");
            for (int i = 0; i < System.Math.Min(NewestShown, messages.Count); i++)
                DrawMessage(messages[i], subjectId);
        }

        // GNC SWITCHES for the open craft, with the launch note while it is
        // still on the ground.
        bool activeWritten = false;
        if (subject != null)
        {
            SectionHead("GNC SWITCHES");
            bool launchArmed = f.GuidanceOn
                               && f.Situation.Where == CraftSituation.Ground
                               && GuidanceWindow.LaunchFlownByNote(subject).Length > 0;
            GuidanceWindow.DrawCraftSwitches(subject, f.Activity.AnyGuidanceLive,
                launchArmed ? "A launch arms it at liftoff." : "");
            if (SharedVehicleHooks.AutoStageEnabled
                && GuidanceWindow.AutoStageGuidanceNote(subject, f.Activity.AnyGuidanceLive).Length > 0)
                MutedWrapped("Armed by AFC during guidance.");

            BeginSection("DrawerRunning", "ACTIVE");
            activeWritten = DrawRunning(f, subject);
            EndSection();
        }

        if (!activeWritten && !f.SubjectBusy && messages.Count == 0 && _others.Count == 0)
            Muted("NONE ACTIVE. NO MESSAGES.".AsSpan());

        BeginSection("DrawerOthers", "OTHER VEHICLES");
        for (int i = 0; i < _others.Count; i++)
        {
            CraftRow row = _others[i];
            // The mode, then the detail after a comma.
            string text = row.Mode + (row.Detail.Length > 0 ? ", " + row.Detail : "");
            Readout(row.Id.AsSpan(), text.AsSpan(), KSA.ConsoleStyle.TextPrimary, true);
            if (row.Vehicle is null) continue;
            StopSpec stop = ConsoleFrame.StopFor(row.Vehicle, row.Activity);
            if (!stop.Enabled || row.Id == f.OtherStopCraft) continue;
            StopButton(stop, "AfcDrawerOtherStop" + i);
        }

        EndSection();

        if (messages.Count > NewestShown)
        {
            // Older messages fold away under LOG, closed by default.
            if (Fold("LOG", "DrawerEarlier", false, "Older messages of this flight."))
                for (int i = NewestShown; i < messages.Count; i++)
                    DrawMessage(messages[i], subjectId);
        }

        // RELEASE ALL only where something's under GNC control to release.
        if (subject != null && f.GuidanceOn && !StopResolver.NothingToRelease(f.Activity))
        {
            Gap();
            ConsoleWidgets.Rule();
            if (ConsoleWidgets.Button("RELEASE ALL".AsSpan(), "AfcDrawerRelease"))
                GuidanceWindow.ReleaseGuidance(subject!);
            if (ImGui.IsItemHovered())
                Card("RELEASE ALL", StopResolver.ReleaseOutcomeFor(f.Activity));
        }
    }

    private static void DrawMessage(in ConsoleMessages.Entry entry, string subjectId)
    {
        string text = entry.CraftId.Length > 0 && entry.CraftId != subjectId
            ? entry.Time + "  " + entry.CraftId + ": " + Fmt.Sentence(entry.Text)
            : entry.Time + "  " + Fmt.Sentence(entry.Text);

        Coloured(entry.Severity, text);
    }

    /// <summary>
    /// One STOP per effort live on the open craft that the header does not
    /// already show, then the stock auto-burn's STOP and the controls for the
    /// next node. Returns true when any row was written.
    /// </summary>
    private static bool DrawRunning(ConsoleFrame f, KSA.Vehicle subject)
    {
        // Resolve the guidance stop alone; passes, RCS and the stock auto-burn
        // get their own rows below.
        CraftActivity raw = f.Activity;

        CraftActivity guidanceOnly = raw with { MultiPassActive = false, RcsFlying = false, StockAutoOnNode = false };
        StopTarget guidance = StopResolver.Resolve(guidanceOnly);

        bool written = false;
        if (StopResolver.IsGuidance(guidance) && guidance != f.Stop.Target)
        {
            written = true;
            ModeReadout mode = f.Mode;
            Readout("GUIDANCE".AsSpan(),
                (mode.ModeName + (mode.Phase.Length > 0 && mode.Phase != mode.ModeName
                    ? ", " + mode.Phase
                    : "")).AsSpan());
            StopButton(new StopSpec(
                guidance,
                StopResolver.Label(guidance, raw),
                StopResolver.OutcomeLine(guidance, raw),
                StopResolver.EngineOutcome(guidance, raw),
                ConsoleFrame.StopAction(subject, guidance)), "AfcDrawerStopGuidance");
        }

        // A running pass, unless the header already shows its STOP.
        if (raw.MultiPassActive
            && f.Stop.Target != StopTarget.MultiPass
            && MultiPassRegistry.TryGet(subject.Id, out MultiPassExecution? pass))
        {
            written = true;
            Readout("PASSES".AsSpan(), string.Format(Inv, "{0}, PASS {1} OF {2}",
                OrbitToolCatalog.DisplayName(pass.Intent.TypeKey), pass.PassIndex + 1,
                pass.PassCountTotal).AsSpan());
            StopButton(new StopSpec(
                StopTarget.MultiPass,
                StopResolver.Label(StopTarget.MultiPass),
                StopResolver.OutcomeLine(StopTarget.MultiPass, raw),
                StopResolver.EngineOutcome(StopTarget.MultiPass, raw),
                ConsoleFrame.StopAction(subject, StopTarget.MultiPass)), "AfcDrawerStopPasses");
        }

        // A faulted RCS burn reports its state and offers a cleanup retry.
        if (SharedVehicleHooks.RcsEnabled
            && RcsExecRegistry.TryGet(subject.Id, out RcsExecution? rcsExec)
            && rcsExec.Faulted)
        {
            written = true;
            Readout("RCS BURN".AsSpan(),
                (rcsExec.CleanupPending ? "STOPPED, CLEANUP FAILED" : "STOPPED: ERROR").AsSpan());
            if (rcsExec.CleanupPending
                && ConsoleWidgets.Button("RETRY CLEANUP".AsSpan(), "AfcDrawerRcsRetry"))
                RcsStop.RetryCleanup(rcsExec);
        }
        else if (raw.RcsFlying && f.Stop.Target != StopTarget.Rcs)
        {
            written = true;
            Readout("RCS BURN".AsSpan(), "ACTIVE".AsSpan());
            StopButton(new StopSpec(
                StopTarget.Rcs,
                StopResolver.Label(StopTarget.Rcs),
                StopResolver.OutcomeLine(StopTarget.Rcs, raw),
                StopResolver.EngineOutcome(StopTarget.Rcs, raw),
                ConsoleFrame.StopAction(subject, StopTarget.Rcs)), "AfcDrawerStopRcs");
        }
        Burn? node = BurnModeInput.NextNode(subject);
        if (node != null)
        {
            written = true;
            // The stock auto-burn's STOP, then the NEXT BURN controls.
            if (raw.StockAutoOnNode)
            {
                StopSpec stock = new(
                    StopTarget.StockAuto,
                    StopResolver.Label(StopTarget.StockAuto),
                    StopResolver.OutcomeLine(StopTarget.StockAuto, raw),
                    StopResolver.EngineOutcome(StopTarget.StockAuto, raw),
                    () => BurnModeInput.StopAuto(subject));

                // The header already shows this STOP when it is the open craft's.
                if (f.Stop.Target != StopTarget.StockAuto)
                    DrawStockAutoRow(stock);
            }

            DrawNextBurnRow(subject, node, raw);
        }

        return written;
    }

    /// <summary>The STOCK AUTO row: STOP at the right, its disclosure on hover and its outcome below.</summary>
    private static void DrawStockAutoRow(in StopSpec stop)
    {
        float btn = ConsoleWidgets.ButtonWidth("STOP".AsSpan());
        BeginRow("STOCK AUTO".AsSpan(), btn);
        RowRight(btn);
        bool pressed = ConsoleWidgets.DangerButton("STOP".AsSpan(), "AfcDrawerStopAuto");
        NoteItem("AfcDrawerStopAuto");
        if (ImGui.IsItemHovered())
            Card(stop.Label, stop.Detail);
        EndRow();
        if (stop.Outcome.Length > 0) Muted(stop.Outcome.AsSpan());
        if (pressed) stop.Act();
    }

    /// <summary>The NEXT BURN block: FLY BURN and the node delete, one button row right-aligned.</summary>
    private static void DrawNextBurnRow(KSA.Vehicle subject, Burn node, in CraftActivity activity)
    {
        (string deleteLabel, string deleteTip, string deleteLine) = PageKit.DeleteOf(subject, node, activity);

        // A node the stock auto-burn or a pass is flying gets no FLY BURN and no
        // countdown; an RCS burn holds back both buttons.
        bool nodeFlown = activity.StockAutoOnNode || activity.MultiPassActive;
        bool fly = !nodeFlown && !activity.RcsFlying && BurnModeInput.FlyNextRefusal(subject).Length == 0;
        bool del = !activity.RcsFlying;
        string info = nodeFlown ? "" : string.Format(Inv, "{0} IN {1}",
            Fmt.Dv(node.DeltaVVlf.Length()),
            FormatHelper.FormatDuration(System.Math.Max(0.0, (node.Time - Universe.GetElapsedTime()).Seconds())));
        if (!fly && !del && info.Length == 0) return;

        float spacing = ImGui.GetStyle().ItemSpacing.X;
        float flyW = ConsoleWidgets.ButtonWidth("FLY BURN".AsSpan());
        float delW = ConsoleWidgets.ButtonWidth(deleteLabel.AsSpan());
        float rightW = (fly ? flyW : 0f) + (fly && del ? spacing : 0f) + (del ? delW : 0f);

        BeginRow("NEXT BURN".AsSpan(), System.Math.Max(1f, rightW));
        // The ΔV and the time to the node sit in the row, or wrap below it
        // when the buttons leave no room.
        bool wraps = info.Length > 0 && !RowDetail(info, rightW);
        RowRight(rightW);
        if (fly)
        {
            if (ConsoleWidgets.PositiveButton("FLY BURN".AsSpan(), "AfcDrawerFly"))
                BurnModeInput.FlyWithAuto(subject);
            if (del)
                ImGui.SameLine();
        }

        if (del)
        {
            if (ConsoleWidgets.DangerButton(deleteLabel.AsSpan(), "AfcDrawerDeleteNode"))
                BurnModeInput.DeleteNode(subject, node);
            // The delete's disclosure on hover.
            if (ImGui.IsItemHovered())
                Card(deleteLabel, deleteTip);
        }
        EndRow();
        if (wraps) Muted(info.AsSpan());
        NoteShape("AfcDrawerDeleteLine", del && deleteLine.Length > 0 ? 1 : 0);
        if (del && deleteLine.Length > 0) Muted(deleteLine.AsSpan());
    }

    /// <summary>A STOP button, its disclosure on hover and its engine outcome below.</summary>
    private static void StopButton(StopSpec stop, string id)
    {
        bool pressed = ConsoleWidgets.DangerButton(stop.Label.AsSpan(), id);
        if (ImGui.IsItemHovered())
            Card(stop.Label, stop.Detail);
        if (stop.Outcome.Length > 0)
            Muted(stop.Outcome.AsSpan());
        if (pressed) stop.Act?.Invoke();
    }

    /// <summary>
    /// A message coloured by severity, written in sentence case.
    /// </summary>
    private static void Coloured(Severity severity, string text)
    {
        var line = text.AsSpan();
        switch (severity)
        {
            case Severity.Error:
                Sentence(line, KSA.ConsoleStyle.Danger);
                break;
            case Severity.Warning:
                Sentence(line, WarnInk);
                break;
            case Severity.Cue:
                Sentence(line, KSA.ConsoleStyle.TextPrimary);
                break;
            default:
                Sentence(line, KSA.ConsoleStyle.TextLabel);
                break;
        }
    }

    /// <summary>
    /// Forget the per-craft snapshot: after a reload or a scene jump the list
    /// starts clean.
    /// </summary>
    public static void Reset()
    {
        _others.Clear();
        _seen.Clear();
        _boostersSeen.Clear();
        _newBoosters.Clear();
        _boostersPrimed = false;
        _nextScan = default;
    }

    /// <summary>
    /// One vehicle GNC is flying, loaded or not: its id, its mode, the detail
    /// shown after the mode, and its activity for the STOP.
    /// </summary>
    internal readonly record struct CraftRow(
        KSA.Vehicle? Vehicle,
        string Id,
        string Mode,
        string Detail,
        CraftActivity Activity);
}
