/*
 * Chooses which queued status line the head shows, and how long each line stays there. Callers
 * gather StatusLine values, then LineAges.Filter removes those that ShowsInHead rejects, using
 * ages counted from each text's first sighting. Pick or PickRow then choose one of the lines that
 * remain, while MoreCount says how many wait behind it. The sustain checks and SameEvent are
 * thresholds for when a fault or a wait earns a line, and for when two findings merge into one.
 */
using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// A line on its way to the head's status row: its severity, its text, and a cue target and
/// label.
/// </summary>
internal readonly record struct StatusLine(Severity Severity, string Text,
                                           string CueTarget, string CueLabel = "");

/// <summary>
/// Which one of the head's lines shows: the most severe, a tie broken by arrival. An empty line
/// or one equal to the exception is skipped.
/// </summary>
internal static class StatusSelector
{
    /// <summary>How many steps a fault must last before it is no longer a quirk of one step
    /// that the next one sets right.</summary>
    public const int SustainedFailSteps = 60;

    /// <summary>How long of sim time a wait for a plan lasts before it is called terminal.</summary>
    public const double NoPlanWaitSeconds = 10d;

    /// <summary>How long of <i>real</i> time that wait must also last.</summary>
    public const double NoPlanWaitRealSeconds = 5d;

    /// <summary>
    /// How long a note stays in the head once the mode is no longer live.
    /// </summary>
    public const double EndedNoteSeconds = 15d;

    /// <summary>How long a warning stays in the head once the mode is no longer live.</summary>
    public const double EndedWarningSeconds = 30d;

    /// <summary>The severity of a commit note.</summary>
    public const Severity CommitNote = Severity.Warning;

    /// <summary>Two Diag findings of the same craft this close apart report one event.</summary>
    public const double SameEventSeconds = 2d;

    /// <summary>
    /// Whether two findings are one event: both Diag, same craft, no more than
    /// <see cref="SameEventSeconds"/> apart.
    /// </summary>
    public static bool SameEvent(Severity earlier, Severity later, bool sameCraft, double secondsApart)
        => sameCraft && earlier == Severity.Diag && later == Severity.Diag
           && secondsApart >= 0 && secondsApart <= SameEventSeconds;

    /// <summary>Whether a guidance-side fault has held long enough to own the head.</summary>
    public static bool GuidanceFaultSustained(int failStreak) => failStreak >= SustainedFailSteps;

    /// <summary>Whether a guidance step's fault reaches the error row: the step runs, it reports
    /// an error, and the fault is sustained.</summary>
    public static bool StepFaultLasts(bool stepRuns, string error, int failStreak)
        => stepRuns && error.Length > 0 && GuidanceFaultSustained(failStreak);

    /// <summary>
    /// Whether a wait for a plan has lasted both <see cref="NoPlanWaitSeconds"/> of sim time and
    /// <see cref="NoPlanWaitRealSeconds"/> of real time.
    /// </summary>
    public static bool NoPlanSustained(double simSeconds, double realSeconds)
        => simSeconds >= NoPlanWaitSeconds && realSeconds >= NoPlanWaitRealSeconds;

    /// <summary>The best line, ties to whichever was added first; an empty or matching line is absent.</summary>
    public static int Pick(IReadOnlyList<StatusLine> lines, string except = "")
    {
        // Severity is compared as its integer value, so a higher value wins, and the strict
        // comparison keeps the earliest of equal lines. The result is -1 when every line is empty
        // or equals except.
        int pick = -1;
        for (int i = 0; i < lines.Count; i++)
            if (!string.IsNullOrEmpty(lines[i].Text) && lines[i].Text != except
                && (pick < 0 || (int)lines[i].Severity > (int)lines[pick].Severity))
                pick = i;
        return pick;
    }

    /// <summary>The best line the status row may take: while flying a Diag line does not take it.</summary>
    public static int PickRow(IReadOnlyList<StatusLine> lines, bool flying, string except = "")
    {
        int pick = Pick(lines, except);
        // A Diag pick while flying yields -1 rather than the next best line, since Pick returns
        // only its single best.
        return !flying || pick < 0 || lines[pick].Severity != Severity.Diag ? pick : -1;
    }

