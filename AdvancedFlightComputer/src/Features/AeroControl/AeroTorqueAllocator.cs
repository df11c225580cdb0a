/*
 * Turns a three-axis moment demand into deflections for tabulated control surfaces and duty levels
 * for optional backup torque columns. Allocate works out each surface's live range from its table
 * and per-step limit. It then calls SolvePass repeatedly. SolvePass linearises the curves into
 * chord segments, through SegmentsWithin with AddDirection or SecantsWithin with AddSplitSecant,
 * builds one linear program and reads back deflections and duties. TrueCost scores each answer on
 * the exact interpolated torque from Evaluate and At, and a trust window around the best answer
 * widens or shrinks with that score. All working arrays and lists are instance fields reused by
 * every call.
 */
namespace AdvancedFlightComputer.Features.AeroControl;

/// <summary>
/// Allocates a body moment demand across several deflecting control surfaces. Each surface
/// contributes one three-dimensional torque and one three-dimensional force at every deflection.
/// Wind tunnel curves use deflections in increasing order. The demand is met by successive linear
/// programs over piecewise-linear chords of those curves. The residual is weighted per axis and
/// charged by its L1 magnitude. Every degree away from neutral and every degree away from the
/// current deflection is charged too. Backup torque columns with a finite, nonnegative cost may
/// spend unused demand; a negative or non-finite cost leaves that column disabled without
/// suppressing the surfaces.
/// </summary>
internal sealed class AeroTorqueAllocator
{
    /// <summary>
    /// Multiplies the steepest torque slope into the price per degree off neutral; a steepest slope
    /// of 5 torque units per degree gives a price of 0.005.
    /// </summary>
    private const double DegreePriceShare = 1.0e-3;
    private const double DeflectionFloorDeg = 1.0e-3;
    private const double ChangePriceShare = 5.0e-4; // charge for moving a surface off its current deflection, per share of the price

    /// <summary>
    /// Per surface, the tabulated deflections in degrees; _torque and _force hold three values per
    /// entry in the same order, so entry j sits at 3j, 3j+1 and 3j+2.
    /// </summary>
    private readonly double[][] _deflection;
    private readonly double[][] _torque;
    private readonly double[][] _force;
    /// <summary>
    /// Refilled by each Allocate call: the clamped present deflection, and in _lo and _hi the range
    /// it may reach on this call.
    /// </summary>
    private readonly double[] _current;
    private readonly double[] _lo;
    private readonly double[] _hi;
    /// <summary>
    /// _best keeps the cheapest answer found, _trial receives each pass's answer and _anchor is the
    /// centre of the next pass's window; the duty arrays mirror them for backup columns and only
    /// grow.
    /// </summary>
    private readonly double[] _best;
    private readonly double[] _trial;
    private readonly double[] _anchor;
    private double[] _bestDuty = [];
    private double[] _trialDuty = [];
    private double[] _anchorDuty = [];
    /// <summary>
    /// Program buffers grow to the largest size seen and are cleared to the used length before each
    /// pass.
    /// </summary>
    private double[] _lpA = [];
    private double[] _lpCost = [];
    private double[] _lpB = [];
    /// <summary>
    /// Scratch lists reused by the segment builders; _segments is the list handed back to
    /// SolvePass, so it holds only the latest build.
    /// </summary>
    private readonly List<Segment> _segments = [];
    private readonly List<double> _points = [];
    private readonly List<double> _up = [];
    private readonly List<double> _down = [];
    private readonly List<(double From, double To)> _pieces = [];

    public int Count { get; }

    /// <summary>
    /// Every surface starts with a one-entry table at zero deflection with zero torque and force,
    /// so until SetSurface replaces it the surface is pinned at neutral and contributes nothing.
    /// </summary>
    public AeroTorqueAllocator(int count)
    {
        Count = count;
        _deflection = new double[count][];
        _torque = new double[count][];
        _force = new double[count][];
        _current = new double[count];
        _lo = new double[count];
        _hi = new double[count];
        _best = new double[count];
        _trial = new double[count];
        _anchor = new double[count];
        for (int i = 0; i < count; i++)
        {
            _deflection[i] = new double[1];
            _torque[i] = new double[3];
            _force[i] = new double[3];
        }
    }

    /// <summary>
    /// Copies the table and ignores values beyond three per deflection. At relies on the
    /// deflections being in increasing order, which is not checked here. An empty table or a short
    /// torque or force span throws before anything is replaced.
    /// </summary>
    public void SetSurface(int i, ReadOnlySpan<double> deflectionDeg, ReadOnlySpan<double> torque,
        ReadOnlySpan<double> force)
    {
        int n = deflectionDeg.Length;
        if (n == 0 || torque.Length < 3 * n || force.Length < 3 * n)
        {
            throw new ArgumentException("A surface needs a torque and a force at every deflection.");
        }

        _deflection[i] = deflectionDeg.ToArray();
        _torque[i] = torque.Slice(0, 3 * n).ToArray();
        _force[i] = force.Slice(0, 3 * n).ToArray();
    }

