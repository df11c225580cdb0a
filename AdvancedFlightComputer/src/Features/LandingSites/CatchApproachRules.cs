/*
 * Decides how a returning stage approaches a catch: where the bellyflop aims, when control passes
 * to the landing burn, when to wave off or keep waiting on a cold solve, and where climb, hover
 * and apron points sit clear of the site's boxes. The static rules keep no state, so callers own
 * the order of calls. CatchIgnitionCommit fits successive plans' ignition times to judge whether
 * ignition has settled, and CatchPlanHoldText reads it directly. HandoverDue takes planCommitted
 * and marginLow flags, the same kind of verdict CatchIgnitionCommit.Committed and
 * CatchMarginTracker.Low hold.
 */
using System;
using System.Collections.Generic;
using AdvancedFlightComputer.Guidance.Scvx;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
namespace AdvancedFlightComputer.Features.LandingSites;

internal static class CatchApproachRules
{
    /// <summary>
    /// Upper bound on how long before ignition a low catch margin may force an early handover;
    /// HandoverDue uses it by default.
    /// </summary>
    public const double CatchMarginHandoverLeadMaxS = 10;
    public const double CommitWindowLeads = 2;
    /// <summary>
    /// A fitted slope of ignition time against plan time must stay within this tolerance, even
    /// after adding CommitSigmas uncertainties, for the ignition to count as settled.
    /// </summary>
    public const double CommitRateTolerance = 0.5;
    public const double CommitSigmas = 2;
    /// <summary>
    /// NoPlanBackstop defaults: wave off 20 s before mode end, but only after no plan has existed
    /// for at least 3 s.
    /// </summary>
    public const double NoPlanWaveOffLeadS = 20;
    public const double NoPlanWaveOffAfterS = 3;
    /// <summary>
    /// Cold-gate tuning: judge over the last 4 gates; a last gate above twice the best means the
    /// solve ran off; iterate seeds need a last gate of at most 5; a recent gate within 1.5 counts
    /// as near.
    /// </summary>
    public const int ColdGateWindow = 4;
    public const double ColdGateRunOffShare = 2;
    public const double ColdIterateSeedMaxGate = 5;
    public const double ColdGateNearRatio = 1.5;
    public const int ColdGateNearExtraIterations = 4;
    public const int CatchIterateSeedFromRestart = 2;

    /// <summary>
    /// Overfly aims overflyM along the reverse of the open vector. An open catch whose open vector
    /// is longer than 0.5 aims short along it. Otherwise it aims short along the bearing. Negative
    /// distances clamp to zero, so aimShortM -30 on bearing (1,0) gives (0,0), and 40 gives (40,0).
    /// </summary>
    public static (double X, double Y) BellyflopAimOffset(double aimShortM, double bearingX, double bearingY,
        bool catchOverfly, double overflyM, double openX, double openY, bool catchOpen = false)
    {
        if (catchOverfly && double.IsFinite(openX) && double.IsFinite(openY))
            return (-Math.Max(overflyM, 0) * openX, -Math.Max(overflyM, 0) * openY);
        if (catchOpen && double.IsFinite(openX) && double.IsFinite(openY) && openX * openX + openY * openY > 0.25)
            return (Math.Max(aimShortM, 0) * openX, Math.Max(aimShortM, 0) * openY);
        return (Math.Max(aimShortM, 0) * bearingX, Math.Max(aimShortM, 0) * bearingY);
    }

    /// <summary>
    /// Dot product of offset and bearing; with a unit bearing this is the signed distance along
    /// track, so (40,0) on bearing (1,0) reads 40.
    /// </summary>
    public static double AlongTrack((double X, double Y) offset, double bearingX, double bearingY)
        => offset.X * bearingX + offset.Y * bearingY;

    public static CatchPlanHold CatchPlanHoldWhy(bool committed)
        => committed ? CatchPlanHold.None : CatchPlanHold.Uncommitted;

