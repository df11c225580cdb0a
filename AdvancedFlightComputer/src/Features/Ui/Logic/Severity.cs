/*
 * Diag is -1, so Info is zero and an unset Severity reads as Info, not Diag.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>How a message presents. Negative is diagnostic.</summary>
internal enum Severity
{
    Diag = -1,
    Info,
    Cue,
    Warning,
    Error,
}
