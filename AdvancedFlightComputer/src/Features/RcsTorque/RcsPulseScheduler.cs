/*
 * Turns firing decisions and duty fractions into valve end times and keeps the accounts those
 * times imply. End times sit in flat tables with one row per valve set, indexed set × count +
 * valve, and a valve is on while its end time lies after the current time. Elapse retires the time
 * since the last pass, totals the served on-time and updates the duty balances that PlanDuty reads
 * when it writes new end times from nowS. FireAxis picks a direction, measures the impulse still
 * in flight, lets AxisImpulse decide whether to resize, and SizeSet writes the new pulses.
 */
namespace AdvancedFlightComputer.Features.RcsTorque;

using System;

/// <summary>
/// Pulse timing and sizing for the RCS valves: end-time bookkeeping, duty balances carried between passes, and per-axis impulse sizing with minimum pulse lengths.
/// </summary>
internal static class RcsPulseScheduler
{
    /// <summary>Time from <paramref name="intraS" /> to the next point on the <paramref name="gridS" /> grid (0.1 s when the grid is unusable), clamped to <paramref name="spanS" /> when that is positive.</summary>
    internal static double NextRunInS(double intraS, double spanS, double gridS)
    {
        // An unusable grid falls back to 0.1 s, and a negative or non-finite position counts as 0.
        if (!(gridS > 0.0) || !double.IsFinite(gridS))
        {
            gridS = 0.1;
        }

        if (!double.IsFinite(intraS) || intraS < 0.0)
        {
            intraS = 0.0;
        }

        // Gives the next grid point strictly after intraS: with a 0.1 s grid, 0.23 gives 0.3 and
        // 0.3 gives 0.4. The check below adds one more grid when rounding leaves the point on or
        // just before intraS.
        var actuation = Math.Floor((intraS + gridS) / gridS) * gridS;

        if (actuation <= intraS + 1e-9)
        {
            actuation += gridS;
        }

        // A positive finite span caps the point; once intraS has reached the span the difference
        // is not positive, so a full grid is returned instead.
        if (spanS > 0.0 && double.IsFinite(spanS) && actuation > spanS)
        {
            actuation = spanS;
        }

        var next = actuation - intraS;

        return next > 1e-6 ? next : gridS;
    }

    /// <summary>One valve's on-time inside <paramref name="fromS" />..<paramref name="toS" /> given its end time.</summary>
    internal static double OnBetween(double endS, double fromS, double toS)
    {
        // An empty or reversed interval gives 0; end 0.35 over 0.2..0.3 gives 0.1.
        return toS > fromS ? Math.Clamp(endS - fromS, 0.0, toS - fromS) : 0.0;
    }

    /// <summary>
    /// Seconds over <paramref name="lastS" />..<paramref name="nowS" /> with valve <paramref name="i" /> energized in any of the sets, from the shared end-time table, capped at the interval's length.
    /// </summary>
    internal static double FiredBetween(ReadOnlySpan<double> ends, int sets, int count, int i, double lastS, double nowS)
    {
        // Remaining times are summed over the sets rather than merged, as in Elapse, so 0.03 and
        // 0.04 left over a 0.05 s interval give 0.05 after the cap. ends must hold sets × count
        // entries.
        if (!double.IsFinite(lastS) || !(nowS > lastS))
        {
            return 0.0;
        }

        var energized = 0.0;

        for (var s = 0; s < sets; s++)
        {
            energized += Math.Max(ends[(s * count) + i] - lastS, 0.0);
        }

        return Math.Min(nowS - lastS, energized);
    }