    /// <summary>
    /// Returns empty unless the Uncommitted flag is set. Rate is the slope of ignition against plan
    /// time, so the time left to ignition falls by 1 - Rate seconds each second, and a settled
    /// ignition reads about 1. With no commit or no finite rate, only the plan count and span are
    /// reported.
    /// </summary>
    public static string CatchPlanHoldText(CatchPlanHold why, CatchIgnitionCommit? commit)
    {
        if ((why & CatchPlanHold.Uncommitted) == 0)
            return "";
        if (commit == null || !double.IsFinite(commit.Rate))
            return FormattableString.Invariant(
                $"ITS IGNITION NOT COMMITTED: {commit?.WindowCount ?? 0} PLANS OVER {(commit != null && double.IsFinite(commit.WindowSpanS) ? commit.WindowSpanS : 0):F1} s, TOO FEW TO TELL");
        string rate = FormattableString.Invariant(
            $"ITS IGNITION NOT COMMITTED: THE TIME TO IT FELL {1 - commit.Rate:F2} s A SECOND (+-{commit.RateUncertainty:F2}) OVER {commit.WindowSpanS:F1} s OF {commit.WindowCount} PLANS");
        // Names both half-window rates only when both halves fitted but disagree; every other
        // uncommitted case ends by saying the fall rate is not about 1.
        if (!commit.Steady && double.IsFinite(commit.OlderRate) && double.IsFinite(commit.NewerRate))
            return rate + FormattableString.Invariant(
                $", NOT STEADY: {1 - commit.OlderRate:F2} (+-{commit.OlderRateUncertainty:F2}) OVER THE OLDER HALF, {1 - commit.NewerRate:F2} (+-{commit.NewerRateUncertainty:F2}) OVER THE NEWER");
        return rate + ", NOT ABOUT 1";
    }

    /// <summary>
    /// Handover is the earliest of leadS before ignition, impactLeadS before mode end, and
    /// turn-away. Example: now 100, ignition 110, lead 5, mode end 130, impact lead 12 and
    /// turn-away infinite give deadlines 105 and 118. That returns (105, None) until now reaches
    /// 105, then (105, BeforeIgnition).
    /// </summary>
    public static (double Handover, HandoverReason Why) HandoverDue(double now, double ignition, double leadS,
        double modeEnd, double impactLeadS, double turnAway, bool isCatch, bool marginLow,
        double marginLeadMaxS = CatchMarginHandoverLeadMaxS, bool planCommitted = true)
    {
        double ignDue = ignition - Math.Max(leadS, 0);
        double endDue = modeEnd - Math.Max(impactLeadS, 0);
        // An uncommitted catch's ignition is still moving, so neither ignition nor turn-away
        // bounds the handover; only the mode-end deadline remains.
        if (isCatch && !planCommitted)
        {
            ignDue = double.PositiveInfinity;
            turnAway = double.PositiveInfinity;
        }
        double hand = Math.Min(Math.Min(ignDue, endDue), turnAway);
        // A low-margin catch hands over at once, but only within marginLeadMaxS of ignition; with
        // ignition 110 and the default 10 s, that starts at 100. The negated comparison means a
        // NaN ignition does not block it.
        if (isCatch && marginLow && now < hand && !(now < ignition - marginLeadMaxS))
            return (now, HandoverReason.CatchMargin);
        // Before the deadline, the planned time returns with no reason; a NaN deadline also lands
        // here.
        if (!(now >= hand))
            return (hand, HandoverReason.None);
        // Once due, the reason names the deadline that came first. Turn-away wins ties, and
        // ignition wins a tie with mode end.
        var why = now >= turnAway && turnAway <= Math.Min(ignDue, endDue) ? HandoverReason.TurnAway
            : ignDue <= endDue ? HandoverReason.BeforeIgnition : HandoverReason.BeforeImpact;
        return (hand, why);
    }

    /// <summary>
    /// A null excess reads as zero margin.
    /// </summary>
    public static double MarginReading(CatchExcess? excess) => excess?.GeometryWorst ?? 0;

