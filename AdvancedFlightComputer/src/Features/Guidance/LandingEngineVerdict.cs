namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// What the game's pre-burn engine scan found for the currently selected engines.
/// NoHover and TooWeak are blockers for landing; OffAxis is a warning.
/// </summary>
internal enum LandingEngineVerdict { Good, NoHover, Weak, TooWeak, OffAxis, WeakAtFull, Unthrottled, Balanced }
