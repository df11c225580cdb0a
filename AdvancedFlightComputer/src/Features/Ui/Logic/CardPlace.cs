namespace AdvancedFlightComputer.Features.Ui.Logic;

/// Where one satellite card stands, and what corner of it sits on the anchor.
/// Holding these as one value lets the placement be resolved before ImGui's
/// Begin() rather than inside it.
internal readonly record struct CardPlace(
    float X,
    float Y,
    float PivotX,
    float PivotY);
