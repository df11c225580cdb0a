/*
 * Builds and paints the header of the flight console for one craft, once per frame. BuildLines
 * must run first: it fills the frame's status lines from guidance, completed burns, landings,
 * notes, RCS faults and failures, and keeps one expiring cue and one expiring note in static
 * fields that persist across frames. Rows and Height compute the same layout that Draw paints, so
 * a caller can reserve the head's space before drawing it. Draw then paints one of three layouts:
 * the no-craft rows, the flying mode rows, or the idle situation row. After that come the optional
 * slot and may-off rows, the first-open notice and the fold. OnSubjectChanged, OnBurnCompleted and
 * Reset seed or clear the latches that BuildLines reads on later frames.
 */
using AdvancedFlightComputer.Core;
using CommunityToolkit.HighPerformance;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTranslation;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Console;

// The console head: one row for who owns and the live mode, then rows for what that mode is doing, then the fold with the picked
// status line and the MORE button.

internal static partial class ConsoleHead
    {
        /// <summary>
        /// After Note sets it, a note stays on the status lines for this many seconds; BuildLines
        /// drops it once the UTC clock passes _noteUntil.
        /// </summary>
        private const double NoteSeconds = 8;
        /// <summary>
        /// RaiseCue restarts this 20 second window each time, so a cue raised again lives 20
        /// seconds from its newest raise, not its first.
        /// </summary>
        private const double CueSeconds = 20;
        /// <summary>
        /// StepInk applies this alpha to the step just after the current one, so the upcoming step
        /// reads brighter than finished steps at PastStepAlpha.
        /// </summary>
        private const float NextStepAlpha = 0.8f;
        private const float PastStepAlpha = 0.55f;
        /// <summary>
        /// NoticeText asks the input system for the key currently bound to this action, so the
        /// notice follows the pilot's rebinding.
        /// </summary>
        private const InputAction OpenConsoleInput = (InputAction)38;

        /// <summary>
        /// Only one cue exists at a time; every RaiseCue overwrites it, so the last cue raised
        /// within a frame is the one that shows.
        /// </summary>
        private static StatusLine _cue;
        /// <summary>
        /// UTC instants, compared with DateTime.UtcNow in BuildLines; the expiry check runs only on
        /// frames that reach it with a subject.
        /// </summary>
        private static DateTime _cueUntil;
        private static DateTime _noteUntil;

        /// <summary>
        /// Set from outside the head; while true, DrawSlot draws the warp buttons off the strip
        /// without primary styling. Reset clears it.
        /// </summary>
        public static bool PageVerbLit;

        /// <summary>
        /// Draw sets this false before painting and DrawMore sets it from its button, so it
        /// describes only the frame just drawn.
        /// </summary>
        public static bool MoreHovered { get; private set; }

        /// <summary>
        /// One widget frame plus vertical item spacing; every row sits row * RowHeight below the
        /// head's origin, in both Rows/Height and Draw.
        /// </summary>
        public static float RowHeight => ConsoleStyle.FrameHeightPx + ImGui.GetStyle().ItemSpacing.Y;

        // A warp pending for this craft holds the row's button.
        private static bool WarpShown(ConsoleFrame f) =>
            f.Subject != null && f.GuidanceOn && GuidanceWindow.HeadWarpPending;

        // The pass's purposeful wait as a commit. Null with no craft, no multi-pass plan, or a pending warp.
        private static CommitAction PassSlot(ConsoleFrame f)
        {
            // The pending warp takes precedence, so this returns null while one shows. SlotShown
            // and DrawSlot check the same three cases in the same order.
            if (f.Subject == null || !f.Activity.MultiPassActive || WarpShown(f)) return null;
            return PageKit.PassToFly(f.Subject);
        }

        // The committed burn's own warp, as WARP on the stock BURN gauge.
        private static bool BurnWarpShown(ConsoleFrame f)
            => f.Subject != null && f.Activity.StockAutoOnNode && !f.Activity.LandingStockAuto
               && !WarpShown(f) && BurnModeInput.WarpOffered(f.Subject);

        // Whether the row carries a button: the pending warp, else the burn's own warp, else a pass.
        private static bool SlotShown(ConsoleFrame f)
            => WarpShown(f) || BurnWarpShown(f) || PassSlot(f) != null;

        /// <summary>
        /// Empty while guidance is off; a non-empty line adds one row in Rows and is painted last
        /// by Draw.
        /// </summary>
        private static string MayOff(ConsoleFrame f) =>
            !f.GuidanceOn ? "" : GuidanceWindow.MayOffLine(f.Subject);

        /// <summary>
        /// Index into f.Lines of the line picked for the head, or -1 with no craft or no pick. It
        /// re-runs the pick on each call, and callers call it several times per frame.
        /// </summary>
        private static int MessageIndex(ConsoleFrame f) =>
            f.Subject != null
                ? StatusSelector.PickRow(f.Lines, !f.Idle, f.GuidanceOn ? GuidanceWindow.RefusedLine : "")
                : -1;

        /// <summary>
        /// StatusSelector decides what the idle row holds from three facts: an unanswered failure,
        /// a falling craft, a picked message. DrawSituationRow's switch paints the result, and the
        /// default case paints the plain situation line.
        /// </summary>
        private static HeadRowHolds IdleHolds(ConsoleFrame f) =>
            StatusSelector.IdleRow(f.FailureWhat.Length > 0, SituationText.IsFalling(f.Situation.Where), MessageIndex(f) >= 0);

        /// <summary>
        /// Tells MoreCount whether one line already shows on the head, so the +n count leaves it
        /// out. Flying counts the fold's picked message; idle counts any non-default hold, a
        /// failure included.
        /// </summary>
        private static bool LineOnRow(ConsoleFrame f) =>
            !f.Idle ? MessageIndex(f) >= 0 : IdleHolds(f) != default;

        private static bool NumbersShown(ConsoleFrame f)
        {
            var mode = f.Mode;
            // With a named mode, the row needs either numbers or a time-to-go text; these are the
            // same two things DrawNumbersRow paints in its first branch.
            if (mode.ModeName.Length > 0) return mode.Numbers?.Count > 0 || TgoText(in mode).Length > 0;
            // Without a mode, only the stock autopilot flying to a node that still exists gets the
            // numbers row; this matches DrawNumbersRow's second branch.
            return f.Activity.StockAutoOnNode && BurnModeInput.NextNode(f.Subject) != null;
        }

        private static string TgoText(in ModeReadout mode)
        {
            // Empty when the time-to-go is NaN or infinite or has no label. A negative time clamps
            // to zero, so an overdue burn reads as a zero duration.
            if (!double.IsFinite(mode.TgoSeconds) || mode.TgoLabel.Length <= 0) return "";
            return PageText.Tgo(mode.TgoLabel, FormatHelper.FormatDuration(Math.Max(0, mode.TgoSeconds)));
        }

        /// <summary>
        /// A phase gets its own row only when the mode has a name and a phase and DrawModeRows has
        /// not already appended it to the label as "name, phase".
        /// </summary>
        private static bool PhaseRowShown(ConsoleFrame f) =>
            !f.Mode.PhaseBesideName && f.Mode.ModeName.Length > 0 && f.Mode.Phase.Length > 0;

        /// <summary>
        /// The mode row and the outcome row always show, plus the phase and numbers rows. For
        /// example, both extra rows shown give 4, and Draw must add them in this same order.
        /// </summary>
        private static int FlyingRows(ConsoleFrame f) =>
            2 + (PhaseRowShown(f) ? 1 : 0) + (NumbersShown(f) ? 1 : 0);

        /// <summary>
        /// True when the head's controls sit on a row and the fold is left out. Off the strip that
        /// means idle, or no craft and no other craft's Stop. In the strip it means only idle after
        /// a failure fall, where DrawFallRow carries the open button.
        /// </summary>
        private static bool ControlInRow(ConsoleFrame f, bool inStrip) =>
            !inStrip
                ? f.Idle || f.Subject == null && !f.OtherStop.Enabled
                : f.Idle && f.FallAfterFailure;

        // How many lines the head holds.
        public static int Rows(ConsoleFrame f, bool inStrip)
        {
            // No craft: one line, a second row for the other craft's outcome when its Stop is
            // enabled, plus one for the other-craft line. This mirrors DrawNoCraft's return value.
            if (f.Subject == null) return (f.OtherStop.Enabled ? 2 : 1) + (OtherCraftLine(f).Length > 0 ? 1 : 0);
            // Idle takes one row. Flying starts from FlyingRows, because its slot rides the second
            // row and adds nothing.
            int rows = f.Idle ? 1 : FlyingRows(f);
            if (MayOff(f).Length > 0) rows++;
            // For example, idle with a pending warp and a may-off line gives 1 + 1 + 1 = 3 rows.
            if (f.Idle && SlotShown(f)) rows++;
            return rows;
        }

        // The distance from the head's top edge to the end of the fold.
        public static float Height(ConsoleFrame f, bool inStrip, bool firstOpenNotice, float width)
            => Rows(f, inStrip) * RowHeight
               + (firstOpenNotice ? NoticeHeight(width) : 0f)
               + (ControlInRow(f, inStrip) ? 0f : FoldHeight);

        // Called once when the subject craft changes: the previous craft's cue and latches die with it.
        public static void OnSubjectChanged(KSA.Vehicle subject)
        {
            // Clearing here lets a cue, ascent edge, landing latch or burn-end record never carry
            // over to another craft. The note is left alone, and only Reset clears it.
            _cue = default;
            _prevAscentRunning = false;
            _landingAirborne = false;
            // Arms BuildLines' one-time boostback check for the new craft. A null subject, as
            // passed by Reset, leaves the check unarmed.
            _subjectCuePending = subject != null;
            ClearBurnEnd();
            _ages.Clear();
        }

        // Records a finished burn of the controlled craft; the cue is raised in BuildLines.
        public static void OnBurnCompleted(Vehicle vehicle, Burn burn)
        {
            // Events for any craft other than the controlled one are ignored. The recorded id
            // later lets RaiseBurnCue fire only if that craft is still the subject.
            if (vehicle != KSA.Program.ControlledVehicle) return;
            // RaiseBurnCue compares this id with the subject's on each BuildLines, and the record
            // stays until a cue is raised, guidance is found live, or the subject changes.
            _burnEndCraft = ((Astronomical)vehicle).Id;
            _burnEndBurn = burn;
            // Read the registry now: a new plan may replace the entry before the cue is raised.
            _burnEndPasses = MultiPassRegistry.TryGet(((Astronomical)vehicle).Id, out var burnPlan);
            // The transfer burn is a stock burn; the registry is empty for it.
            _burnEndTransfer = _burnEndPasses
                ? !OrbitToolCatalog.IsTool(burnPlan.Intent.TypeKey)
                : ReferenceEquals(burn, TransferSession.TransferBurn);
        }

        private static void ClearBurnEnd()
        {
            // An empty craft id means no completed burn is waiting; RaiseBurnCue returns at once
            // on any mismatch.
            _burnEndCraft = "";
            _burnEndBurn = null;
            _burnEndPasses = false;
            _burnEndTransfer = false;
        }

        private static void RaiseBurnCue(ConsoleFrame f, Vehicle subject)
        {
            // This only runs for the craft the burn-end event recorded; after a subject change the
            // record has already been cleared.
            if (_burnEndCraft != ((Astronomical)subject).Id) return;
            // A guided burn that ended early leaves its mode live: no next-step cue then.
            if (f.Activity.AnyGuidanceLive)
            {
                ClearBurnEnd();
                return;
            }
            // The cue links to the transfer page for the transfer burn and to the maneuver page
            // for every other burn.
            ConsolePage page = _burnEndTransfer ? ConsolePage.Transfer : ConsolePage.Maneuver;
            UniverseTime now = Universe.GetElapsedTime();
            // If the plan still exists, the cue names the next pass and the time to its burn.
            if (MultiPassRegistry.TryGet(((Astronomical)subject).Id, out var plan))
            {
                // With no current burn yet, this returns without clearing, so the record survives
                // and the check repeats on later frames until a burn appears.
                if (plan.CurrentBurn == null) return;
                // For example, PassIndex 1 with its burn 90 s away gives AfterPass(1, 2, "90 s"
                // formatted); a burn time already past clamps to zero.
                RaiseCue(NextStep.AfterPass(plan.PassIndex, plan.PassIndex + 1,
                    FormatHelper.FormatDuration(Math.Max(0, (plan.CurrentBurn.Time - now).Seconds())), page));
            }
            else if (_burnEndPasses)
            {
                // The plan is gone from the registry but the finished burn belonged to one, so the
                // cue reports the passes as done.
                RaiseCue(NextStep.AfterPasses(f.Situation, page));
            }
            else
            {
                Burn next = BurnModeInput.NextNode(subject);
                // Another node counts as next only if it exists, is not the burn just finished,
                // and still lies in the future; otherwise the cue gets an empty time.
                bool others = next != null && !ReferenceEquals(next, _burnEndBurn) && next.Time > now;
                RaiseCue(NextStep.AfterBurn(f.Situation, others ? FormatHelper.FormatDuration((next.Time - now).Seconds()) : "", page));
            }
            // A record raises one cue at most and is then cleared.
            ClearBurnEnd();
        }

        // The latch arms only while the landing flies off the ground, so a craft still on the ground cannot raise the touchdown cue.
        private static void RaiseLandingCue(ConsoleFrame f)
        {
            var where = f.Situation.Where;
            if (f.Activity.LandingFlies)
            {
                // While the landing mode flies, any situation other than Ground or Static arms the
                // latch. Nothing else happens until the mode stops flying.
                if (where != CraftSituation.Ground && where != CraftSituation.Static) _landingAirborne = true;
                return;
            }
            // Once the landing no longer flies, the touchdown cue needs both the armed latch and
            // the craft now on Ground. A landing that ends on Static or in the air raises nothing.
            if (_landingAirborne && where == CraftSituation.Ground)
            {
                RaiseCue(NextStep.AfterLanding(f.Situation.Body));
            }
            // The latch clears on every frame the landing does not fly, so one touchdown raises
            // one cue.
            _landingAirborne = false;
        }

        // Whether the footer carried the cue last frame, so the head leaves its link out.
        private static bool _cueInFooter;

        /// <summary>
        /// TakeCueFor sets this during the frame, and BuildLines moves it into _cueInFooter at the
        /// start of the next, so LinkOf always reads the previous frame's answer.
        /// </summary>
        private static bool _cueInFooterNow;

        public static StatusLine? TakeCueFor(ConsolePage page)
        {
            // Returns null when there is no cue text, when the target does not parse, or when the
            // cue targets another page; only the named page's footer receives it.
            if (string.IsNullOrEmpty(_cue.Text) || !ConsolePages.TryParseCue(_cue.CueTarget, out var target, out _) || target != page)
                return null;
            // Handing out the cue marks it as shown in a footer, so on the next frame the head
            // drops its own link for cue lines.
            _cueInFooterNow = true;
            return _cue;
        }

        // Builds the frame's status lines: guidance lines, cues, notes, faults and failures.
        public static void BuildLines(ConsoleFrame f)
        {
            // This swap runs before the no-subject return, so the footer flag still resets on
            // frames without a craft.
            _cueInFooter = _cueInFooterNow;
            _cueInFooterNow = false;
            var lines = f.Lines;
            // With no craft, nothing is added and the cue expiry check does not run, so a cue's
            // timer is not checked until a craft returns.
            if (f.Subject is not { } subject) return;
            if (f.GuidanceOn)
            {
                // Guidance's own status lines go in first; later steps append after them.
                GuidanceWindow.BuildStatusLines(subject, lines);
                // The newest cue wins.
                _newCues.Clear();
                // The buffer is cleared and refilled each frame; if guidance hands over several
                // cues at once, only the last becomes the cue.
                GuidanceWindow.ConsumeCues(_newCues);
                if (_newCues.Count > 0) RaiseCue(_newCues[^1]);
                bool ascent = f.Activity.AscentRunning;
                // On the frame an ascent starts, the previous flown ascent is forgotten. On the
                // frame it stops, the ending is noted and a circularize cue is raised, but only if
                // the cutoff completed.
                if (ascent && !_prevAscentRunning) GuidanceWindow.ForgetFlownAscent();
                if (_prevAscentRunning && !ascent)
                {
                    GuidanceWindow.NoteAscentEnded(f.Situation);
                    if (GuidanceWindow.AscentCutoffDone)
                        RaiseCue(NextStep.AfterAscent(subject.Orbit.Eccentricity, GuidanceWindow.CircularizeFitsFlown()));
                }
                // Stored for next frame's edge test; it only updates while guidance is on, so an
                // ascent that ends with guidance off is seen as ending when guidance returns.
                _prevAscentRunning = ascent;
                RaiseLandingCue(f);
                // The boostback cue can only come on the first BuildLines after a craft change,
                // and only if boostback is already live then.
                if (_subjectCuePending && f.Activity.BoostbackLive)
                    RaiseCue(new StatusLine(Severity.Cue, "AFC: BOOSTBACK",
                        ConsolePages.CueTarget(ConsolePage.Land, ConsolePages.EnumKey(LandWay.Boostback)), ""));
                string noted = GuidanceWindow.PendingCommitNote;
                if (noted.Length > 0)
                {
                    // Cleared as soon as it is read, so one commit produces one note.
                    GuidanceWindow.PendingCommitNote = "";
                    Note(noted);
                }
                // The site-picking prompt is added fresh every frame while retargeting is armed;
                // it has no link target.
                if (GuidanceWindow.RetargetArmed)
                    lines.Add(new StatusLine(Severity.Cue, "PICK SITE: CLICK MAP OR WORLD. RMB CANCELS.", "", ""));
            }
            // This clears even with guidance off, so the boostback check never waits past the
            // first frame for a craft.
            _subjectCuePending = false;
            // The burn-end cue is raised after the guidance cues, so within one frame it
            // overwrites any cue guidance raised.
            RaiseBurnCue(f, subject);
            // A faulted RCS execution shows as an error line linking to the RCS page, and
            // ReadFailures also lists it as a failure.
            if (FaultedRcs(subject) is { } rcsFault)
                lines.Add(new StatusLine(Severity.Error, RcsFaultLine(rcsFault), ConsolePages.Key(ConsolePage.Rcs), ""));
            // A running multi-pass plan adds a warning only when RunningShortMs returns a value
            // above 0.5; null or smaller values add nothing.
            if (f.Activity.MultiPassActive && MultiPassRegistry.TryGet(((Astronomical)subject).Id, out var passPlan)
                && MultiPassUI.RunningShortMs(passPlan) is { } shortMs and > 0.5)
                lines.Add(new StatusLine(Severity.Warning, PageText.PassesShort(shortMs), "", ""));
            // A pass that exists but carries a refusal text shows that refusal as a warning line.
            if (PassSlot(f) is { } pass and { Refusal: { Length: > 0 } refusal })
                lines.Add(new StatusLine(Severity.Warning, refusal, "", ""));
            // Each newly separated booster raises a drawer cue; several in one frame leave only
            // the last booster's cue.
            foreach (string booster in HeadDrawer.NewBoosters())
                RaiseCue(new StatusLine(Severity.Cue, booster + " SEPARATED. AFC: BOOSTBACK", "DRAWER", ""));
            // A cue expires, or is dropped once the console shows the page it names.
            if (!string.IsNullOrEmpty(_cue.Text))
            {
                // The cue is dropped once the open console is already showing its page (or the
                // drawer for a drawer cue), so it never points at the page on screen.
                bool onCuedPage = AfcConsole.IsOpen && CueShown(_cue.CueTarget);
                // Expiry and display share one test: the cue stays on the lines only while its
                // window is open and its page is not on show.
                if (DateTime.UtcNow > _cueUntil || onCuedPage) _cue = default;
                else lines.Add(_cue);
            }
            if (_note.Length > 0)
            {
                // The note is a warning line until its eight seconds run out, then it is emptied.
                if (DateTime.UtcNow > _noteUntil) _note = "";
                else lines.Add(new StatusLine(Severity.Warning, _note, "", ""));
            }
            // ReadFailures must run before Filter, because it refills _acknowledgedLines, which
            // Filter receives. The time passed to Filter is UTC ticks converted to seconds.
            ReadFailures(f, subject);
            _ages.Filter(lines, f.Activity.AnyLive, _acknowledgedLines, DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond);
            // An unanswered failure is an error line unless an error already wins the pick.
            if (f.FailureWhat.Length > 0)
            {
                // Picks over the finished lines with no refused text. If nothing is picked, or the
                // pick is below Error, the failure's own error line is added. A present RCS error
                // line, for example, means no extra line.
                int at = StatusSelector.Pick(lines, "");
                if (at < 0 || lines[at].Severity < Severity.Error)
                    lines.Add(new StatusLine(Severity.Error, f.FailureWhat + ".", "", ""));
            }
        }

        private static RcsExecution FaultedRcs(Vehicle subject)
        {
            // Non-null only when the RCS hooks are enabled and the registry holds a faulted
            // execution for this craft. BuildLines and ReadFailures both rely on this one test.
            return SharedVehicleHooks.RcsEnabled
                   && RcsExecRegistry.TryGet(((Astronomical)subject).Id, out var exec) && exec.Faulted
                ? exec
                : null;
        }

        /// <summary>
        /// The text depends on whether cleanup is still pending; the same text is used for the
        /// status line and as the failure's line.
        /// </summary>
        private static string RcsFaultLine(RcsExecution exec)
            => exec.CleanupPending
                ? "RCS STOPPED, CLEANUP FAILED. RETRY CLEANUP ON BURNS."
                : "RCS STOPPED: INTERNAL ERROR. SEE LOG.";

        // Gathers the craft's failures; the first unanswered one goes on the frame.
        private static void ReadFailures(ConsoleFrame f, Vehicle subject)
        {
            // Both collections are rebuilt from scratch every frame; only _acks keeps state
            // between frames.
            _failures.Clear();
            _acknowledgedLines.Clear();
            if (f.GuidanceOn)
                GuidanceWindow.ReadFailures(_failures);
            if (FaultedRcs(subject) is { } rcsFault)
                _failures.Add(new CraftFailure("RCS BURN STOPPED: ERROR",
                    rcsFault.CleanupPending ? "CLEANUP FAILED. RETRY CLEANUP ON BURNS." : "SEE LOG.",
                    RcsFaultLine(rcsFault), 0));
            // The acknowledgement store is updated with this frame's failures before any failure
            // is checked against it.
            _acks.Update(((Astronomical)subject).Id, _failures);
            foreach (var failure in _failures)
            {
                // An acknowledged failure puts its line into _acknowledgedLines for Filter and
                // marks the frame answered. It is never the frame's unanswered failure.
                if (_acks.IsAcknowledged(((Astronomical)subject).Id, failure.What, failure.Serial))
                {
                    _acknowledgedLines.Add(failure.Line);
                    f.FailureAnswered = true;
                }
                else if (f.FailureWhat.Length == 0)
                {
                    // One row, one answer: a second unanswered failure waits its turn.
                    f.FailureWhat = failure.What; f.FailureDetail = failure.Detail; f.FailureSerial = failure.Serial;
                }
            }
        }

        // YES: the pilot answered this problem, so the row drops.
        public static void AcknowledgeFailure(ConsoleFrame f)
        {
            // The acknowledgement is stored under the craft id, the failure text and its serial,
            // and ReadFailures checks it with the same three values.
            if (f.Subject != null) _acks.Acknowledge(((Astronomical)f.Subject).Id, f.FailureWhat, f.FailureSerial);
            // Clearing the frame's failure fields drops the row at once, without waiting for the
            // next BuildLines.
            f.FailureWhat = ""; f.FailureDetail = "";
            f.FailureSerial = 0; f.FailureAnswered = true;
        }

        private static void RaiseCue(StatusLine cue)
        {
            // Any earlier cue is replaced, and the 20 second window restarts from now.
            _cue = cue;
            _cueUntil = DateTime.UtcNow.AddSeconds(CueSeconds);
        }

        /// <summary>
        /// Only the cue is cleared; _cueUntil is left as it is, which does no harm because
        /// BuildLines skips expiry when the text is empty.
        /// </summary>
        public static void DropCue() => _cue = default;

        private static void Note(string text)
        {
            // A newer note replaces the old one and restarts the eight seconds.
            _note = text;
            _noteUntil = DateTime.UtcNow.AddSeconds(NoteSeconds);
        }

        // True when the cue names the page on show, including the orbit tool or landing way it names.
        private static bool CueShown(string cueTarget)
        {
            // The drawer target counts as shown whenever the drawer is open, whatever page is up.
            if (cueTarget == "DRAWER") return AfcConsole.DrawerOpen;
            if (!ConsolePages.TryParseCue(cueTarget, out var page, out var key)) return false;
            // The page must match first. With no key, the page alone is enough.
            if (page != AfcConsole.Page) return false;
            if (key.Length == 0) return true;
            // For the orbit page, the cue's tool and the panel's current tool are compared by
            // catalog index, not by key text.
            if (page == ConsolePage.Orbit) return OrbitToolCatalog.ToolIndex(OrbitToolCatalog.KeyOfCue(key)) == OrbitToolCatalog.ToolIndex(OrbitToolsPanel.ToolKey);
            // For the land page, the landing way's enum key must equal the cue key; any other page
            // with a key counts as shown once the page is up.
            return page != ConsolePage.Land || ConsolePages.EnumKey(AfcConsole.LandWay) == key;
        }

        public static void Reset()
        {
            // Reuses the subject-change clearing with a null craft, so the boostback check stays
            // unarmed.
            OnSubjectChanged(null);
            _cueInFooter = false;
            _cueInFooterNow = false;
            PageVerbLit = false;
            _note = "";
            _newCues.Clear();
            // Clearing the acknowledgements means failures the pilot already answered come back
            // unanswered after Reset.
            _acks.Clear();
            _failures.Clear();
            _acknowledgedLines.Clear();
        }

        public static void Draw(ConsoleFrame f, bool inStrip, bool firstOpenNotice)
        {
            // Every row is placed at an absolute position from this origin, not by ImGui's flowing
            // layout.
            float2 origin = ImGui.GetCursorScreenPos();
            float width = ConsoleStyle.ContentAvailWidth();
            float rowH = RowHeight;
            // Cleared here so a frame that draws no MORE button reports it as not hovered.
            MoreHovered = false;
            int rows;
            if (f.Subject == null)
            {
                rows = DrawNoCraft(f, origin, width, rowH);
            }
            else
            {
                if (!f.Idle)
                {
                    DrawModeRows(f, origin, width, rowH, inStrip);
                    // The mode rows use rows 0 and 1; the phase and numbers rows follow in the
                    // same order FlyingRows counts them.
                    rows = 2;
                    if (PhaseRowShown(f)) DrawPhaseRow(f, origin, width, rowH, rows++);
                    if (NumbersShown(f)) DrawNumbersRow(f, origin, width, rowH, rows++);
                }
                else
                {
                    // In the strip, an idle craft falling after a failure gets the fall row; every
                    // other idle case gets the situation row.
                    if (inStrip && f.FallAfterFailure) DrawFallRow(f, origin, width);
                    else DrawSituationRow(f, origin, width, inStrip);
                    rows = 1;
                }
                if (f.Idle && SlotShown(f))
                {
                    // Row moves the cursor first, because DrawSlot reads its position from the
                    // cursor.
                    Row(origin, rowH, rows++);
                    DrawSlot(f, ImGui.GetCursorScreenPos(), width, inStrip);
                }
                string mayOff = MayOff(f);
                // The may-off line is always the last row before the fold, flying or idle.
                if (mayOff.Length > 0) DrawMayOffRow(mayOff, origin, width, rowH, rows++, inStrip);
            }
            // The fold starts below the last drawn row, matching Rows * RowHeight in Height.
            float foldY = origin.Y + rows * rowH;
            if (firstOpenNotice)
            {
                DrawFirstOpenNotice(new float2(origin.X, foldY), width);
                // NoticeHeight measures at the same width the notice paints with, so the fold
                // lands just below the wrapped text.
                foldY += NoticeHeight(width);
            }
            if (!ControlInRow(f, inStrip)) DrawFold(f, new float2(origin.X, foldY), width, inStrip);
            float2 end = float2.Zero;
            // Submits an empty item at the cursor so the window's layout registers the position
            // the head's drawing left.
            ImGui.Dummy(ref end);
        }

        private static void Row(float2 origin, float rowH, int row)
        {
            // For example, row 2 with a 30 px row height sets the cursor 60 px below the origin.
            var pos = new float2(origin.X, origin.Y + row * rowH);
            ImGui.SetCursorScreenPos(ref pos);
        }

        private static void RowText(float2 at, float room, string text, uint colour)
        {
            // The value font is pushed only for the fit-and-draw, and the colour gets the
            // console's alpha.
            ConsoleStyle.PushValueFont();
            ConsoleUi.FitText(at, room, ConsoleStyle.FrameHeightPx, text, ConsoleStyle.ApplyAlpha(colour));
            ConsoleStyle.PopFont();
        }

        // The owner chip and the live mode on the first row, the outcome and the action slot on the second, the Stop button at the right.
        private static void DrawModeRows(ConsoleFrame f, float2 origin, float width, float rowH, bool inStrip)
        {
            var mode = f.Mode; float gap = ImGui.GetStyle().ItemSpacing.X;
            string who = f.WhoFlies;
            // The chip's returned width offsets everything after it on the first row.
            float chipW = ConsoleUi.OwnerChipAt(ImGui.GetWindowDrawList(), origin, ConsoleStyle.FrameHeightPx,
                PageText.HeadOwner(who), who, false);
            var chipRect = new float2(chipW, ConsoleStyle.FrameHeightPx);
            ConsoleUi.NoteRow("AfcHeadChip", origin, chipRect);
            // Hovering the chip shows a card about who flies and whether the pilot holds control.
            if (ConsoleUi.Hovering(origin, origin + chipRect))
                ConsoleUi.Card(who, PageText.HeadOwnerCard(who, f.Activity.PilotHolds));
            string label = "", method = "";
            uint tone = ConsoleStyle.TextMutedU32;
            if (mode.ModeName.Length > 0)
            {
                label = mode.PhaseBesideName ? mode.ModeName + ", " + mode.Phase : mode.ModeName;
                method = mode.Method;
                // Accent and warning tones use primary text when MANUAL flies and the AFC colour
                // otherwise; error tones use danger, and all other tones are muted.
                tone = mode.Tone switch
                {
                    ModeTone.AfcAccent or ModeTone.Warning => who == "MANUAL" ? ConsoleStyle.TextPrimaryU32 : Palette.Afc.U32,
                    ModeTone.Error => ConsoleStyle.DangerU32,
                    _ => ConsoleStyle.TextMutedU32
                };
            }
            else if (f.Activity.StockAutoOnNode)
            {
                // With no AFC mode but the stock autopilot on a node, the label names the stock
                // burn, lit unless the engine is known off.
                label = PageText.StockBurnName(StockBurnLit(f.Subject));
                tone = Palette.Stock.U32;
            }
            var stop = f.Stop;
            // Space for Stop is reserved only when it is enabled, and StopWidth keeps that space
            // the same across modes.
            float stopW = stop.Enabled ? StopWidth() : 0f;
            // For example, width 400, chip 60, gap 8 and Stop 80 leave 400 - 60 - 8 - 80 - 8 = 244
            // for the label.
            float textRoom = width - chipW - gap - stopW - gap;
            string shown = Ellipsis(label, textRoom);
            float2 at = origin + new float2(chipW + gap, 0f);
            RowText(at, textRoom, shown, tone);
            CommitAction takeOver = TakeOverOffered(f);
            // The take-over button wins the second row. The slot shows only when there is no
            // take-over.
            bool slotShown = takeOver == null && SlotShown(f);
            float buttonW = takeOver != null ? KSA.ConsoleWidgets.ButtonWidth(takeOver.Verb) + gap
                          : slotShown        ? SlotWidth(f) + gap
                          : 0f;
            // The button's width plus a gap is reserved from the outcome's ellipsis room; the
            // return value is how far from the row start the other content may run.
            float right = DrawOutcomeRow(stop.Outcome, origin, width, rowH, buttonW);
            float2 row2 = new float2(origin.X, origin.Y + rowH);
            if (takeOver != null)
                DrawTakeOver(takeOver, row2);
            else if (slotShown)
                DrawSlot(f, row2, right - gap, inStrip);
            else
            {
                // The plan word sits beside the outcome only when it fits there.
                PlanWord word = mode.Word;
                // The plan word shows only if its width plus a gap fits left of the outcome;
                // otherwise it is simply left out of this row.
                if (word.Shows && ConsoleUi.ValueWidth(word.Text) + gap <= right)
                    DrawWord(row2, right - gap, in word);
            }
            // A tooltip appears only when the label was cut short or a method exists to add to it.
            if (shown != label || method.Length > 0)
            {
                if (ConsoleUi.Hovering(at, at + new float2(textRoom, ConsoleStyle.FrameHeightPx)))
                    ConsoleUi.Tooltip(method.Length > 0 ? label + ", " + method : label);
            }
            // Stop is drawn last, at the first row's right end, inside the room the label left for
            // it.
            if (stop.Enabled) DrawStop(stop, new float2(origin.X + width - stopW, origin.Y), stopW, "AfcHeadStop");
        }

        /// <summary>
        /// Counts as lit unless the engine is known to be off, so an unknown engine state reads as
        /// lit.
        /// </summary>
        private static bool StockBurnLit(Vehicle subject) => !ConsoleFrame.EngineKnownOff(subject);

        private static void DrawWord(float2 at, float room, in PlanWord word) =>
            RowText(at, room, word.Text, word.Warns ? Palette.Warn.U32 : word.Good ? Palette.Good.U32 : ConsoleStyle.TextLabelU32);

        // The row's action: the pending warp, else the burn's own warp, else the pass.
        private static void DrawSlot(ConsoleFrame f, float2 at, float room, bool inStrip)
        {
            // The cursor is set first because each slot widget draws at the cursor; the branch
            // order matches SlotShown.
            ImGui.SetCursorScreenPos(ref at);
            // In the strip the buttons are always lit; on the console they lose their primary
            // styling while PageVerbLit is set.
            bool lit = inStrip || !PageVerbLit;
            if (WarpShown(f)) GuidanceWindow.DrawHeadWarp(f.Subject, room, lit);
            else if (BurnWarpShown(f)) DrawBurnWarpSlot(f.Subject, room, lit);
            else if (PassSlot(f) is { } pass) DrawPassSlot(pass, f.Subject, room);
        }

        /// <summary>
        /// Take-over is offered only with guidance on, a craft, a Stop aimed at the registered
        /// mode, and that live mode being EntryHere; a null live mode compares as the enum's
        /// default.
        /// </summary>
        private static CommitAction TakeOverOffered(ConsoleFrame f) =>
            f.GuidanceOn && f.Subject != null
            && f.Stop.Target == StopTarget.Registered
            && f.Activity.RegisteredModeLive.GetValueOrDefault() == GuidanceModeId.EntryHere
                ? GuidanceWindow.EntryTakeOver(f.Subject)
                : null;

        private static void DrawTakeOver(CommitAction takeOver, float2 at)
        {
            ImGui.SetCursorScreenPos(ref at);
            // The action runs only on the frame the button reports pressed.
            if (KSA.ConsoleWidgets.PrimaryButton(takeOver.Verb, "AfcHeadTakeOver"))
                takeOver.Act();
            ConsoleUi.NoteItem("AfcHeadTakeOver");
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.None))
                ConsoleUi.Card(takeOver.Verb, takeOver.Tooltip);
        }

        // Paints the outcome at the second row's right end. Returns the x the row's other content may run to.
        private static float DrawOutcomeRow(string outcome, float2 origin, float width, float rowH, float reserve = 0f)
        {
            float2 second = new(origin.X, origin.Y + rowH);
            // The outcome is cut to the width left after the reserve. For example, width 300 with
            // reserve 100 allows 200 px of outcome.
            string label = Ellipsis(outcome, width - reserve);
            float labelW = ConsoleUi.ValueWidth(label);
            // The label is right-aligned, so its left edge sits at width minus its own measured
            // width.
            RowText(new float2(second.X + width - labelW, second.Y), labelW, label, ConsoleStyle.TextLabelU32);
            if (label != outcome && ConsoleUi.Hovering(second, second + new float2(width, ConsoleStyle.FrameHeightPx)))
                ConsoleUi.Tooltip(outcome);
            // This is an offset from the row start, not a screen x. For example, width 300 and a
            // 90 px label return 210.
            return width - labelW;
        }

        // Wide enough for whichever stop label is longest, so the slot does not move between modes.
        private static float StopWidth()
        {
            float w = 0f;
            // Takes the widest of every built-in stop label and every guidance mode's non-empty
            // stop label.
            foreach (var label in StopResolver.BuiltInLabels) w = Math.Max(w, KSA.ConsoleWidgets.ButtonWidth(label));
            foreach (var d in GuidanceModes.ByStopOrder) if (d.StopLabel.Length > 0) w = Math.Max(w, KSA.ConsoleWidgets.ButtonWidth(d.StopLabel));
            return w;
        }

        // The idle row: a failure, the picked message with its cue link, or the situation line, and the MORE button.
        private static void DrawSituationRow(ConsoleFrame f, float2 origin, float width, bool inStrip)
        {
            // In the strip the MORE button is left out and its width is not reserved.
            float moreW = inStrip ? 0f : MoreWidth(f, false, true);
            float gap = ImGui.GetStyle().ItemSpacing.X;
            string shown;
            float room = width - moreW - gap, rowH = ConsoleStyle.FrameHeightPx;
            ConsoleUi.NoteRow("AfcHeadSituation", origin, new float2(room, rowH));
            string situationLine = SituationText.Line(f.Situation, "MANUAL");
            string detail = situationLine;
            bool moreCount = true;
            // Accepts a wider attempt only if it fits a different text. It then widens the room
            // and drops the count from MORE, which makes MORE narrower by the amount the wider
            // room took.
            void TryWider(string better, float wider)
            {
                if (better == shown) return;
                shown = better;
                room = wider;
                moreCount = false;
            }
            uint rowTone;
            bool situationRow = false;
            // Each case sets the text shown, its colour, and the detail for the hover tooltip.
            switch (IdleHolds(f))
            {
                case HeadRowHolds.Failure:
                {
                    BandFacts facts = f.FailureFacts();
                    ConsoleStyle.PushValueFont();
                    // The failure line is fitted with the value font pushed, because
                    // MeasureCurrentFont measures with whatever font is current.
                    shown = FailureBand.RowLine(in facts, MeasureCurrentFont, room);
                    ConsoleStyle.PopFont();
                    rowTone = ConsoleStyle.DangerU32;
                    // The tooltip stacks the failure band text, the failure's detail as a sentence
                    // when there is one, and then the situation line.
                    detail = FailureBand.Text(in facts)
                             + (f.FailureDetail.Length > 0 ? "\n" + Fmt.Sentence(f.FailureDetail) : "")
                             + "\n" + detail;
                    break;
                }
                case HeadRowHolds.Message:
                {
                    // This case runs only when MessageIndex is non-negative, so the index into
                    // f.Lines is valid here.
                    StatusLine line = f.Lines[MessageIndex(f)];
                    string link = LinkOf(in line);
                    if (link.Length > 0)
                    {
                        float linkW = KSA.ConsoleWidgets.ButtonWidth(link);
                        // The link button is cut from the right of the text room. For example,
                        // room 300, link 60 and gap 8 leave 232, and the link draws 240 px from
                        // the origin.
                        room -= linkW + gap;
                        var linkAt = new float2(origin.X + room + gap, origin.Y);
                        ImGui.SetCursorScreenPos(ref linkAt);
                        if (KSA.ConsoleWidgets.Button(link, "AfcHeadCueGo"))
                            AfcConsole.Navigate(line.CueTarget);
                    }
                    ConsoleStyle.PushValueFont();
                    string lineText = LineText(f, in line);
                    shown = SituationText.MessageLine(lineText, MeasureCurrentFont, room, "MANUAL");
                    // When the message does not show in full, it tries again with the room a
                    // countless MORE button would leave.
                    if (!inStrip && shown != SituationText.WithWho(lineText, "MANUAL"))
                    {
                        float widerRoom = room + moreW - MoreWidth(f, false, false);
                        TryWider(SituationText.MessageLine(lineText, MeasureCurrentFont, widerRoom, "MANUAL"), widerRoom);
                    }
                    ConsoleStyle.PopFont();
                    rowTone = LineInk(line.Severity);
                    detail = Fmt.Sentence(line.Text) + "\n" + detail;
                    break;
                }
                default:
                {
                    ConsoleStyle.PushValueFont();
                    // The plain situation line is fitted to the room; this case also enables
                    // impact-word colouring below.
                    shown = SituationText.LineThatFits(f.Situation, MeasureCurrentFont, room, "MANUAL");
                    // Falling reads on the whole console width, not under the field the controls reserve.
                    if (!inStrip && SituationText.IsFalling(f.Situation.Where))
                    {
                        // The wider room is measured across the whole width, minus a countless
                        // MORE and one gap.
                        float widerRoom = width - MoreWidth(f, false, false) - gap;
                        TryWider(SituationText.LineThatFits(f.Situation, MeasureCurrentFont, widerRoom, "MANUAL"), widerRoom);
                    }
                    ConsoleStyle.PopFont();
                    rowTone = ConsoleStyle.TextPrimaryU32;
                    situationRow = true;
                    // If the whole situation line already shows, the tooltip carries only the
                    // stock burn line.
                    if (shown == situationLine) detail = "";
                    break;
                }
            }
            string text = Ellipsis(shown, room);
            // Impact words are coloured only on the plain situation row; ImpactWords returns -1
            // when none are found.
            var (impactAt, impactLen) = situationRow ? SituationText.ImpactWords(text) : (-1, 0);
            if (impactAt < 0) RowText(origin, room, text, rowTone);
            else
            {
                float onset = origin.X;
                // The text is split into a head, the warning-coloured words and a tail, each
                // placed after the measured width of the part before it.
                string head = text[..impactAt], lit = text.Substring(impactAt, impactLen);
                RowText(new float2(onset, origin.Y), room, head, rowTone);
                float litAt = onset + ConsoleUi.ValueWidth(head);
                RowText(new float2(litAt, origin.Y), room, lit, Palette.Warn.U32);
                RowText(new float2(litAt + ConsoleUi.ValueWidth(lit), origin.Y), room, text[(impactAt + impactLen)..], rowTone);
            }
            if (ConsoleUi.Hovering(origin, new float2(origin.X + room, origin.Y + rowH)))
            {
                // The tooltip always ends with the stock line. With no next node it gets zero time
                // and zero delta-v; a node's past time clamps to zero.
                Burn stockNext = f.Subject != null ? BurnModeInput.NextNode(f.Subject) : null;
                double sec = stockNext != null ? Math.Max(0, (stockNext.Time - Universe.GetElapsedTime()).Seconds()) : 0;
                string stockLine = PageText.StockLine(stockNext != null, FormatHelper.FormatDuration(sec),
                    stockNext != null ? stockNext.DeltaVVlf.Length() : 0);
                ConsoleUi.Tooltip(detail.Length > 0 ? detail + "\n" + stockLine : stockLine);
            }
            if (!inStrip)
            {
                // MORE is measured again because TryWider may have dropped its count, and it is
                // drawn right-aligned at that width.
                float moreNowW = MoreWidth(f, false, moreCount);
                DrawMore(f, new float2(origin.X + width - moreNowW, origin.Y), ConsoleStyle.FrameHeightPx, moreNowW, false, moreCount);
            }
            // The cursor returns to the row start, and a one-frame-high dummy advances the layout
            // past the row.
            ImGui.SetCursorScreenPos(ref origin);
            float2 extent = new(width, ConsoleStyle.FrameHeightPx);
            ImGui.Dummy(ref extent);
        }

        // The strip's fall row: MANUAL and the time to impact, with a button that opens the landing page.
        private static void DrawFallRow(ConsoleFrame f, float2 origin, float width)
        {
            // The open button's width and one gap are reserved from the right before any text.
            float buttonW = ConsoleUi.LabelWidth("OPEN AFC >");
            float textRoom = width - buttonW - ImGui.GetStyle().ItemSpacing.X;
            string pilot = "MANUAL ";
            RowText(origin, textRoom, pilot, ConsoleStyle.TextPrimaryU32);
            float pilotW = ConsoleUi.ValueWidth(pilot);
            // The time to impact starts right after the measured "MANUAL " text, in the warning
            // colour.
            RowText(new float2(origin.X + pilotW, origin.Y), textRoom - pilotW, FailureBand.ToImpact(f.Situation.ImpactS), Palette.Warn.U32);
            bool clicked = ConsoleUi.TextButton("AfcStripOpen", "OPEN AFC >", new float2(origin.X + width - buttonW, origin.Y), ConsoleStyle.FrameHeightPx, ConsoleStyle.TextPrimaryU32, ConsoleStyle.TextPrimaryU32, out var hovered, true, 0f);
            if (hovered)
                ConsoleUi.Tooltip("Opens LAND NOW to start a landing mode from the current position.");
            if (clicked)
                AfcConsole.Navigate(ConsolePages.CueTarget(ConsolePage.Land, ConsolePages.EnumKey(LandWay.FromHere)));
        }

        private static void DrawStop(StopSpec stop, float2 at, float w, string id)
        {
            ImGui.SetCursorScreenPos(ref at);
            bool pressed = ConsoleUi.StopButton(stop.Label, id, new float2(w, ConsoleStyle.FrameHeightPx));
            // The id is noted right after the button, so it refers to that widget.
            ConsoleUi.NoteItem(id);
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.None) && stop.Detail.Length > 0) ConsoleUi.Card(stop.Label, stop.Detail);
            // The stop action runs after the card, on the frame the button reports pressed.
            if (pressed) stop.Act();
        }

        // The pass's button; a refusal goes to its card and the wait line after it is left out.
        private static void DrawPassSlot(CommitAction pass, Vehicle subject, float width)
        {
            // The stock chip shows only when the burn does not resolve to RCS.
            float2 a = SlotChip(!BurnModeInput.ResolvesToRcs(subject));
            bool pressed;
            // A disabled pass is drawn as a plain button inside a disabled scope, and the press is
            // also checked against Enabled below.
            using (var _ = new ImGuiDisabledScope(!pass.Enabled))
            {
                pressed = pass.Enabled
                    ? KSA.ConsoleWidgets.PrimaryButton(pass.Verb, "AfcHeadFlyPass")
                    : KSA.ConsoleWidgets.Button(pass.Verb, "AfcHeadFlyPass");
            }
            ConsoleUi.NoteItem("AfcHeadFlyPass");
            // Allowed while disabled, so a refused pass still shows its card, with the refusal
            // above the tooltip.
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
                ConsoleUi.Card(pass.Verb, pass.Refusal.Length > 0 ? pass.Refusal + "\n\n" + pass.Tooltip : pass.Tooltip);
            if (pressed && pass.Enabled) pass.Act();
            // The wait text after the button is left out whenever a refusal exists.
            SlotTail(a, width, pass.Refusal.Length == 0
                ? PageText.PassWaits(BurnModeInput.ResolvesToRcs(subject)) : "");
        }

        // WARP to the committed burn; STOP WARP while warping.
        private static void DrawBurnWarpSlot(Vehicle subject, float width, bool lit)
        {
            // The burn warp slot always shows the stock chip.
            float2 a = SlotChip(true);
            bool warping = BurnModeInput.WarpingToBurn(subject);
            string verb = warping ? "STOP WARP" : "WARP";
            // The button is primary only when lit and not already warping; STOP WARP is always a
            // plain button.
            if (lit && !warping ? KSA.ConsoleWidgets.PrimaryButton(verb, "AfcHeadBurnWarp") : KSA.ConsoleWidgets.Button(verb, "AfcHeadBurnWarp"))
                BurnModeInput.ToggleWarpToBurn(subject);
            ConsoleUi.NoteItem("AfcHeadBurnWarp");
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.None))
                ConsoleUi.Tooltip("Warps to the burn time, as WARP on the stock BURN gauge. The button then reads STOP WARP.");
            SlotTail(a, width, "TO BURN");
        }

        // The owner chip, and the cursor left just past it where the button goes.
        private static float2 SlotChip(bool chip)
        {
            // Returns the slot's left edge from before the chip, so SlotTail measures the room
            // from the slot's start.
            float2 start = ImGui.GetCursorScreenPos();
            if (chip)
            {
                ConsoleUi.OwnerChip(Owner.Stock, "STOCK");
                ImGui.SameLine(0, ConsoleUi.ChipToButtonGap);
            }
            return start;
        }

        private static void SlotTail(float2 start, float width, string line)
        {
            // Places the tail text after the last button with the default spacing.
            ImGui.SameLine(0, -1);
            float2 a2 = ImGui.GetCursorScreenPos();
            // The room runs from the cursor to the slot's left edge plus the slot's width.
            float room = start.X + width - a2.X;
            // The tail text shows only if it fits whole; it is never cut short.
            if (line.Length > 0 && ConsoleUi.ValueWidth(line) <= room) RowText(a2, room, line, ConsoleStyle.TextLabelU32);
        }

        // The mode's numbers with its time-to-go at the right end, or the stock burn's size and timing.
        private static void DrawNumbersRow(ConsoleFrame f, float2 origin, float width, float rowH, int row)
        {
            Row(origin, rowH, row);
            float2 at = ImGui.GetCursorScreenPos();
            ConsoleUi.NoteRow("AfcHeadNumbers", at, new float2(width, ConsoleStyle.FrameHeightPx));
            var mode = f.Mode;
            Vehicle subject = f.Subject;
            if (mode.ModeName.Length > 0)
            {
                string numbers = TgoText(in mode);
                float numW = ConsoleUi.ValueWidth(numbers);
                // The space kept for time-to-go is at least the width of the label plus " 00m
                // 00s", so the numbers don't shift as the time changes. It is zero when there is
                // no time text.
                float numeral = numW > 0 ? Math.Max(numW, ConsoleUi.ValueWidth(mode.TgoLabel + " 00m 00s")) : 0;
                float landingRoom = width - (numeral > 0 ? numeral + ImGui.GetStyle().ItemSpacing.X : 0f);
                ConsoleStyle.PushValueFont();
                // Fit and Cells measure with the value font pushed; the cells are drawn after the
                // pop by RowText, which pushes the font again.
                string shownNumbers = HeadNumbers.Fit(mode.Numbers, MeasureCurrentFont, landingRoom);
                var cells = HeadNumbers.Cells(mode.Numbers, MeasureCurrentFont, landingRoom);
                PlanWord word = mode.Word;
                // The word goes on the numbers row only when the slot holds the second row, where
                // it would otherwise sit.
                bool wordShown = word.Shows && SlotShown(f);
                // WordX comes back negative when the word has no room among the cells, and the
                // card below then carries it.
                float wordX = wordShown ? HeadNumbers.WordX(cells, word.Text, MeasureCurrentFont, landingRoom) : -1f;
                ConsoleStyle.PopFont();
                foreach (var cell in cells)
                    RowText(new float2(at.X + cell.X, at.Y), landingRoom - cell.X, cell.Text,
                        cell.Tone == default ? ConsoleStyle.TextLabelU32 : Palette.Tone(cell.Tone).U32);
                if (wordX >= 0) DrawWord(new float2(at.X + wordX, at.Y), landingRoom - wordX, in word);
                // The time-to-go is right-aligned and painted at its own measured width.
                RowText(new float2(at.X + width - numW, at.Y), numW, numbers, ConsoleStyle.TextPrimaryU32);
                if (ConsoleUi.Hovering(at, at + new float2(landingRoom, ConsoleStyle.FrameHeightPx)))
                {
                    // A word with no room on the row rides the card.
                    string card = HeadNumbers.Card(mode.Numbers, shownNumbers, mode.NumbersCard);
                    // A word with no room is put first on the card, separated from the numbers by
                    // a blank line.
                    if (wordShown && wordX < 0) card = card.Length > 0 ? word.Text + "\n\n" + card : word.Text;
                    if (card.Length > 0) ConsoleUi.Tooltip(card);
                }
                return;
            }
            // Nothing commanded: the stock autopilot's next burn.
            if (f.Activity.StockAutoOnNode && BurnModeInput.NextNode(subject) is { } node)
            {
                // The burn size is the length of the node's delta-v vector.
                string left = "BURN " + Fmt.Dv(node.DeltaVVlf.Length());
                string right = PageText.StockBurnWhen(StockBurnLit(f.Subject),
                    FormatHelper.FormatDuration(Math.Max(0, BurnModeInput.SecondsToIgnition(subject, node))));
                float rightW = ConsoleUi.ValueWidth(right);
                // The left text's room stops 8 px short of the right text.
                RowText(at, width - rightW - 8, left, ConsoleStyle.TextLabelU32);
                RowText(new float2(at.X + width - rightW, at.Y), rightW, right, ConsoleStyle.TextPrimaryU32);
            }
        }

        // The mode's phase chain, the current step brightest, with a card listing every phase.
        private static void DrawPhaseRow(ConsoleFrame f, float2 origin, float width, float rowH, int row)
        {
            Row(origin, rowH, row);
            float2 at = ImGui.GetCursorScreenPos();
            ConsoleUi.NoteRow("AfcHeadPhases", at, new float2(width, rowH));
            var mode = f.Mode;
            IReadOnlyList<string> phases = mode.PhaseList;
            if (phases == null)
            {
                CraftActivity activity = f.Activity;
                // Falls back to the live mode's phases when the readout gives no list, and to an
                // empty list when no mode is live.
                phases = GuidanceModes.Live(in activity)?.Phases ?? Array.Empty<string>();
            }
            string phase = mode.Phase;
            // Both the chip gap and the chip width are counted into the chain's fit, so the chain
            // leaves room for the stock chips.
            float chipGap = 4f * ImGuiHelper.InterfaceScale;
            float chipW = ConsoleUi.OwnerChipWidth(Owner.Stock, "STOCK");
            ConsoleStyle.PushValueFont();
            // The chain is fitted to the full width with the value font pushed, and it is told
            // whether the pilot flies manually.
            List<LiveStep> steps = GuidanceModes.LiveChain(phases, phase, MeasureCurrentFont, width, f.WhoFlies == "MANUAL", chipW + chipGap);
            ConsoleStyle.PopFont();
            float x = 0f;
            for (int n = 0; n < steps.Count; n++)
            {
                LiveStep step = steps[n];
                if (n > 0)
                {
                    // A joiner is drawn before every step except the first, in muted colour.
                    string join = GuidanceModes.JoinBefore(steps, n);
                    RowText(new float2(at.X + x, at.Y), width - x, join, ConsoleStyle.TextMutedU32);
                    x += ConsoleUi.ValueWidth(join);
                }
                RowText(new float2(at.X + x, at.Y), width - x, step.Text, StepInk(in step));
                x += ConsoleUi.ValueWidth(step.Text);
                if (GuidanceModes.HasStockChip(in step))
                {
                    // The stock chip sits one gap past the step's text, and x advances past both.
                    ConsoleUi.OwnerChipAt(ImGui.GetWindowDrawList(), new float2(at.X + x + chipGap, at.Y), ConsoleStyle.FrameHeightPx, Owner.Stock, "STOCK", false);
                    x += chipW + chipGap;
                }
            }
            // The card opens only when there are phases and the row is hovered; it shows the
            // current step 1-based, for example index 2 of 5 gives step 3 of 5.
            int current = GuidanceModes.PhaseIndex(phases, phase);
            if (phases.Count > 0 && ConsoleUi.Hovering(at, at + new float2(width, rowH)) && ConsoleUi.BeginPlacedCard("PHASES", "PHASES"))
            {
                if (current >= 0)
                    ImGui.TextColored(ref ConsoleStyle.TextMuted, (ImString)ConsoleUi.EscapeFormat(PageText.StepOf(current + 1, phases.Count)));
                for (int q = 0; q < phases.Count; q++)
                {
                    bool now = q == current;
                    float4 ink = now ? Palette.Afc.F4 : ConsoleStyle.TextLabel;
                    // The current phase is marked with "> " and the AFC colour; the others are
                    // indented to line up with it.
                    ImGui.TextColored(ref ink, (ImString)ConsoleUi.EscapeFormat(now ? "> " + phase : "  " + phases[q]));
                }
                KSA.ConsoleWidgets.EndTooltipCard();
            }
        }

        // The current step at full colour, the next brighter than the past, dropped steps muted.
        private static uint StepInk(in LiveStep step)
        {
            // Dropped steps are muted for every owner.
            if (step.Place == StepPlace.Dropped) return ConsoleStyle.TextMutedU32;
            bool now = step.Place == StepPlace.Now;
            // Steps that are neither now nor next use the past alpha.
            float alpha = step.Place == StepPlace.Next ? NextStepAlpha : PastStepAlpha;
            // Pilot steps use no alpha: primary when current, muted otherwise. Stock and AFC steps
            // fade by alpha.
            return step.Who switch
            {
                StepWho.Stock => now ? Palette.Stock.U32 : Palette.Stock.U32At(alpha),
                StepWho.Pilot => now ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextMutedU32,
                _ => now ? Palette.Afc.U32 : Palette.Afc.U32At(alpha)
            };
        }

        private static string LinkOf(in StatusLine line) =>
            line.CueTarget.Length > 0 && !(_cueInFooter && line.Severity == Severity.Cue)
                ? NextStep.LinkLabel(in line) : "";

        // An error line reads as the failure's own title while a failure is up.
        private static string LineText(ConsoleFrame f, in StatusLine line) =>
            line.Severity == Severity.Error && f.FailureWhat.Length > 0
                ? f.FailureWhat + "."
                : Fmt.Sentence(line.Text);

        /// <summary>
        /// Cues read as primary text; info and any other severity use the label colour.
        /// </summary>
        private static uint LineInk(Severity severity) => severity switch
        {
            Severity.Error => ConsoleStyle.DangerU32,
            Severity.Warning => Palette.Warn.U32,
            Severity.Cue => ConsoleStyle.TextPrimaryU32,
            _ => ConsoleStyle.TextLabelU32
        };

        private static string Ellipsis(string text, float room)
        {
            ConsoleStyle.PushValueFont();
            // The finally block pops the font even if fitting throws, so the font stack stays
            // balanced.
            try { return ConsoleUi.FitEllipsis(text, room); }
            finally { ConsoleStyle.PopFont(); }
        }

        // No craft under control: a muted line, another craft's Stop or the MORE button, and a line naming other crafts.
        private static int DrawNoCraft(ConsoleFrame f, float2 origin, float width, float rowH)
        {
            float gap = ImGui.GetStyle().ItemSpacing.X;
            // The muted line depends on the case: EDITOR in the editor, the EVA text during EVA,
            // and the no-craft text otherwise.
            string line = f.Editor ? "EDITOR" : f.Eva ? "EVA: STAGING, TUNE AND TRANSFER WORK." : "NO CRAFT UNDER CONTROL";
            var stop = f.OtherStop;
            // The right end holds either the other craft's Stop or the MORE button, never both.
            float w = stop.Enabled ? StopWidth() : MoreWidth(f, false, true);
            float room = width - w - gap;
            RowText(origin, room, Ellipsis(line, room), ConsoleStyle.TextMutedU32);
            int rows = 1;
            if (stop.Enabled)
            {
                // The other craft's outcome goes on the second row at full width, and Stop sits at
                // the first row's right end.
                DrawOutcomeRow(stop.Outcome, origin, width, rowH, 0f);
                DrawStop(stop, new float2(origin.X + width - w, origin.Y), w, "AfcHeadStop");
                rows = 2;
            }
            else DrawMore(f, new float2(origin.X + width - w, origin.Y), ConsoleStyle.FrameHeightPx, w, false, true);
            string otherLine = OtherCraftLine(f);
            // The other-craft line, when present, takes the row below the last one drawn, matching
            // Rows.
            if (otherLine.Length == 0) return rows;
            RowText(new float2(origin.X, origin.Y + rows * rowH), width, Ellipsis(otherLine, width), ConsoleStyle.TextMutedU32);
            return rows + 1;
        }

        private static string OtherCraftLine(ConsoleFrame f) =>
            f.OtherStopCraft.Length == 0 ? HeadDrawer.OtherCraftCount > 0 ? "AFC: OTHER VEHICLES. STOPS UNDER MORE." : ""
                : "AFC: " + f.OtherStopCraft + ". STOP ABOVE.";

        public static float FoldHeight
        {
            get
            {
                // Measured in the label font that the fold's text uses, plus 6 px scaled by the
                // interface scale.
                ConsoleStyle.PushLabelFont();
                float fontH = ImGui.GetFontSize();
                ConsoleStyle.PopFont();
                return fontH + 6 * ImGuiHelper.InterfaceScale;
            }
        }

        /// <summary>
        /// Last frame's ascent state, used by BuildLines to detect when an ascent starts and ends.
        /// </summary>
        private static bool _prevAscentRunning;
        private static bool _landingAirborne;   // a commanded landing has been airborne: ground contact is its touchdown
        private static bool _subjectCuePending; // the craft-change cue waits for the next BuildLines
        private static Burn _burnEndBurn;       // the burn the last completed-burn event reported, for naming a later one as next
        private static bool _burnEndPasses;     // the burn belonged to a multi-pass plan
        private static bool _burnEndTransfer;   // the transfer burn, which the registry does not hold
        /// <summary>
        /// Empty means no burn-end record is waiting; only OnBurnCompleted sets it.
        /// </summary>
        private static string _burnEndCraft = "";
        private static string _note = "";
        /// <summary>
        /// A reused buffer: BuildLines clears it before each ConsumeCues.
        /// </summary>
        private static readonly List<StatusLine> _newCues = new();
        private static readonly LineAges _ages = new();
        /// <summary>
        /// Holds acknowledgements across frames and crafts; only Reset clears it.
        /// </summary>
        private static readonly FailureAcks _acks = new();
        private static readonly System.Collections.Generic.List<CraftFailure> _failures = new();
        /// <summary>
        /// Ordinal comparison, so acknowledged lines match Filter's lines by exact text.
        /// </summary>
        private static readonly HashSet<string> _acknowledgedLines = new(StringComparer.Ordinal);

        /// <summary>
        /// Measures with whatever font is current when it is called, which is why callers push the
        /// value or label font around it.
        /// </summary>
        private static readonly System.Func<string, float> MeasureCurrentFont =
            static text => ImGui.CalcTextSize(text).X;

        // "+n" counts every visible line but the one on the row, plus the other crafts.
        private static string MoreLabel(ConsoleFrame f, bool inStrip, bool count = true) =>
            PageText.MoreLabel(count ? StatusSelector.MoreCount(f.Lines, LineOnRow(f)) + HeadDrawer.OtherCraftCount : 0, AfcConsole.DrawerOpen && !inStrip);

        /// <summary>
        /// The card counts the same lines as the +n label, but gives the other crafts separately.
        /// </summary>
        private static string MoreCard(ConsoleFrame f) =>
            PageText.MoreCard(StatusSelector.MoreCount(f.Lines, LineOnRow(f)), HeadDrawer.OtherCraftCount);

        /// <summary>
        /// The count changes the label and so its width; callers pick count=false when they need
        /// the narrower button.
        /// </summary>
        private static float MoreWidth(ConsoleFrame f, bool inStrip, bool count = true) =>
            ConsoleUi.LabelWidth(MoreLabel(f, inStrip, count));

        // The drawer's button. In the strip it opens the console with the drawer shown; on the console it toggles the drawer.
        private static void DrawMore(ConsoleFrame f, float2 at, float h, float w, bool inStrip, bool count = true)
        {
            // The same id is used on the row and in the fold; Draw paints only one of them per
            // frame.
            bool pressed = ConsoleUi.TextButton("AfcHeadFold", MoreLabel(f, inStrip, count), at, h,
                ConsoleStyle.TextLabelU32, ConsoleStyle.TextPrimaryU32, out bool hovered, true, w);
            // Written by whichever MORE button was drawn last this frame.
            MoreHovered = hovered;
            if (hovered) ConsoleUi.Card("MORE", MoreCard(f));
            if (pressed)
            {
                // In the strip, a press opens the console with the drawer shown; on the console it
                // toggles the drawer.
                if (inStrip)
                {
                    AfcConsole.Open();
                    AfcConsole.DrawerOpen = true;
                }
                else AfcConsole.DrawerOpen = !AfcConsole.DrawerOpen;
            }
        }

        // The fold: the picked message, a hairline, its cue link, MORE, and in the strip the button that opens the console.
        private static void DrawFold(ConsoleFrame f, float2 at, float width, bool inStrip)
        {
            float foldH = FoldHeight;
            float moreW = MoreWidth(f, inStrip, true);
            ImDrawListPtr dlc = ImGui.GetWindowDrawList();
            float gap = ImGui.GetStyle().ItemSpacing.X;
            string o = "OPEN AFC >";
            // In the strip, the open button takes the fold's left end, so the message starts after
            // it and one gap.
            float openRoom = inStrip ? ConsoleUi.LabelWidth(o) : 0f;
            // MORE sits flush at the right end, and the cue link is placed left of it.
            float right = at.X + width - moreW;
            float fcY = at.Y + foldH * 0.5f;
            float left = inStrip ? at.X + openRoom + gap : at.X;
            // Only a flying craft shows a message in the fold; an idle craft's message is already
            // on its row.
            int lineIndex = !f.Idle ? MessageIndex(f) : -1;
            var line = lineIndex >= 0 ? f.Lines[lineIndex] : default;
            string cue = lineIndex >= 0 ? LinkOf(in line) : "";
            float cueW = ConsoleUi.LabelWidth(cue);
            // For example, right 500, gap 8 and a 60 px cue put the cue at 432 and stop the
            // message and hairline at 424.
            float cap = cue.Length > 0 ? right - gap - cueW : right;
            float cueRoom = cap - gap;
            // The place line is left out in the strip; off the strip it fills the fold when no
            // message is picked.
            string place = !inStrip ? SituationText.FlyingPlace(f.Situation, f.Mode.NumbersHoldOrbit, f.Mode.HeightShown, f.Mode.ImpactShown) : "";
            string idleText = lineIndex < 0 ? place : LineText(f, in line);
            string tip = lineIndex < 0 ? place : Fmt.Sentence(line.Text) + (place.Length > 0 ? "\n" + place : "");
            float msgEnd = left;
            if (idleText.Length > 0)
            {
                ConsoleStyle.PushLabelFont();
                float fontH = ImGui.GetFontSize();
                // The text is fitted between the left edge and the cue room, in the label font
                // that is pushed.
                string text = ConsoleUi.FitEllipsis(idleText, cueRoom - left);
                // The text is centred vertically in the fold using the label font's height.
                float2 textAt = new(left, at.Y + (foldH - fontH) * 0.5f);
                uint textInk = ConsoleStyle.ApplyAlpha(lineIndex < 0 ? ConsoleStyle.TextMutedU32 : LineInk(line.Severity));
                ImDrawListExtensions.AddText(dlc, ref textAt, textInk, (ImString)text);
                msgEnd = left + ImGui.CalcTextSize(text).X + gap;
                ConsoleStyle.PopFont();
                // The noted row is at least 1 px wide, even if the text is empty after fitting.
                ConsoleUi.NoteRow("AfcHeadMessage", new float2(left, at.Y), new float2(Math.Max(1, msgEnd - left), foldH));
                // A tooltip shows for a cut place line or for any message; for a message it adds
                // the place line below.
                if (text != idleText || lineIndex >= 0)
                    if (ConsoleUi.Hovering(new float2(left, at.Y), new float2(msgEnd, at.Y + foldH)))
                        ConsoleUi.Tooltip(tip);
            }
            // The hairline runs from the message's end to the cue room, only when space is left
            // between them.
            if (cueRoom > msgEnd)
            {
                float2 lineFrom = new(msgEnd, fcY), lineTo = new(cueRoom, fcY);
                uint hairline = ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32);
                ImDrawListExtensions.AddLine(dlc, ref lineFrom, ref lineTo, hairline, ConsoleStyle.WindowBorderThicknessPx);
            }
            // The cue link navigates to the line's target on the frame it reports pressed.
            if (cue.Length > 0 && ConsoleUi.TextButton("AfcHeadCueGo", cue, new float2(right - gap - cueW, at.Y), foldH, ConsoleStyle.TextLabelU32, ConsoleStyle.TextPrimaryU32, out _, true, 0f))
                AfcConsole.Navigate(line.CueTarget);
            DrawMore(f, new float2(right, at.Y), foldH, moreW, inStrip, true);
            if (inStrip)
            {
                const string StripId = "AfcStripOpen";
                const string StripVerb = "OPEN AFC >";
                float2 stripAt = at;
                float stripH = foldH;
                // The strip's open button uses primary ink while a failure is up, and muted ink
                // otherwise.
                uint stripInk = f.FailureWhat.Length > 0 ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextMutedU32;
                bool stripClicked = ConsoleUi.TextButton(StripId, StripVerb, stripAt, stripH,
                    stripInk, ConsoleStyle.TextPrimaryU32, out var hovered, false, 0f);
                if (hovered) ConsoleUi.Tooltip("Opens the console on the page of the active mode.");
                if (stripClicked)
                {
                    // Opens the console on the page of the Stop's target, given the transfer
                    // passes and the registered live mode.
                    AfcConsole.OpenRunning(ConsolePages.PageOf(f.Stop.Target, f.TransferPasses, f.Activity.RegisteredModeLive));
                }
            }
            // Returns the cursor to the fold's top and reserves the fold's full height in the
            // layout.
            ImGui.SetCursorScreenPos(ref at);
            float2 extent = new(width, foldH);
            ImGui.Dummy(ref extent);
        }

        // The notice names the key actually bound to opening the console.
        private static string NoticeText() => $"{KSA.Input.GetAssignmentString(OpenConsoleInput)} opens AFC, not the stock planner. Set under TUNE > PREFERENCES.";

        /// <summary>
        /// The wrap width is the head's width less the OK button and one horizontal gap, and never
        /// below 1 px.
        /// </summary>
        private static float NoticeRoom(float width) =>
            Math.Max(1, width - KSA.ConsoleWidgets.ButtonWidth("OK") - ImGui.GetStyle().ItemSpacing.Y * 0 - ImGui.GetStyle().ItemSpacing.X);

        // Measured at exactly the width the notice paints with, so the head's height is the height the text renders at.
        private static float NoticeHeight(float width)
        {
            ConsoleStyle.PushValueFont();
            // Measures the wrapped height at the width DrawFirstOpenNotice wraps at, with the same
            // value font.
            float h = ImGui.CalcTextSize(NoticeText(), false, NoticeRoom(width)).Y;
            ConsoleStyle.PopFont();
            // At least one frame high even for a short text, plus vertical spacing below it.
            return Math.Max(ConsoleStyle.FrameHeightPx, h) + ImGui.GetStyle().ItemSpacing.Y;
        }

        // The first-open notice: wrapped text and an OK button that dismisses it.
        private static void DrawFirstOpenNotice(float2 at, float width)
        {
            float textW = NoticeRoom(width);
            ImGui.SetCursorScreenPos(ref at);
            ConsoleStyle.PushValueFont();
            // The wrap position is local to the window, so it is taken from the cursor's local x
            // after the screen move.
            ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + textW);
            ImGui.PushStyleColor(ImGuiCol.Text, ref ConsoleStyle.TextPrimary);
            ImGui.Text(NoticeText());
            ImGui.PopStyleColor();
            ImGui.PopTextWrapPos();
            ConsoleStyle.PopFont();
            var verbAt = new float2(at.X + width - KSA.ConsoleWidgets.ButtonWidth("OK"), at.Y);
            ImGui.SetCursorScreenPos(ref verbAt);
            // The OK button sits at the notice's top-right corner and dismisses the notice when
            // pressed.
            if (KSA.ConsoleWidgets.Button("OK", "AfcFirstOpenOk")) AfcConsole.DismissFirstOpenNotice();
        }
    }
