/*
 * Provides stateless per-tick numeric steps for attitude control: callers pass in the previous
 * state and get the next state back through out or ref parameters, so nothing is kept between
 * calls. FilterRateError smooths the rate error. UpdateIntegral advances a three-axis integral by
 * calling StepIntegralAxis per axis, then caps its magnitude. BackupPricePerKgS reduces
 * per-channel flow and torque figures to one price. StepGimbalNormalized maps normalized commands
 * onto angles and advances each axis with StepGimbalAxis, which splits the step around rate-cap
 * crossings of the closed-form GimbalProfileEvaluate response, then converts the angles back to
 * normalized commands.
 */
using System;

namespace AdvancedFlightComputer.Features.Guidance;

// Pure numeric attitude-control primitives: rate filter, axis integrator with anti-windup and
// magnitude cap, propellant price per unit torque, and gimbal profile stepping.
static class AttitudeControlMath
{
    // Floor under the |demand| used by the anti-windup clamp's shortfall-noise gate, so the gate never
    // collapses to a zero threshold when demand is (near) zero.
    internal const double MinSaturationTorqueNm = 1e-3;

    // Profile rate cap per unit natural frequency.
    internal const double RateCapPerNaturalFrequency = 0.07357588823428847;

    // One-pole first-order low-pass of the rate-error feedback. State is the filter output (chain the
    // per-tick output back in). dt <= 0 leaves the state unchanged; an unknown rate or rateFilterS <= 0
    // is the exact pass-through.
    internal static void FilterRateError(
        double rawX, double rawY, double rawZ,
        double prevX, double prevY, double prevZ,
        bool rateKnown,
        double rateFilterS, double dt,
        out double outX, out double outY, out double outZ)
    {
        // The pass-through check runs first, so with an unknown rate even dt <= 0 returns the raw
        // values; a NaN rateFilterS also fails the positive test and passes through.
        if (!rateKnown || !(rateFilterS > 0))
        {
            outX = rawX;
            outY = rawY;
            outZ = rawZ;
            return;
        }

        // A zero or NaN step holds the previous output, so a repeated tick cannot move the filter.
        if (!(dt > 0))
        {
            outX = prevX;
            outY = prevY;
            outZ = prevZ;
            return;
        }

        // alpha lies in (0,1) and nears 1 as dt grows past rateFilterS; dt = 0.02 and rateFilterS
        // = 0.08 give alpha = 0.2, so a previous 1.0 and raw 0.0 yield 0.8.
        var alpha = dt / (rateFilterS + dt);
        outX = prevX + alpha * (rawX - prevX);
        outY = prevY + alpha * (rawY - prevY);
        outZ = prevZ + alpha * (rawZ - prevZ);
    }

    // One axis of the anti-windup integrator. "Saturated" = |shortfall| above the noise floor
    // max(saturatedShare*|demand|, MinSaturationTorqueNm). While the shortfall is sign-coherent with
    // theta and saturated, the integral accumulates nothing.
    internal static double StepIntegralAxis(
        double integral,
        double thetaRad,
        double dt,
        double lastDemandNm,
        double lastShortfallNm,
        double saturatedShare)
    {
        // A non-positive or NaN dt must not change the integral, and a zero error would add
        // nothing.
        if (!(dt > 0) || thetaRad == 0)
        {
            return integral;
        }

        // Example: saturatedShare 0.1 and demand 5 Nm give a 0.5 Nm threshold; zero demand falls
        // back to the 1e-3 floor.
        var saturationThreshold = Math.Max(saturatedShare * Math.Abs(lastDemandNm), MinSaturationTorqueNm);
        // Only a shortfall with the same sign as the error holds the integral: 0.8 Nm against
        // theta 0.01 rad with that threshold freezes the axis, while the same shortfall with
        // negative theta still integrates.
        var saturatedAgainst = Math.Abs(lastShortfallNm) > saturationThreshold && lastShortfallNm * thetaRad > 0;
        return saturatedAgainst ? integral : integral + dt * thetaRad;
    }

