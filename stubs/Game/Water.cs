// Stand-in for the game: a body's ocean reference (its sea level), read by the touchdown height.
namespace KSA.Rendering.Water.Data;

/// <summary>A body's ocean: its level above the mean radius (m).</summary>
public sealed record OceanReference(double Level);
