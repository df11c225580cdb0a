/*
 * Stores a solved reentry plan as parallel arrays, one entry per node in order of increasing
 * normalized energy, and reads it back by linear interpolation at any energy. At binary-searches
 * for the bracketing pair, interpolates every column with the same weight, and derives the bank
 * angle from the interpolated control and lift-to-drag. Energies outside the stored span clamp to
 * the end nodes. The convergence and timing fields describe the solve that produced the plan and
 * play no part in the lookup.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

/// <summary>Dimensional reentry plan over increasing energy e = 1/r - v^2/2 (normalized).</summary>
public sealed class EntryPlan
{
    /// <summary>
    /// At needs E to be increasing with at least two entries and every other array to have its
    /// length, because one index k reads them all.
    /// </summary>
    public required double[] E { get; init; }
    public required double[] R { get; init; }       // normalized radius
    public required double[] Gamma { get; init; }   // flight-path angle [rad], negative while descending
    public required double[] S { get; init; }       // downrange angle [rad]
    public required double[] U { get; init; }       // (L/D)·cos(bank)
    public required double[] DragMs2 { get; init; } // aerodynamic drag [m/s^2]
    public required double[] SpeedMs { get; init; } // inertial speed [m/s]
    public required double[] AltitudeM { get; init; }
    public required double[] HdotMs { get; init; }  // radial rate [m/s]
    public required double[] Mach { get; init; }
    public required double[] LiftToDrag { get; init; }
    public required double[] DragMaxMs2 { get; init; }   // upper drag corridor bound [m/s^2]
    public required double[] DragMinMs2 { get; init; }   // lower drag corridor bound [m/s^2]
    public required double[] FloorAltitudeM { get; init; }   // lowest reachable altitude at each node [m]
    public required double[] RangeShortM { get; init; }      // downrange from the node to the lower altitude floor [m]
    public required double[] RangeLongM { get; init; }       // downrange from the node to the target energy [m]
    public required double BodyRadius { get; init; }
    public bool Converged { get; init; }
    public int Iterations { get; init; }
    public double MaxDefect { get; init; }
    public double TerminalRangeErrorM { get; init; }
    public double SolveMs { get; init; }
    public bool Cold { get; init; }
    public string Note { get; init; } = "";

    public int Count => E.Length;

    public double E0 => E[0];
    public double EF => E[^1];

    public readonly record struct Sample(double U, double DragMs2, double HdotMs, double R, double Gamma, double S, double SpeedMs, double AltitudeM, double LiftToDrag, double BankRefDeg, double Fraction, double RangeShortM, double RangeLongM, double DragMaxMs2, double DragMinMs2);

    public Sample At(double e)
    {
        var n = Count;
        int k;
        double f;
        // Below the first node returns node 0 exactly; at or above the last node uses the last
        // pair with f = 1, so values equal the final node.
        if (e <= E[0]) { k = 0; f = 0.0; }
        else if (e >= E[n - 1]) { k = n - 2; f = 1.0; }
        else
        {
            int lo = 0, hi = n - 1;
            // Keeps E[lo] <= e < E[hi]; for E = {0.5, 0.6, 0.7, 0.8} and e = 0.65 the search ends
            // with lo = 1 and f = 0.5.
            while (hi - lo > 1)
            {
                var mid = (lo + hi) >> 1;
                if (E[mid] <= e) lo = mid; else hi = mid;
            }
            k = lo;
            f = (e - E[k]) / (E[k + 1] - E[k]);
        }
        double L(double[] arr) => arr[k] + (arr[k + 1] - arr[k]) * f;
        var u = L(U);
        var ld = L(LiftToDrag);
        // Clamping keeps acos in range when the interpolated u slightly exceeds L/D; u = 0.15 with
        // L/D 0.3 gives 60 degrees. The result lies in [0, 180], and a tiny or non-positive L/D
        // reports 0.
        var bank = ld > 1.0e-6 ? Math.Acos(Math.Clamp(u / ld, -1.0, 1.0)) * 180.0 / Math.PI : 0.0;
        // The 1e-12 floor keeps a zero-width energy span from dividing by zero, and the clamp pins
        // energies outside the plan to 0 or 1.
        var fraction = (e - E[0]) / Math.Max(E[n - 1] - E[0], 1.0e-12);
        return new Sample(u, L(DragMs2), L(HdotMs), L(R), L(Gamma), L(S), L(SpeedMs), L(AltitudeM), ld, bank, Math.Clamp(fraction, 0.0, 1.0), L(RangeShortM), L(RangeLongM), L(DragMaxMs2), L(DragMinMs2));
    }
}
