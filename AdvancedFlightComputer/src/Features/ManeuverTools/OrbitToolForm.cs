/*
 * The MANEUVER form: what the selected orbit tool burns toward. It holds the target altitude (for
 * set periapsis and set apoapsis), the target inclination and the node to burn at (for the plane
 * tools) and the target craft or body whose plane match inclination takes. ApplyInputs runs once per
 * frame before the tool computes: it reads the orbit the tool plans from, fills a field from
 * ManeuverSeed when the tool or the craft changed (or when a recheck finds the field no longer
 * workable), and states the form's problem, the one line that says why the tool cannot burn toward
 * what the form holds. The drawing half of the form is in OrbitToolForm.Draw.cs.
 */
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.ManeuverTools;

/// <summary>The orbit tools' inputs, their seeds and the form's problem text.</summary>
internal static partial class OrbitToolForm
{
    /// <summary>How far a target apse must stay from the other apse, km.</summary>
    internal const double ApseMarginKm = 1.0;

    internal const string NoBoundOrbit = "NEEDS BOUND ORBIT";
    internal const string PeAboveAp = "PE MUST STAY BELOW AP";
    internal const string ApBelowPe = "AP MUST STAY ABOVE PE";
    internal const string AtTargetPe = "AT TARGET PE";
    internal const string AtTargetAp = "AT TARGET AP";
    internal const string IncOutOfRange = "INC OUT OF REACH: 0 TO 180 deg";
    internal const string NoTarget = "NO TARGET AROUND THIS BODY";

    /// <summary>The goal apse of set periapsis and set apoapsis, metres above the mean radius.</summary>
    internal static double TargetAltitude { get; set; }

    /// <summary>The goal inclination of set inclination, radians.</summary>
    internal static double TargetInclinationRad { get; set; }

    /// <summary>
    /// The pole the inclination is measured from: the parent's spin axis, which is the Z axis of the
    /// parent's inertial frame.
    /// </summary>
    internal static double3 InclinationRef => double3.UnitZ;

    /// <summary>Whether the plane tools burn at the descending node rather than the ascending one.</summary>
    internal static bool UseDescendingNode { get; set; }

    /// <summary>The inclination of the orbit the tool plans from, degrees (this frame).</summary>
    internal static double CurrentInclinationDeg { get; private set; }

    /// <summary>Why the tool cannot burn toward what the form holds; empty when it can.</summary>
    internal static string Problem { get; private set; } = "";

    /// <summary>Whether match inclination also makes its target the craft's stock target.</summary>
    internal static bool SetsCraftTarget { get; private set; }

    private static Vehicle? _source;
    // The apses of the orbit the tool plans from, km above the mean radius (this frame).
    private static double _peKm, _apKm;
    private static string? _targetId;
    private static readonly List<TransferObject> _targets = [];

    // A field is filled from its seed on the next ApplyInputs after the tool or the craft changed.
    private static bool _seedPending = true;
    // A field the player left is refilled only when it no longer fits the orbit.
    private static bool _recheckPending;

    /// <summary>Teardown for a new session.</summary>
    internal static void Reset()
    {
        TargetAltitude = 0;
        TargetInclinationRad = 0;
        UseDescendingNode = false;
        CurrentInclinationDeg = 0;
        _peKm = _apKm = 0;
        Problem = "";
        SetsCraftTarget = false;
        _source = null;
        _targetId = null;
        _targets.Clear();
        _seedPending = true;
        _recheckPending = false;
    }

    /// <summary>Another tool: its field starts from its seed.</summary>
    internal static void OnTypeChanged()
    {
        _seedPending = true;
        Problem = "";
    }

    /// <summary>Another craft: the fields start from its orbit and the target is picked again.</summary>
    internal static void OnSourceChanged()
    {
        _seedPending = true;
        _targetId = null;
        _targets.Clear();
        Problem = "";
    }

    /// <summary>The orbit may have moved under the fields: one that no longer fits is seeded again.</summary>
    internal static void RecheckSeed() => _recheckPending = true;

    /// <summary>No form this frame (the burn is made): nothing to say about it.</summary>
    internal static void ClearFrame() => Problem = "";

