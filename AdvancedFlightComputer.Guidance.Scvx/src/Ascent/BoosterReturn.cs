/*
 * Turns a solved ascent plan into a booster ground track. It takes the last node flown on the
 * recovered stage as separation and reads the position, velocity and time there. It hands that
 * state to a BoostbackOracle, which for a Site return first searches for a boostback and then
 * walks the arc with it. Other modes walk the arc with no boost. Any failure yields a track with
 * Ok false, empty arrays and NaN boostback dv and separation time.
 */
using System;
using System.Collections.Generic;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>The boosters' own flight, re-walked from the separation event: the optimiser holds no
/// booster state — a booster is the upper-stage state at staging — so the return is a sweep from
/// the upper state at separation.</summary>
public sealed record BoosterReturnTrack(BoosterReturnMode Mode, bool Ok, string Note,
    double[] Ground, double[] Time, double[] Impact, double BoostbackDv, double SeparationTime)
{
    public int Points => Time.Length;
}

/// <summary>Sweeps the booster's arc from separation into a ground-and-clock track.</summary>
public static class BoosterReturn
{
    /// <summary>The booster's flight out from the separation event, onto the ground.
    /// Only a Site return changes the path, via the boostback; the other modes draw the inert arc.
    /// Reads the plan off the solved case: the stage's separation node is its very last one.</summary>
    public static BoosterReturnTrack Compute(AscentProblem p, AscentRecovery r, BoosterReturnMode mode, AscentSolution s)
        => Compute(p.Mu, p.BodyRadius, p.Omega, r, mode, s);

    public static BoosterReturnTrack Compute(double mu, double bodyRadius, double omega,
        AscentRecovery r, BoosterReturnMode mode, AscentSolution s)
    {
        // Array.LastIndexOf gives the stage's final node; it is -1 when the plan has no nodes or
        // never flies this stage.
        int node = s.Nodes > 0 ? Array.LastIndexOf(s.NodeStage, r.Stage) : -1;
        // A stage that is the last entry of BurnTime has no later stage to separate from, so it is
        // rejected as well.
        if (node < 0 || r.Stage >= s.BurnTime.Length - 1) return Failed(mode, "no separation in the plan");

        var rv = s.Position.AsSpan(node * 3, 3);
        var vel = s.Velocity.AsSpan(node * 3, 3);
        double tSep = s.Time[node];

        var oracle = new BoostbackOracle(mu, bodyRadius, omega, r);
        double[] boost = null;
        double boostbackDv = 0;
        if (mode == BoosterReturnMode.Site)
        {
            // The boostback that lands the booster on its site; the path below then walks that
            // arc, so the track drawn is the arc the search found and the impacts are where it lands.
            boost = new double[3];
            if (!oracle.Boostback(rv, vel, tSep, boost, out boostbackDv, out _))
                return Failed(mode, "no boostback lands it on its site: " + oracle.LastFailure);
        }

        var gnd = new List<double>();
        var tt = new List<double>();
        // For Expendable and OptimalReturn, boost stays null, so Path walks the unpowered arc and
        // BoostbackDv stays 0.
        if (!oracle.Path(rv, vel, tSep, boost, gnd, tt, out var imp))
            return Failed(mode, oracle.LastFailure);
        return new BoosterReturnTrack(mode, true, "", gnd.ToArray(), tt.ToArray(), imp, boostbackDv, tSep);
    }

    private static BoosterReturnTrack Failed(BoosterReturnMode mode, string note) =>
        new(mode, false, note, Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(),
            double.NaN, double.NaN);
}
