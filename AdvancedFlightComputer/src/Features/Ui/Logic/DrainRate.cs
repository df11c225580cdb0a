/*
 * Turns fuel samples into a smoothed drain rate, and then into a separation countdown. DrainRate
 * keeps the last accepted sample and the running estimate for one key. StagingCountdown.Seconds
 * divides a fuel margin by that rate, Now ages a reading as time passes, and the band and head
 * methods decide what is shown and format it.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Observed fuel drain from consecutive samples of one group.
/// </summary>
internal sealed class DrainRate
{
    /// <summary>
    /// Samples closer together than this are held until enough time has passed; a gap longer than
    /// GapS restarts the estimate, and Smoothing is the weight each new reading gets.
    /// </summary>
    public const double MinSpanS = 0.5;
    public const double GapS = 5;
    public const double Smoothing = 0.5;

    /// <summary>
    /// Starts at 0 and survives Reset, so only a restart in Update changes it.
    /// </summary>
    private int _key;
    /// <summary>
    /// NaN marks that there is no baseline, so the first Update always restarts.
    /// </summary>
    private double _mass = double.NaN;
    private double _time = double.NaN;

    public double KgPerS { get; private set; } = double.NaN;

    /// <summary>Forgets the samples.</summary>
    public void Reset()
    {
        _mass = _time = double.NaN;
        KgPerS = double.NaN;
    }

    /// <summary>A sample: its fuel, the sim time and a key. The estimate is the drain between
    /// samples far enough apart in time, smoothed with the one before; a new key, rising fuel,
    /// time going back or a gap restarts it instead of averaging across it.</summary>
    public double Update(double time, double mass, int key)
    {
        if (!double.IsFinite(time) || !double.IsFinite(mass)) { Reset(); return double.NaN; }

        // Rising fuel would give a negative drain, so it restarts instead of averaging; a NaN
        // _time after Reset is covered by the _mass check.
        if (key != _key || !double.IsFinite(_mass) || mass > _mass
            || time < _time || time - _time > GapS)
        {
            Reset();
            _key = key;
            _mass = mass;
            _time = time;
            return double.NaN;
        }

        double span = time - _time;
        // The baseline is not moved here, so short spans accumulate until half a second has
        // passed.
        if (span < MinSpanS) return KgPerS;

        double drain = (_mass - mass) / span;
        // Example: an estimate of 10 kg/s and a new reading of 14 kg/s give 10 + 0.5 × 4 = 12
        // kg/s; the first reading after a restart is taken as it is.
        KgPerS = double.IsFinite(KgPerS) ? KgPerS + Smoothing * (drain - KgPerS) : drain;
        _mass = mass;
        _time = time;
        return KgPerS;
    }
}

/// <summary>How soon a staging command goes out, from the fuel margin, the observed drain and
/// a delay.</summary>
internal static class StagingCountdown
{
    /// <summary>Below this a group is 
    /// not observed draining and no countdown is offered.</summary>
    public const double MinDrainKgPerS = 0.1;

    /// <summary>From here the countdown is shown.</summary>
    public const double BandFromS = 10;

    /// <summary>From here it pulses.</summary>
    public const double BandPulseFromS = 3;

    /// <summary>
    /// Seconds until the command goes out: the margin burned at the measured drain plus the
    /// delay. NaN without a measured drain.
    /// </summary>
    public static double Seconds(double marginKg, double drainKgPerS, double delayS = 0)
    {
        // Example: a 50 kg margin at 5 kg/s plus a 2 s delay gives 12 s; a negative margin counts
        // as 0, leaving only the delay.
        if (!double.IsFinite(marginKg) || !double.IsFinite(drainKgPerS)
            || drainKgPerS < MinDrainKgPerS) return double.NaN;
        return Math.Max(0, marginKg) / drainKgPerS
            + (double.IsFinite(delayS) ? Math.Max(0, delayS) : 0);
    }

    /// <summary>The smaller of two, where one can be NaN.</summary>
    public static double Soonest(double a, double b)
        => double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Min(a, b);

    /// <summary>
    /// What remains at <paramref name="now"/> of a countdown that read <paramref name="seconds"/>
    /// at <paramref name="takenAt"/>. NaN without an estimate.
    /// </summary>
    public static double Now(double seconds, double takenAt, double now)
    {
        if (!double.IsFinite(seconds) || !double.IsFinite(takenAt) || !double.IsFinite(now))
            return double.NaN;
        // Time going back adds nothing to the countdown. Example: 12 s read at 100 s, with now at
        // 104 s, gives 8 s; it stops at 0.
        return Math.Max(0, seconds - Math.Max(0, now - takenAt));
    }

    /// <summary>The countdown is worth showing, something left to wait for and still near
    /// the margin.</summary>
    public static bool BandShows(double seconds)
        => double.IsFinite(seconds) && seconds >= 0 && seconds <= BandFromS;

    /// <summary>
    /// True from 3 s down to 0 s, and only where the band shows.
    /// </summary>
    public static bool BandPulses(double seconds)
        => BandShows(seconds) && seconds <= BandPulseFromS;

    /// <summary>"SEPARATION T-" followed by <see cref="Fmt.Time"/> of the seconds rounded up.</summary>
    public static string BandText(double seconds)
        => "SEPARATION T-" + Fmt.Time(Math.Ceiling(seconds));

    /// <summary>
    /// Unlike BandText, the seconds are not rounded up here, and a shorter "SEP T-" form is passed
    /// alongside the full text.
    /// </summary>
    public static HeadValue Head(double seconds)
        => new("SEPARATION T-" + Fmt.Time(seconds), 1, "SEP T-" + Fmt.Time(seconds), PlanTone.Plain);
}
