/*
 * Turns the gap between an interpolated plan state and the measured state into a per-axis
 * corrective torque, then shares it between the engine gimbal and the RCS. Correct reads plan node
 * k and node k+1 at fraction f, forms the attitude and rate errors, applies the PD gains, and may
 * add a clamped integral. It then hands the lateral part of the torque to ConeRoom and BoxRoom to
 * find the room left, and gives the roll part to BoxRoom alone. Split shares each demand. The
 * optional Integrator is the only state carried between calls, so calls must be made with
 * increasing now.
 */
namespace AdvancedFlightComputer.Features.Guidance;

using Brutal.Numerics;

/// <summary>
/// The bridge from the plan to what the engine produces.
/// 
/// <para>
/// The error is <c>q_plan conj(q_actual)</c>, its imaginary part in the plan's body frame. Signed by the shorter
/// way round: <c>q</c> and <c>-q</c> are one rotation, but interpolating across them would roll the vehicle 180° the
/// long way.
/// </para>
/// 
/// <para>
/// <b>Gains are per axis.</b> The demanded angular acceleration is <c>wn²</c> times the angle error plus
/// <c>2ζ·wn</c> times the rate error, and each axis is scaled by its own inertia.
/// </para>
/// 
/// <para>
/// The torque is shared between the gimbal and the RCS in proportion to the room each has left; what neither
/// can take is reported as the shortfall.
/// </para>
/// </summary>
public sealed record AttitudeFeedback6Dof
{
    /// <summary>The longest gap, in seconds, the angle integral is carried across.</summary>
    const double IntegralGapS = 1.0;

    /// <summary>Stride of one node in the plan's state array.</summary>
    const int NX = 14;

    /// <summary>The outer bandwidth, in rad/s.</summary>
    public double BandwidthRadS { get; init; } = 1.5;

    /// <summary>The damping ratio, the same on every axis.</summary>
    public double Damping { get; init; } = 0.8;

    /// <summary>The angle integral's state; none means no integral action.</summary>
    public Integrator? Integral { get; init; }

    /// <summary>
    /// The angle integral: the attitude error in body axes, integrated over time.
    /// 
    /// <para>
    /// It reads only <b>attitude</b>, never the rate, and its gain is this fraction of the bandwidth cubed. It is
    /// carried from call to call; a gap longer than a second, or time running backwards, starts it over.
    /// </para>
    /// </summary>
    public double IntegralGain { get; init; } = 0.25;

    /// <summary>
    /// How far the integrator can reach on its own, in radians of attitude error.
    /// 
    /// <para>
    /// The accumulated angle is clamped so that the integral's demand never exceeds what the proportional term
    /// asks for this much error.
    /// </para>
    /// </summary>
    public double IntegralCapRad { get; init; } = 0.1;

    /// <summary>
    /// The angle integral and whether its last reading was budget-limited.
    /// 
    /// <para>
    /// The angle is the state: it is what the integral accumulates into. <see cref="LastCut"/> only records whether
    /// the allocator had to shrink the demand this step — the budget asking for a cut. Accumulating through that is
    /// the windup.
    /// </para>
    /// </summary>
    public sealed class Integrator
    {
        /// <summary>The accumulated angle.</summary>
        public double3 AngleRadS;

        /// <summary>True when the last correction had to be cut by a physical budget.</summary>
        public bool LastCut;

        /// <summary>Forget everything.</summary>
        public void Reset() { this.AngleRadS = default; this.LastTime = double.NaN; this.LastCut = false; }

        /// <summary>The time of the last reading; NaN before the first.</summary>
        public double LastTime = double.NaN;
    }

    /// <summary>What one correction asked for and how it was shared.</summary>
    public readonly record struct Result(
        double AttitudeErrorDeg, double RateErrorDegS, double3 Wanted, double3 Gimbal, double3 Rcs,
        double ShortNm, double3 IntegralNm = default);