    /// <summary>
    /// The frame's inputs for <paramref name="key"/>: the current orbit's values, a seed where one is
    /// due, the target list for match inclination, and the problem.
    /// </summary>
    internal static void ApplyInputs(string key, Vehicle source, PlanningBasis basis, CraftSituation where)
    {
        _source = source;
        Orbit orbit = basis.Orbit;
        CurrentInclinationDeg = orbit.Inclination * 180.0 / Math.PI;
        double radius = source.Parent?.MeanRadius ?? 0.0;
        double peKm = _peKm = (orbit.Periapsis - radius) / 1000.0;
        double apKm = _apKm = (orbit.Apoapsis - radius) / 1000.0;

        if (key == OrbitToolCatalog.KeyMatchInclination)
        {
            TargetSelection.BuildList(source, _targets);
            TargetSelection.Reconcile(_targets, ref _targetId);
        }

        bool seed = _seedPending || _recheckPending && !Fits(key, peKm, apKm);
        _seedPending = false;
        _recheckPending = false;
        // A hyperbolic orbit has no apoapsis to seed from; its fields keep what they hold.
        if (seed && orbit.IsBound)
            Seed(key, peKm, apKm);

        Problem = ProblemOf(key, orbit, peKm, apKm);
    }

    /// <summary>The selected target of match inclination, or null when none shares the craft's parent.</summary>
    internal static IOrbiter? GetSelectedTargetOrbiter()
        => _source is null ? null : TargetSelection.Resolve(_targetId, _source.Parent?.Id);

    /// <summary>The orbit of the selected target; null without one.</summary>
    internal static Orbit? GetSelectedTargetOrbit() => GetSelectedTargetOrbiter()?.Orbit;

    private static void Seed(string key, double peKm, double apKm)
    {
        switch (key)
        {
            case OrbitToolCatalog.KeySetPeriapsis:
                TargetAltitude = ManeuverSeed.PeriapsisKm(peKm, apKm, ApseMarginKm) * 1000.0;
                break;
            case OrbitToolCatalog.KeySetApoapsis:
                TargetAltitude = ManeuverSeed.ApoapsisKm(peKm, apKm, ApseMarginKm) * 1000.0;
                break;
            case OrbitToolCatalog.KeySetInclination:
                TargetInclinationRad = ManeuverSeed.InclinationDeg(CurrentInclinationDeg) * Math.PI / 180.0;
                break;
        }
    }

    // Whether the field of the tool is still workable on this orbit and still changes it.
    private static bool Fits(string key, double peKm, double apKm)
    {
        double targetKm = TargetAltitude / 1000.0;
        return key switch
        {
            OrbitToolCatalog.KeySetPeriapsis => ManeuverSeed.ApseFits(true, targetKm, peKm, apKm, ApseMarginKm)
                && !ManeuverSeed.AtApse(true, targetKm, peKm, apKm),
            OrbitToolCatalog.KeySetApoapsis => ManeuverSeed.ApseFits(false, targetKm, peKm, apKm, ApseMarginKm)
                && !ManeuverSeed.AtApse(false, targetKm, peKm, apKm),
            OrbitToolCatalog.KeySetInclination => !ManeuverSeed.AtInclination(TargetInclinationRad * 180.0 / Math.PI, CurrentInclinationDeg),
            _ => true,
        };
    }

    private static string ProblemOf(string key, Orbit orbit, double peKm, double apKm)
    {
        if (!orbit.IsBound)
            return NoBoundOrbit;
        double targetKm = TargetAltitude / 1000.0;
        switch (key)
        {
            case OrbitToolCatalog.KeySetPeriapsis:
                if (!ManeuverSeed.ApseFits(true, targetKm, peKm, apKm, ApseMarginKm)) return PeAboveAp;
                return ManeuverSeed.AtApse(true, targetKm, peKm, apKm) ? AtTargetPe : "";
            case OrbitToolCatalog.KeySetApoapsis:
                if (!ManeuverSeed.ApseFits(false, targetKm, peKm, apKm, ApseMarginKm)) return ApBelowPe;
                return ManeuverSeed.AtApse(false, targetKm, peKm, apKm) ? AtTargetAp : "";
            case OrbitToolCatalog.KeySetInclination:
            {
                double goalDeg = TargetInclinationRad * 180.0 / Math.PI;
                if (!(goalDeg >= 0.0 && goalDeg <= 180.0)) return IncOutOfRange;
                return ManeuverSeed.AtInclination(goalDeg, CurrentInclinationDeg) ? PageText.AtTargetInclination : "";
            }
            case OrbitToolCatalog.KeyMatchInclination:
            {
                if (GetSelectedTargetOrbit() is not { } target) return NoTarget;
                double3 n = orbit.GetOrbitNormalCci(), t = target.GetOrbitNormalCci();
                double relativeDeg = Math.Atan2(double3.Cross(n, t).Length(), double3.Dot(n, t)) * 180.0 / Math.PI;
                return relativeDeg < ManeuverSeed.AtTargetDeg ? PageText.AtTargetInclination : "";
            }
            default:
                return "";
        }
    }
}