    /// <summary>
    /// Acts only when no plan is ready, mode end is finite, and no plan has existed for
    /// NoPlanWaveOffAfterS. With mode end 200 and defaults, a running standby is forced to hand
    /// over from 188. A wave-off is called once from 180, unless a cold solve is worth waiting for.
    /// </summary>
    public static NoPlanAction NoPlanBackstop(double now, double modeEnd, bool planReady, double noPlanForS,
        bool standbyRunning, bool wavedOff, double waveOffLeadS = NoPlanWaveOffLeadS, double impactLeadS = 12,
        bool coldSolveWorthWaiting = false)
    {
        if (planReady || !double.IsFinite(modeEnd) || noPlanForS < NoPlanWaveOffAfterS)
            return NoPlanAction.None;
        if (standbyRunning && now >= modeEnd - Math.Max(impactLeadS, 0))
            return NoPlanAction.ForceHandover;
        if (!wavedOff && now >= modeEnd - Math.Max(waveOffLeadS, 0) && !coldSolveWorthWaiting)
            return NoPlanAction.WaveOff;
        return NoPlanAction.None;
    }

    /// <summary>
    /// Waits only with more than ColdGateWindow gates, when the gate is still falling or the least
    /// finite gate of the last four is within ColdGateNearRatio. Unlike ColdGateStillFalling, a
    /// short history returns false here.
    /// </summary>
    public static bool ColdSolveWorthWaiting(IReadOnlyList<double> gates, int iterationsLeft)
    {
        if (gates == null || gates.Count <= ColdGateWindow)
            return false;
        if (ColdGateStillFalling(gates, iterationsLeft))
            return true;
        double recent = double.PositiveInfinity;
        for (int i = gates.Count - ColdGateWindow; i < gates.Count; i++)
            if (double.IsFinite(gates[i]))
                recent = Math.Min(recent, gates[i]);
        return recent <= ColdGateNearRatio;
    }