    public Result Correct(
        Ksa6DofPlan plan, int k, double f, double[] x,
        double ixx, double iyy, double izz, double3 gimbalPlan, double3 rcsPlan,
        double gimbalLateralNm, double gimbalRollNm, double[] rcsPos, double[] rcsNeg,
        double now = double.NaN, double3 gimbalCentre = default)
    {
        // Holds the last node against itself so the interpolation never reads past the end: with
        // Nodes = 5 and k = 4, k1 stays 4.
        System.Int32 k1 = System.Int32.Min(k + 1, plan.Nodes - 1);

        // Linear blend of state component i. For example, f = 0.25 gives 0.75·X[k] + 0.25·X[k1].
        double q(System.Int32 i) => plan.X[k * NX + i] * (1 - f) + plan.X[k1 * NX + i] * f;

        // Shorter way round: q and -q are one rotation, and interpolating across them rolls it the long way.
        const System.Int32 b = 6;
        // Sign of the dot product of the two node quaternions (state slots 6..9); when it is
        // negative, the next node's quaternion is negated before blending.
        var dotSign =
            plan.X[k * NX + b] * plan.X[k1 * NX + b] + plan.X[k * NX + b + 1] * plan.X[k1 * NX + b + 1] +
            plan.X[k * NX + b + 2] * plan.X[k1 * NX + b + 2] + plan.X[k * NX + b + 3] * plan.X[k1 * NX + b + 3] < 0 ? -1 : 1;
        var d = plan.X[k * NX + b] * (1 - f) + dotSign * plan.X[k1 * NX + b] * f;
        var e = plan.X[k * NX + b + 1] * (1 - f) + dotSign * plan.X[k1 * NX + b + 1] * f;
        var g = plan.X[k * NX + b + 2] * (1 - f) + dotSign * plan.X[k1 * NX + b + 2] * f;
        var h = plan.X[k * NX + b + 3] * (1 - f) + dotSign * plan.X[k1 * NX + b + 3] * f;
        // The blended quaternion is renormalised because a linear blend shortens it. A NaN or
        // near-zero norm returns an all-zero Result without touching the integral.
        var norm = System.Math.Sqrt(d * d + e * e + g * g + h * h);
        if (!(norm > 1.0e-9)) return default;
        d /= norm; e /= norm; g /= norm; h /= norm;

        // q_want · conj(q_now), scalar first. The imaginary part, doubled, is the axis-angle error about the plan's
        // body frame; |q⊥|, kept apart from the scalar part so atan2 does not round a small angle to zero, is its size.
        var px = d * x[b] + e * x[b + 1] + g * x[b + 2] + h * x[b + 3];
        // Vector part of the error product. The quaternion's scalar part is slot 6 and x holds the
        // measured attitude in the same slots.
        var py = d * x[b + 1] - x[b] * e - (g * x[b + 3] - h * x[b + 2]);
        var pz = d * x[b + 2] - x[b] * g - (h * x[b + 1] - e * x[b + 3]);
        var pw = d * x[b + 3] - x[b] * h - (e * x[b + 2] - g * x[b + 1]);
        // A non-negative scalar part keeps the angle from atan2 within [0, π].
        if (px < 0) { px = -px; py = -py; pz = -pz; pw = -pw; }  // the same rotation either way — the short way round
        var perp = System.Math.Sqrt(py * py + pz * pz + pw * pw);
        // For a 10° error, px = cos 5° ≈ 0.9962 and perp = sin 5° ≈ 0.0872, so angle = 2·5° ≈
        // 0.1745 rad.
        var angle = 2 * System.Math.Atan2(perp, px);
        // The vector part is rescaled so its length is the angle itself. Below 1e-12 the axis is
        // undefined and the error is zero.
        var err = perp > 1.0e-12 ? new double3(py, pz, pw) * (angle / perp) : default;

        const System.Int32 v = 10;
        // Rate slots 10..12: measured minus interpolated plan.
        double3 rateError = new(x[v] - q(v), x[v + 1] - q(v + 1), x[v + 2] - q(v + 2));

        // With the defaults, kp = 1.5² = 2.25 and kd = 2·0.8·1.5 = 2.4, in 1/s² and 1/s.
        var kp = this.BandwidthRadS * this.BandwidthRadS;
        var kd = 2 * this.Damping * this.BandwidthRadS;
        double3 wanted = err * kp + rateError * kd;

        // The angle integral. Added to the demand after the PD terms; it accumulates only while the gimbal has
        // lateral authority and the last correction was not cut.
        Brutal.Numerics.double3 integral = default;
        // This is true whenever the gimbal has lateral authority, and it gates
        // whether the integral is used at all.
        System.Boolean hasLateralAuthority = gimbalLateralNm > 0;
        // The integral runs only with an Integrator, a finite now and positive bandwidth and gain;
        // otherwise the integral stays zero.
        if (this.Integral is not null && double.IsFinite(now) && this.BandwidthRadS > 0 && this.IntegralGain > 0)
        {
            var dtI = now - this.Integral.LastTime;
            // On the first call LastTime is NaN, so dtI is NaN, the test fails and Reset runs:
            // that call adds nothing. Reset also clears LastCut.
            if (!(dtI >= 0 && dtI <= IntegralGapS)) { this.Integral.Reset(); dtI = 0; }   // a gap, or time running backwards, starts it over
            this.Integral.LastTime = now;

            // With the defaults, kI = 0.25·1.5³ = 0.84375.
            var kI = this.IntegralGain * this.BandwidthRadS * this.BandwidthRadS * this.BandwidthRadS;
            if (hasLateralAuthority)
            {
                // Windup: while we cannot go, stop accumulating — but the amount already in is still ours and
                // still subtracts, so it is applied below whether or not this call serves it.
                if (!this.Integral.LastCut)
                {
                    // Chosen so that kI·cap equals kp·IntegralCapRad. With the defaults, cap =
                    // 2.25·0.1/0.84375 ≈ 0.267 and the integral's demand peaks at 0.225 rad/s² per
                    // axis. A negative IntegralCapRad gives a cap of zero.
                    var cap = kp * System.Math.Max(this.IntegralCapRad, 0) / kI;
                    // Adds err·dt, so a steady 0.01 rad error over a 0.1 s step adds 0.001.
                    // Skipped while the previous call ended with LastCut set.
                    var next = this.Integral.AngleRadS + err * dtI;
                    this.Integral.AngleRadS = new double3(
                        System.Math.Clamp(next.X, -cap, cap),
                        System.Math.Clamp(next.Y, -cap, cap),
                        System.Math.Clamp(next.Z, -cap, cap));
                }
                // The stored angle is applied even on calls that did not add to it.
                integral = this.Integral.AngleRadS * kI;
                wanted = wanted + integral;
            }
        }

        // Torque is the negative of each axis's inertia times the demanded acceleration; the sign
        // sets the torque's direction.
        double3 tau = new(-ixx * wanted.X, -iyy * wanted.Y, -izz * wanted.Z);
        // A non-finite torque returns the zero Result. The integrator's LastTime has already been
        // advanced, but LastCut is left as it was.
        if (!double.IsFinite(tau.X) || !double.IsFinite(tau.Y) || !double.IsFinite(tau.Z)) return default;

        // The budget's cut is judged against the whole net demand, including the integral part.
        double3 gimbal = default;
        double3 rcs = default;
        double shortfallNm = 0;
        // The X and Y torque is treated as one vector along a unit direction (ux, uy), so each
        // actuator's room is measured along that single line.
        var lateral = System.Math.Sqrt(tau.X * tau.X + tau.Y * tau.Y);
        if (lateral > 1.0e-6)
        {
            var ux = tau.X / lateral;
            var uy = tau.Y / lateral;
            // The gimbal's room is measured from what it already gives under the plan, relative to the cone's centre.
            var gRoom = ConeRoom(gimbalPlan.X - gimbalCentre.X, gimbalPlan.Y - gimbalCentre.Y, ux, uy, gimbalLateralNm);
            // Starts unbounded and is narrowed by the tighter of the X and Y boxes.
            var rRoom = double.PositiveInfinity;
            if (rcsPos is not null && rcsNeg is not null)
            {
                // Room on one axis divided by that axis's share of the direction. For example,
                // with ux = 0.6, pos = 10 and plan X = 4, the room is 6/0.6 = 10.
                rRoom = System.Math.Min(rRoom, BoxRoom(rcsPlan.X, ux, Bound(rcsPos, 0), Bound(rcsNeg, 0)));
                rRoom = System.Math.Min(rRoom, BoxRoom(rcsPlan.Y, uy, Bound(rcsPos, 1), Bound(rcsNeg, 1)));
            }
            // Still infinite only when the RCS tables are absent, so missing tables give the RCS
            // no lateral share.
            if (!double.IsFinite(rRoom)) rRoom = 0;
            // The lateral shortfall from Split is added to shortfallNm along with the roll shortfall.
            Split(lateral, gRoom, rRoom, out var toGimbal, out var toRcs, out var shortNm);
            gimbal = new double3(toGimbal * ux, toGimbal * uy, 0);
            rcs = new double3(toRcs * ux, toRcs * uy, 0);
            shortfallNm += shortNm;
        }
        if (System.Math.Abs(tau.Z) > 1.0e-6)
        {
            double sign = System.Math.Sign(tau.Z);
            // The gimbal's roll box is symmetric at ±gimbalRollNm around zero, measured from its
            // planned roll torque.
            var gRoll = BoxRoom(gimbalPlan.Z, sign, gimbalRollNm, gimbalRollNm);
            // Without both RCS tables, the RCS gets no roll room.
            var rRoll = rcsPos is not null && rcsNeg is not null
                ? BoxRoom(rcsPlan.Z, sign, Bound(rcsPos, 2), Bound(rcsNeg, 2))
                : 0;
            Split(System.Math.Abs(tau.Z), gRoll, rRoll, out var toGimbal, out var toRcs, out var shortNm);
            gimbal = new double3(gimbal.X, gimbal.Y, toGimbal * sign);
            rcs = new double3(rcs.X, rcs.Y, toRcs * sign);
            shortfallNm += shortNm;
        }
        if (this.Integral is not null)
        {
            // A shortfall above 0.1% of the torque's size, plus 1e-3, counts as a cut. For |tau| =
            // 500, that is any shortfall over 0.501. This blocks accumulation on the next call.
            this.Integral.LastCut =
                shortfallNm > 1.0e-3 * (System.Math.Sqrt(double3.Dot(tau, tau)) + 1.0);
        }
        var deg = 180.0 / System.Double.Pi;
        // Wanted carries the torque tau, not the acceleration. IntegralNm is the integral's share,
        // mapped through the same −inertia scaling.
        return new Result(
            angle * deg, System.Math.Sqrt(double3.Dot(rateError, rateError)) * deg,
            tau, gimbal, rcs, shortfallNm,
            new double3(
                -ixx * integral.X,
                -iyy * integral.Y,
                -izz * integral.Z));
    }

