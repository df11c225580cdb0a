namespace AdvancedFlightComputer.Features.Ui.Logic;

/// A dock slot in window space. The satellite cards fly to one of these and
/// clicking lands the camera on it, so the two cannot ask a different slot
/// where it is. Taking the rectangle out of ImGui is what makes that comparison
/// possible at all, and it makes the click itself a value a test can hold.
internal readonly record struct DockRect(float X, float Y, float W, float H)
{
    public float Right => X + W;
}
