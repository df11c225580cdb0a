/*
 * Lists the diagnostics and landing sections of the tune page; each enum defaults to its first
 * member.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum TuneDiagnostics
{
    Ascent,
    Boostback,
    Aero,
    Atmosphere,
    Gfold,
    Log,
    FlightPlan,

    /// <summary>The boostback's diagnostics, by the names the guidance page uses.</summary>
    Boost = Boostback,
    Recovery = Boostback,
}

internal enum TuneLanding
{
    Approach,
    OrbitalEntry,
    Entry,
    SixDof,
    Gfold,
    Hover,
}