    /// <summary>
    /// Shares one demand between the gimbal and the RCS in proportion to the room each has left; what neither can
    /// take is the cut.
    /// </summary>
    static void Split(double want, double gRoom, double rRoom, out double toGimbal, out double toRcs, out double cut)
    {
        // Negative room reads as none.
        gRoom = System.Math.Max(gRoom, 0);
        rRoom = System.Math.Max(rRoom, 0);
        var room = gRoom + rRoom;
        toGimbal = toRcs = 0;
        cut = want;
        // With no room, or NaN room, the whole demand is the cut.
        if (!(room > 0)) return;
        // For example, want 10, gRoom 4 and rRoom 12 give 2.5 to the gimbal and 7.5 to the RCS
        // with no cut; want 20 gives 4 and 12, with a cut of 4.
        var given = System.Math.Min(want, room);
        toGimbal = given * gRoom / room;
        toRcs = given * rRoom / room;
        cut = want - given;
    }

    /// <summary>
    /// How far one may go from <c>(px, py)</c> along the unit direction <c>(ux, uy)</c> before leaving a circle of
    /// <paramref name="radius"/>.
    /// </summary>
    static double ConeRoom(double px, double py, double ux, double uy, double radius)
    {
        // A zero, negative or NaN radius gives no room.
        if (!(radius > 0)) return 0;
        var along = px * ux + py * uy;
        var outside = px * px + py * py - radius * radius;
        // Solves |p + t·u| = radius, which is t² + 2·along·t + outside = 0, and keeps the forward
        // root −along + √disc.
        var disc = along * along - outside;
        // No real root means the ray misses the circle, so there is no room.
        if (!(disc > 0)) return 0;
        // From the centre with radius 5, the room is 5; from (3, 0) moving along +X it is −3 + √25
        // = 2. A point outside the circle and heading away gives a negative root, which is clamped
        // to 0.
        return System.Math.Max(-along + System.Math.Sqrt(disc), 0);
    }

    /// <summary>How far one may go from <paramref name="plan"/> along <paramref name="u"/> inside <c>[-neg, pos]</c>.</summary>
    static double BoxRoom(double plan, double u, double pos, double neg)
    {
        // A direction with no part on this axis is not limited by it, so the room is infinite and
        // drops out of the caller's Min.
        if (System.Math.Abs(u) < 1.0e-9) return double.PositiveInfinity;
        // Moving up, the room is pos − plan; moving down, it is neg + plan. Both are divided by
        // |u|: plan 4, pos 10 and u 0.5 give 12.
        return System.Math.Max(u > 0 ? pos - plan : neg + plan, 0) / System.Math.Abs(u);
    }

    /// <summary>A column of the box table; missing, non-finite or negative reads as zero.</summary>
    static double Bound(double[]? values, int axis)
    {
        // An index past the array's end also reads as zero, so a short table limits that axis to
        // nothing.
        if (values is null || axis >= values.Length || !double.IsFinite(values[axis])) return 0;
        return System.Math.Max(values[axis], 0);
    }
}