    /// <summary>
    /// One share of the steepest tabulated torque slope over the surfaces whose curves tabulate
    /// neutral, searched outward from neutral in both directions; one share of unity when there is
    /// none.
    /// </summary>
    private double DegreePriceFromCurves()
    {
        // Only surfaces whose table holds an exact zero count, and the two loops together cover
        // every interval of such a curve. For deflections -10, 0, 10 with torque X of -50, 0, 30,
        // the slopes are 5 and 3, so the price is 0.005.
        double steepest = 0d;
        for (int i = 0; i < Count; i++)
        {
            double[] deflection = _deflection[i];
            double[] torque = _torque[i];
            int neutral = Array.IndexOf(deflection, 0d);
            if (neutral < 0)
            {
                continue;
            }

            for (int j = neutral; j + 1 < deflection.Length; j++)
            {
                steepest = Math.Max(steepest, SegmentSlopeNorm(deflection, torque, j, j + 1));
            }

            for (int j = neutral; j - 1 >= 0; j--)
            {
                steepest = Math.Max(steepest, SegmentSlopeNorm(deflection, torque, j, j - 1));
            }
        }

        return DegreePriceShare * (steepest > 0d ? steepest : 1d);
    }

    private static double SegmentSlopeNorm(double[] d, double[] t, int from, int to)
    {
        // Repeated deflections give zero width and count as no slope rather than dividing by zero.
        double width = Math.Abs(d[to] - d[from]);
        if (!(width > 0d))
        {
            return 0d;
        }

        double sx = (t[3 * to] - t[3 * from]) / width;
        double sy = (t[3 * to + 1] - t[3 * from + 1]) / width;
        double sz = (t[3 * to + 2] - t[3 * from + 2]) / width;
        if (!double.IsFinite(sx) || !double.IsFinite(sy) || !double.IsFinite(sz))
        {
            return 0d;
        }

        return Math.Sqrt(sx * sx + sy * sy + sz * sz);
    }

    /// <summary>
    /// <see cref="DegreePriceFromCurves"/> over the given segments' slopes rather than the full curve.
    /// </summary>
    private static double DegreePrice(List<Segment> segments)
    {
        double steepest = 0d;
        foreach (Segment segment in segments)
        {
            steepest = Math.Max(steepest,
                Math.Sqrt(segment.SlopeX * segment.SlopeX + segment.SlopeY * segment.SlopeY + segment.SlopeZ * segment.SlopeZ));
        }

        return DegreePriceShare * (steepest > 0d ? steepest : 1d);
    }

    /// <summary>
    /// Drives the surfaces toward the demand by successive linearisation: the first pass uses the
    /// chords across every breakpoint of the live range, later passes use secants over a window
    /// around the best deflections so far. A pass that lowers the true cost re-centres on its answer
    /// and widens the window; one that does not, or that has no feasible answer, halves it. Up to
    /// two rounds run while the planned torque still misses the linear model's torque by more than
    /// the tolerance, and the cheapest answer is kept.
    /// </summary>
    public Result Allocate(double demandX, double demandY, double demandZ, ReadOnlySpan<double> priority,
        Span<double> deflectionDeg) => Allocate(demandX, demandY, demandZ, priority, deflectionDeg,
        default, default, default, default, default);

    /// <summary>
    /// Passes per attempt; each pass solves one program.
    /// </summary>
    private const int MaxPasses = 24;
    /// <summary>
    /// Secant window half-width in degrees: it starts at 10, doubles up to 15 after an improvement
    /// and halves after a failure; below 0.05 the attempt stops.
    /// </summary>
    private const double RefineWindowDeg = 10d;
    private const double RefineWindowMaxDeg = 15d;
    private const double RefineWindowMinDeg = 0.05;

    /// <summary>
    /// With step limits, the answer over the tables' whole travel is found too, and when it is
    /// cheaper than the best answer within this step the surfaces head for it, each as far as its
    /// step allows: a search held to one step's travel stops where that travel only makes the
    /// torque worse, short of a cheaper answer past it (flaps held past neutral for one axis's
    /// demand while another axis needs them the other way).
    /// </summary>
    public Result Allocate(double demandX, double demandY, double demandZ, ReadOnlySpan<double> priority,
        Span<double> deflectionDeg, ReadOnlySpan<double> currentDeg, ReadOnlySpan<double> maxStepDeg,
        ReadOnlySpan<double> backupTorque = default, ReadOnlySpan<double> backupCost = default, Span<double> backupDuty = default)
    {
        Result near = AllocateWithin(demandX, demandY, demandZ, priority, deflectionDeg, currentDeg, maxStepDeg,
            backupTorque, backupCost, backupDuty);
        int backupCount = backupCost.Length;
        if (!near.Solved || maxStepDeg.IsEmpty || backupDuty.Length < backupCount)
        {
            return near;
        }

        double[] whole = new double[Count], wholeDuty = new double[backupCount];
        Result far = AllocateWithin(demandX, demandY, demandZ, priority, whole, currentDeg, default,
            backupTorque, backupCost, wholeDuty);
        // The present deflections as the search read them (neutral where missing, held to the tables).
        double[] current = _current;
        double degree = DegreePriceFromCurves();
        double change = degree * ChangePriceShare / DegreePriceShare;
        double demandMagnitude = Math.Sqrt(demandX * demandX + demandY * demandY + demandZ * demandZ);
        if (!far.Solved || !(TrueCost(demandX, demandY, demandZ, priority, far, whole, current, degree, change,
                backupTorque, backupCost, wholeDuty) < TrueCost(demandX, demandY, demandZ, priority, near,
                deflectionDeg.Slice(0, Count).ToArray(), current, degree, change, backupTorque, backupCost,
                backupDuty.Slice(0, backupCount).ToArray()) - (1d + 0.005 * demandMagnitude)))
        {
            return near;
        }

        for (int i = 0; i < Count; i++)
        {
            double step = maxStepDeg.Length > i && maxStepDeg[i] > 0d && double.IsFinite(maxStepDeg[i])
                ? maxStepDeg[i]
                : double.PositiveInfinity;
            deflectionDeg[i] = Math.Clamp(whole[i], current[i] - step, current[i] + step);
        }

        wholeDuty.AsSpan().CopyTo(backupDuty);
        return Evaluate(deflectionDeg, demandX, demandY, demandZ);
    }