    /// <summary>
    /// A short history counts as still falling. Non-finite or negative gates count as infinite.
    /// Best is the minimum over all gates, and fallen is the minimum before the last window.
    /// </summary>
    public static bool ColdGateStillFalling(IReadOnlyList<double> gates, int iterationsLeft, int window = ColdGateWindow)
    {
        if (gates == null || gates.Count <= window)
            return true;
        int n = gates.Count;
        double fallen = double.PositiveInfinity, best = double.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            double g = double.IsFinite(gates[i]) && gates[i] >= 0 ? gates[i] : double.PositiveInfinity;
            if (i < n - window)
                fallen = Math.Min(fallen, g);
            best = Math.Min(best, g);
        }
        if (!double.IsFinite(best))
            return false;
        double tip = gates[n - 1];
        // A last gate more than twice the best means the solve has run off.
        if (double.IsFinite(tip) && tip > ColdGateRunOffShare * best)
            return false;
        // A best gate at or below 1 has nothing left to extrapolate, and a history with no gates
        // before the window has no drop to measure, so both count as falling.
        if (best <= 1 || !double.IsFinite(fallen))
            return true;
        // No gain across the last window means the gate has stopped falling.
        if (!(best < fallen))
            return false;
        // Extrapolates the per-window drop to a gate of 1. Example: fallen 8 and best 4 with
        // window 4 need log 4 / log 2 = 2 windows, or 8 iterations, so this holds with 8 or more
        // left.
        return Math.Log(best) / Math.Log(fallen / best) * window <= Math.Max(iterationsLeft, 0);
    }

    /// <summary>
    /// Stalled means more nodes are needed and the gate is not falling fast enough. A history
    /// shorter than stallIterations plus the window still passes when a recent finite gate is
    /// within ColdGateNearRatio.
    /// </summary>
    public static bool CatchColdStalled(bool needsMoreNodes, IReadOnlyList<double> gates, int iterationsLeft,
        int stallIterations = 12)
    {
        if (!needsMoreNodes || ColdGateStillFalling(gates, iterationsLeft))
            return false;
        if (gates != null && gates.Count < stallIterations + ColdGateWindow)
        {
            double recent = double.PositiveInfinity;
            for (int i = Math.Max(gates.Count - ColdGateWindow, 0); i < gates.Count; i++)
                if (double.IsFinite(gates[i]))
                    recent = Math.Min(recent, gates[i]);
            if (recent <= ColdGateNearRatio)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Restarts when the stall test fails, given coldLimit - coldIterations iterations left, or
    /// when the limit is reached. A restart reuses the iterate's sigma and coast only when
    /// iterating is allowed, the last gate is finite and at most ColdIterateSeedMaxGate, sigma is
    /// positive and coast is non-negative. Otherwise the seeds return.
    /// </summary>
    public static (bool Restart, double Sigma, double Coast, bool Iterate) CatchColdRestart(bool needsMoreNodes,
        int coldIterations, int coldLimit, IReadOnlyList<double> gates, double iterSigma, double iterCoast,
        double seedSigma, double seedCoast, bool iterateSeeds = true, int stallIterations = 12)
    {
        if (!CatchColdStalled(needsMoreNodes, gates, coldLimit - coldIterations, stallIterations)
            && coldIterations < coldLimit)
            return (false, seedSigma, seedCoast, false);
        double last = (gates != null && gates.Count > 0) ? gates[gates.Count - 1] : double.PositiveInfinity;
        if (iterateSeeds && double.IsFinite(last) && last <= ColdIterateSeedMaxGate
            && double.IsFinite(iterSigma) && iterSigma > 0 && double.IsFinite(iterCoast) && iterCoast >= 0)
            return (true, iterSigma, iterCoast, true);
        return (true, seedSigma, seedCoast, false);
    }

    /// <summary>
    /// Late only when the touchdown flies; a lit engine, or a centre of mass not at least lateM
    /// above the catch, then makes it late, and a NaN height counts as late.
    /// </summary>
    public static bool WaveOffIsLate(bool touchdownFlies, bool engineLit, double comAboveCatchM, double lateM)
        => touchdownFlies && (engineLit || !(comAboveCatchM >= lateM));

    /// <summary>
    /// Lies outM along the open vector and upM up, both clamped to non-negative.
    /// </summary>
    public static (double X, double Y, double Up) HoverPoint(double openX, double openY, double outM, double upM)
        => (Math.Max(outM, 0) * openX, Math.Max(outM, 0) * openY, Math.Max(upM, 0));

    /// <summary>
    /// Along follows the open vector and across follows it turned a quarter turn counterclockwise,
    /// (-openY, openX). With open (0,1), along 10 and across 3 give (-3, 10).
    /// </summary>
    public static (double X, double Y) ApronPoint(double openX, double openY, double alongM, double acrossM)
        => (alongM * openX - acrossM * openY, alongM * openY + acrossM * openX);

    /// <summary>
    /// Keeps 1.2 times the divert mass in reserve and spends the rest climbing from nowM. Example:
    /// 1000 kg with a 500 kg divert leaves 400 kg, and at 2 kg/m from 100 m that affords 300 m. A
    /// wanted 350 m with least 250 m clips to 300. A least of 320 m is unaffordable and returns
    /// 320.
    /// </summary>
    public static double ClimbHeightM(double wantedM, double leastM, double nowM,
        double propellantKg, double climbKgPerM, double divertKg,
        out bool clipped, out bool unaffordable)
    {
        clipped = false;
        unaffordable = false;
        double spare = propellantKg - 1.2 * Math.Max(divertKg, 0);
        double rate = Math.Max(climbKgPerM, 0.0);
        double affordabilityHeight = rate > 0 ? nowM + spare / rate : double.PositiveInfinity;
        double height = Math.Max(wantedM, leastM);
        if (affordabilityHeight < height)
        {
            clipped = true;
            height = affordabilityHeight;
        }
        // The unaffordable result is the least height, but never below the current height.
        if (height < leastM || spare <= 0)
        {
            unaffordable = true;
            return Math.Max(leastM, nowM);
        }
        return height;
    }

    /// <summary>
    /// Returns the index of the first finite candidate whose column, from base to heightM, stays at
    /// least radiusM + clearM from every box, or -1 if none does. It samples every heightM/8 but no
    /// finer than 0.5 m, so 40 m checks nine heights from 0 to 40. The epsilon keeps the top
    /// sample.
    /// </summary>
    public static int FirstClearCandidate(IReadOnlyList<(double X, double Y, double Z)> candidates,
        IReadOnlyList<CatchSiteBox> boxes, double radiusM, double heightM, double clearM)
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            var (x, y, baseZ) = candidates[i];
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(baseZ))
                continue;
            bool clear = true;
            foreach (var box in boxes)
                for (double h = 0; h <= Math.Max(heightM, 0) + 1e-9 && clear; h += Math.Max(heightM / 8, 0.5))
                    if (BoxDistance(box, x, y, baseZ + h) < radiusM + clearM)
                        clear = false;
            if (clear)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Projects the offset onto the three box axes and keeps only the excess beyond each
    /// half-extent. The length of that excess is zero inside the box, and it is the true distance
    /// when the axes are unit length and mutually perpendicular.
    /// </summary>
    public static double BoxDistance(CatchSiteBox b, double x, double y, double z)
    {
        double dx = x - b.Center[0], dy = y - b.Center[1], dz = z - b.Center[2];
        var a2 = b.Across;
        double along = Math.Max(Math.Abs(dx * b.Along[0] + dy * b.Along[1] + dz * b.Along[2]) - b.HalfAlong, 0);
        double across = Math.Max(Math.Abs(dx * a2[0] + dy * a2[1] + dz * a2[2]) - b.HalfAcross, 0);
        double up = Math.Max(Math.Abs(dx * b.Up[0] + dy * b.Up[1] + dz * b.Up[2]) - b.HalfUp, 0);
        return Math.Sqrt(along * along + across * across + up * up);
    }

    /// <summary>
    /// A box reaches up to its centre height, plus each half-extent times the size of that axis's
    /// vertical component, plus its margin. belowComM is added to the highest reach; with no boxes
    /// the result is 0.
    /// </summary>
    public static double TailClearHeightM(IReadOnlyList<CatchSiteBox> boxes, double belowComM)
    {
        double top = double.NegativeInfinity;
        foreach (var b in boxes)
        {
            double reach = b.Center[2] + Math.Abs(b.Along[2]) * b.HalfAlong
                + Math.Abs(b.Across[2]) * b.HalfAcross + Math.Abs(b.Up[2]) * b.HalfUp + b.MarginM;
            top = Math.Max(top, reach);
        }
        return double.IsFinite(top) ? top + Math.Max(belowComM, 0) : 0;
    }

    /// <summary>
    /// Within windowS of the end, turns the held bearing toward the reverse of the open vector by
    /// at most rateDegS times dtS per call; otherwise the held bearing stays. Example: 10 deg/s
    /// over 0.1 s allows a 1 degree step. A turned result is unit length.
    /// </summary>
    public static (double BearingX, double BearingY) CatchFlipBearing(double heldX, double heldY,
        double openX, double openY, double timeToEndS, double windowS, double rateDegS, double dtS)
    {
        if (!double.IsFinite(openX) || !double.IsFinite(openY) || !(windowS > 0) || !(timeToEndS <= windowS))
            return (heldX, heldY);
        double heldArc = Math.Atan2(heldY, heldX);
        double flip = CatchAimRules.Wrap(Math.Atan2(-openY, -openX) - heldArc);
        double cap = Math.Max(rateDegS, 0) * Math.PI / 180 * Math.Max(dtS, 0);
        double arc = heldArc + Math.Clamp(flip, -cap, cap);
        return (Math.Cos(arc), Math.Sin(arc));
    }
}

