namespace AdvancedFlightComputer.Features.MissionPlanner;

/// <summary>Which half of the matched plane change is tracked.</summary>
internal enum PlaneControl { Inclination, InPlane }
