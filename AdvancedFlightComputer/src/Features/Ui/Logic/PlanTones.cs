/*
 * Defines the tones for passes, plans and rows; each enum defaults to its first member.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum PassTone
{
    Inside,
    Plain,
    Far,
}

internal enum PlanTone
{
    Plain,
    Good,
    Warn,

    /// <summary>A figure that holds: plain ink.</summary>
    Okay = Plain,

    /// <summary>A figure that fails: warning ink.</summary>
    Fail = Warn,
}

internal enum RowTone
{
    Normal,
    Dim,
    Bright,
}
