/*
 * The part of a convex ascent solution the climb flies: at each node the time from lift-off, the
 * thrust direction in the node's local frame (up, downrange in the target plane, along the plane's
 * normal) and the throttle. Kept local, the profile is flown from the craft's own up and downrange
 * whenever it lifts off, so a pad that turned with the body while the plan was solved flies it
 * the same. At reads it between nodes; a stage's last node and the next one's first share a time.
 */
using AdvancedFlightComputer.Guidance.Scvx.Ascent;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The solved climb's thrust direction and throttle over time from lift-off.</summary>
public sealed class ConvexAscentProfile
{
    public double[] Time { get; init; } = [];
    public double3[] Direction { get; init; } = [];   // x up, y downrange, z along the plane normal
    public double[] Throttle { get; init; } = [];

    /// <summary>
    /// The profile of a solution whose target plane has <paramref name="planeNormal"/> (the orbit's
    /// angular momentum direction); null when the solution has no nodes.
    /// </summary>
    public static ConvexAscentProfile? From(AscentSolution s, double3 planeNormal)
    {
        if (s.Nodes == 0) return null;
        var dir = new double3[s.Nodes];
        var throttle = new double[s.Nodes];
        for (int k = 0; k < s.Nodes; k++)
        {
            double3 up = double3.Normalize(new double3(s.Position[k * 3], s.Position[k * 3 + 1], s.Position[k * 3 + 2]));
            double3 u = new(s.Throttle[k * 3], s.Throttle[k * 3 + 1], s.Throttle[k * 3 + 2]);
            double3 downrange = double3.Normalize(double3.Cross(planeNormal, up));
            double3 d = double3.NormalizeOrZero(u);
            dir[k] = d == double3.Zero ? double3.UnitX
                : new double3(double3.Dot(d, up), double3.Dot(d, downrange), double3.Dot(d, planeNormal));
            throttle[k] = Math.Clamp(u.Length(), 0.0, 1.0);
        }
        return new ConvexAscentProfile { Time = (double[])s.Time.Clone(), Direction = dir, Throttle = throttle };
    }

    /// <summary>
    /// The thrust direction and throttle <paramref name="t"/> seconds after lift-off, the direction
    /// built on the craft's <paramref name="up"/> and the target plane's <paramref name="planeNormal"/>;
    /// past the last node the last one holds.
    /// </summary>
    public (double3 Direction, double Throttle) At(double t, double3 up, double3 planeNormal)
    {
        int i = 0;
        while (i < Time.Length - 2 && !(t < Time[i + 1])) i++;
        double span = Time[i + 1] - Time[i];
        double f = span > 0 ? Math.Clamp((t - Time[i]) / span, 0.0, 1.0) : 1.0;
        double3 local = Direction[i] + f * (Direction[i + 1] - Direction[i]);
        double3 downrange = double3.Normalize(double3.Cross(planeNormal, up));
        double3 d = double3.Normalize(local.X * up + local.Y * downrange + local.Z * planeNormal);
        return (d, Throttle[i] + f * (Throttle[i + 1] - Throttle[i]));
    }
}