    /// <summary>What the head row holds with no line picked: a failure first, then the situation
    /// while falling, then a message if there is one.</summary>
    public static HeadRowHolds IdleRow(bool failure, bool falling, bool message)
    {
        // Falling hides the message, so falling without a failure always shows the situation.
        if (failure) return HeadRowHolds.Failure;
        if (!falling && message) return HeadRowHolds.Message;
        return HeadRowHolds.Situation;
    }

    /// <summary>How many lines beyond the one shown are waiting.</summary>
    public static int MoreCount(IReadOnlyList<StatusLine> lines, bool rowShown = true)
    {
        // Counts every non-empty line, including one equal to an excepted text. Example: three
        // lines with the row shown give 2, and no lines give 0.
        int count = 0;
        for (int i = 0; i < lines.Count; i++)
            if (!string.IsNullOrEmpty(lines[i].Text)) count++;
        return Math.Max(0, rowShown ? count - 1 : count);
    }

    /// <summary>Whether a line stays in the head: never a Diag, always a Cue, an Error while the
    /// mode is live or until acknowledged, a Warning and anything else while live or for
    /// <see cref="EndedWarningSeconds"/> and <see cref="EndedNoteSeconds"/>.</summary>
    public static bool ShowsInHead(Severity severity, bool modeLive, double ageSeconds,
                                   bool failureAcknowledged)
    {
        // Ages compare strictly, so a warning exactly 30 s old is gone; Note and any other
        // severity fall to the default case.
        switch (severity)
        {
            case Severity.Diag:
                return false;
            case Severity.Cue:
                return true;
            case Severity.Error:
                return modeLive || !failureAcknowledged;
            case Severity.Warning:
                return modeLive || ageSeconds < EndedWarningSeconds;
            default:
                return modeLive || ageSeconds < EndedNoteSeconds;
        }
    }
}

/// <summary>The ages of the head's lines, from the first time each text was seen.</summary>
internal sealed class LineAges
{
    /// <summary>Records each line's first sighting, removes the lines the head no longer shows,
    /// and forgets texts no longer present.</summary>
    public void Filter(List<StatusLine> lines, bool modeLive,
                       IReadOnlySet<string> acknowledgedLines, double nowSeconds)
    {
        // Rebuilt on each pass to hold every non-empty text seen now, whether it is shown or not.
        _present.Clear();
        // Walks backwards so RemoveAt does not shift the lines still to visit.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            StatusLine line = lines[i];
            if (string.IsNullOrEmpty(line.Text)) continue;
            _present.Add(line.Text);

            // A text met for the first time starts at age 0, and repeated texts share a single
            // first sighting.
            if (!_firstSeen.TryGetValue(line.Text, out double since))
                _firstSeen[line.Text] = since = nowSeconds;
            if (StatusSelector.ShowsInHead(line.Severity, modeLive, nowSeconds - since,
                            acknowledgedLines.Contains(line.Text)))
                continue;

            // A removed line stays in _present, so its first sighting is kept and it stays removed
            // on later passes instead of restarting its age.
            lines.RemoveAt(i);
        }

        // Texts that vanish lose their sighting, and they start again at age 0 if they come back.
        foreach (string text in _firstSeen.Keys)
            if (!_present.Contains(text)) _firstSeen.Remove(text);
    }

    /// <summary>Forgets every text's first sighting.</summary>
    public void Clear()
    {
        // Afterwards every text present on the next Filter pass counts as newly seen, at age 0.
        _firstSeen.Clear();
        _present.Clear();
    }

    /// <summary>
    /// When each text was first seen.
    /// </summary>
    private readonly Dictionary<string, double> _firstSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// Texts recorded this pass, the set <see cref="_firstSeen"/> is pruned to.
    /// </summary>
    private readonly HashSet<string> _present = new(StringComparer.Ordinal);
}
