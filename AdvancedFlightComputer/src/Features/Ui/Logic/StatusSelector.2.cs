using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One line of the head readout: a message and the control it is about.</summary>
/// <param name="Severity">Indicates how important the message is, decides which line the readout shows.</param>
/// <param name="Text">The message itself.</param>
/// <param name="CueTarget">The control this line is about, <c>""</c> for none.</param>
/// <param name="CueLabel">That control's current label, as drawn.</param>
internal readonly record struct StatusLine(Severity Severity, string Text, string CueTarget, string CueLabel = "");

/// <summary>
/// Which head line the readout shows. The single readout row carries the worst line by severity,
/// ties going to the one that came first.
/// </summary>
internal static class StatusSelector
{
    /// <summary>The streak length, in control steps, that calls a guidance fault sustained.</summary>
    public const int SustainedFailSteps = 60;

    /// <summary>How long a missing plan must have lasted, in simulation seconds, before the
    /// missing-plan line is due.</summary>
    public const double NoPlanWaitSeconds = 10;

    /// <summary>The wall-clock half of that rule: the mismatch must also have lasted this long in
    /// real seconds.</summary>
    public const double NoPlanWaitRealSeconds = 5;

    /// <summary>How long a note lingers in the head once the mode is no longer live, in seconds.</summary>
    public const double EndedNoteSeconds = 15;

    /// <summary>The matching allowance for a warning once the mode is no longer live.</summary>
    public const double EndedWarningSeconds = 30;

    /// <summary>The severity a commit's confirmation is given.</summary>
    public const Severity CommitNote = Severity.Warning;

    /// <summary>How close in time two warnings must be to count as one event.</summary>
    public const double SameEventSeconds = 2.0;

    /// <summary>Whether two entries belong to the same event: both warnings on the same craft, the
    /// later no more than <see cref="SameEventSeconds"/> after the earlier and never before it.</summary>
    public static bool SameEvent(Severity earlier, Severity later, bool sameCraft, double secondsApart)
        => sameCraft && earlier == Severity.Warning && later == Severity.Warning
            && secondsApart >= 0 && secondsApart <= SameEventSeconds;

    /// <summary>Whether a guidance error has outlived a transient hiccup and is worth telling the pilot
    /// about.</summary>
    public static bool GuidanceFaultSustained(int failStreak) => failStreak >= SustainedFailSteps;

    /// <summary>Whether the step's guidance error is a sustained fault worth the readout's head, not
    /// one that may still be a hiccup.</summary>
    public static bool StepFaultLasts(bool stepRuns, string error, int failStreak)
        => stepRuns && error.Length > 0 && GuidanceFaultSustained(failStreak);

    /// <summary>Whether the missing-plan line is due: both the sim clock and the wall clock have
    /// reached their waits.</summary>
    public static bool NoPlanSustained(double simSeconds, double realSeconds)
        => simSeconds >= NoPlanWaitSeconds && realSeconds >= NoPlanWaitRealSeconds;

    /// <summary>The most severe line, earliest first among equals, as an index into <paramref name="lines"/>.</summary>
    /// <param name="except">Lines with this text are passed over.</param>
    public static int Pick(IReadOnlyList<StatusLine> lines, string except = "")
    {
        var best = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            if (string.IsNullOrEmpty(lines[i].Text) || lines[i].Text == except)
            {
                continue;
            }

            if (best >= 0 && lines[i].Severity <= lines[best].Severity)
            {
                continue;
            }

            best = i;
        }

        return best;
    }

    /// <summary>Which line the one readout row speaks for - <see cref="Pick"/>, except that a flying
    /// craft's <see cref="Severity.Diag"/> line is a footnote, so <c>-1</c> tells the row to fall back
    /// to the default.</summary>
    /// <param name="except">As in <see cref="Pick"/>.</param>
    public static int PickRow(IReadOnlyList<StatusLine> lines, bool flying, string except = "")
    {
        var row = Pick(lines, except);
        return flying && row >= 0 && lines[row].Severity == Severity.Diag ? -1 : row;
    }

    /// <summary>
    /// Which record the row's default speaks for: the sustained guidance failure, else the situation
    /// while the craft is falling, else the message, else the situation.
    /// </summary>
    public static HeadRowHolds IdleRow(bool failure, bool falling, bool message)
        => failure ? HeadRowHolds.Failure : falling ? HeadRowHolds.Situation
            : message ? HeadRowHolds.Message : HeadRowHolds.Situation;

    /// <summary>How many non-empty lines are hidden behind the one the row holds - the panel's "+N"
    /// hint; never below zero.</summary>
    /// <param name="rowShown">False when the row holds none of the lines, so the count stands on its own.</param>
    public static int MoreCount(IReadOnlyList<StatusLine> lines, bool rowShown = true)
    {
        var count = 0;
        foreach (var l in lines)
        {
            if (!string.IsNullOrEmpty(l.Text))
            {
                count++;
            }
        }

        return Math.Max(0, rowShown ? count - 1 : count);
    }

    /// <summary>Whether a line is still worth the readout's head at this age and mode. Diagnostics
    /// never are, cues always are; an error stays while the mode is live or until it is
    /// acknowledged; warnings and notes stay while the mode is live or for their allowance.</summary>
    public static bool ShowsInHead(Severity severity, bool modeLive, double ageSeconds, bool failureAcknowledged)
        => severity switch
        {
            Severity.Diag => false,
            Severity.Cue => true,
            Severity.Error => modeLive || !failureAcknowledged,
            Severity.Warning => modeLive || ageSeconds < EndedWarningSeconds,
            _ => modeLive || ageSeconds < EndedNoteSeconds,
        };
}

/// <summary>
/// How long the panel has been looking at each head line's text, in seconds of the clock it is
/// handed. A line keeps its age while its text stays the same.
/// </summary>
internal sealed class LineAges
{
    private readonly Dictionary<string, double> _firstSeen = new(StringComparer.Ordinal);
    private readonly HashSet<string> _present = new(StringComparer.Ordinal);

    public void Filter(
        List<StatusLine> lines,
        bool modeLive,
        IReadOnlySet<string> acknowledgedLines,
        double nowSeconds)
    {
        _present.Clear();
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var l = lines[i];
            if (string.IsNullOrEmpty(l.Text))
            {
                continue;
            }

            _present.Add(l.Text);
            if (!_firstSeen.TryGetValue(l.Text, out var seen))
            {
                _firstSeen[l.Text] = seen = nowSeconds;
            }

            if (!StatusSelector.ShowsInHead(
                    l.Severity, modeLive, nowSeconds - seen, acknowledgedLines.Contains(l.Text)))
            {
                lines.RemoveAt(i);
            }
        }

        // A line that stopped being shown starts from zero if the cause comes back.
        foreach (var text in _firstSeen.Keys)
        {
            if (!_present.Contains(text))
            {
                _firstSeen.Remove(text);
            }
        }
    }

    /// <summary>Forgetting, not aging: the next draft must start its lines fresh.</summary>
    public void Clear()
    {
        _firstSeen.Clear();
        _present.Clear();
    }
}