    /// <summary>
    /// Retires the time from <paramref name="lastS" /> to <paramref name="nowS" /> from every end time in <paramref name="ends" /> (<paramref name="sets" /> rows of <paramref name="count" /> valves): the on-time served is shared among a valve's sets in
    /// proportion to what each had left, and the rest is moved to start at <paramref name="nowS" />. <paramref name="onTotal" /> accumulates each valve's served seconds. For row <paramref name="dutyRow" />, the difference between
    /// <paramref name="dutyInForce" /> × the interval and the time that row actually served is added to <paramref name="owed" />.
    /// </summary>
    internal static void Elapse(double lastS, double nowS, Span<double> ends, int sets, int count, Span<double> onTotal, int dutyRow, ReadOnlySpan<double> dutyInForce, Span<double> owed)
    {
        if (!double.IsFinite(lastS) || !(nowS > lastS))
        {
            return;
        }

        var elapsed = nowS - lastS;

        for (var i = 0; i < count; i++)
        {
            var energized = 0.0;

            for (var s = 0; s < sets; s++)
            {
                energized += Math.Max(ends[(s * count) + i] - lastS, 0.0);
            }

            // A valve serves its sets' queued time on one timeline: at most the elapsed time, with
            // each set giving up the same fraction of what it had left.
            var served   = Math.Min(elapsed, energized);
            var shedRate = energized > 0.0 ? served / energized : 0.0;

            // With 0.05 s elapsed and 0.03 and 0.04 left, 5/7 of each is served, and the sets then
            // end about 0.0086 and 0.0114 s after nowS, keeping the unserved 0.02 s.
            for (var s = 0; s < sets; s++)
            {
                ref var end = ref ends[(s * count) + i];
                var remaining = Math.Max(end - lastS, 0.0);
                var shed = remaining * shedRate;

                // Entries already at or before lastS are left unchanged.
                if (remaining > 0.0)
                {
                    end = nowS + (remaining - shed);
                }

                // owed grows when the duty row served less than its duty asked over the interval
                // and shrinks when it served more; without a positive duty in force it is left
                // alone.
                if (s == dutyRow && dutyInForce.Length > i && owed.Length > i && dutyInForce[i] > 0.0)
                {
                    owed[i] += dutyInForce[i] * elapsed - shed;
                }
            }

            // onTotal must hold at least count entries.
            onTotal[i] += served;
        }
    }

    /// <summary>
    /// Turns each valve's <paramref name="duty" /> (fraction of <paramref name="horizonS" />, clamped to 0..1) into an end time: the balance is the carried <paramref name="owed" /> (clamped to ±max(<paramref name="carryCapS" />, minimum pulse)) plus
    /// duty × horizon. A positive balance keeps an open valve open, and opens a closed one only when it reaches the valve's minimum pulse; otherwise the valve is shut at <paramref name="nowS" />. Once any valve runs this pass, a closed one whose balance
    /// is at least half its minimum pulse opens with it at the minimum, as SizeSet raises a set's shares, so that the valves of one command fire together. A zero duty clears the balance. Returns the number
    /// of valves given on-time this pass.
    /// </summary>
    internal static int PlanDuty(double nowS, double horizonS, ReadOnlySpan<double> duty, ReadOnlySpan<double> minPulseS, Span<double> end, Span<double> owed, Span<double> dutyInForce, double carryCapS)
    {
        var scheduled = 0;
        // An unusable horizon counts as 0, leaving only the carried balance to schedule.
        var horizon   = horizonS > 0.0 && double.IsFinite(horizonS) ? horizonS : 0.0;

        for (var i = 0; i < end.Length; i++)
        {
            var d = i < duty.Length && double.IsFinite(duty[i]) ? Math.Clamp(duty[i], 0.0, 1.0) : 0.0;

            // Zero, negative or non-finite duty shuts the valve and forgets its balance.
            if (d <= 0.0)
            {
                owed[i] = 0.0;
                end[i]  = Math.Min(end[i], nowS);

                dutyInForce[i] = 0.0;
                continue;
            }

            var floor = i < minPulseS.Length && minPulseS[i] > 0.0 ? minPulseS[i] : 0.0;
            // The cap is never under the minimum pulse, so a carried balance can grow large enough
            // to open the valve.
            var cap   = Math.Max(carryCapS, floor);

            owed[i] = Math.Clamp(owed[i], -cap, cap);

            var balance = owed[i] + (d * horizon);
            // The 1e-9 margin treats a valve ending at nowS as closed.
            var open    = end[i] > nowS + 1e-9;

            // An open valve runs on any positive balance, while a closed one waits for the minimum
            // pulse. Horizon 0.1, duty 0.3, owed -0.01 and minimum 0.025 give 0.02 and stay shut;
            // after a 0.1 s Elapse owed is 0.02, and the balance of 0.05 opens it. The new end
            // replaces any queued time, since owed already holds what was asked and not served.
            if (balance > 1e-9 && (open || balance >= floor))
            {
                end[i] = nowS + balance;
                scheduled++;
            }
            else
            {
                end[i] = Math.Min(end[i], nowS);
            }

            // Elapse charges this against the time served over the next interval.
            dutyInForce[i] = d;
        }

        // The duties are one command's: a valve that waited for its own minimum pulse while its
        // pair opened fired a pass apart from it (BOOSTBACK's glide held its yaw with two jets
        // at 0.43 and 0.42 duty, and their pulses, a frame apart, rolled the stack). Minimum 0.04:
        // a balance of 0.039 opens at 0.04 beside a valve that opened, 0.019 stays shut.
        for (var i = 0; i < end.Length && scheduled > 0; i++)
        {
            var floor = i < minPulseS.Length && minPulseS[i] > 0.0 ? minPulseS[i] : 0.0;
            var balance = owed[i] + (dutyInForce[i] * horizon);

            if (dutyInForce[i] > 0.0 && end[i] <= nowS + 1e-9 && balance > 1e-9 && balance >= 0.5 * floor)
            {
                end[i] = nowS + floor;
                scheduled++;
            }
        }

        return scheduled;
    }

