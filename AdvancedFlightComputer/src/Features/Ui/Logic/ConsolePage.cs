/*
 * Names the console pages and the ways the console can be opened or closed; Launch and Open are
 * the defaults.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum ConsolePage
{
    Launch,
    Land,
    Orbit,
    Transfer,
    Rcs,
    Staging,
    Tune,

    /// <summary>The Orbit page, by its button label MANEUVER.</summary>
    Maneuver = Orbit,
}

internal enum ConsoleToggle
{
    Open,
    Close,
    OpenRunningPage,
    OpenEditor,
}
