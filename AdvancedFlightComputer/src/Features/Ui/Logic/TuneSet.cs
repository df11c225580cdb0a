/*
 * Afc is the zero value, so a raw patch whose group is never set lands in Afc.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The group a raw TUNE patch lands in.</summary>
internal enum TuneSet
{
    Afc,
    Ascent,
    Recover,
    Landing,
    Diag,

    /// <summary>The Afc set, shown as PREFERENCES.</summary>
    Prefs = Afc,
}
