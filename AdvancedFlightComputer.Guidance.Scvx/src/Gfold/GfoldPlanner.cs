/*
 * The G-FOLD powered-descent planner: the fuel-optimal 3-DoF descent to a target as one convex
 * program, solved through the conic layer. The thrust band, which is not convex, is made convex
 * the lossless way: a slack sigma bounds the thrust acceleration's length, the mass enters as
 * z = ln m so that its flow is linear in sigma, and the thrust band becomes bounds on sigma around
 * the heaviest-burn mass profile z0(t) (the upper one linear, the lower one its second-order
 * expansion, a cone). The path keeps inside a glide-slope cone about the target, the thrust within
 * a pointing cone of vertical and the speed under a limit. The thrust acceleration is linear
 * between nodes, so the node-to-node dynamics are exact under constant gravity. Quantities are
 * scaled (lengths by the start's distance from the target, accelerations by gravity) before the
 * solve. SearchMinFuel looks for the time of flight that burns least, window by window.
 */
using System.Diagnostics;
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Guidance.Gfold;

/// <summary>Plans G-FOLD descents: one time of flight (<see cref="SolveMinFuel"/>) or the best one
/// (<see cref="SearchMinFuel"/>).</summary>
public static class GfoldPlanner
{
    /// <summary>Variables per node: position 0-2, velocity 3-5, z - ln m0 at 6, thrust
    /// acceleration 7-9, its length bound sigma at 10.</summary>
    private const int NV = 11;

    /// <summary>Interior-point iteration cap of one solve.</summary>
    private const int MaxIterations = 200;

    /// <summary>Tolerance of one solve, in the scaled units.</summary>
    private const double Eps = 1e-7;

    /// <summary>Points of one search window: its ends and three between.</summary>
    private const int WindowPoints = 5;

    /// <summary>A candidate of the time-of-flight search: the plan at one time of flight.</summary>
    /// <param name="Trajectory">The plan, or null when no time gave a usable one.</param>
    /// <param name="TimeOfFlight">Its time of flight (s); NaN without a plan.</param>
    /// <param name="FuelUsed">Propellant it burns (kg); infinite without a plan.</param>
    /// <param name="Complete">True when the search ran to its resolution; false when the budget
    /// or the stop token cut it short, or for a preview.</param>
    public sealed record SearchResult(GfoldTrajectory? Trajectory, double TimeOfFlight, double FuelUsed, bool Complete);

