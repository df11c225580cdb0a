namespace AdvancedFlightComputer.Tests.UiLogic;

/// <summary>
/// The Ui.Logic tests that touch the console's static state (the guidance-mode registry, the body
/// defaults, the take-over slot) run one after another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UiLogicStateCollection
{
    public const string Name = "Ui.Logic static state";
}
