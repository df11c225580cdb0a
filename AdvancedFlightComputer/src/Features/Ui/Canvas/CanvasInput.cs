/*
 * Carries one frame's pointer state for a canvas: whether it is hovered, whether it was clicked,
 * and the mouse position.
 */
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Canvas;

internal struct CanvasInput
{
    public bool Hovered;
    public bool Click;
    public float2 Mouse;
}
