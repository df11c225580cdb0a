using Brutal.Text;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One step of a chain on a console page: its word, whether it is the game's own
/// stock system, and whether it is marked as a danger or a warning.</summary>
internal readonly record struct ChainStep(string Text, bool Stock = false, bool Danger = false, bool Warn = false);