    private Result AllocateWithin(double demandX, double demandY, double demandZ, ReadOnlySpan<double> priority,
        Span<double> deflectionDeg, ReadOnlySpan<double> currentDeg, ReadOnlySpan<double> maxStepDeg,
        ReadOnlySpan<double> backupTorque, ReadOnlySpan<double> backupCost, Span<double> backupDuty)
    {
        // Outputs are zeroed first, so every early return leaves neutral deflections and zero
        // duty.
        deflectionDeg.Slice(0, Count).Clear();
        int backupCount = backupCost.Length;
        if (backupTorque.Length < 3 * backupCount)
        {
            throw new ArgumentException("The backup needs three torques per column.");
        }

        // A duty span too short for every column is neither cleared nor written.
        if (backupDuty.Length >= backupCount)
        {
            backupDuty.Slice(0, backupCount).Clear();
        }

        double[] current = _current;
        double[] lo = _lo;
        double[] hi = _hi;
        for (int i = 0; i < Count; i++)
        {
            double[] deflection = _deflection[i];
            // A missing or non-finite present deflection reads as neutral, then is held to the
            // table range.
            current[i] = Math.Clamp(currentDeg.Length > i && double.IsFinite(currentDeg[i]) ? currentDeg[i] : 0d,
                deflection[0], deflection[^1]);
            // A missing, nonpositive or non-finite step limit leaves travel bounded only by the
            // table. With a table from -20 to 20, a present deflection of 5 and a step of 3, the
            // live range is 2 to 8.
            double step = maxStepDeg.Length > i && maxStepDeg[i] > 0d && double.IsFinite(maxStepDeg[i])
                ? maxStepDeg[i]
                : double.PositiveInfinity;
            lo[i] = Math.Max(deflection[0], current[i] - step);
            hi[i] = Math.Min(deflection[^1], current[i] + step);
        }

        double degree = DegreePriceFromCurves();
        // ChangePriceShare is half of DegreePriceShare, so leaving the present deflection costs
        // half as much per degree as leaving neutral.
        double change = degree * ChangePriceShare / DegreePriceShare;

        if (_bestDuty.Length < backupCount)
        {
            _bestDuty = new double[backupCount];
            _trialDuty = new double[backupCount];
            _anchorDuty = new double[backupCount];
        }

        double[] best = _best;
        double[] bestDuty = _bestDuty;
        double[] trial = _trial;
        double[] trialDuty = _trialDuty;
        double[] anchor = _anchor;
        double[] anchorDuty = _anchorDuty;
        Array.Clear(best, 0, Count);
        Array.Clear(trial, 0, Count);
        Array.Clear(anchor, 0, Count);
        if (backupCount > 0)
        {
            Array.Clear(bestDuty, 0, backupCount);
            Array.Clear(trialDuty, 0, backupCount);
            Array.Clear(anchorDuty, 0, backupCount);
        }

        double bestCost = double.PositiveInfinity;
        double bestShortfall = double.PositiveInfinity;
        double demandMagnitude = Math.Sqrt(demandX * demandX + demandY * demandY + demandZ * demandZ);
        // Tolerance on the gap between the chord plan and the interpolated torque; a demand of
        // magnitude 200 allows a gap of 2.
        double tolerance = 1d + 0.005 * demandMagnitude;
        bool found = false;
        // A second attempt runs only if the first left the gap above tolerance. It restarts from
        // the present deflections with a fresh window and uses secants, not breakpoint chords.
        for (int attempt = 0; attempt < 2 && bestShortfall > tolerance; attempt++)
        {
            double windowDeg = RefineWindowDeg;
            double windowCost = double.PositiveInfinity;
            // Each attempt centres its first window on the present deflections.
            Array.Copy(current, anchor, Count);
            // From 10 degrees, eight unbroken halvings take the window below 0.05 and end the
            // attempt.
            for (int pass = 0; pass < MaxPasses && windowDeg > RefineWindowMinDeg; pass++)
            {
                // Only the very first pass uses breakpoint chords; a window of zero selects them
                // in SolvePass.
                bool firstPass = attempt == 0 && pass == 0;
                if (!SolvePass(demandX, demandY, demandZ, priority, anchor, current, lo, hi,
                        degree, change, backupTorque, backupCost, trial, trialDuty,
                        out double plannedX, out double plannedY, out double plannedZ,
                        firstPass ? 0d : windowDeg))
                {
                    if (firstPass)
                    {
                        // An infeasible first program returns a default result whose Solved is
                        // false, with the outputs already zeroed.
                        return default;
                    }

                    // No feasible step at this window, so try a smaller one.
                    windowDeg *= 0.5d;
                    continue;
                }

                // Zero demand is passed because only the trial's interpolated torque is read here.
                Result trialResult = Evaluate(trial, 0d, 0d, 0d);
                double cost = TrueCost(demandX, demandY, demandZ, priority,
                    trialResult, trial, current, degree, change,
                    backupTorque, backupCost, trialDuty);
                // The gap measures how far the interpolated torque lies from the torque the chords
                // predicted, not the miss against the demand.
                double gap = Math.Sqrt((plannedX - trialResult.TorqueX) * (plannedX - trialResult.TorqueX)
                    + (plannedY - trialResult.TorqueY) * (plannedY - trialResult.TorqueY)
                    + (plannedZ - trialResult.TorqueZ) * (plannedZ - trialResult.TorqueZ));
                // The relative margin keeps rounding noise from counting as an improvement. The
                // first solved pass of an attempt always becomes the window's reference.
                if (double.IsPositiveInfinity(windowCost) || cost < windowCost - 1.0e-9 * (1d + Math.Abs(windowCost)))
                {
                    windowCost = cost;
                    Array.Copy(trial, anchor, Count);
                    Array.Copy(trialDuty, anchorDuty, backupCount);
                    if (!firstPass)
                    {
                        // The step improved: re-centre on it and widen the window.
                        windowDeg = Math.Min(2d * windowDeg, RefineWindowMaxDeg);
                    }

                    // Best is shared across attempts, so the second attempt replaces it only with
                    // a cheaper answer, and bestShortfall always belongs to the kept answer.
                    if (!found || cost < bestCost - 1.0e-9 * (1d + Math.Abs(bestCost)))
                    {
                        found = true;
                        bestCost = cost;
                        bestShortfall = gap;
                        Array.Copy(trial, best, Count);
                        Array.Copy(trialDuty, bestDuty, backupCount);
                    }
                }
                else if (!firstPass)
                {
                    windowDeg *= 0.5d;
                }

                if (bestShortfall <= tolerance)
                {
                    break;
                }
            }
        }

        if (!found)
        {
            return default;
        }

        // The returned result is recomputed against the demand, so its shortfall is the true miss
        // of the chosen deflections.
        best.AsSpan(0, Count).CopyTo(deflectionDeg);
        if (backupDuty.Length >= backupCount)
        {
            bestDuty.AsSpan(0, backupCount).CopyTo(backupDuty);
        }

        return Evaluate(deflectionDeg, demandX, demandY, demandZ);
    }