/// <summary>
/// Low is set after two readings in a row that are at least LowAt and have grown at least
/// GrowthAtLeast above the least reading since reset. Example: 0.2, 0.6, 0.7 sets Low on 0.7. A
/// reading of 0.5 after a least of 0.3 grew only 0.2 and resets the run.
/// </summary>
internal sealed class CatchMarginTracker
{
    public const double LowAt = 0.5;
    public const double GrowthAtLeast = 0.25;
    public const double NotMetAt = 1;

    private double _least = double.PositiveInfinity;
    private int _runs;
    private bool _structural;

    public bool Low { get; private set; }
    /// <summary>
    /// True until the first finite reading after a reset.
    /// </summary>
    public bool Fresh => double.IsPositiveInfinity(_least);
    public double Last { get; private set; }

    public void Reset()
    {
        _runs = 0;
        _least = double.PositiveInfinity;
        _structural = false;
        Low = false;
        Last = 0;
    }

    /// <summary>
    /// Non-finite readings leave all state unchanged. Returns true only for the first finite
    /// reading after a reset, and only when it is already at least NotMetAt.
    /// </summary>
    public bool Note(double worst)
    {
        if (!double.IsFinite(worst))
            return false;
        bool first = double.IsPositiveInfinity(_least);
        Last = worst;
        _least = Math.Min(_least, worst);
        bool low = worst >= LowAt && worst - _least >= GrowthAtLeast;
        _runs = low ? _runs + 1 : 0;
        Low = _runs >= 2;
        if (first && worst >= NotMetAt && !_structural)
        {
            _structural = true;
            return true;
        }
        return false;
    }
}

