/*
 * Decides each control step whether an axis's thrusters should fire and how much rate to remove.
 * Step compares the rate error with an upper and a lower switch line pieced together from braking
 * parabolas. It keeps a three-way state between calls, so firing, once latched, lasts until the
 * rate reaches a separate target line, and it returns the signed change to that line. Backup
 * applies a plain band test with the same state and return conventions.
 */
namespace AdvancedFlightComputer.Features.RcsTorque;

using System;

/// <summary>
/// RCS rate controller on the phase plane: switch lines in angle error and rate error decide when to fire, and the returned rate error to remove is at least one rate bit in magnitude.
/// </summary>
internal static class PhasePlaneRcs
{
    /// <summary>
    /// Per-axis constants; the derived properties raise each requested width to a floor, so the
    /// rate band is never under one rate bit plus the target's magnitude and the rate limit is
    /// never under the rate band.
    /// </summary>
    internal readonly record struct Axis(double AuthorityRadS2, double RateBitRadS, double TargetRateRadS, double AngleBandRad, double RateLimitRadS, double StepS, double RateBandFloorRadS = 0.0)
    {
        /// <summary>
        /// Angular acceleration the thrusters can produce; sets the curvature of the parabolic switch lines.
        /// </summary>
        public double AuthorityRadS2 { get; init; } = AuthorityRadS2;

        /// <summary>
        /// The smallest rate change one minimum pulse produces.
        /// </summary>
        public double RateBitRadS { get; init; } = RateBitRadS;

        /// <summary>
        /// The target rate; its magnitude widens the rate band.
        /// </summary>
        public double TargetRateRadS { get; init; } = TargetRateRadS;

        /// <summary>
        /// The angle dead zone's full width.
        /// </summary>
        public double AngleBandRad { get; init; } = AngleBandRad;

        /// <summary>
        /// The requested rate limit.
        /// </summary>
        public double RateLimitRadS { get; init; } = RateLimitRadS;

        /// <summary>
        /// The controller's step time, used for the dead zone's two-step floor.
        /// </summary>
        public double StepS { get; init; } = StepS;

        /// <summary>
        /// Lower bound on the rate band.
        /// </summary>
        public double RateBandFloorRadS { get; init; } = RateBandFloorRadS;

        /// <summary>The rate band: rate bit plus the target rate's magnitude, at least <see cref="RateBandFloorRadS" />.</summary>
        public double RateBand => Math.Max(RateBitRadS + Math.Abs(TargetRateRadS), RateBandFloorRadS);

        /// <summary>The angle dead zone's full width, at least two steps of travel at the rate bit.</summary>
        public double Band => Math.Max(AngleBandRad, 2.0 * StepS * RateBitRadS);

        /// <summary>The rate limit, at least the rate band.</summary>
        public double RateLimit => Math.Max(RateLimitRadS, RateBand);

        /// <summary>Angle margin between the dead zone's edge and the outer switch parabolas.</summary>
        public double Turnaround => Math.Max(RateBand * RateBand / AuthorityRadS2, 10.0 * RateBand);
    }

    /// <summary>
    /// Firing state the caller carries between calls of Step or Backup.
    /// </summary>
    internal enum State : byte
    {
        /// <summary>
        /// Not firing; invalid input also resets to this state.
        /// </summary>
        Inside = 0,
        /// <summary>The test sits above the switch line: command down toward the target.</summary>
        Above = 1,
        /// <summary>Below the switch line: command up.</summary>
        Below = 2,
    }

    /// <summary>
    /// This step's phase-plane test.
    /// </summary>
    /// <param name="p">The axis constants.</param>
    /// <param name="angle">Angle error.</param>
    /// <param name="rate">Rate error.</param>
    /// <param name="state">The held hysteretic state; seed with <see cref="State.Inside" />. Must be the value returned last step.</param>
    /// <returns>0 when not firing, otherwise the signed rate change toward the target line, at least one rate bit in magnitude.</returns>
    internal static double Step(in Axis p, double angle, double rate, ref State state) => Step(in p, angle, rate, ref state, out _);