    private void EnsureLpBuffers(int cols, int rows)
    {
        // SolvePass passes its column count first, so the right-hand side is sized by its columns
        // and the cost by its rows, matching how it indexes them.
        int need = rows * cols;
        if (_lpA.Length < need)
        {
            _lpA = new double[need];
        }

        if (_lpCost.Length < rows)
        {
            _lpCost = new double[rows];
        }

        if (_lpB.Length < cols)
        {
            _lpB = new double[cols];
        }

        Array.Clear(_lpA, 0, need);
        Array.Clear(_lpCost, 0, rows);
        Array.Clear(_lpB, 0, cols);
    }

    /// <summary>
    /// One linearised program: every surface rides per-direction chords over its live range, the
    /// demand minus the baseline torque is the right-hand side of the torque rows, each chord is
    /// capped at its width, backup columns at full duty, and per-axis entries carry the priority
    /// weights of the residual.
    /// </summary>
    private bool SolvePass(double demandX, double demandY, double demandZ, ReadOnlySpan<double> priority,
        double[] start, double[] current, double[] lo, double[] hi, double degree, double change,
        ReadOnlySpan<double> backupTorque, ReadOnlySpan<double> backupCost, double[] deflection, double[] duty,
        out double plannedX, out double plannedY, out double plannedZ, double windowDeg = 0d)
    {
        int backupCount = backupCost.Length;
        // The baseline torque at the window centre starts the planned torque and is subtracted
        // from the demand, so the program chooses only changes from start.
        double nx = 0d, ny = 0d, nz = 0d;
        for (int i = 0; i < Count; i++)
        {
            At(i, start[i], out double tx, out double ty, out double tz, out _, out _, out _);
            nx += tx;
            ny += ty;
            nz += tz;
        }

        plannedX = nx;
        plannedY = ny;
        plannedZ = nz;
        // A positive window selects secants around start; zero selects chords cut at every
        // breakpoint of the live range.
        List<Segment> segments = windowDeg > 0d ? SecantsWithin(start, current, lo, hi, windowDeg) : SegmentsWithin(start, lo, hi);
        int kept = segments.Count;
        // Columns are the equality constraints: one per torque axis, one per segment cap and one
        // per backup cap.
        int cols = 3 + kept + backupCount;

        // Rows are the program's variables: each segment step and its slack, each backup duty and
        // its slack, and a positive and a negative residual per axis. Each row stores its
        // coefficient in every column, at a[row * cols + col].
        int rows = 2 * kept + 2 * backupCount + 6;
        EnsureLpBuffers(cols, rows);
        double[] a = _lpA;
        double[] c = _lpCost;
        double[] b = _lpB;
        b[0] = demandX - nx;
        b[1] = demandY - ny;
        b[2] = demandZ - nz;

        {
            for (int k = 0; k < kept; k++)
            {
                Segment s = segments[k];
                a[k * cols + 0] = s.SlopeX;
                a[k * cols + 1] = s.SlopeY;
                a[k * cols + 2] = s.SlopeZ;
                // Step plus slack equals the chord width, which caps the step at the width.
                a[k * cols + 3 + k] = 1d;
                a[(kept + k) * cols + 3 + k] = 1d;
                b[3 + k] = Math.Abs(s.Width);
                // away marks travel that ends farther from neutral and changed marks travel that
                // ends farther from the present deflection; each charge turns into a reward when
                // false. With a present deflection of 5, a chord from 5 to 8 costs change plus
                // degree, and one from 5 to 2 costs change minus degree.
                bool away = Math.Abs(s.From + s.Width) > Math.Abs(s.From);
                bool changed = Math.Abs(s.From + s.Width - current[s.Surface])
                    > Math.Abs(s.From - current[s.Surface]);
                c[k] = (changed ? change : -change) + (away ? degree : -degree);
            }
        }

        for (int i = 0; i < backupCount; i++)
        {
            int row = 2 * kept + i;
            int secondRow = 2 * kept + backupCount + i;
            int col = 3 + kept + i;
            // A column with a negative or non-finite cost keeps its rows but gets no torque, no
            // cost and a cap of zero, so its duty stays at zero while the surfaces still solve.
            bool admitted = double.IsFinite(backupCost[i]) && backupCost[i] >= 0d;
            for (int axis = 0; axis < 3; axis++)
            {
                a[row * cols + axis] = admitted && double.IsFinite(backupTorque[3 * i + axis])
                    ? backupTorque[3 * i + axis] : 0d;
            }

            a[row * cols + col] = 1d;
            a[secondRow * cols + col] = 1d;
            b[col] = admitted ? 1d : 0d;
            c[row] = admitted ? backupCost[i] : 0d;
        }

        int deficitBase = 2 * kept + 2 * backupCount;
        for (int axis = 0; axis < 3; axis++)
        {
            // Missing, nonpositive or NaN weights fall back to 1. The two opposite residual rows
            // each cost the weight, so together they price the absolute miss on that axis.
            double weight = priority.Length > axis && priority[axis] > 0d ? priority[axis] : 1d;
            a[(deficitBase + 2 * axis) * cols + axis] = 1d;
            a[(deficitBase + 2 * axis + 1) * cols + axis] = -1d;
            c[deficitBase + 2 * axis] = weight;
            c[deficitBase + 2 * axis + 1] = weight;
        }

        double[]? x = RcsTranslation.RcsLpSolver.SolveSpan(cols, rows,
            a.AsSpan(0, cols * rows), c.AsSpan(0, rows), b.AsSpan(0, cols));
        if (x is null)
        {
            return false;
        }

        // Steps are applied in each segment's signed direction, so upward and downward chords of
        // one surface can partly cancel; the planned torque adds each step times its slope to the
        // baseline.
        Array.Copy(start, deflection, Count);
        for (int k = 0; k < kept; k++)
        {
            Segment s = segments[k];
            double step = Math.Clamp(x[k], 0d, Math.Abs(s.Width));
            deflection[s.Surface] += Math.Sign(s.Width) * step;
            plannedX += s.SlopeX * step;
            plannedY += s.SlopeY * step;
            plannedZ += s.SlopeZ * step;
        }

        for (int i = 0; i < Count; i++)
        {
            // Clamping to the live range keeps the answer within this call's limits even when
            // several chords add up past them.
            deflection[i] = Math.Clamp(deflection[i], lo[i], hi[i]);

            // Deflections within a thousandth of a degree of neutral snap to neutral.
            if (Math.Abs(deflection[i]) < DeflectionFloorDeg)
            {
                deflection[i] = 0d;
            }
        }

        for (int i = 0; i < backupCount; i++)
        {
            // Duty rows come after the segment steps and their slacks.
            duty[i] = Math.Clamp(x[2 * kept + i], 0d, 1d);
        }

        return true;
    }

