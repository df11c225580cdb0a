/*
 * The producer side of PlannedTrajectories: the landing modes confirm the plan they fly each frame
 * and withdraw it when they stop or their plan ends. A 6-DoF touchdown plan is already in the
 * site's (east, north, up) frame, sampled at its mesh's nodes from its solve time. A G-FOLD plan is laid out in the site's frame with the axes
 * (up, east, north); the published rows are east, north, up about the same site origin, sampled at
 * the plan's nodes from its ignition time. An entry plan is a profile over the range to go: its nodes
 * lie on the great circle from the site through the craft, in the site's (east, north, up) frame.
 */
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Guidance.Gfold;
using AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;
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

    /// <summary>
    /// Confirms an entry plan adopted at <paramref name="adoptedAt" /> (its node 0) as ConfirmTouchdown does; the
    /// craft's place when it is packed gives the great circle its nodes lie on.
    /// </summary>
    internal static void ConfirmEntry(Vehicle vehicle, EntryPlan plan, double adoptedAt, double now, LandingGuidanceController.GroundFrame site)
        => PlannedTrajectories.Confirm(vehicle, plan, now, id => PackEntry(site.Header(PlannedTrajectoryLayout.SourceEntry, adoptedAt, plan.BodyRadius) with { PlanId = id },
            plan, adoptedAt, site, vehicle.PositionCci, vehicle.TotalMass));

    /// <summary>The entry plan's nodes as rows: the planned speed along the track to the site; each node's time from the range it covers.</summary>
    internal static double[]? PackEntry(in PlannedTrajectoryLayout.Header header, EntryPlan plan, double start,
        LandingGuidanceController.GroundFrame site, double3 craftCci, double mass)
    {
        int n = plan.Count;
        var t = new double[n];
        var r = new double[3 * n];
        var v = new double[3 * n];
        // s: up at the site; b: along the ground from the site toward the craft.
        double3 s = double3.Normalize(site.Origin), b = double3.NormalizeOrZero(craftCci - s * double3.Dot(craftCci, s));
        double Rate(int k) => plan.SpeedMs[k] * Math.Cos(plan.Gamma[k]) / (plan.R[k] * plan.BodyRadius);   // rad/s over the ground
        for (int k = 0; k < n; k++)
        {
            double3 up = s * Math.Cos(plan.S[k]) + b * Math.Sin(plan.S[k]), ahead = s * Math.Sin(plan.S[k]) - b * Math.Cos(plan.S[k]);
            double3 p = site.ToEnu(up * plan.R[k] * plan.BodyRadius);
            double3 w = site.VectorToEnu((ahead * Math.Cos(plan.Gamma[k]) + up * Math.Sin(plan.Gamma[k])) * plan.SpeedMs[k]);
            (r[3 * k], r[3 * k + 1], r[3 * k + 2], v[3 * k], v[3 * k + 1], v[3 * k + 2]) = (p.X, p.Y, p.Z, w.X, w.Y, w.Z);
            t[k] = k == 0 ? start : t[k - 1] + 2 * (plan.S[k - 1] - plan.S[k]) / (Rate(k - 1) + Rate(k));
        }
        return PlannedTrajectoryLayout.Pack(header, t, r, v, null, null, null, Enumerable.Repeat(mass, n).ToArray());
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