    // Per-axis integrator with windup clamp: the pointing axes run only while the pointing error is
    // within withinRad, the roll axis only while roll is not free and its error is within withinRad.
    // Each axis additionally stops accumulating while its last allocation shortfall is saturated
    // against the error (see StepIntegralAxis).
    internal static void UpdateIntegral(
        double intX, double intY, double intZ,
        double thetaPointX, double thetaPointY, double thetaRollZ,
        bool rollFree, double withinRad, double capRadS, double dt,
        double lastDemandX, double lastDemandY, double lastDemandZ,
        double lastShortfallX, double lastShortfallY, double lastShortfallZ, double saturatedShare,
        out double outX, out double outY, out double outZ)
    {
        // Outputs start as the inputs, so an early return or a gated axis passes its integral
        // through unchanged.
        outX = intX;
        outY = intY;
        outZ = intZ;

        if (!(dt > 0))
        {
            return;
        }

        // X and Y are gated together on the combined pointing-error magnitude, so a large error on
        // either one freezes both.
        if (Math.Sqrt(thetaPointX * thetaPointX + thetaPointY * thetaPointY) < withinRad)
        {
            outX = StepIntegralAxis(outX, thetaPointX, dt, lastDemandX, lastShortfallX, saturatedShare);
            outY = StepIntegralAxis(outY, thetaPointY, dt, lastDemandY, lastShortfallY, saturatedShare);
        }

        // Z has its own gate and is never stepped while roll is free, though the magnitude cap
        // below still scales it.
        if (!rollFree && Math.Abs(thetaRollZ) < withinRad)
        {
            outZ = StepIntegralAxis(outZ, thetaRollZ, dt, lastDemandZ, lastShortfallZ, saturatedShare);
        }

        // Backstop on the integrator's magnitude. A negative cap means no magnitude limit; a cap >= 0
        // scales the integral vector down to |I| <= capRadS.
        if (capRadS >= 0)
        {
            // Example: integral (3, 4, 0) with cap 2.5 has magnitude 5 and scale 0.5, giving (1.5,
            // 2, 0) with direction kept. A cap of 0 zeroes the integral, and a NaN cap fails the
            // >= 0 test and imposes no limit.
            var mag = Math.Sqrt(outX * outX + outY * outY + outZ * outZ);
            if (mag > capRadS && mag > 0)
            {
                var scale = capRadS / mag;
                outX *= scale;
                outY *= scale;
                outZ *= scale;
            }
        }
    }

    // Propellant price per unit torque. For every channel with a finite positive flow and torque
    // magnitude, the flow/torque ratio is taken; the headroom price is nominalPerNm over the smallest
    // ratio, the shortfall price is shortfallCapShare times the smallest axis priority (non-positive or
    // missing priorities count as 1) over the largest ratio. The result is the smaller of the two, but
    // never below minPerNm over the smallest ratio.
    // Returns NaN when there is no usable constraint.
    internal static double BackupPricePerKgS(
        System.ReadOnlySpan<double> torques,
        System.ReadOnlySpan<double> flows,
        System.ReadOnlySpan<double> priority,
        double nominalPerNm,
        double minPerNm,
        double shortfallCapShare)
    {
        // torques holds three components per channel, x, y, z of channel i at 3i..3i+2; entries
        // past 3n are ignored, and too few make the result NaN.
        var n = flows.Length;
        if (n == 0 || torques.Length < 3 * n)
        {
            return double.NaN;
        }

        var minRatio = double.PositiveInfinity;
        var maxRatio = 0.0;
        for (var i = 0; i < n; i++)
        {
            var tx = torques[3 * i];
            var ty = torques[3 * i + 1];
            var tz = torques[3 * i + 2];
            var tMag = Math.Sqrt(tx * tx + ty * ty + tz * tz);
            var f = flows[i];
            // Channels with zero, negative, infinite or NaN flow or torque drop out instead of
            // poisoning the extremes; if none remain, minRatio stays infinite and the result is
            // NaN.
            if (f > 0 && double.IsFinite(f) && tMag > 0 && double.IsFinite(tMag))
            {
                // The ratio is flow per newton-metre of torque magnitude, so the channel needing
                // least flow per unit torque sets minRatio and the one needing most sets maxRatio.
                var r = f / tMag;
                minRatio = Math.Min(minRatio, r);
                maxRatio = Math.Max(maxRatio, r);
            }
        }

        if (!double.IsFinite(minRatio) || !(maxRatio > 0))
        {
            return double.NaN;
        }

        var priorityMin = double.PositiveInfinity;
        for (var a = 0; a < 3; a++)
        {
            // Only the first three priority entries are read; a shorter span fills the rest with
            // 1.
            var p = a < priority.Length && priority[a] > 0 && double.IsFinite(priority[a])
                ? priority[a]
                : 1.0;
            priorityMin = Math.Min(priorityMin, p);
        }

        // Worked example: ratios 0.1 and 0.4, nominalPerNm 0.5, shortfallCapShare 1 and priorities
        // (3, 0, 4), so priorityMin is 1. Headroom is 5, shortfall 2.5, and the floor with
        // minPerNm 0.1 is 1, so the result is 2.5.
        var headroomPrice = nominalPerNm / minRatio;
        var shortfallPrice = shortfallCapShare * priorityMin / maxRatio;
        return Math.Max(minPerNm / minRatio, Math.Min(headroomPrice, shortfallPrice));
    }