    /// <summary>
    /// What <see cref="SolvePass"/> cannot see: the priority weighted residual of the true
    /// piecewise-linear torque plus the backup's, the backup's cost, and the degree and change
    /// charges of the deflections.
    /// </summary>
    private double TrueCost(double demandX, double demandY, double demandZ, ReadOnlySpan<double> priority,
        Result surfaces, double[] deflection, double[] current, double degree, double change,
        ReadOnlySpan<double> backupTorque, ReadOnlySpan<double> backupCost, double[] duty)
    {
        // Uses the same priority defaults and charges as the program, but on interpolated torque
        // and on the whole move of each surface rather than per chord.
        double tx = surfaces.TorqueX;
        double ty = surfaces.TorqueY;
        double tz = surfaces.TorqueZ;
        double backup = 0d;
        for (int i = 0; i < backupCost.Length; i++)
        {
            if (double.IsFinite(backupCost[i]) && backupCost[i] >= 0d)
            {
                tx += backupTorque[3 * i] * duty[i];
                ty += backupTorque[3 * i + 1] * duty[i];
                tz += backupTorque[3 * i + 2] * duty[i];
                backup += backupCost[i] * duty[i];
            }
        }

        double wx = priority.Length > 0 && priority[0] > 0d ? priority[0] : 1d;
        double wy = priority.Length > 1 && priority[1] > 0d ? priority[1] : 1d;
        double wz = priority.Length > 2 && priority[2] > 0d ? priority[2] : 1d;
        double cost = backup + wx * Math.Abs(demandX - tx) + wy * Math.Abs(demandY - ty)
            + wz * Math.Abs(demandZ - tz);
        for (int i = 0; i < Count; i++)
        {
            cost += degree * Math.Abs(deflection[i]) + change * Math.Abs(deflection[i] - current[i]);
        }

        return cost;
    }

