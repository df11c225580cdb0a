using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The pending question before a commit takes over from an active mode: the commit turns into a
/// CONFIRM button, armed after a short delay, with a CANCEL beside it.
/// </summary>
internal static class TakeOverAsk
{
    /// <summary>How long the confirmation waits before it can be clicked.</summary>
    public const double ArmDelaySeconds = 0.4;

    private static Pending? _pending;

    /// <summary>True while a question is open.</summary>
    public static bool Active => _pending != null;

    /// <summary>Opens the question for one commit.</summary>
    public static void Raise(string verb, string from, string message, Action confirm, DateTime now)
        => _pending = new Pending(verb, from, message, confirm, now);

    /// <summary>Drops the open question.</summary>
    public static void Clear() => _pending = null;

    /// <summary>Turns the commit into its confirmation while the question is open for it; a commit
    /// that no longer matches the question drops it.</summary>
    public static CommitSpec Apply(CommitSpec commit, DateTime now)
    {
        var ask = _pending;
        if (ask == null)
        {
            return commit;
        }

        if (!commit.NeedsTakeOver || commit.Verb != ask.Verb || commit.TakeOverFrom != ask.From)
        {
            _pending = null;
            return commit;
        }

        var armed = (now - ask.Raised).TotalSeconds >= ArmDelaySeconds;
        return commit with
        {
            Verb = "CONFIRM: " + (commit.EndsLabel.Length > 0 ? commit.EndsLabel : "TAKE OVER"),
            EndsLabel = "",
            NeedsTakeOver = false,
            Status = ask.Message,
            StatusPending = false,
            Caution = "",
            Tooltip = "",
            Outcome = "",
            Act = armed
                ? () =>
                {
                    _pending = null;
                    ask.Confirm();
                }
                : null,
            Secondary = new CommitAction("CANCEL", "", "Keeps the active mode.", Clear, false, false, false),
        };
    }

    private sealed record Pending(string Verb, string From, string Message, Action Confirm, DateTime Raised);
}
