/*
 * Holds the window id and the padding and gap sizes, in pixels, for the aero data band window.
 */
namespace AdvancedFlightComputer.Features.Ui.Console;

internal static class AeroDataBandWindow
{
    private const string WindowId = "afc-aero-data-band";
    private const float PaddingPx = 8f;
    private const float GapPx = 4f;
}
