namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One step of a live chain: its text, its place in the chain, and who does it.</summary>
/// <param name="Who">Who does the step: AFC, stock, or the pilot.</param>
internal readonly record struct LiveStep(string Text, StepPlace Place, StepWho Who = StepWho.Afc)
{
}
