/*
 * Answers whether another commanding mode may take the craft. An empty or null Reason means the
 * verb fits, and any other text is the refusal. The optional fields carry the page, landing way,
 * solver and label needed to switch without an announcement, and Yes is the shared value that
 * fits.
 */

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Whether another commanding mode may take the craft, PLUS what is needed to take it
/// silently: the page it lives on and the variant when the verb has them. A bare string would
/// make every caller guess the switch - and the one that did (a SAVE refusal) announced a
/// LANDING switch over a body orbit the ground planner mislabels as ground-plannable.
/// </summary>
internal readonly record struct VerbFit(
    string Reason,
    ConsolePage? NextPage = null,
    LandWay? NextWay = null,
    bool Plain = false,
    LandSolver? NextSolver = null,
    string NextLabel = "",
    bool NextPicksSite = false,
    bool NextQuiet = false)
{
    public static readonly VerbFit Yes = new("");

    /// <summary>
    /// Null and empty both fit, and Text maps null to empty so callers can draw it directly.
    /// </summary>
    public bool Fits => string.IsNullOrEmpty(Reason);

    public string Text => Reason ?? "";

    /// <summary>Switchable without an announcement - nothing active OR already this mode, on the right page.</summary>
    public bool Calm => Plain || NextPage is not null || NextSolver is not null;
}