    /// <summary>
    /// The fuel-optimal descent from <c>p.R0</c>, <c>p.V0</c> to <paramref name="rf"/> at
    /// <c>p.Vf</c> in exactly <paramref name="timeOfFlight"/> seconds over <paramref name="nodes"/>
    /// nodes. A problem with no such path (too little thrust, too short a time) comes back with a
    /// non-optimal <see cref="GfoldTrajectory.Status"/> and <see cref="GfoldTrajectory.IsUsable"/>
    /// false. <paramref name="treatIllumAsNoFlyBox"/> asks for a lit region to be kept out as a
    /// no-fly box; <see cref="GfoldParams"/> declares no such region, so there is none to keep out.
    /// </summary>
    public static GfoldTrajectory SolveMinFuel(GfoldParams p, double timeOfFlight, int nodes, double[] rf,
        bool treatIllumAsNoFlyBox, GfoldOptions opts)
    {
        var clock = Stopwatch.StartNew();
        int n = Math.Max(nodes, 2);
        if (!(timeOfFlight > 0.0) || !(p.WetMass > 0.0) || !(p.R2 > 0.0))
            return Failed(n, timeOfFlight, clock);

        // Units: L the start's distance from the target, A gravity, tau = sqrt(L/A) and L/tau for
        // speeds, so the scaled gravity is one and the scaled values stay near one.
        double dx0 = p.R0[0] - rf[0], dx1 = p.R0[1] - rf[1], dx2 = p.R0[2] - rf[2];
        double L = Math.Max(Math.Sqrt(dx0 * dx0 + dx1 * dx1 + dx2 * dx2), 10.0);
        double A = p.GravityMag > 0.0 ? p.GravityMag : 1.0;
        double tau = Math.Sqrt(L / A), Vs = L / tau;
        double h = timeOfFlight / tau / (n - 1);
        double dt = timeOfFlight / (n - 1);
        double m0 = p.WetMass;
        // z - ln m0 falls at alpha·sigma per second; in scaled time at cz·sigma~.
        double cz = p.Alpha * A * tau;
        double gs = -p.GravityMag / A;

        int nx = NV * n;
        int Ix(int k, int j) => k * NV + j;

        // Equalities: 7 dynamics rows per interval, 7 at the start and 6 at the end.
        int mEq = 7 * (n - 1) + 13;
        var Aeq = new SparseCcs(mEq, nx);
        var b = new double[mEq];
        int row = 0;
        double h2 = h * h;
        for (int k = 0; k < n - 1; k++)
        {
            for (int i = 0; i < 3; i++)
            {
                double g = i == 0 ? gs : 0.0;
                // v+ = v + h (u + u+)/2 + h g
                Aeq.Add(row, Ix(k + 1, 3 + i), 1.0);
                Aeq.Add(row, Ix(k, 3 + i), -1.0);
                Aeq.Add(row, Ix(k, 7 + i), -0.5 * h);
                Aeq.Add(row, Ix(k + 1, 7 + i), -0.5 * h);
                b[row++] = h * g;
                // r+ = r + h v + h²(u/3 + u+/6) + h² g/2
                Aeq.Add(row, Ix(k + 1, i), 1.0);
                Aeq.Add(row, Ix(k, i), -1.0);
                Aeq.Add(row, Ix(k, 3 + i), -h);
                Aeq.Add(row, Ix(k, 7 + i), -h2 / 3.0);
                Aeq.Add(row, Ix(k + 1, 7 + i), -h2 / 6.0);
                b[row++] = 0.5 * h2 * g;
            }
            // z+ = z - cz h (sigma + sigma+)/2
            Aeq.Add(row, Ix(k + 1, 6), 1.0);
            Aeq.Add(row, Ix(k, 6), -1.0);
            Aeq.Add(row, Ix(k, 10), 0.5 * cz * h);
            Aeq.Add(row, Ix(k + 1, 10), 0.5 * cz * h);
            b[row++] = 0.0;
        }
        for (int i = 0; i < 3; i++)
        {
            Aeq.Add(row, Ix(0, i), 1.0); b[row++] = (p.R0[i] - rf[i]) / L;
            Aeq.Add(row, Ix(0, 3 + i), 1.0); b[row++] = p.V0[i] / Vs;
            Aeq.Add(row, Ix(n - 1, i), 1.0); b[row++] = 0.0;
            Aeq.Add(row, Ix(n - 1, 3 + i), 1.0); b[row++] = p.Vf[i] / Vs;
        }
        Aeq.Add(row, Ix(0, 6), 1.0); b[row++] = 0.0;

        // The heaviest burn's mass profile bounds z from below; the lightest burn's from above.
        var zLow = new double[n];
        var zHigh = new double[n];
        for (int k = 0; k < n; k++)
        {
            double t = k * dt;
            zLow[k] = Math.Log(Math.Max(m0 - p.Alpha * p.R2 * t, 1e-3 * m0) / m0);
            zHigh[k] = Math.Log(Math.Max(m0 - p.Alpha * Math.Max(p.R1, 0.0) * t, 1e-3 * m0) / m0);
        }
        double cosPoint = p.PointingDeg < 180.0 ? Math.Cos(p.PointingDeg * Math.PI / 180.0) : double.NaN;
        double accelMax = double.IsFinite(p.AccelMax) && p.AccelMax > 0.0 ? p.AccelMax / A : double.NaN;
        double cotGlide = p.GlideSlopeDeg > 0.0 ? 1.0 / Math.Tan(Math.Min(p.GlideSlopeDeg, 89.9) * Math.PI / 180.0) : double.NaN;
        double vMax = double.IsFinite(p.VMax) && p.VMax > 0.0 ? p.VMax / Vs : double.NaN;
        bool lowerBand = p.R1 > 0.0;

        // Orthant rows first, then the cones; each row reads s = h - G x.
        var lin = new List<(int k, int j, double v)[]>();
        var linH = new List<double>();
        var socs = new List<(int k, int j, double v)[][]>();
        var socH = new List<double[]>();
        for (int k = 0; k < n; k++)
        {
            double a2 = p.R2 * Math.Exp(-zLow[k]) / (A * m0);
            // sigma <= a2 (1 - (z - zLow)): the upper thrust bound, conservative
            lin.Add([(k, 10, 1.0), (k, 6, a2)]); linH.Add(a2 * (1.0 + zLow[k]));
            lin.Add([(k, 6, -1.0)]); linH.Add(-zLow[k]);
            lin.Add([(k, 6, 1.0)]); linH.Add(zHigh[k]);
            if (!double.IsNaN(accelMax)) { lin.Add([(k, 10, 1.0)]); linH.Add(accelMax); }
            // cos(theta) sigma <= u_up
            if (!double.IsNaN(cosPoint)) { lin.Add([(k, 10, cosPoint), (k, 7, -1.0)]); linH.Add(0.0); }
            // |u| <= sigma
            socs.Add([[(k, 10, -1.0)], [(k, 7, -1.0)], [(k, 8, -1.0)], [(k, 9, -1.0)]]);
            socH.Add([0.0, 0.0, 0.0, 0.0]);
            if (lowerBand)
            {
                // sigma >= a1 (1 - d + d²/2), d = z - zLow: d² <= 2w with w = sigma/a1 - 1 + d, as
                // |(2d, 2w - 1)| <= 2w + 1, written times a1.
                double a1 = p.R1 * Math.Exp(-zLow[k]) / (A * m0);
                socs.Add([
                    [(k, 10, -2.0), (k, 6, -2.0 * a1)],
                    [(k, 6, -2.0 * a1)],
                    [(k, 10, -2.0), (k, 6, -2.0 * a1)],
                ]);
                socH.Add([-2.0 * a1 * zLow[k] - a1, -2.0 * a1 * zLow[k], -2.0 * a1 * zLow[k] - 3.0 * a1]);
            }
            if (k > 0 && k < n - 1 && !double.IsNaN(cotGlide))
            {
                // |horizontal offset| <= cot(gamma)·height over the target
                socs.Add([[(k, 0, -cotGlide)], [(k, 1, -1.0)], [(k, 2, -1.0)]]);
                socH.Add([0.0, 0.0, 0.0]);
            }
            if (k > 0 && !double.IsNaN(vMax))
            {
                socs.Add([[], [(k, 3, -1.0)], [(k, 4, -1.0)], [(k, 5, -1.0)]]);
                socH.Add([vMax, 0.0, 0.0, 0.0]);
            }
        }
        int socRows = socs.Sum(s => s.Length);
        var G = new SparseCcs(lin.Count + socRows, nx);
        var hv = new double[lin.Count + socRows];
        int r = 0;
        for (int i = 0; i < lin.Count; i++, r++)
        {
            foreach (var (k, j, v) in lin[i]) G.Add(r, Ix(k, j), v);
            hv[r] = linH[i];
        }
        var socDims = new int[socs.Count];
        for (int c = 0; c < socs.Count; c++)
        {
            socDims[c] = socs[c].Length;
            for (int e = 0; e < socs[c].Length; e++, r++)
            {
                foreach (var (k, j, v) in socs[c][e]) G.Add(r, Ix(k, j), v);
                hv[r] = socH[c][e];
            }
        }

        // Fuel: the trapezoid integral of sigma. Smoothing: SlewReg times the squared change of
        // the thrust acceleration, per second of flight, in the same scaled units.
        var q = new double[nx];
        for (int k = 0; k < n; k++)
            q[Ix(k, 10)] = k == 0 || k == n - 1 ? 0.5 * h : h;
        SparseCcs? P = null;
        double ws = Math.Max(opts.SlewReg, 0.0) * A * h;
        if (ws > 0.0)
        {
            P = new SparseCcs(nx, nx);
            for (int k = 0; k < n - 1; k++)
                for (int i = 0; i < 3; i++)
                {
                    int a = Ix(k, 7 + i), c = Ix(k + 1, 7 + i);
                    P.Add(a, a, 2.0 * ws);
                    P.Add(c, c, 2.0 * ws);
                    P.Add(a, c, -2.0 * ws);
                }
        }

        var problem = new ConicProblem
        {
            C = q, P = P, A = Aeq, B = b, G = G, H = hv,
            PositiveOrthantDim = lin.Count, SocDims = socDims,
        };
        var res = ClarabelSolver.Solve(problem, false, MaxIterations, Eps,
            opts.SolveTimeLimitS > 0.0 ? opts.SolveTimeLimitS : 0.0);
        if (!res.IsOptimal) return Failed(n, timeOfFlight, clock, res.Status);

        var pos = new double[3 * n];
        var vel = new double[3 * n];
        var acc = new double[3 * n];
        var mass = new double[n];
        var x = res.X;
        for (int k = 0; k < n; k++)
        {
            for (int i = 0; i < 3; i++)
            {
                pos[3 * k + i] = rf[i] + L * x[Ix(k, i)];
                vel[3 * k + i] = Vs * x[Ix(k, 3 + i)];
                acc[3 * k + i] = A * x[Ix(k, 7 + i)];
            }
            mass[k] = m0 * Math.Exp(x[Ix(k, 6)]);
        }
        return new GfoldTrajectory
        {
            Status = res.Status, TimeOfFlight = timeOfFlight, Nodes = n,
            Position = pos, Velocity = vel, ThrustAccel = acc, Mass = mass,
            SolveMs = clock.Elapsed.TotalMilliseconds,
        };
    }