    /// <param name="raw">The unrounded signed rate change toward the target line when firing, 0 otherwise.</param>
    internal static double Step(in Axis p, double angle, double rate, ref State state, out double raw)
    {
        raw = 0.0;

        var authority = p.AuthorityRadS2;

        // Non-positive or NaN authority, or a non-finite error, clears the held state and fires
        // nothing.
        if (!(authority > 0.0) || !double.IsFinite(angle) || !double.IsFinite(rate))
        {
            state = State.Inside;

            return 0.0;
        }

        var band         = p.RateBand;
        var angleBand    = p.Band;
        var rateLimit    = p.RateLimit;
        var turnaround   = p.Turnaround;
        var upperLine    = UpperLine(angle, turnaround, band, authority, angleBand, rateLimit);
        var lowerLine    = LowerLine(angle, turnaround, band, authority, angleBand, rateLimit);
        var targetLine   = TargetLine(angle, turnaround, p.RateBitRadS, authority, angleBand, rateLimit);
        // Coasting spans the dead zone plus the turnaround margin on each side, out to where the
        // outer parabolas reach zero rate.
        var coasting     = Math.Abs(angle) <= 0.5 * angleBand + turnaround;

        // Crossing a switch line latches a direction; between the lines the earlier state is kept,
        // which gives the test its hysteresis.
        if (rate > upperLine) state = State.Above;
        else if (rate < lowerLine) state = State.Below;

        switch (state)
        {
            // Firing ends once the rate reaches the target line or, within the coasting span, once
            // the rate already points the commanded way.
            case State.Above when rate <= targetLine || coasting && rate < 0.0:
            case State.Below when rate >= targetLine || coasting && rate > 0.0:
                state = State.Inside;
                break;
        }

        if (state is State.Inside)
        {
            return 0.0;
        }

        // Above persists only while the rate exceeds the target line and Below only while it is
        // under it, so the deviation is negative for Above, positive for Below and never zero.
        var deviation = targetLine - rate;
        raw = deviation;

        // Small corrections are raised to one rate bit with their sign kept: with a 0.001 bit,
        // -0.0004 returns -0.001 while raw keeps -0.0004.
        if (!(Math.Abs(deviation) < p.RateBitRadS))
        {
            return deviation;
        }

        return Math.CopySign(p.RateBitRadS, deviation); // FIRE
    }

    /// <summary>A simple fallback test against a fixed angle band: fires to null the rate while the angle is outside the band and still growing.</summary>
    internal static double Backup(double halfBandRad, double rateBitRadS, double angle, double rate, ref State state) => Backup(halfBandRad, rateBitRadS, angle, rate, ref state, out _);

    internal static double Backup(double halfBandRad, double rateBitRadS, double angle, double rate, ref State state, out double raw)
    {
        raw = 0.0;

        if (!double.IsFinite(angle) || !double.IsFinite(rate))
        {
            state = State.Inside;
            return 0.0;
        }

        // An angle beyond the half width counts as outside; an angle and rate of the same sign
        // mean the error is growing.
        var outside = Math.Abs(angle) > halfBandRad;
        var growing = angle * rate > 0.0;

        // A direction is latched only from Inside, taken from the angle's sign, and dropped as
        // soon as either condition fails, so this test has no hysteresis and the held direction
        // does not change the output.
        switch (state)
        {
            case State.Inside when outside && growing:
                state = angle > 0.0 ? State.Above : State.Below;
                break;
            case not State.Inside when !outside || !growing:
                state = State.Inside;
                break;
        }

        if (state is State.Inside)
        {
            return 0.0;
        }

        // The demand nulls the rate whatever direction is held.
        var deviation = -rate; // demand speed 0
        raw = deviation;

        return !(Math.Abs(deviation) < rateBitRadS) ? deviation : Math.CopySign(rateBitRadS, deviation); // FIRE
    }

