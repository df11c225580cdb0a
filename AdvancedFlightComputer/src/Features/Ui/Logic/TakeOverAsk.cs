/*
 * Holds at most one armed take-over in a static slot and rewrites the commit each draw produces
 * while that ask stands. Raise stores the verb, the source mode, the message, the confirm action
 * and the arm time. Apply drops the slot on any commit that does not match and passes that commit
 * through; a matching commit is swapped for a CONFIRM commit with a CANCEL secondary. The confirm
 * action is attached only once ArmDelaySeconds have passed since arming, and firing clears the
 * slot before the action runs.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Second press on a TAKE OVER button: a verb that sets the region term would end whatever
/// clears it, so the runner arms instead and the NEXT press on the same verb does it. A pure
/// module-level slot - the window's handlers flush once per draw, so an instance field on the
/// handler survives no redraw (the LoadTunes shape; a settings var collides under the overlay
/// REST host, two instances load the assembly).
/// </summary>
internal static class TakeOverAsk
{
    /// <summary>
    /// The second press must be on a DIFFERENT draw than the first, and two draws over WaitFrames
    /// can be a millisecond apart just after a (re)load - which let one double-click ARM and
    /// CONFIRM as a single commit. A human arms then confirms at least a few hundred ms later.
    /// </summary>
    public const double ArmDelaySeconds = 0.4;

    /// <summary>
    /// Null means no ask. The ask is always replaced as one record, so its verb, source and action
    /// belong together.
    /// </summary>
    private static Pending _pending;

    public static bool Active => _pending != null;

    /// <summary>Arm a take-over for the given verb - the same verb confirms it, anything else drops it.</summary>
    /// <remarks>State == the <c>Pending</c> record (Verb/From/Message/Confirm/Raised) - the slot is clear or this one aggregate.</remarks>
    public static void Raise(string verb, string from, string message, Action confirm, DateTime now)
    {
        // Raising again replaces any earlier ask and restarts the arm clock.
        _pending = new Pending(verb, from, message, confirm, now);
    }

    /// <summary>Drop any armed take-over (mode change, afc op, new facts).</summary>
    public static void Clear()
    {
        // Also used as the CANCEL action built in Apply.
        _pending = null;
    }

    /// <summary>
    /// Arm -> confirm -> fire. The NEXT press on the still-shown take-over verb fires what was
    /// queued: the SAME commit (its Act) plus whatever STOP/locks/landing it carries - no
    /// second pick is read at fire time, because the override can change while the ask waits.
    /// Any other commit drops the ask, so the row never silently changes behaviour meanwhile.
    /// Once the arm has been showing a moment, the swap is local too: every later press is the
    /// yellow CONFIRM, so a double-click streak runs through it - the override stays the
    /// armed one (its record rides on the commit) and the draw stamps it LIVE the instant the
    /// fire changes the craft (<c>MainWindow.PickTakeOverState</c>).
    /// </summary>
    /// <param name="commit">The commit the verb state derived.</param>
    /// <param name="now">The draw clock that armed the ask.</param>
    /// <returns>The unchanged commit until a second press on a draw after the arming one fires the pending action; then the confirm swap or the dropped slot's commit.</returns>
    public static CommitSpec Apply(CommitSpec commit, DateTime now)
    {
        // Read once into a local so the confirm lambda below keeps this ask even if the slot
        // changes before it fires.
        Pending ask = _pending;
        if (ask is null)
        {
            return commit;
        }

        // A match needs a commit that still needs a take-over, with the same verb and the same
        // source mode. Any difference drops the ask and returns the commit unchanged.
        if (!commit.NeedsTakeOver || commit.Verb != ask.Verb || commit.TakeOverFrom != ask.From)
        {
            _pending = null;
            return commit;
        }

        // Example: armed at t, a press at t+0.25 s gets the CONFIRM look with a null Act and fires
        // nothing. From t+0.4 s on, Act is set.
        bool settled = (now - ask.Raised).TotalSeconds >= ArmDelaySeconds;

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
            Act = settled
                ? () =>
                {
                    // Cleared first, so a confirm that raises a new ask keeps that new ask instead
                    // of having it wiped.
                    _pending = null;
                    ask.Confirm();
                }
                : null,
            Secondary = new CommitAction("CANCEL", "", "Keeps the active mode.", Clear),
        };
    }

    private sealed record Pending(string Verb, string From, string Message, Action Confirm, DateTime Raised);
}
