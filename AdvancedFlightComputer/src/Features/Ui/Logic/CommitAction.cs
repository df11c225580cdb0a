/*
 * A second button beside the footer's commit, or a button of its own in the head: a verb, why it is
 * refused, its card, and what a press does. A refusal disables it; Danger, Lead and Quiet choose its look.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System;

/// <summary>One action button: its verb, refusal, card and press.</summary>
/// <param name="Verb">What the button says.</param>
/// <param name="Refusal">Why the press is refused; "" when it may be pressed.</param>
/// <param name="Tooltip">The card shown on hover, after the refusal.</param>
/// <param name="Act">What a press does.</param>
/// <param name="Danger">The press removes something, so the button wears the danger look.</param>
/// <param name="Lead">The button leads the footer: it takes the primary look and the wider place.</param>
/// <param name="Quiet">A leading button that still keeps the plain look.</param>
internal sealed record CommitAction(
    string Verb,
    string Refusal,
    string Tooltip,
    Action Act,
    bool Danger = false,
    bool Lead = false,
    bool Quiet = false)
{
    /// <summary>The press is taken only without a refusal.</summary>
    public bool Enabled => Refusal.Length == 0;
}
