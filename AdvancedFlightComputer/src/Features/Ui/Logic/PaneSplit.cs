namespace AdvancedFlightComputer.Features.Ui.Logic;

/// One column of the panes' shared boundary. Which part of the boundary a split
/// returns depends on the side. Stating the shared boundary once per side leaves
/// no member to get wrong.
internal readonly record struct PaneSplit(
    float LeftBody,
    float RightBody,
    float LeftContent,
    float RightContent);
