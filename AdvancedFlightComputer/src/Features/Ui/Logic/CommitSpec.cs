/*
 * What a console page hands its footer: the commit button's verb and press, the answer line beside it
 * (a refusal, a caution or a status), who flies after the press, what the press leads to, and a second
 * button. Pages build it, TakeOverAsk rewrites it with `with`, and the footer only reads it: which text
 * shows, in which ink, whether the button lights, and the EXEC mark are all decided here.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System;

/// <summary>The footer's commit: one verb with its answer, its owner and an optional second button.</summary>
/// <param name="Verb">What the press will do; "" for a footer that only answers.</param>
/// <param name="FlownBy">Who flies after the press, in the words of <see cref="Logic.FlownBy"/>; "-" for nobody.</param>
/// <param name="Refusal">Why the press is refused; "" when it may be pressed.</param>
/// <param name="Status">The answer line: what the press gives, or what is running.</param>
/// <param name="StatusPending">The status tells of a command not answered yet, so it wears its actor's colour.</param>
/// <param name="Tooltip">The card shown on the button.</param>
/// <param name="NeedsTakeOver">The press ends other running guidance and must be confirmed.</param>
/// <param name="Act">What a press does; null for none.</param>
/// <param name="Owner">Who flies after the press; <see cref="Owner.None"/> takes it from <paramref name="FlownBy"/>.</param>
/// <param name="Outcome">The sentence saying what follows the press.</param>
/// <param name="Secondary">The button beside the commit: a delete, a cancel or the next step's link.</param>
/// <param name="Quiet">The button keeps the plain look even when it may be pressed.</param>
/// <param name="TakeOverFrom">The running guidance the press would end.</param>
/// <param name="Caution">A fact the pilot should read before pressing.</param>
/// <param name="Calm">The refusal or caution is switchable without an announcement, so it is not a warning.</param>
/// <param name="HoldsFooter">The footer stays while flying even without an outcome.</param>
/// <param name="MarkDim">The EXEC mark is dimmed: the press will not hand the craft to its owner.</param>
/// <param name="EndsLabel">The stop verb when the press can only end what is flying.</param>
/// <param name="Passes">How many burns the press plans.</param>
internal sealed record CommitSpec(
    string Verb,
    string FlownBy,
    string Refusal,
    string Status,
    bool StatusPending,
    string Tooltip,
    bool NeedsTakeOver,
    Action? Act,
    Owner Owner,
    string Outcome = "",
    CommitAction? Secondary = null,
    bool Quiet = false,
    string TakeOverFrom = "",
    string Caution = "",
    bool Calm = false,
    bool HoldsFooter = false,
    bool MarkDim = false,
    string EndsLabel = "",
    int Passes = 1)
{
    /// <summary>No verb, no answer, no mark: the footer has nothing to say.</summary>
    public static readonly CommitSpec None = StatusOnly("");

    /// <summary>An answer with no button, and who flies meanwhile.</summary>
    public static CommitSpec StatusOnly(string status, bool pending, string flownBy) =>
        new("", flownBy, "", status, pending, "", false, null, Owner.None);

    /// <summary>An answer with no button and nobody flying.</summary>
    public static CommitSpec StatusOnly(string status) => StatusOnly(status, false, "-");

    /// <summary>The plan words that read green where the answer starts with them.</summary>
    private static readonly PlanWord[] GoodWords = [PlanWords.OnPlan, PlanWords.OnTarget];

    /// <summary>The press is taken only without a refusal.</summary>
    public bool Enabled => Refusal.Length == 0;

    /// <summary>The button wears its ready colour: it may be pressed, needs no take-over, is not quiet and carries no caution.</summary>
    public bool Lit => Verb.Length > 0 && Enabled && !NeedsTakeOver && !Quiet && Caution.Length == 0;

    /// <summary>What the button says: the stop verb or the take-over form while the press must be confirmed, otherwise the verb.</summary>
    public string ButtonLabel => !NeedsTakeOver ? Verb
        : EndsLabel.Length > 0 ? EndsLabel : PlanVerbs.TakeOver(Verb);

    /// <summary>The answer line: the refusal first, then the caution, then the status.</summary>
    public string AnswerStatus => Refusal.Length > 0 ? Refusal : Caution.Length > 0 ? Caution : Status;

    /// <summary>A refusal or a caution that is not calm reads in warning ink.</summary>
    public bool AnswerInWarnInk => !Calm && (Refusal.Length > 0 || Caution.Length > 0);

    /// <summary>The green word the answer starts with, or null.</summary>
    public string? GoodWord
    {
        get
        {
            if (AnswerInWarnInk) return null;
            string answer = AnswerStatus;
            foreach (PlanWord word in GoodWords)
            {
                if (answer.StartsWith(word.Text, StringComparison.Ordinal)) return word.Text;
            }
            return null;
        }
    }

    /// <summary>What follows the press; nothing while the press is refused.</summary>
    public string ShownOutcome => Enabled ? Outcome : "";

    /// <summary>Who flies after the press: the owner given, or the one <see cref="FlownBy"/> names.</summary>
    public Owner ShownOwner => Owner != Owner.None ? Owner : PageText.OwnerOfFlownBy(FlownBy);

    /// <summary>The EXEC mark beside the answer.</summary>
    public OwnerMark Mark => PageText.FooterMark(ShownOwner, FlownBy, Passes);

    /// <summary>The button's card: a refusal says why first, then the tooltip.</summary>
    public string VerbCard => Refusal.Length > 0
        ? Refusal + (Tooltip.Length > 0 ? "\n\n" + Tooltip : "")
        : Tooltip;

    /// <summary>The second button leads: it points to the next step and may be pressed.</summary>
    public bool NextLeads => Secondary is { Lead: true, Quiet: false, Enabled: true };

    /// <summary>No button, no answer, no outcome and no mark.</summary>
    public bool SaysNothing => Verb.Length == 0 && (Secondary is null || Secondary.Verb.Length == 0)
        && AnswerStatus.Length == 0 && ShownOutcome.Length == 0 && Mark.IsEmpty;
}
