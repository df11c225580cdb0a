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
