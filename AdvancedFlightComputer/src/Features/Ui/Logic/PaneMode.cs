/*
 * Full is the zero value, so an unset pane mode reads as Full rather than Two.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>How many page panes the console has open.</summary>
internal enum PaneMode
{
    Full,
    Two,
}