    /// <summary>The braking parabola through <paramref name="offset" />: the rate that stops exactly at <paramref name="offset" /> under acceleration <paramref name="a" />.</summary>
    internal static double Parabola(double angle, double a, double offset) => -Math.CopySign(Math.Sqrt(2.0 * Math.Abs(angle - offset) * a), angle - offset);

    /// <summary>The parabola of <see cref="Parabola" />'s inverse.</summary>
    internal static double ParabolaInverse(double rate, double a, double offset) => -rate * Math.Abs(rate) / (2.0 * a) + offset;

    /// <summary>The target line: the rate limit far out, braking parabolas toward the band's edges, and half a rate bit toward zero inside.</summary>
    internal static double TargetLine(double angle, double turn, double rateBit, double a, double band, double limit)
    {
        // half is where the braking parabolas come to rest: half the dead zone plus the
        // turnaround; halfRateBit here holds half a rate bit.
        var half      = 0.5 * band + turn;
        var halfRateBit = 0.5 * rateBit;

        // Each threshold is the angle where a parabola reaches the next piece's rate, so the line
        // is continuous. With a 0.01, band 0.02, turn 0.01, limit 0.05 and bit 0.002, it is 0.05
        // up to -0.145, follows the parabola (0.0316 at -0.07) until -0.02005, then 0.001 up to
        // zero angle.
        if (angle <= ParabolaInverse(limit, a, -half))
        {
            return limit;
        }

        if (angle >= ParabolaInverse(-limit, a, half))
        {
            return -limit;
        }

        if (angle <= ParabolaInverse(halfRateBit, a, -half))
        {
            return Parabola(angle, a, -half);
        }

        if (angle >= ParabolaInverse(-halfRateBit, a, half))
        {
            return Parabola(angle, a, half);
        }

        // Exactly zero angle takes the negative side.
        return angle >= 0.0 ? -halfRateBit : halfRateBit;
    }

    /// <summary>The lower switch line.</summary>
    internal static double LowerLine(double angle, double turn, double rd, double a, double band, double limit)
    {
        // LowerLine(x) equals -UpperLine(-x) for the same arguments. Far on the negative side the
        // line sits rd under the limit.
        var on = limit - rd;
        var outer = -0.5 * band;
        var zero = outer - turn;

        if (angle <= ParabolaInverse(on, a, zero))
        {
            return on;
        }

        // Next comes a parabola down to zero rate at the outer stop point, then zero across the
        // turnaround margin up to the dead zone's edge.
        if (angle <= ParabolaInverse(0.0, a, zero))
        {
            return Parabola(angle, a, zero);
        }

        if (angle < outer)
        {
            return 0.0;
        }

        // Inside the dead zone the line is -1.5 rd until the parabola through the origin falls
        // below that; with rd 0.002 and a 0.01 the change comes at 0.00045.
        var off = -1.5 * rd;

        if (angle < ParabolaInverse(off, a, 0.0))
        {
            return off;
        }

        return Parabola(angle, a, 0.0);
    }

    /// <summary>The upper switch line.</summary>
    internal static double UpperLine(double angle, double turn, double rd, double a, double band, double limit)
    {
        // Mirror of LowerLine: rd above the negative limit far out, a parabola to zero rate at
        // half band plus turnaround, zero up to the band's edge, then 1.5 rd and the parabola
        // through the origin.
        var on = -limit + rd;
        var outer = 0.5 * band;
        var zero = outer + turn;

        if (angle >= ParabolaInverse(on, a, zero))
        {
            return on;
        }

        if (angle >= ParabolaInverse(0.0, a, zero))
        {
            return Parabola(angle, a, zero);
        }

        if (angle > outer)
        {
            return 0.0;
        }

        var off = 1.5 * rd;

        if (angle > ParabolaInverse(off, a, 0.0))
        {
            return off;
        }

        return Parabola(angle, a, 0.0);
    }
}
