/*
 * Searches for the coast time before engine ignition by testing trial coasts through a
 * caller-supplied planner and rating each resulting candidate. Run clamps the start into the
 * allowed range and walks up from the start while plans stay physical, or down when the start is
 * not. If neither walk finds a physical plan, it retries the upward steps cold, then bisects any
 * bracket it holds. Every trial is cached in one list, and the answer is read from that whole list
 * rather than from the last bracket. Judge gives the reason a plan is not physical, and
 * Candidate.Workable relies on the reserve reason being its final check.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.SixDof;

/// <summary>
/// The question the ignition cue has to answer: WHEN to light.
/// <para>
/// The search tests starting coasts and answers with the latest PHYSICAL one among all the trials:
/// a plan the solver returned and <see cref="Judge"/> finds nothing wrong with. It walks up from the
/// starting coast while plans stay physical, walks down when the start is not, tries the upward
/// steps again (cold) when the downward walk finds nothing, and bisects whatever bracket it has.
/// </para>
/// <para>
/// When no coast is physical, the answer is the EARLIEST workable one - a plan whose only fault is
/// the thrust reserve - and the result says that the reserve is not met.
/// </para>
/// </summary>
public static class IgnitionSearch
{
    /// <summary>
    /// Stride of one interval's block in the defects array; PhantomOf reads only offsets 0-2 as
    /// position defects and 3-5 as velocity defects.
    /// </summary>
    const int NX = 14;

    /// <summary>The prefix of the thrust-reserve reason <see cref="Judge"/> gives;
    /// <see cref="Candidate.Workable"/> matches it.</summary>
    public const string ReservePrefix = "the thrust reserve";

    /// <summary>
    /// The reserve verification's own slack (1 pp): a plan this far over its bound is not a shortfall.
    /// </summary>
    public const double ReserveTolerance = 0.01;

    /// <summary>
    /// Keep-out interior tolerance (5 cm): a hull no deeper inside a keep-out than this is accepted.
    /// </summary>
    public const double KeepOutInsideToleranceM = 0.05;

    /// <summary>
    /// The defect phantom a plan carries to its last node: the net per-interval position defect, with
    /// each interval's velocity defect carried over the time from its own end node to the plan's last
    /// node, and the net velocity defect. <see cref="Phantom.Unknown"/> when the defects do not cover
    /// <paramref name="n"/> nodes.</summary>
    public static Phantom PhantomOf(double[] defects, int n, System.Func<int, double> nodeTime)
    {
        // With n nodes there are n-1 intervals, so n = 3 needs at least 28 entries.
        if (defects == null || n < 2 || defects.Length < (n - 1) * NX) return Phantom.Unknown;
        var tEnd = nodeTime(n - 1);
        double sx = 0, sy = 0, sz = 0, vx = 0, vy = 0, vz = 0;
        for (var k = 0; k < n - 1; k++)
        {
            // Time from this interval's end node to the last node. With node times 0, 1 and 3,
            // interval 0 gets tau = 2 and interval 1 gets tau = 0, so a 0.5 m/s velocity defect in
            // interval 0 adds 1 m of position.
            var tau = tEnd - nodeTime(k + 1);
            var b = k * NX;
            sx += defects[b] + defects[b + 3] * tau;
            sy += defects[b + 1] + defects[b + 4] * tau;
            sz += defects[b + 2] + defects[b + 5] * tau;
            vx += defects[b + 3]; vy += defects[b + 4]; vz += defects[b + 5];
        }
        // Magnitudes for position and velocity, plus the signed z components of each sum.
        return new Phantom(Math.Sqrt(sx * sx + sy * sy + sz * sz), Math.Sqrt(vx * vx + vy * vy + vz * vz), sz, vz);
    }

    /// <summary>Why a candidate is not physical; "" when it is. A thrust-reserve shortfall is named
    /// with <see cref="ReservePrefix"/>, so that such a plan still counts as workable.</summary>
    /// <param name="limits">The judge's limits.</param>
    public static string Judge(Candidate c, Limits limits)
    {
        // Checks run in a fixed order and only the first failure is reported; the reserve check
        // comes last, so a reserve reason means every other check passed, which is what Workable
        // counts on.
        if (!c.Solved) return c.Why.Length > 0 ? c.Why : "no plan";
        // Written as !(x <= 1) so that NaN fails, and the infinite default of Gate fails too.
        if (!(c.Gate <= 1)) return FormattableString.Invariant($"gate {c.Gate:F2}x");
        if (!(c.Whole <= 1)) return FormattableString.Invariant($"an interval {c.Whole:F2}x the gate");
        if (!(c.Phantom.VelMs <= limits.PhantomVelMs)) return FormattableString.Invariant($"phantom {c.Phantom.VelMs:F2} m/s over {limits.PhantomVelMs:F2}");
        // A keep-out intrusion is reported before a corridor excess, and up to 0.05 m inside is
        // let through.
        if (c.Excess is { KeepOutInsideM: > KeepOutInsideToleranceM } keepOut) return FormattableString.Invariant($"the hull {keepOut.KeepOutInsideM:F2} m inside {keepOut.KeepOutInsideBox}");
        if (c.Excess is { Worst: > 0 } excess) return FormattableString.Invariant($"outside the corridor ({excess.Family} {excess.Worst:F2})");
        // A floor of zero or less turns this check off; a NaN end mass fails it when it is on.
        if (limits.MassFloorKg > 0 && !(c.EndMassKg >= limits.MassFloorKg)) return FormattableString.Invariant($"{limits.MassFloorKg - c.EndMassKg:F0} kg under the mass floor");
        if (!(c.EndMissM <= limits.EndPosM) || !(c.EndSpeedMissMs <= limits.EndSpeedMs)) return FormattableString.Invariant($"ends {c.EndMissM:F2} m, {c.EndSpeedMissMs:F2} m/s off the catch");
        // A NaN reserve skips this check, and an overrun counts only past the 1 pp slack, so 0.010
        // passes and 0.015 fails.
        if (double.IsFinite(c.ReserveOver) && c.ReserveOver > ReserveTolerance) return FormattableString.Invariant($"{ReservePrefix} not met ({c.ReserveOver:P1} over its bound)");
        return "";
    }

    /// <summary>
    /// The test delegate maps a coast to a rated candidate whose Why is already set, because
    /// Physical reads Why and never calls Judge.
    /// </summary>
    public static Result Run(double startCoast, System.Func<double, Candidate> test, Options o, System.Func<bool> outOfTime = null, System.Func<double, Candidate> testCold = null)
    {
        // Sanitises the range: a negative minimum becomes 0, and a maximum below the minimum is
        // raised to it, so min 5 with max 2 pins every coast to 5.
        var min = Math.Max(o.MinCoastS, 0);
        var max = Math.Max(o.MaxCoastS, min);
        var start = Math.Clamp(startCoast, min, max);
        var tried = new List<Candidate>();
        var stopped = false;
        const double tol = 1e-6;
        Candidate Test(double coast, bool cold = false)
        {
            coast = Math.Clamp(coast, min, max);
            // The walk can revisit a coast it already tried: answer it with that trial.
            foreach (var c in tried)
                if (Math.Abs(c.Coast - coast) < tol) return c;
            // The FIRST trial always runs. Past it, a search that is out of time stops:
            // <c>stopped</c> is set and every remaining trial is skipped.
            if (tried.Count > 0 && outOfTime is not null && outOfTime()) { stopped = true; return null!; }
            // The COLD trial runs the caller's cold test when one is given.
            var c_ = (cold && testCold is not null ? testCold : test)(coast);
            // The stored coast is forced to the requested one so the cache lookup and the final
            // answer use the coast that was asked for.
            if (Math.Abs(c_.Coast - coast) > 1e-9) c_ = c_ with { Coast = coast };
            tried.Add(c_);
            return c_;
        }

        var start_ = start;
        var lo = double.NaN;
        var hi = double.NaN;
        // With the list still empty, the time check is skipped, so this first trial is never null.
        var first = Test(start_);
        if (first is { Physical: true })
        {
            lo = start_;
            foreach (var step in o.UpStepsS)
            {
                // Steps are offsets from the start, not from the last probe. For start 10, max 13
                // and steps 1, 2, 4, 8, it tries 11, 12 and 13, then stops once the next step is
                // capped back at 13.
                var next = Math.Min(start_ + step, max);
                if (next <= lo + 1e-9) break;
                var probe = Test(next);
                // A null probe means time ran out, so the walk stops and keeps what it has.
                if (probe is null) break;
                if (probe.Physical) lo = next;
                else { hi = next; break; }
            }
        }
        else if (first is not null)
        {
            // The starting coast is not physical: walk earlier until a coast is.
            hi = start_;
            foreach (var step in o.DownStepsS)
            {
                // Mirrors the upward walk: the first physical coast below ends it as lo, and every
                // failure lowers hi.
                var prev = Math.Max(start_ - step, min);
                if (prev >= hi - 1e-9) break;
                var probe = Test(prev);
                if (probe is null) break;
                if (probe.Physical) { lo = prev; break; }
                hi = prev;
            }
        }
        // Nothing physical at or below the start: try the upward steps cold, and walk on up
        // from the first physical one.
        if (!stopped && !double.IsFinite(lo))
        {
            int i;
            // Runs when the downward walk found nothing physical. Failing cold probes move on to
            // the next step, and a probe capped at max ends the pass.
            for (i = 0; i < o.UpStepsS.Length; i++)
            {
                var next = Math.Min(start_ + o.UpStepsS[i], max);
                if (next <= start_ + 1e-9) break;
                // A coast already in the cache returns its earlier result here instead of a cold
                // run.
                var probe = Test(next, true);
                if (probe is null) break;
                if (!probe.Physical)
                {
                    if (next >= max - 1e-9) break;
                    continue;
                }
                lo = next;
                // Once a cold step is physical, any old hi is dropped and a normal warm walk
                // continues over the remaining steps.
                hi = double.NaN;
                int j;
                for (j = i + 1; j < o.UpStepsS.Length; j++)
                {
                    var nextj = Math.Min(start_ + o.UpStepsS[j], max);
                    if (nextj <= lo + 1e-9) break;
                    var probej = Test(nextj);
                    if (probej is null) break;
                    if (probej.Physical) lo = nextj;
                    else { hi = nextj; break; }
                }
                // The pass ends after the first physical step, whether or not the warm walk found
                // a failing bound.
                break;
            }
        }
        // Bisection runs only with both bounds finite. A bracket of 11 to 12 with a 0.25 s
        // tolerance takes two probes (widths 1, 0.5, 0.25) and then stops.
        while (!stopped && double.IsFinite(lo) && double.IsFinite(hi) && hi - lo > o.ToleranceS)
        {
            var mid = 0.5 * (lo + hi);
            var probe = Test(mid);
            if (probe is null) break;
            if (probe.Physical) lo = mid; else hi = mid;
        }

        // The answer is the latest PHYSICAL coast among ALL the trials, not the frontier the walk
        // happened to leave; without one, the earliest workable coast.
        var found = double.NaN;
        foreach (var c in tried)
            if (c.Physical && !(c.Coast <= found)) found = c.Coast;
        if (double.IsFinite(found)) return new Result(true, found, start, tried, stopped);
        var earliest = double.NaN;
        foreach (var c in tried)
            if (c.Workable && !(c.Coast >= earliest)) earliest = c.Coast;
        // Here ReserveMet is false exactly when a workable coast was found; with nothing workable,
        // Found is false and ReserveMet stays true.
        return new Result(double.IsFinite(earliest), earliest, start, tried, stopped, "", !double.IsFinite(earliest));
    }

    /// <summary>The judge's limits: where the catch has to end, how much phantom velocity a plan
    /// may carry, and the mass floor. <see cref="For"/> takes the phantom bound from the end speed.</summary>
    public sealed record Limits(double PhantomVelMs, double EndPosM, double EndSpeedMs, double MassFloorKg)
    {
        public static Limits For(CatchCorridorValues values, double fallbackPosM, double fallbackSpeedMs)
        {
            // The end speed serves as both the phantom velocity bound and the end speed bound; the
            // fallbacks apply when values are null or their entries are not positive.
            var end_ = values?.Envelope is { EndSpeedMs: > 0 } env ? env.EndSpeedMs : fallbackSpeedMs;
            var r = values?.Funnel is { R0: > 0 } f ? f.R0 : fallbackPosM;
            // A missing mass floor becomes 0, which turns off the mass check in Judge.
            return new Limits(end_, r, end_, values?.MassFloorKg ?? 0);
        }
    }

    public readonly record struct Phantom(double PosM, double VelMs, double Z, double Vz)
    {
        /// <summary>
        /// The NaN fields make Judge's negated comparisons fail, so a plan with unknown phantom is
        /// never physical.
        /// </summary>
        public static readonly Phantom Unknown = new(double.NaN, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>One tested starting coast. <c>Why</c> says why it is not physical; empty when it is.</summary>
    public sealed record Candidate
    {
        public double Coast { get; init; }
        public bool Solved { get; init; }
        /// <summary>
        /// The defaults (infinite gate, NaN elsewhere) make any field left unset fail Judge.
        /// </summary>
        public double Gate { get; init; } = double.PositiveInfinity;
        public double Burn { get; init; } = double.NaN;
        public double Whole { get; init; } = double.NaN;
        public Phantom Phantom { get; init; } = Phantom.Unknown;
        public CatchExcess Excess { get; init; }
        public double EndMassKg { get; init; } = double.NaN;
        public double MassFloorKg { get; init; } = double.NaN;
        public double EndMissM { get; init; } = double.NaN;
        public double EndSpeedMissMs { get; init; } = double.NaN;
        public double IgnitionHeightM { get; init; } = double.NaN;
        public double ReserveOver { get; init; } = double.NaN;
        public double ReserveShare { get; init; } = double.NaN;
        public double Ms { get; init; } = double.NaN;
        public string Why { get; init; } = "";

        public bool Physical => Solved && Why.Length == 0;

        /// <summary>
        /// <see cref="Physical"/>, or solved with only a thrust-reserve complaint
        /// (the <see cref="ReservePrefix"/> reason <see cref="Judge"/> gives).
        /// </summary>
        public bool Workable => Solved && (Why.Length == 0 || Why.StartsWith(ReservePrefix, System.StringComparison.Ordinal));

        /// <summary>
        /// Mass is shown relative to the candidate's own floor, not the floor in Limits, and a
        /// reason is printed in place of PHYSICAL.
        /// </summary>
        public string Text() => Solved
            ? FormattableString.Invariant($"{Coast:F2} s (lit {IgnitionHeightM:F0} m, burn {Burn:F1} s): gate {Gate:F2}, whole {Whole:F2}x, phantom {Phantom.VelMs:F2} m/s {Phantom.PosM:F1} m, corridor {Excess?.Worst ?? 0:F2}{(Excess is { Worst: > 0 } excess ? " " + excess.Family : "")}{(Excess is { KeepOutInsideM: > 0 } keepOut ? FormattableString.Invariant($" HULL {keepOut.KeepOutInsideM:F1} m INSIDE {keepOut.KeepOutInsideBox}") : "")}, reserve {ReserveShare:F2} used {ReserveOver:+0.00;-0.00}, mass {(double.IsFinite(EndMassKg) ? EndMassKg - MassFloorKg : double.NaN):+0;-0} kg, end {EndMissM:F2} m {EndSpeedMissMs:F2} m/s -> {(Physical ? "PHYSICAL" : Why)}")
            : FormattableString.Invariant($"{Coast:F2} s: {(Why.Length > 0 ? Why : "no plan")}");
    }

    public sealed record Options
    {
        /// <summary>
        /// Each walk stops once a step lands at or behind the previous point, so only an ascending
        /// list lets every step reach further.
        /// </summary>
        public double[] UpStepsS { get; init; } = [1, 2, 4, 8];
        public double[] DownStepsS { get; init; } = [1, 2, 4, 8, 16];
        /// <summary>
        /// Bisection stops once the bracket is no wider than this.
        /// </summary>
        public double ToleranceS { get; init; } = 0.25;
        public double MinCoastS { get; init; }
        public double MaxCoastS { get; init; } = double.PositiveInfinity;
    }

    /// <summary>
    /// The search's answer. With <see cref="ReserveMet"/>, <c>Coast</c> is the latest PHYSICAL start;
    /// without it, no coast was physical and <c>Coast</c> is the <b>earliest workable</b> one.
    /// <c>Found</c> says whether either was recorded at all.
    /// </summary>
    public sealed record Result(bool Found, double Coast, double StartCoast, IReadOnlyList<Candidate> Tried, bool OutOfTime, string Note = "", bool ReserveMet = true)
    {
        public int Tests => Tried.Count;
        /// <summary>
        /// Repeats Run's choice from Tried: the earliest workable coast when the reserve is not
        /// met, otherwise the latest physical one.
        /// </summary>
        public Candidate Best => !Found ? null!
            : !ReserveMet ? Tried.Where(c => c.Workable).MinBy(c => c.Coast)!
            : Tried.Where(c => c.Physical).MaxBy(c => c.Coast)!;

        /// <summary>
        /// ReserveMet is true here so that Text reports "no physical ignition" rather than a
        /// reserve shortfall.
        /// </summary>
        public static Result Nothing(double startCoast, string note) => new(false, double.NaN, startCoast, [], false, note, true);

        public string Text()
        {
            var head = Found
                ? ReserveMet
                    ? FormattableString.Invariant($"from a {StartCoast:F2} s coast, the latest physical ignition is in {Coast:F2} s")
                    : FormattableString.Invariant($"from a {StartCoast:F2} s coast, NONE MEETS THE THRUST RESERVE: the earliest workable ignition is in {Coast:F2} s")
                : FormattableString.Invariant($"from a {StartCoast:F2} s coast, no physical ignition");
            if (Note.Length > 0) head += $" ({Note})";
            if (OutOfTime) head += ", OUT OF TIME";
            // Lists every trial in the order it ran, cached revisits excepted.
            return $"{head}, {Tests} tests: {string.Join("; ", Tried.Select(c => c.Text()))}";
        }
    }
}
