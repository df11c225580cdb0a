/*
 * Picks, for each idle steerable engine, one of a fixed set of reachable exit points that sits far
 * from the firing engines without crowding any other exit. Commands builds the grid of normalised
 * gimbal demands. The caller maps each demand to an exit point and wraps the points in Engine
 * records whose Exits and command arrays share indices, with index 0 as rest. Solve hill-climbs
 * over those indices, scoring with Score and testing spacing with Clear, which uses Required and
 * RimGapM, and returns one index per engine.
 */
using System;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
///     Solver-only model of a physical engine for idle-engine parking. Exits are in fit coordinates, commands are the
///     normalised gimbal demands that reproduce them. Kept free of KSA types so selection can be unit-tested.
/// </summary>
internal static class IdleEngineParking
{
    /// <summary>Minimum rim-to-rim gap between engine exits, metres, scaled up with the combined exit radius above 1 m.</summary>
    internal const double MinGapM = 0.05;

    /// <summary>Typical stage-end exit radius, metres.</summary>
    internal const double TypicalExitRadiusM = 0.5;

    /// <summary>Passes of the greedy improvement loop; the objective is discrete, so a fixed cap is ample.</summary>
    internal const int MaxSweeps = 8;

    /// <summary>Command magnitudes tried on every ring, in steps of 1/Magnitudes.</summary>
    internal const int Magnitudes = 10;

    /// <summary>Command directions per ring, uniform in gimbal angle.</summary>
    internal const int Directions = 24;

    /// <summary>
    ///     Candidate gimbal commands ordered by magnitude, neutral first. With a square limit each direction is stretched
    ///     out to the edge of the square.
    /// </summary>
    internal static (double y, double z)[] Commands(bool circle)
    {
        (double y, double z)[] candidates = new (double, double)[1 + Magnitudes * Directions];
        candidates[0] = (0, 0); // neutral is always the first choice
        int i = 1;
        for (int k = 1; k <= Magnitudes; k++)
        {
            // Rings run from 0.1 to 1.0, so 10 rings of 24 directions plus neutral fill all 241
            // slots exactly.
            double r = (double)k / Magnitudes;
            for (int m = 0; m < Directions; m++)
            {
                double a = 2 * Math.PI * m / Directions;
                double cy = Math.Cos(a), cz = Math.Sin(a);
                // Square gimbals reach their corners, so the reachable set is a square.
                if (!circle)
                {
                    // Dividing by the larger component moves the unit-circle point out to the
                    // square's edge: at 45° both components become 1, giving (r, r), while points
                    // on an axis are unchanged.
                    double s = Math.Max(Math.Abs(cy), Math.Abs(cz));
                    cy /= s;
                    cz /= s;
                }
                candidates[i++] = (r * cy, r * cz);
            }
        }
        return candidates;
    }