    /// <summary>
    /// The chords of every surface from its baseline to each limit, in both directions, clipped to
    /// its live range and cut at the tabulated breakpoints inside it. Neutral is a breakpoint of its
    /// own.
    /// </summary>
    private List<Segment> SegmentsWithin(double[] start, double[] los, double[] his)
    {
        List<Segment> segments = _segments;
        segments.Clear();
        List<double> points = _points;
        List<double> up = _up;
        List<double> down = _down;
        for (int i = 0; i < Count; i++)
        {
            double[] deflection = _deflection[i];
            double lo = los[i];
            double hi = his[i];
            // The window centre is held to the live range before it becomes a breakpoint.
            double begin = Math.Clamp(start[i], lo, hi);
            points.Clear();
            points.Add(begin);
            points.Add(lo);
            points.Add(hi);
            foreach (double point in deflection)
            {
                if (point > lo && point < hi)
                {
                    points.Add(point);
                }
            }

            // Neutral is added even when it is not tabulated, so no chord straddles zero and the
            // degree charge changes sign exactly there.
            if (0d > lo && 0d < hi)
            {
                points.Add(0d);
            }

            // After sorting, points from begin upward form the upward path and points from begin
            // downward form the downward path. IndexOf takes the first copy, and duplicate points
            // become zero-width pieces that AddDirection skips.
            points.Sort();
            int at = points.IndexOf(begin);
            up.Clear();
            for (int j = at; j < points.Count; j++)
            {
                up.Add(points[j]);
            }

            down.Clear();
            for (int j = at; j >= 0; j--)
            {
                down.Add(points[j]);
            }

            AddDirection(segments, i, up);
            AddDirection(segments, i, down);
        }

        return segments;
    }

    /// <summary>
    /// The secant of each surface over a window around its baseline, in both directions, clipped to
    /// the live range. Its slope is the torque change across the window over the window's width.
    /// Each direction is split at neutral and at the current deflection where they lie inside it, so
    /// the degree and change charges apply to the right stretches.
    /// </summary>
    private List<Segment> SecantsWithin(double[] start, double[] current, double[] los, double[] his, double windowDeg)
    {
        List<Segment> segments = _segments;
        segments.Clear();
        for (int i = 0; i < Count; i++)
        {
            double begin = Math.Clamp(start[i], los[i], his[i]);
            // The window is clipped to the live range, so near a limit it becomes lopsided.
            double lo = Math.Max(los[i], begin - windowDeg);
            double hi = Math.Min(his[i], begin + windowDeg);
            // A surface with an empty window, such as one with a one-entry table, adds no segments
            // and stays at its window centre.
            if (hi - lo <= 1.0e-9)
            {
                continue;
            }

            // One secant spans the whole window, so both directions share its slope, negated for
            // downward travel because slopes are per degree travelled.
            At(i, lo, out double tx, out double ty, out double tz, out double _, out _, out _);
            At(i, hi, out double ux, out double uy, out double uz, out _, out _, out _);
            double width = hi - lo;
            double sx = (ux - tx) / width;
            double sy = (uy - ty) / width;
            double sz = (uz - tz) / width;
            if (!double.IsFinite(sx) || !double.IsFinite(sy) || !double.IsFinite(sz))
            {
                continue;
            }

            AddSplitSecant(segments, i, begin, hi, current[i], sx, sy, sz);
            AddSplitSecant(segments, i, begin, lo, current[i], -sx, -sy, -sz);
        }

        return segments;
    }

