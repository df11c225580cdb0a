using System;
using AdvancedFlightComputer.Features.Ui.State;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// One stop's reading for the instruments: its target, label, outcome, detail and the action it
/// performs, or <see cref="None"/> for an unbacked row.
/// </summary>
internal sealed record StopSpec(StopTarget Target, string Label, string Outcome, string Detail, Action Act) {
    /// <summary>The unbacked form: no target and nothing to do.</summary>
    public static readonly StopSpec None = new(StopTarget.None, StopResolver.Label(StopTarget.None), "", "", null);

    /// <summary>Whether the stop may stand lit and answer: a known target with something to do.</summary>
    public bool Enabled => Target != StopTarget.None && Act is not null;
}