    /// <summary>
    /// One axis's impulse decision for one interval: with nothing in flight, the larger of |<paramref name="wantNms" />| and <paramref name="floorNms" />. With impulse already in flight (<paramref name="inFlightNms" />), returns NaN (leave the running
    /// pulses alone) when the wanted impulse is within half of <paramref name="minImpulseNms" /> of it, otherwise |<paramref name="wantNms" />|. Returns 0 when not <paramref name="firing" />.
    /// </summary>
    internal static double AxisImpulse(bool firing, double wantNms, double inFlightNms, double minImpulseNms, double floorNms)
    {
        if (!firing)
        {
            return 0.0;
        }
        var want  = Math.Abs(wantNms);
        var prior = Math.Max(inFlightNms, 0.0);

        // The hold gate is half the minimum impulse, or zero when that is unusable, in which case
        // only an exact match holds.
        var gate = 0.5 * (minImpulseNms > 0.0 && double.IsFinite(minImpulseNms) ? minImpulseNms : 0.0);

        // With impulse in flight the floor is not applied: with a 0.2 N·m·s minimum and 1.0 in
        // flight, 1.08 holds (NaN) and 1.15 is returned.
        if (prior > 0.0)
        {
            if (!(Math.Abs(want - prior) <= gate))
            {
                return want;
            }

            // HOLD

            return double.NaN;
        }

        // Starting fresh, the floor gives at least the impulse of the rounded rate change.
        return Math.Max(want, Math.Max(floorNms, 0.0));
    }