    /// <summary>
    /// One secant chord, cut at zero and at the current deflection where both lie strictly between
    /// its ends, so neither the charge for going off neutral nor the charge for leaving the current
    /// deflection hides inside a chord. Degenerate ends are dropped rather than given a zero-width
    /// chord.
    /// </summary>
    private static void AddSplitSecant(List<Segment> into, int surface, double from, double to,
        double cur, double sx, double sy, double sz)
    {
        double width = to - from;
        if (!(Math.Abs(width) > 1.0e-9))
        {
            return;
        }

        // Sign orders the cuts along the direction of travel. From -4 to 6 with the present
        // deflection at 3, the pieces are -4 to 0, 0 to 3 and 3 to 6; from 6 to -4 they are 6 to
        // 3, 3 to 0 and 0 to -4.
        double sign = Math.Sign(width);
        double a = double.NaN;
        double b = double.NaN;
        if ((0d - from) * sign > 1.0e-9 && (to - 0d) * sign > 1.0e-9)
        {
            a = 0d;
        }

        if ((cur - from) * sign > 1.0e-9 && (to - cur) * sign > 1.0e-9)
        {
            // A present deflection at neutral is not cut a second time.
            if (!(Math.Abs(cur) <= 1.0e-9) || double.IsNaN(a))
            {
                if (double.IsNaN(a))
                {
                    a = cur;
                }
                else if ((cur - a) * sign < 0d)
                {
                    b = a;
                    a = cur;
                }
                else
                {
                    b = cur;
                }
            }
        }

        double edge = from;
        if (!double.IsNaN(a))
        {
            into.Add(new Segment(surface, edge, a - edge, sx, sy, sz));
            edge = a;
        }

        if (!double.IsNaN(b))
        {
            into.Add(new Segment(surface, edge, b - edge, sx, sy, sz));
            edge = b;
        }

        if (Math.Abs(to - edge) > 1.0e-9)
        {
            into.Add(new Segment(surface, edge, to - edge, sx, sy, sz));
        }
    }

    /// <summary>
    /// Breakpoints along a path, merged into chords whose slopes never grow along the path, then
    /// added as segments.
    /// </summary>
    private void AddDirection(List<Segment> into, int surface, List<double> path)
    {
        List<(double From, double To)> pieces = _pieces;
        pieces.Clear();
        for (int j = 0; j + 1 < path.Count; j++)
        {
            if (Math.Abs(path[j + 1] - path[j]) <= 1.0e-9)
            {
                continue;
            }

            // Merge with the preceding piece while the new one is steeper.
            var next = (path[j], path[j + 1]);
            // Each new piece absorbs earlier ones while it is steeper, comparing only the
            // magnitude of the torque change. Pieces 0 to 5 at slope 2 and 5 to 10 at slope 4
            // merge into 0 to 10 at slope 3, and the merged slope is checked again against the
            // piece before it.
            while (pieces.Count > 0
                && SlopeNorm(surface, next.Item1, next.Item2)
                    > SlopeNorm(surface, pieces[^1].From, pieces[^1].To) * (1d + 1.0e-9))
            {
                next = (pieces[^1].From, next.Item2);
                pieces.RemoveAt(pieces.Count - 1);
            }

            pieces.Add(next);
        }

        foreach ((double From, double To) piece in pieces)
        {
            int before = into.Count;
            AddSegmentAt(into, surface, piece.From, piece.To);
            // A merged chord across neutral keeps its slope but is cut at zero, so the degree
            // charge changes sign there.
            if (piece.From * piece.To < 0d && into.Count > before)
            {
                Segment whole = into[^1];
                into[^1] = whole with { Width = -piece.From };
                into.Add(whole with { From = 0d, Width = piece.To });
            }
        }
    }

    private double SlopeNorm(int surface, double from, double to)
    {
        // Uses interpolated torque at the two ends, so a span over several breakpoints gets its
        // straight chord.
        At(surface, from, out double tx, out double ty, out double tz, out _, out _, out _);
        At(surface, to, out double ux, out double uy, out double uz, out _, out _, out _);
        double width = Math.Abs(to - from);
        if (!(width > 0d))
        {
            return 0d;
        }

        return Math.Sqrt((ux - tx) * (ux - tx) + (uy - ty) * (uy - ty) + (uz - tz) * (uz - tz)) / width;
    }

    /// <summary>
    /// The chord of one surface between two points: its width signed by the direction of travel,
    /// its slopes the torque change per degree travelled.
    /// </summary>
    private void AddSegmentAt(List<Segment> into, int surface, double from, double to)
    {
        // Slopes are divided by the unsigned width, giving torque change per degree travelled,
        // while the stored width keeps its sign for SolvePass.
        double width = Math.Abs(to - from);
        if (!(width > 1.0e-9))
        {
            return;
        }

        double t0x, t0y, t0z, t1x, t1y, t1z;
        At(surface, from, out t0x, out t0y, out t0z, out _, out _, out _);
        At(surface, to, out t1x, out t1y, out t1z, out _, out _, out _);
        double sx = (t1x - t0x) / width;
        double sy = (t1y - t0y) / width;
        double sz = (t1z - t0z) / width;
        if (!double.IsFinite(sx) || !double.IsFinite(sy) || !double.IsFinite(sz))
        {
            return;
        }

        into.Add(new Segment(surface, from, to - from, sx, sy, sz));
    }