/// <summary>
/// Keeps plans inside a sliding window of plan times. Ignition counts as settled when a line fitted
/// to ignition against plan time has a slope near zero and the older and newer halves agree.
/// </summary>
internal sealed class CatchIgnitionCommit
{
    /// <summary>
    /// Pairs of plan time and ignition time, in ascending plan time.
    /// </summary>
    private readonly List<(double At, double Ignition)> _plans = new();
    /// <summary>
    /// The plan object noted last; a null plan never matches it.
    /// </summary>
    private object? _last;

    public double Rate { get; private set; } = double.NaN;
    public double RateUncertainty { get; private set; } = double.NaN;
    public double WindowSpanS { get; private set; } = double.NaN;
    public double OlderRate { get; private set; } = double.NaN;
    public double NewerRate { get; private set; } = double.NaN;
    public double OlderRateUncertainty { get; private set; } = double.NaN;
    public double NewerRateUncertainty { get; private set; } = double.NaN;
    public int Count => _plans.Count;
    public int WindowCount { get; private set; }
    public bool Committed { get; private set; }
    public bool Steady { get; private set; }

    public void Reset()
    {
        _plans.Clear();
        _last = null;
        Rate = RateUncertainty = WindowSpanS = OlderRate = NewerRate = OlderRateUncertainty = NewerRateUncertainty = double.NaN;
        WindowCount = 0;
        Committed = Steady = false;
    }

    /// <summary>
    /// Returns false only for a non-null plan that was already noted last. A non-finite time clears
    /// the verdicts but keeps the window. A plan time earlier than the newest starts a fresh
    /// history, and plans more than windowS older than this one are dropped.
    /// </summary>
    public bool Note(object? plan, double at, double ignition, double windowS)
    {
        if (plan != null && ReferenceEquals(plan, _last))
            return false;
        _last = plan;
        if (!double.IsFinite(at) || !double.IsFinite(ignition))
        {
            Committed = Steady = false;
            Rate = RateUncertainty = OlderRate = NewerRate = OlderRateUncertainty = NewerRateUncertainty = double.NaN;
            return true;
        }
        if (_plans.Count > 0 && at < _plans[_plans.Count - 1].At)
            _plans.Clear();
        _plans.Add((at, ignition));
        double window = Math.Max(windowS, 0);
        _plans.RemoveAll(p => p.At < at - window - 1e-9);
        Judge(window);
        return true;
    }

