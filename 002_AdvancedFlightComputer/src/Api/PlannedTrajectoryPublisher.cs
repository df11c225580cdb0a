/*
 * The producer side of PlannedTrajectories: the landing modes confirm the plan they fly each frame
 * and withdraw it when they stop or their plan ends. A 6-DoF touchdown plan is already in the
 * site's (east, north, up) frame, sampled at its mesh's nodes from its solve time. A G-FOLD plan is laid out in the site's frame with the axes
 * (up, east, north); the published rows are east, north, up about the same site origin, sampled at
 * the plan's nodes from its ignition time.
 */
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Guidance.Gfold;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Api;

/// <summary>Publishes the plans the landing modes fly through <see cref="PlannedTrajectories" />.</summary>
internal static class PlannedTrajectoryPublisher
{
    /// <summary>
    /// Confirms a G-FOLD plan flown from <paramref name="ignitionTime" />. The buffer is packed once per
    /// plan object (the id comes from PlannedTrajectories); later calls with the same plan only restamp
    /// it. Returns false when the plan is not usable, and then withdraws what was published.
    /// </summary>
    internal static bool ConfirmGfold(Vehicle vehicle, GfoldTrajectory plan, double ignitionTime, double now,
        PlannedTrajectoryLayout.Header site)
    {
        if (!plan.IsUsable || plan.Nodes < 2) { Withdraw(vehicle); return false; }
        PlannedTrajectories.Confirm(vehicle, plan, now, id => PackGfold(site with { PlanId = id, Source = PlannedTrajectoryLayout.SourceGfold }, plan, ignitionTime));
        return true;
    }

    /// <summary>
    /// Confirms a 6-DoF touchdown plan, solved in the site's (east, north, up) frame, as ConfirmGfold does:
    /// packed once per plan, each later call restamps it. Its rows carry the thrust axis as the nose.
    /// </summary>
    internal static void ConfirmTouchdown(Vehicle vehicle, Ksa6DofPlan plan, double now, PlannedTrajectoryLayout.Header site)
        => PlannedTrajectories.Confirm(vehicle, plan, now, id => PackTouchdown(site with
        {
            PlanId = id, Source = PlannedTrajectoryLayout.SourceTouchdown, AdoptedAt = plan.SolveTime, IgnitionTime = plan.IgnitionTime,
        }, plan));

    /// <summary>The 6-DoF plan's nodes as rows: position, velocity, mass and the thrust axis (the plan's body z).</summary>
    internal static double[]? PackTouchdown(in PlannedTrajectoryLayout.Header header, Ksa6DofPlan plan)
    {
        const int nx = 14;
        int n = plan.Nodes;
        var t = new double[n];
        var r = new double[3 * n];
        var v = new double[3 * n];
        var nose = new double[3 * n];
        var mass = new double[n];
        for (int k = 0; k < n; k++)
        {
            int o = k * nx;
            t[k] = plan.SolveTime + plan.NodeTime(k);
            mass[k] = plan.X[o + 13];
            var axis = double3.NormalizeOrZero(double3.UnitZ.Transform(new doubleQuat(plan.X[o + 7], plan.X[o + 8], plan.X[o + 9], plan.X[o + 6])));
            (nose[3 * k], nose[3 * k + 1], nose[3 * k + 2]) = (axis.X, axis.Y, axis.Z);
            for (int i = 0; i < 3; i++)
            {
                r[3 * k + i] = plan.X[o + i];
                v[3 * k + i] = plan.X[o + 3 + i];
            }
        }
        return PlannedTrajectoryLayout.Pack(header, t, r, v, null, nose, null, mass);
    }

    /// <summary>Stops publishing the vehicle's plan.</summary>
    internal static void Withdraw(Vehicle vehicle) => PlannedTrajectories.Withdraw(vehicle);

    /// <summary>The plan's nodes as rows: G-FOLD (up, east, north) to (east, north, up).</summary>
    internal static double[]? PackGfold(in PlannedTrajectoryLayout.Header header, GfoldTrajectory plan, double ignitionTime)
    {
        int n = plan.Nodes;
        double dt = plan.TimeOfFlight / (n - 1);
        var t = new double[n];
        var r = new double[3 * n];
        var v = new double[3 * n];
        for (int k = 0; k < n; k++)
        {
            t[k] = ignitionTime + k * dt;
            for (int i = 0; i < 3; i++)
            {
                // ENU slot i takes G-FOLD axis (i + 1) % 3: east <- 1, north <- 2, up <- 0.
                r[3 * k + i] = plan.Position[3 * k + (i + 1) % 3];
                v[3 * k + i] = plan.Velocity[3 * k + (i + 1) % 3];
            }
        }
        return PlannedTrajectoryLayout.Pack(header, t, r, v, null, null, null, plan.Mass);
    }
}
