/*
 * Lists the ways to land, from FromOrbit to Glide; FromOrbit is the zero value and so the default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum LandWay
{
    FromOrbit,
    FromHere,
    Hover,
    Boostback,
    Entry,
    Glide,
}
