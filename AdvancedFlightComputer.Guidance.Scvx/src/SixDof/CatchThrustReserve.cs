/*
 * Sets the share of thrust the catch's throttle band keeps in reserve, and reads a finished plan's
 * final burn. Share derives the reserve from the acceleration margin over gravity, the braking
 * speed and a command lag. Ceiling turns a reserve into the planned ceiling, fixed at 0.9 for a
 * lit engine. FinalBraking scans flat per-node state and control arrays for the last high-throttle
 * run.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// The single source for how much spare thrust the catch's throttle band keeps.
/// </summary>
public static class CatchThrustReserve {
    /// <summary>The command-to-thrust lag (s) the spare is derived against, and its floor.</summary>
    public const double LagS = 1.5;

    /// <summary>The planned ceiling of a lit engine, and the share of the peak command that marks the final burn.</summary>
    public const double LitShare = 0.9;

    /// <summary>Smallest spare.</summary>
    public const double MinShare = 0.1;

    /// <summary>Largest spare.</summary>
    public const double MaxShare = 0.45;

    /// <summary>The spare used when none is declared or derivable.</summary>
    public const double DefaultShare = 0.3;

    /// <summary>
    /// The planned ceiling on the catch's thrust: <see cref="LitShare"/> for a lit engine, else one minus the reserve
    /// (the default when unset) clamped to [<see cref="MinShare"/>, <see cref="MaxShare"/>].
    /// </summary>
    public static double Ceiling( double reserve, bool engineLit ) =>
        engineLit ? LitShare : 1.0 - Math.Clamp( double.IsFinite( reserve ) ? reserve : DefaultShare, MinShare, MaxShare );

    /// <summary>
    /// The spare a vehicle needs from its maximum acceleration, gravity and braking speed: the deceleration left after the lag
    /// costs its share of the braking speed, plus gravity, over the maximum acceleration, taken off one and clamped to
    /// [<see cref="MinShare"/>, <see cref="MaxShare"/>]. Unusable inputs give the default; no margin over gravity the largest.
    /// </summary>
    public static double Share( double aMaxMs2, double gMs2, double vBrakeMs, double lagS = LagS ) {
        // The !(vBrakeMs > 1) test also rejects NaN, so any braking speed of 1 m/s or less gives
        // 0.3.
        if ( !double.IsFinite( aMaxMs2 ) || !double.IsFinite( gMs2 ) || !( vBrakeMs > 1 ) || !double.IsFinite( vBrakeMs ) )
            return DefaultShare;
        double marginMs2 = aMaxMs2 - gMs2;
        // A zero, negative or NaN margin over gravity gives the largest spare, 0.45.
        if ( !( marginMs2 > 0 ) )
            return MaxShare;
        // The lag is floored at 1.5 s, so a shorter lag never lowers the spare.
        double lag = Math.Max( double.IsFinite( lagS ) ? lagS : LagS, LagS );
        // Combines the margin with the lag's cost per unit of braking speed. For example, aMax 30,
        // g 10, vBrake 60 and lag 1.5 give a margin of 20 and 1/(0.05 + 0.05) = 10 m/s².
        double decelMs2 = 1 / ( 1 / marginMs2 + 2 * lag / vBrakeMs );
        // Continuing that example, 1 − (10 + 10)/30 ≈ 0.333, which lies inside [0.1, 0.45].
        return Math.Clamp( 1 - ( decelMs2 + gMs2 ) / aMaxMs2, MinShare, MaxShare );
    }

    /// <summary>
    /// The speed at the start of the final burn and the state's last entry there: the final burn is the run of nodes, ending
    /// at the last, whose throttle command stays at or above <see cref="LitShare"/> of the peak command from
    /// <paramref name="firstBurn"/> on. NaNs when the inputs are unusable or nothing burns.
    /// </summary>
    public static (double speedMs, double massKg) FinalBraking( double[] x, double[] u, int nodes, int firstBurn ) {
        // Each node holds 14 state entries: velocity at offsets 3 to 5, and offset 13 is the value
        // returned second.
        const int StateLen = 14;
        // The control width is inferred from u's length. The throttle command sits at offset 2, so
        // at least three entries per node are required.
        int pointLen = nodes > 0 && u != null ? u.Length / nodes : 0;
        if ( x == null || u == null || nodes < 2 || pointLen <= 2 || x.Length < nodes * StateLen || firstBurn >= nodes )
            return ( double.NaN, double.NaN );
        double peak = 0;
        for ( int k = Math.Max( firstBurn, 0 ); k < nodes; ++k )
            peak = Math.Max( peak, u[ k * pointLen + 2 ] );       // the peak throttle command
        if ( !( peak > 0 ) )
            return ( double.NaN, double.NaN );              // no burn
        int first = nodes - 1;
        // The last node is included whatever its command. The walk then moves back while the
        // previous node is at least 0.9 of the peak, never past firstBurn. For example, commands
        // 0.2, 0.95, 1.0 and 0.92 give a peak of 1.0 and stop at node 1.
        while ( first > Math.Max( firstBurn, 0 ) && u[ ( first - 1 ) * pointLen + 2 ] >= LitShare * peak )
            first--;                                        // back to the final burn's first node
        int at = first * StateLen;
        double vx = x[ at + 3 ], vy = x[ at + 3 + 1 ], vz = x[ at + 3 + 2 ];
        return ( Math.Sqrt( vx * vx + vy * vy + vz * vz ), x[ at + 13 ] );
    }
}