    // One axis of the gimbal profile. The rate is clamped to the profile's rate cap; integration runs
    // in up to four chunks, then the remainder in one closed-form step, and the angle is finally
    // limited to +-maxAngle.
    internal static void StepGimbalAxis(
        ref float angle,
        ref float angleRate,
        float angleCommand,
        float maxAngle,
        float naturalFrequency,
        float deltaTime)
    {
        // A non-positive or NaN limit parks the axis at zero with no motion.
        if (!(maxAngle > 0))
        {
            angle = 0;
            angleRate = 0;
            return;
        }

        // rateCap serves as the cap on |angleRate| throughout; rampdownErrDelta is the error
        // band inside which the closed-form response is left to slow the axis, e.g. rateCap 0.5
        // and naturalFrequency 5 give 0.2.
        var rateCap = 0.07357589f * naturalFrequency * maxAngle;
        var rampdownErrDelta = 2 * rateCap / naturalFrequency;
        var duration = deltaTime;

        for (var iteration = 0; iteration < 4 && duration > 0; iteration++)
        {
            var dErr = angleCommand - angle;

            // Already moving at the cap toward a distant command: coast at the capped rate until the
            // remaining error reaches the rampdown band.
            if (MathF.Abs(angleRate) >= rateCap && angleRate * dErr > 0 && MathF.Abs(dErr) > rampdownErrDelta)
            {
                // With cap 0.5, band 0.2 and error 1.2, catching up takes (1.2 - 0.2)/0.5 = 2 s; a
                // 0.5 s step coasts the whole step and moves 0.25.
                var timeToCatchUp = MathF.Min(duration, (MathF.Abs(dErr) - rampdownErrDelta) / rateCap);
                angleRate = MathF.CopySign(rateCap, angleRate);
                angle += angleRate * timeToCatchUp;
                duration -= timeToCatchUp;
                continue;
            }

            var dt = duration;
            GimbalProfileEvaluate(angle - angleCommand, angleRate, naturalFrequency, dt, out var err, out var rt);
            if (iteration + 1 < 4)
            {
                // d is the rate-plus-frequency-times-offset term of GimbalProfileEvaluate; setting
                // the time derivative of its rate response to zero gives tBound, the time of the
                // rate extremum, and d = 0 means pure decay with no interior peak.
                var d = angleRate + naturalFrequency * (angle - angleCommand);
                var tBound = d != 0 ? (d + angleRate) / (naturalFrequency * d) : 0;
                if (tBound > 0 && tBound < dt)
                {
                    GimbalProfileEvaluate(angle - angleCommand, angleRate, naturalFrequency, tBound, out var errPeak, out var rtPeak);
                    // If that peak exceeds the cap by more than a small tolerance, the step is cut
                    // at the peak so the bisection below searches only up to it.
                    if (MathF.Abs(rtPeak) > 1.0001f * rateCap)
                    {
                        dt = tBound;
                        err = errPeak;
                        rt = rtPeak;
                    }
                }
            }

            // Twelve halvings narrow dt to within 1/4096 of its span above the cap crossing; the
            // clamp then puts the rate on the cap, ready for the coast branch on the next pass.
            // The last pass skips this and relies on clamping alone.
            if (MathF.Abs(rt) > 1.0001f * rateCap && iteration + 1 < 4)
            {
                var tLow = 0f;
                for (var bisect = 0; bisect < 12; bisect++)
                {
                    var mid = 0.5f * (tLow + dt);
                    GimbalProfileEvaluate(angle - angleCommand, angleRate, naturalFrequency, mid, out var errMid, out var rtMid);
                    if (MathF.Abs(rtMid) > rateCap)
                    {
                        dt = mid;
                        err = errMid;
                        rt = rtMid;
                    }
                    else
                    {
                        tLow = mid;
                    }
                }
            }

            angle = angleCommand + err;
            angleRate = Math.Clamp(rt, -rateCap, rateCap);
            duration -= dt;
        }

        // Reached only when four passes did not use up the step; the remainder is taken in one
        // closed-form evaluation without bounding.
        if (duration > 0)
        {
            GimbalProfileEvaluate(angle - angleCommand, angleRate, naturalFrequency, duration, out var err, out var rt);
            angle = angleCommand + err;
            angleRate = Math.Clamp(rt, -rateCap, rateCap);
        }

        // Residual exponential decay is snapped to an exact stop so a settled axis holds still;
        // the rate threshold scales with naturalFrequency.
        if (MathF.Abs(angle - angleCommand) <= 1e-6f &&
            MathF.Abs(angleRate) <= 1e-6f * naturalFrequency)
        {
            angle = angleCommand;
            angleRate = 0;
        }

        // Only rate pointing further out is zeroed, so an axis at the limit can still move back.
        if (angle > maxAngle)
        {
            angle = maxAngle;
            angleRate = MathF.Min(angleRate, 0);
        }
        else if (angle < -maxAngle)
        {
            angle = -maxAngle;
            angleRate = MathF.Max(angleRate, 0);
        }
    }