    private static GfoldTrajectory Failed(int n, double timeOfFlight, Stopwatch clock,
        ConicStatus status = ConicStatus.Failed) => new()
    {
        Status = status, TimeOfFlight = timeOfFlight, Nodes = n,
        Position = [], Velocity = [], ThrustAccel = [], Mass = [],
        SolveMs = clock.Elapsed.TotalMilliseconds,
    };

    /// <summary>
    /// The time of flight in [<paramref name="minTime"/>, <paramref name="maxTime"/>] that burns
    /// least, to within <paramref name="step"/> seconds. The search starts on a window of
    /// ±<paramref name="halfWindowS"/> seconds about <paramref name="initialTime"/>, slides the
    /// window while its best time sits on an edge, widens it while no time in it gives a path,
    /// then closes on the best time by golden sections. Every new best path is offered to
    /// <paramref name="preview"/>. The whole search stops after <paramref name="budgetS"/> seconds
    /// or when <paramref name="stop"/> is cancelled, and then returns its best so far with
    /// <see cref="SearchResult.Complete"/> false.
    /// </summary>
    public static SearchResult SearchMinFuel(GfoldParams p, int nodes, double halfWindowS, double step,
        double minTime, double maxTime, GfoldOptions options, double initialTime, double budgetS,
        CancellationToken stop, Action<SearchResult>? preview)
    {
        var clock = Stopwatch.StartNew();
        step = step > 0.0 ? step : 0.25;
        minTime = Math.Max(minTime, step);
        if (!(maxTime >= minTime)) maxTime = minTime;
        double half = Math.Max(halfWindowS, step);
        double center = Math.Clamp(double.IsFinite(initialTime) ? initialTime : 0.5 * (minTime + maxTime), minTime, maxTime);

        GfoldTrajectory? best = null;
        double bestT = double.NaN;
        var seen = new Dictionary<double, double>();
        bool OutOfTime() => stop.IsCancellationRequested || clock.Elapsed.TotalSeconds >= budgetS;
        SearchResult Result(bool complete) =>
            new(best, best is null ? double.NaN : bestT, best?.FuelUsed ?? double.PositiveInfinity, complete);

        // Fuel burnt at time t, infinite where no path exists; null once the budget is spent.
        double? Fuel(double t)
        {
            t = Math.Round(t / step) * step;
            t = Math.Clamp(t, minTime, maxTime);
            if (seen.TryGetValue(t, out double known)) return known;
            if (OutOfTime()) return null;
            var tr = SolveMinFuel(p, t, nodes, p.Rf, false, options);
            double fuel = tr.FuelUsed;
            seen[t] = fuel;
            if (tr.IsUsable && (best is null || fuel < best.FuelUsed))
            {
                best = tr;
                bestT = t;
                preview?.Invoke(new SearchResult(tr, t, fuel, false));
            }
            return fuel;
        }

        // Windows: slide toward a best time on an edge, widen while nothing in them flies.
        while (true)
        {
            double lo = Math.Max(minTime, center - half), hi = Math.Min(maxTime, center + half);
            int bestI = -1;
            double bestF = double.PositiveInfinity;
            var ts = new double[WindowPoints];
            for (int i = 0; i < WindowPoints; i++)
            {
                ts[i] = lo + (hi - lo) * i / (WindowPoints - 1);
                double? f = Fuel(ts[i]);
                if (f is null) return Result(false);
                if (f.Value < bestF) { bestF = f.Value; bestI = i; }
            }
            bool full = lo <= minTime && hi >= maxTime;
            if (bestI < 0)
            {
                if (full) return Result(true);
                half *= 2.0;
                continue;
            }
            if ((bestI == 0 && lo > minTime) || (bestI == WindowPoints - 1 && hi < maxTime))
            {
                center = ts[bestI];
                continue;
            }
            // Golden sections between the neighbours of the window's best point.
            double a = ts[Math.Max(bestI - 1, 0)], d = ts[Math.Min(bestI + 1, WindowPoints - 1)];
            const double invPhi = 0.6180339887498949;
            while (d - a > step)
            {
                double x1 = d - invPhi * (d - a), x2 = a + invPhi * (d - a);
                double? f1 = Fuel(x1), f2 = Fuel(x2);
                if (f1 is null || f2 is null) return Result(false);
                if (f1.Value <= f2.Value) d = x2; else a = x1;
            }
            return Result(true);
        }
    }
}