    private void Judge(double window)
    {
        int n = _plans.Count;
        WindowCount = n;
        WindowSpanS = n > 0 ? _plans[n - 1].At - _plans[0].At : double.NaN;
        Committed = Steady = false;
        Rate = RateUncertainty = OlderRate = NewerRate = OlderRateUncertainty = NewerRateUncertainty = double.NaN;
        // Needs at least three plans spread over a positive span.
        if (n < 3 || !(WindowSpanS > 0))
            return;
        if (!Fit(0, n, out var rate, out var se))
            return;
        // Mean plan spacing sets an uncertainty floor of dt / window, so sparse plans always carry
        // at least that much uncertainty.
        double dt = WindowSpanS / (n - 1);
        Rate = rate;
        RateUncertainty = Math.Max(se, window > 0 ? dt / window : double.PositiveInfinity);
        // Coverage counts one spacing past the span, so 11 plans 1 s apart in a 10 s window pass.
        bool covered = WindowSpanS + dt >= window - 1e-9;
        double mid = _plans[0].At + WindowSpanS / 2;
        // Splits the plans at the midpoint time. Each half needs three plans, and its uncertainty
        // floor uses half the window.
        int split = _plans.FindIndex(p => p.At > mid);
        double halfWindow = window / 2;
        if (split >= 3 && n - split >= 3 && Fit(0, split, out var olderRate, out var olderSe)
            && Fit(split, n, out var newerRate, out var newerSe))
        {
            OlderRate = olderRate;
            NewerRate = newerRate;
            OlderRateUncertainty = Math.Max(olderSe, halfWindow > 0 ? dt / halfWindow : double.PositiveInfinity);
            NewerRateUncertainty = Math.Max(newerSe, halfWindow > 0 ? dt / halfWindow : double.PositiveInfinity);
            // The halves agree when their rates differ by at most CommitRateTolerance plus
            // CommitSigmas combined uncertainties.
            Steady = Math.Abs(olderRate - newerRate)
                <= CatchApproachRules.CommitRateTolerance + CatchApproachRules.CommitSigmas * Math.Sqrt(OlderRateUncertainty * OlderRateUncertainty + NewerRateUncertainty * NewerRateUncertainty);
        }
        // Commitment needs full coverage, agreeing halves, and a slope that stays within tolerance
        // after two uncertainties are added. For 11 plans 1 s apart in 10 s, the floor is 0.1, so
        // the slope must be within 0.3 at best.
        Committed = covered && Steady && Math.Abs(rate) + CatchApproachRules.CommitSigmas * RateUncertainty <= CatchApproachRules.CommitRateTolerance;
    }

    /// <summary>
    /// Least-squares slope of ignition against plan time over [from, to), with its standard error
    /// from the residuals over m - 2 degrees of freedom. The fit fails with fewer than three plans
    /// or with all plans at one time.
    /// </summary>
    private bool Fit(int from, int to, out double rate, out double se)
    {
        rate = se = double.NaN;
        int m = to - from;
        if (m < 3)
            return false;
        double meanAt = 0, meanIgn = 0;
        for (int i = from; i < to; i++) { meanAt += _plans[i].At; meanIgn += _plans[i].Ignition; }
        meanAt /= m;
        meanIgn /= m;
        double sxx = 0, sxy = 0;
        for (int i = from; i < to; i++)
        {
            sxx += (_plans[i].At - meanAt) * (_plans[i].At - meanAt);
            sxy += (_plans[i].At - meanAt) * (_plans[i].Ignition - meanIgn);
        }
        if (!(sxx > 0))
            return false;
        rate = sxy / sxx;
        double rss = 0;
        for (int i = from; i < to; i++)
        {
            double residual = _plans[i].Ignition - (meanIgn + rate * (_plans[i].At - meanAt));
            rss += residual * residual;
        }
        se = Math.Sqrt(rss / (m - 2) / sxx);
        return true;
    }
}
