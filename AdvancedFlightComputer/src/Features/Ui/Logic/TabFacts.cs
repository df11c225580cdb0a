namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// What a tab reads of the craft to decide what it shows and which buttons are enabled.
/// </summary>
internal readonly record struct TabFacts(CraftSituation Where, bool BurnPlanned = false, bool AutoStageArmed = false, bool Editor = false);
