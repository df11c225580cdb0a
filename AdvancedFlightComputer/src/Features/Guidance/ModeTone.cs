namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Status-line tone for the engage gizmo, decided by the guidance layer.</summary>
internal enum ModeTone { Idle, Flying, Waiting, Error, Warning, AfcAccent = Flying }