    public void At(int i, double deflectionDeg, out double tx, out double ty, out double tz,
        out double fx, out double fy, out double fz)
    {
        double[] grid = _deflection[i];
        double[] torque = _torque[i];
        double[] force = _force[i];
        int n = grid.Length;
        // Deflections outside the table take the end values; nothing is extrapolated.
        double d = Math.Clamp(deflectionDeg, grid[0], grid[^1]);
        // Curves are tabulated in increasing deflection order.
        int k = 0;
        // A linear scan finds the interval, and k stops at the second-last entry so the last
        // interval also serves the top end. For deflections -10, 0, 10 and a query of 4, k is 1, j
        // is 2 and u is 0.4.
        while (k + 2 < n && d > grid[k + 1])
        {
            k++;
        }

        // With a one-entry table j equals k, and with repeated breakpoints u is zero, so the
        // values at k are returned.
        int j = Math.Min(k + 1, n - 1);
        double u = grid[j] > grid[k] ? (d - grid[k]) / (grid[j] - grid[k]) : 0d;
        tx = torque[3 * k] + u * (torque[3 * j] - torque[3 * k]);
        ty = torque[3 * k + 1] + u * (torque[3 * j + 1] - torque[3 * k + 1]);
        tz = torque[3 * k + 2] + u * (torque[3 * j + 2] - torque[3 * k + 2]);
        fx = force[3 * k] + u * (force[3 * j] - force[3 * k]);
        fy = force[3 * k + 1] + u * (force[3 * j + 1] - force[3 * k + 1]);
        fz = force[3 * k + 2] + u * (force[3 * j + 2] - force[3 * k + 2]);
    }

    public Result Evaluate(ReadOnlySpan<double> deflectionDeg, double demandX, double demandY, double demandZ,
                           bool solved = true)
    {
        double tx = 0d, ty = 0d, tz = 0d, fx = 0d, fy = 0d, fz = 0d;
        int deflected = 0;
        for (int i = 0; i < Count; i++)
        {
            // Only exactly nonzero deflections count, which is why SolvePass snaps tiny ones to
            // zero.
            if (deflectionDeg[i] != 0d)
            {
                deflected++;
            }

            At(i, deflectionDeg[i], out double a, out double b, out double c, out double p, out double q, out double r);
            tx += a;
            ty += b;
            tz += c;
            fx += p;
            fy += q;
            fz += r;
        }

        double ex = demandX - tx, ey = demandY - ty, ez = demandZ - tz;
        return new Result(solved, tx, ty, tz, fx, fy, fz, Math.Sqrt(ex * ex + ey * ey + ez * ez), deflected);
    }

    /// <summary>
    /// The most torque the surfaces give about one axis in one sense (<paramref name="sign"/> +1 or
    /// −1) with the other two axes held: the demand is set past every surface's largest tabulated
    /// torque together, the other axes' miss is priced 1000 times dearer, and the achieved torque and
    /// force are read back from the allocation. Surfaces with no torque give a zero authority.
    /// </summary>
    public AxisAuthority Characterise(int axis, int sign)
    {
        double reach = 0d;
        for (int i = 0; i < Count; i++)
        {
            double largest = 0d;
            double[] torque = _torque[i];
            for (int j = 0; j + 2 < torque.Length; j += 3)
            {
                largest = Math.Max(largest, Math.Sqrt(torque[j] * torque[j] + torque[j + 1] * torque[j + 1] + torque[j + 2] * torque[j + 2]));
            }
            reach += largest;
        }
        if (!(reach > 0d) || !double.IsFinite(reach))
        {
            return default;
        }

        Span<double> demand = stackalloc double[3];
        Span<double> priority = stackalloc double[3] { 1000d, 1000d, 1000d };
        demand[axis] = 2d * reach * Math.Sign(sign);
        priority[axis] = 1d;
        double[] deflection = new double[Count];
        Result result = Allocate(demand[0], demand[1], demand[2], priority, deflection);
        double achieved = Math.Sign(sign) * (axis == 0 ? result.TorqueX : axis == 1 ? result.TorqueY : result.TorqueZ);
        if (!result.Solved || !(achieved > 0d))
        {
            return default;
        }

        return new AxisAuthority(achieved, result.ForceX / achieved, result.ForceY / achieved, result.ForceZ / achieved);
    }

    /// <summary>
    /// ShortfallNm is the Euclidean length of the demand minus surface torque, without backup
    /// torque; default(Result) has Solved false and marks a failed allocation.
    /// </summary>
    public readonly record struct Result(bool Solved, double TorqueX, double TorqueY, double TorqueZ,
        double ForceX, double ForceY, double ForceZ, double ShortfallNm, int Deflected);

    /// <summary>
    /// The most torque one axis can produce, and how much force that torque brings along per
    /// newton-metre.
    /// </summary>
    public readonly record struct AxisAuthority(double MaxTorqueNm, double ForcePerNmX, double ForcePerNmY,
        double ForcePerNmZ);

    /// <summary>One direction of one surface's chord across a breakpoint interval.</summary>
    private readonly record struct Segment(int Surface, double From, double Width,
        double SlopeX, double SlopeY, double SlopeZ);
}
