/*
 * Flattens a convex ascent solution into per-node plot series, projects booster return tracks onto
 * the same downrange axis, and freezes both in an immutable plan record. Build and From both read
 * flat xyz arrays three values per point and measure downrange as the great-circle arc from one
 * pad direction, scaled by the body radius. Build takes the pad direction from the first solution
 * node, and a caller is expected to pass that same vector to From so the ascent and booster curves
 * share one axis. The plan then stores the targets and settings the solve used, so later user
 * inputs can be compared against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Scvx.Ascent;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The convex ascent solution, flattened into per-node series for plotting.</summary>
public sealed class AscentPlanSeries
{
    public double[] Time; public double[] AltitudeKm, DownrangeKm;   // polar state over the rotating body
    public double[] AirSpeed, PitchDeg;                               // relative to air (+wind); pitch of the thrust direction above the horizon
    public double[] QFraction, QAlphaFraction, ThrottlePct;
    public int[] StagingNodes;

    /// <summary>
    /// Position, Velocity and Throttle are read as flat arrays of 3 × Nodes values. The q and
    /// q·alpha series are divided by the given limits, so a node exactly at the limit plots as 1.0.
    /// </summary>
    public static AscentPlanSeries Build(AscentSolution s, double omega, double bodyRadius, double qMax, double qAlphaMax)
    {
        int n = s.Nodes;
        var p = new AscentPlanSeries { Time = (double[])s.Time.Clone(), AltitudeKm = new double[n], DownrangeKm = new double[n],
            AirSpeed = new double[n], PitchDeg = new double[n], QFraction = new double[n], QAlphaFraction = new double[n], ThrottlePct = new double[n] };
        var stagings = new List<int>();
        // The early return avoids reading Position[0..2] on an empty solution, and it leaves
        // StagingNodes empty rather than null.
        if (n == 0) { p.StagingNodes = []; return p; }
        double3 pad = double3.Normalize(new(s.Position[0], s.Position[1], s.Position[2]));
        for (int k = 0; k < n; k++)
        {
            double3 rk = new(s.Position[k * 3], s.Position[k * 3 + 1], s.Position[k * 3 + 2]);
            double3 vk = new(s.Velocity[k * 3], s.Velocity[k * 3 + 1], s.Velocity[k * 3 + 2]);
            double3 tk = new(s.Throttle[k * 3], s.Throttle[k * 3 + 1], s.Throttle[k * 3 + 2]);
            double r = rk.Length();
            p.AltitudeKm[k] = (r - bodyRadius) / 1000.0;
            double th = -omega * s.Time[k];                                   // longitude the rotating-frame position corresponds to
            // The node is rotated about Z by th. For example, with omega 7.29e-5 rad/s at t = 100
            // s, th is about -0.00729 rad.
            double3 fixedFrame = new(rk.X * Math.Cos(th) - rk.Y * Math.Sin(th), rk.X * Math.Sin(th) + rk.Y * Math.Cos(th), rk.Z);
            // Clamping stops rounding from pushing the dot product past ±1, which would make Acos
            // return NaN. For example, a 0.01 rad arc over a 600,000 m radius plots as 6 km.
            p.DownrangeKm[k] = bodyRadius * Math.Acos(Math.Clamp(double3.Dot(double3.Normalize(fixedFrame), pad), -1.0, 1.0)) / 1000.0;
            // The air is taken to turn with the body, so its velocity is omega·Z × r and the
            // airspeed is the vehicle velocity minus that.
            double3 wind = double3.Cross(new(0, 0, omega), rk);
            p.AirSpeed[k] = (vk - wind).Length();
            double tn = tk.Length();
            // Pitch is the asin of the throttle direction's component along the radial unit
            // vector, so a horizontal thrust gives 0° and a radial one gives 90°. A throttle
            // vector shorter than 1e-9 has no direction and is shown as vertical.
            p.PitchDeg[k] = tn > 1e-9 ? Math.Asin(Math.Clamp(double3.Dot(tk, rk) / (tn * r), -1.0, 1.0)) * 180.0 / Math.PI : 90.0;
            p.QFraction[k] = s.DynamicPressure[k] / qMax;
            p.QAlphaFraction[k] = s.QAlpha[k] / qAlphaMax;
            // The throttle magnitude is capped at 1, so a vector of length 1.2 shows as 100%.
            p.ThrottlePct[k] = 100.0 * Math.Min(tn, 1.0);
            // Each recorded index is the first node of a new stage. Node 0 is never recorded.
            if (k > 0 && s.NodeStage[k] != s.NodeStage[k - 1]) stagings.Add(k);
        }
        p.StagingNodes = stagings.ToArray();
        return p;
    }
}

/// <summary>One booster's return-to-site ground track, reprojected into the launch frame.</summary>
public sealed class BoosterTrackView
{
    public uint RootId { get; init; }
    public string Name { get; init; } = "";
    public BoosterReturnTrack Track { get; init; }
    public BoosterReturnMode Mode => Track.Mode;
    public double[] AltitudeKm { get; init; } = [];       // over the body
    public double[] DownrangeKm { get; init; } = [];
    public string SiteKey { get; init; } = "";
    public string SiteLabel { get; init; } = "";
    public double SiteDownrangeKm { get; init; } = double.NaN;   // the landing site's downrange, on the same axis as the track
    public double LandingDv { get; init; } = double.NaN;         // the landing burn the return keeps, m/s
    public double RequiredKg { get; init; } = double.NaN;        // the propellant its boostback, correction and landing burn take

    /// <summary>
    /// turn rotates the site, the ground points and the impact point about Z into the launch frame
    /// before they are measured against pad.
    /// </summary>
    public static BoosterTrackView From(uint rootId, string name, BoosterReturnTrack track, double turn, double3 pad,
        double bodyRadius, string siteKey, string siteLabel, double[] selectedSite, double landingDv = double.NaN,
        double requiredKg = double.NaN)
    {
        double c = Math.Cos(turn), s = Math.Sin(turn);
        // A successful downrange landing measures against its own impact point, and any other case
        // uses selectedSite. A null array or one whose length is not 3 leaves the site downrange
        // as NaN.
        var site = track.Mode == BoosterReturnMode.DownrangeLanding && track.Ok ? track.Impact : selectedSite;
        double sitePt = double.NaN;
        if (site is { Length: 3 })
        {
            var spt = new double3(c * site[0] - s * site[1], s * site[0] + c * site[1], site[2]);
            sitePt = bodyRadius * Math.Acos(Math.Clamp(double3.Dot(double3.NormalizeOrZero(spt), pad), -1.0, 1.0)) / 1000.0;
        }
        // A failed track still carries its site, but its altitude and downrange series stay empty.
        if (!track.Ok) return new BoosterTrackView { RootId = rootId, Name = name, Track = track, SiteKey = siteKey, SiteLabel = siteLabel, SiteDownrangeKm = sitePt, LandingDv = landingDv };
        // The clone lets the rotation below leave the original track's Ground array untouched. The
        // returned Track is a copy that holds the rotated arrays.
        var ground = (double[])track.Ground.Clone();
        // The i + 2 bound skips any trailing partial triple.
        for (int i = 0; i + 2 < ground.Length; i += 3)
        {
            double x = ground[i], y = ground[i + 1];
            ground[i] = c * x - s * y; ground[i + 1] = s * x + c * y;
        }
        var impact = new[] { c * track.Impact[0] - s * track.Impact[1], s * track.Impact[0] + c * track.Impact[1], track.Impact[2] };
        // The series length comes from track.Points, so Ground must hold at least 3 × Points
        // values.
        int n = track.Points;
        var alt = new double[n]; var down = new double[n];
        for (int i = 0; i < n; i++)
        {
            var r = new double3(ground[i * 3], ground[i * 3 + 1], ground[i * 3 + 2]);
            double rn = r.Length();
            alt[i] = (rn - bodyRadius) / 1000.0;
            down[i] = bodyRadius * Math.Acos(Math.Clamp(double3.Dot(r / rn, pad), -1.0, 1.0)) / 1000.0;
        }
        return new BoosterTrackView
        {
            RootId = rootId, Name = name, Track = track with { Ground = ground, Impact = impact },
            AltitudeKm = alt, DownrangeKm = down, SiteKey = siteKey, SiteLabel = siteLabel, SiteDownrangeKm = sitePt,
            LandingDv = landingDv, RequiredKg = requiredKg
        };
    }
}

/// <summary>
/// An immutable snapshot of a convex ascent solve, so the displayed plan and the launch that consumes it can't drift,
/// plus the solve's provenance (when, against what design state/mass, and what the user had asked for).
/// </summary>
public sealed class AscentPlan
{
    public AscentSolution Solution { get; init; }
    public ConvexAscentProfile Profile { get; init; }
    public AscentPlanSeries Series { get; init; }

    public string VehicleId { get; init; }
    public string BodyName { get; init; }
    public object Body { get; init; }                 // the body the plan was solved over
    public double Omega { get; init; }                // body spin rate (rad/s) the polar series were projected with
    public double BodyRadius { get; init; }           // radius the polar series were projected with
    public double SolvedAt { get; init; }             // universe clock when the solve ran
    public double WindowAt { get; init; }             // universe clock of the launch window the solve used
    public double LaunchDelayS { get; init; }
    public bool LanChosen { get; init; }
    public bool OptimisedTiming { get; init; }
    public double Mass0 { get; init; }                // design mass (kg) the solve used
    public double3 StartCcf { get; init; }            // the launch site the solve used
    /// <summary>
    /// The index of rootId in RecoveryRoots is reused as the index into Solution.Recoveries, so the
    /// two arrays must stay in the same order. The method returns false with a default result when
    /// the root is absent, the solution is null or the index is past the end.
    /// </summary>
    public bool TryGetRecovery(uint rootId, out AscentRecoveryResult result)
    {
        result = default;
        int i = Array.IndexOf(RecoveryRoots, rootId);
        if (Solution == null || i < 0 || i >= Solution.Recoveries.Length) return false;
        result = Solution.Recoveries[i];
        return true;
    }

    public double PeKm { get; init; }
    public double ApKm { get; init; }
    public double IncDeg { get; init; }
    public double LanDeg { get; init; }
    public double QMaxKpa { get; init; }               // the limit the solve actually ran with
    public double QMaxRequestedKpa { get; init; }
    /// <summary>
    /// This is true only when the solve ran with a higher q limit than the one asked for, beyond a
    /// 1e-6 slack.
    /// </summary>
    public bool QRelaxed => QMaxKpa > QMaxRequestedKpa + 1e-6;
    public double QAlphaMax { get; init; }
    public double InsertionAltKm { get; init; }
    public double ThrottleMinPct { get; init; }        // the throttle floor the solve ran with
    public double ThrottleMinRequestedPct { get; init; }
    public double GLimitG { get; init; } = double.PositiveInfinity;   // acceleration limit in g; +inf = off
    /// <summary>
    /// DynamicPressure is divided by 1000 to report kPa. The value is 0 when there is no solution
    /// or it has no nodes.
    /// </summary>
    public double PeakQKpa => Solution is not { Nodes: > 0 } o ? 0 : o.DynamicPressure.Max() / 1000.0;
    public double QCeilingKpa { get; init; } = double.PositiveInfinity;   // launch-time readiness ceiling; +inf = unknown
    /// <summary>
    /// With the default infinite ceiling this stays false for any finite peak.
    /// </summary>
    public bool OverQCeiling => PeakQKpa >= QCeilingKpa;   // the plan's peak q vs the ceiling
    public bool Usable => Solution != null && Solution.Usable && Profile != null && !OverQCeiling;   // the single usable-plan test
    public string ThrottledStages { get; init; } = "";                        // the throttled stages; empty when none
    public double HeldTryMassKg { get; init; } = double.NaN;
    public int SolidStages { get; init; }              // solid stages the solve treats as unthrottleable
    public bool StartsWithSolid { get; init; }
    public bool PlansPadRoll { get; init; }
    public bool CoreThrottledDown { get; init; }       // the profile throttles the core down
    public double FinalMassFloor { get; init; }
    public int StagesPlanned { get; init; }
    public int StagesAvailable { get; init; }
    public IReadOnlyList<string> Notes { get; init; }
    public IReadOnlyList<string> StageLines { get; init; } = [];
    public IReadOnlyList<string> StageNotes { get; init; } = [];
    public BoosterTrackView[] BoosterTracks { get; init; } = [];   // one per booster root
    public string RecoverySite { get; init; } = "";
    public uint[] RecoveryRoots { get; init; } = [];
    public double WallSeconds { get; init; }
    public bool LiftLeftOut { get; init; }

    /// <summary>
    /// Changes under 0.5 km, 0.05° of inclination or 0.5° of LAN count as the same target.
    /// IEEERemainder wraps the LAN gap into ±180°, so 359.8° against 0.1° gives -0.3° and counts as
    /// unchanged.
    /// </summary>
    public bool TargetDiffers(double peKm, double apKm, double incDeg, double lanDeg) =>
        Math.Abs(peKm - PeKm) > 0.5 || Math.Abs(apKm - ApKm) > 0.5 || Math.Abs(incDeg - IncDeg) > 0.05
        || Math.Abs(Math.IEEERemainder(lanDeg - LanDeg, 360.0)) > 0.5;

    /// <summary>
    /// The inputs are compared with the requested q and throttle floor, not the values the solve
    /// ran with, so a relaxed solve does not register as changed settings. For the g limit,
    /// infinity minus infinity is NaN and fails the tolerance test, which is why the != check comes
    /// first.
    /// </summary>
    public bool SettingsDiffer(double qMaxKpa, double qAlphaMax, double throttleMinPct, double gLimitG) =>
        Math.Abs(qMaxKpa - QMaxRequestedKpa) > 1e-6 || Math.Abs(qAlphaMax - QAlphaMax) > 1e-6
        || Math.Abs(throttleMinPct - ThrottleMinRequestedPct) > 1e-6
        || (gLimitG != GLimitG && !(Math.Abs(gLimitG - GLimitG) <= 1e-6));   // equal infinities count as unchanged
}