    // Convenience wrapper for callers holding the full 2-axis profile in doubles + the maxima in
    // normalized units: clamps the normalized demand to [-1,1], steps both axes' angles and rates
    // in place toward max rotation rad, writes the post-step normalized cmd to nextCmd, and
    // optionally circle-clamps (magnitude kept <= 1, direction preserved).
    internal static void StepGimbalNormalized(
        ref float angleY,
        ref float rateY,
        ref float angleZ,
        ref float rateZ,
        double cmdY,
        double cmdZ,
        float maxY,
        float maxZ,
        float naturalFrequency,
        float deltaTime,
        bool constrainToCircle,
        out double nextCmdY,
        out double nextCmdZ)
    {
        // Commands beyond ±1 are cut before scaling, so cmdY 1.5 with maxY 0.2 targets 0.2.
        var targetY = (float)(Math.Clamp(cmdY, -1.0, 1.0) * maxY);
        var targetZ = (float)(Math.Clamp(cmdZ, -1.0, 1.0) * maxZ);

        // Apply the profile whenever a meaningful natural frequency and timestep are available.
        if (naturalFrequency > 0 && float.IsFinite(naturalFrequency) && deltaTime > 0)
        {
            StepGimbalAxis(ref angleY, ref rateY, targetY, maxY, naturalFrequency, deltaTime);
            StepGimbalAxis(ref angleZ, ref rateZ, targetZ, maxZ, naturalFrequency, deltaTime);

            // Example: fractions 0.8 and 0.8 give mag2 1.28 and scale about 0.884, leaving both
            // near 0.707 of their maxima; the tolerance leaves points already on the circle alone
            // despite rounding.
            if (constrainToCircle && maxY > 0 && maxZ > 0)
            {
                var yFrac = angleY / maxY;
                var zFrac = angleZ / maxZ;
                var mag2 = yFrac * yFrac + zFrac * zFrac;
                if (mag2 > 1.000001f)
                {
                    var scale = 1f / MathF.Sqrt(mag2);
                    angleY = yFrac * scale * maxY;
                    angleZ = zFrac * scale * maxZ;
                }
            }

            // A non-positive max yields 0 instead of a division, matching StepGimbalAxis parking
            // that axis at zero.
            nextCmdY = maxY > 0 ? angleY / maxY : 0;
            nextCmdZ = maxZ > 0 ? angleZ / maxZ : 0;
        }
        else
        {
            // Snap-through fallback: the gimbal is at `max*cmd` immediately, no profile.
            nextCmdY = maxY > 0 ? Math.Clamp(cmdY, -1.0, 1.0) : 0;
            nextCmdZ = maxZ > 0 ? Math.Clamp(cmdZ, -1.0, 1.0) : 0;
        }
    }

    // Closed-form critically damped 2nd-order filter response.
    static void GimbalProfileEvaluate(
        float offset,
        float rate,
        float naturalFrequency,
        float time,
        out float offsetAt,
        out float rateAt)
    {
        // With offset x0, rate v0 and frequency w this gives x(t) = (x0 + (v0 + w x0) t) e^(-w t)
        // and v(t) = (v0 - w (v0 + w x0) t) e^(-w t); both return the inputs at t = 0 and decay to
        // zero, so offsetAt is the remaining error to the command.
        var offsetRateSum = rate + naturalFrequency * offset;
        var decay = MathF.Exp(-naturalFrequency * time);
        offsetAt = (offset + offsetRateSum * time) * decay;
        rateAt = (rate - naturalFrequency * offsetRateSum * time) * decay;
    }
}