    /// <summary>
    ///     For each non-live engine, the exit maximising the mean distance to the live exits less a
    ///     <see cref="PushThreshold"/>-weighted penalty for moving away from rest. Start at rest; hill-climb thereafter.
    /// </summary>
    internal static int[] Solve(Engine[] engines)
    {
        int n = engines.Length;
        int[] choice = new int[n]; // 0 == rest, the first exit of every engine

        int live = 0;
        foreach (Engine e in engines)
            if (e.Live) live++;
        // With no live engine there is nothing to keep clear of, and with every engine live
        // nothing can move, so all stay at rest.
        if (live == 0 || live == n)
            return choice;

        // Greedy: propose each exit for each engine in turn, keep any that raises the shared objective
        // without colliding. Non-decreasing each sweep, so a fixed cap always reaches the plateau.
        for (int sweep = 0; sweep < MaxSweeps; sweep++)
        {
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                Engine e = engines[i];
                if (e.Live || e.Exits.Length <= 1) continue;
                int best = choice[i];
                // Score ignores where other idle engines sit, so only Clear couples them; a move
                // later in a sweep can free room for an earlier engine, which is why sweeps repeat
                // until nothing changes.
                double bestScore = Score(engines, i, e.Exits[best]);
                for (int k = 0; k < e.Exits.Length; k++)
                {
                    if (k == choice[i]) continue;
                    V3 ex = e.Exits[k];
                    double s = Score(engines, i, ex);
                    // Requiring a gain above 1e-9 means ties keep the current exit.
                    if (s <= bestScore + 1e-9) continue;
                    // Tested against the other engines' current choices, including ones already
                    // changed this sweep.
                    if (!Clear(engines, choice, i, ex)) continue;
                    best = k;
                    bestScore = s;
                }
                if (best != choice[i])
                {
                    choice[i] = best;
                    changed = true;
                }
            }
            if (!changed) break;
        }
        return choice;
    }

    /// <summary>
    /// Mean distance from the exit to the live engines' rest points, minus PushThreshold times the
    /// swing from this engine's own rest. Example: live rests 2 m and 4 m away and a 1 m swing give
    /// 3 − 0.35 = 2.65; at rest the penalty is 0.
    /// </summary>
    internal static double Score(Engine[] engines, int i, V3 exit)
    {
        double sum = 0;
        int live = 0;
        for (int j = 0; j < engines.Length; j++)
        {
            if (!engines[j].Live) continue;
            sum += V3.Distance(exit, engines[j].Rest);
            live++;
        }
        return (live > 0 ? sum / live : 0) - PushThreshold * V3.Distance(exit, engines[i].Rest);
    }

    /// <summary>
    /// Flat 0.05 m up to a combined radius of 1 m, then proportional: radii 1.0 and 1.5 give 0.05 ×
    /// 2.5 = 0.125 m.
    /// </summary>
    internal static double RimGapM(double radiusA, double radiusB) => MinGapM * Math.Max(1.0, (radiusA + radiusB) / 1.0);

    internal static double Required(Engine a, Engine b)
    {
        double gap = a.RadiusM + b.RadiusM + RimGapM(a.RadiusM, b.RadiusM);
        // A live engine's exit can still move by its reach.
        gap += (a.Live ? a.ReachM : 0) + (b.Live ? b.ReachM : 0);
        // Capping at the rest spacing means two engines both at rest always pass Clear against
        // each other, even when mounted closer than the ideal gap. Example: radii 0.5 each and one
        // live with 0.3 m reach need 1.35 m, but rests 1.2 m apart cap it at 1.2 m.
        return Math.Min(gap, V3.Distance(a.Rest, b.Rest));
    }

    internal static bool Clear(Engine[] engines, int[] choice, int i, V3 exit)
    {
        for (int j = 0; j < engines.Length; j++)
        {
            if (j == i) continue;
            Engine o = engines[j];
            // Live engines count at rest, since Required already widens their margin by their
            // reach.
            V3 theirs = o.Live ? o.Rest : o.Exits[choice[j]];
            if (V3.Distance(exit, theirs) < Required(engines[i], o) - 1e-9) return false;
        }
        return true;
    }

    /// <summary>Minimal value type for solver geometry.</summary>
    internal readonly record struct V3(double X, double Y, double Z)
    {
        public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(double s, V3 a) => new(s * a.X, s * a.Y, s * a.Z);
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static double Distance(V3 a, V3 b) => (a - b).Length();
    }

    /// <param name="Live">Holding thrust.</param>
    /// <param name="RadiusM">Exit radius, aft.</param>
    /// <param name="Exits">Exit centroid the gimbal can reach at each candidate position, fit coordinates; [0] is at rest.</param>
    /// <param name="CommandY">Gimbal command reproducing <paramref name="Exits"/>[i].</param>
    /// <param name="CommandZ">Gimbal command reproducing <paramref name="Exits"/>[i].</param>
    /// <param name="ReachM">How far a live engine's command can move its exit.</param>
    internal sealed record Engine(bool Live, double RadiusM, V3[] Exits, double[] CommandY, double[] CommandZ,
        double ReachM = 0)
    {
        /// <summary>
        /// Every Engine needs at least one exit; index 0 is the point Score and Required measure
        /// from.
        /// </summary>
        internal V3 Rest => Exits[0];
    }

    // Weight of the penalty for moving an idle engine away from its rest position.
    internal const double PushThreshold = 0.35;
}