    /// <summary>
    /// This pass's scheduling for one axis: shuts the opposite direction's set, measures the impulse the firing direction's valves still have in flight, and resizes that set via <see cref="AxisImpulse" /> and <see cref="SizeSet" />. A zero, non-finite
    /// rate change or a non-positive inertia shuts both sets. Returns whether the axis is firing.
    /// </summary>
    internal static bool FireAxis(double nowS, double dw, double raw, double inertia, double minImpulseNms, ReadOnlySpan<double> axisTorque, ReadOnlySpan<double> plusDuty, double plusTorqueNm, ReadOnlySpan<double> minusDuty, double minusTorqueNm, ReadOnlySpan<double> minPulseS, ReadOnlySpan<bool> flying, Span<double> plusEnd, Span<double> minusEnd)
    {
        if (dw == 0.0 || !(inertia > 0.0) || !double.IsFinite(dw))
        {
            EndAll(plusEnd, nowS);
            EndAll(minusEnd, nowS);

            return false;
        }
        var plus  = dw > 0.0;
        var end   = plus ? plusEnd : minusEnd;
        var opposite = plus ? minusEnd : plusEnd;
        var duty  = plus ? plusDuty : minusDuty;
        var torque = plus ? plusTorqueNm : minusTorqueNm;

        // The opposite direction's set is shut first, even when this direction has no torque and
        // nothing fires.
        EndAll(opposite, nowS);

        if (!(torque > 0.0))
        {
            return false;
        }

        // axisTorque is each valve's signed torque about this axis; sign makes the firing set's
        // contribution positive, each valve adding torque times its remaining on-time.
        var sign        = plus ? 1.0 : -1.0;
        var inFlightNms = 0.0;

        for (var i = 0; i < end.Length && i < axisTorque.Length; i++)
        {
            inFlightNms += sign * axisTorque[i] * Math.Max(end[i] - nowS, 0.0);
        }

        // The wanted impulse uses the unrounded change and the floor the rounded one: inertia 100,
        // raw -0.0004 and dw -0.001 with nothing in flight give 0.1 N·m·s.
        var impulseNms = AxisImpulse(true, inertia * raw, inFlightNms, double.IsFinite(minImpulseNms) ? minImpulseNms : 0.0, inertia * Math.Abs(dw));

        // NaN leaves the running pulses as they are, and the axis still reports firing.
        if (!double.IsNaN(impulseNms))
        {
            SizeSet(nowS, impulseNms, torque, duty, minPulseS, flying, end);
        }

        return true;
    }

    /// <summary>
    /// Clips every end time to nowS, leaving times already past as they are.
    /// </summary>
    private static void EndAll(Span<double> end, double nowS)
    {
        for (var i = 0; i < end.Length; i++)
        {
            end[i] = Math.Min(end[i], nowS);
        }
    }

    /// <summary>Sizes one set's on-times for <paramref name="impulseNms" />, each valve's share scaled by its duty; a valve not already firing whose share is below its minimum pulse is raised to it from half of it upward, otherwise dropped. Returns the longest on-time.</summary>
    internal static double SizeSet(double nowS, double impulseNms, double setTorqueNm, ReadOnlySpan<double> duty, ReadOnlySpan<double> minPulseS, ReadOnlySpan<bool> flying, Span<double> end)
    {
        var dt = 0.0;

        // on is the time the whole set needs at its combined torque; each valve's share scales it
        // by that valve's duty.
        var on = setTorqueNm > 0.0 && impulseNms > 0.0 && double.IsFinite(impulseNms) ? impulseNms / setTorqueNm : 0.0;

        for (var i = 0; i < end.Length; i++)
        {
            var share = i < duty.Length && duty[i] > 0.0 ? duty[i] * on : 0.0;

            var floor = i < minPulseS.Length && minPulseS[i] > 0.0
                ? minPulseS[i]
                : 0.0;

            var firing = i < flying.Length && flying[i];

            // From half the minimum upward the share becomes the full minimum, below that nothing.
            // With impulse 0.1, set torque 4 and minimum 0.04, duty 1 gives 0.025 s, raised to
            // 0.04, while duty 0.5 gives 0.0125 s, dropped.
            if (share > 0.0 && !firing && share < floor)
            {
                share = share >= 0.5 * floor
                    ? floor
                    : 0.0;
            }

            // Every end time is overwritten from nowS rather than extended, so impulseNms is the
            // set's whole impulse from now, and valves with no share are shut.
            end[i] = nowS + share;
            dt     = Math.Max(dt, share);
        }

        return dt;
    }
}
