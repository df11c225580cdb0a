/*
 * Pairs a stop target with its button text and action; None fills the no-fix case, and Enabled
 * needs both a real target and an action.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System;

/// <summary>The highlighted fix and the button that applies it.</summary>
internal sealed record StopSpec(
    StopTarget Target,
    string Label,
    string Outcome,
    string Detail,
    Action Act)
{
    public bool Enabled => Target != StopTarget.None && Act != null;

    /// <summary>No fix, no button.</summary>
    public static readonly StopSpec None = new(StopTarget.None, StopResolver.Label(StopTarget.None), "", "", null);
}
