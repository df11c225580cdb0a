/*
 * The 6-DoF guidance driver: one touchdown plan of the 6-DoF solver for one vehicle, the source a
 * 6-DoF solve job is started from and the guidance it produces (Ksa6DofSolveResult).
 * A driver is immutable: it holds the solver's config, the craft's model, the tracker and the plan
 * it flies (none before the first solve). Solve runs one job from it (InitCold from the cold seed,
 * Update warm from what is left of its own plan (or of the last failed solve's), moved onto the measured state, StepCold one iteration of a cold
 * solve from where the last step got to) and answers with a new driver holding the new plan. Command reads
 * the plan at a time: the planned thrust, corrected by Tracker6Dof against the measured state, and
 * its direction (the plan's thrust axis, body z in the plan's attitude; the gimbal's lateral part
 * is the attitude controller's to make, not a tilt of the craft). All vectors are in the site frame
 * (east, north, up), the plan's state 14 numbers a node (r, v, q scalar first, body rates, mass).
 */
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>The 6-DoF guidance driver of one vehicle's touchdown.</summary>
public sealed class Ksa6DofGuidance
{
    private const int NX = Dynamics6Dof.NX;

    public Ksa6DofGuidance(Scvx6DofConfig config, Dynamics6Dof.Params craft, Tracker6Dof tracker, double sigmaGuess,
        Ksa6DofPlan? plan = null, Ksa6DofPlan? seed = null)
    {
        Config = config;
        Craft = craft;
        Tracker = tracker;
        SigmaGuess = sigmaGuess;
        Plan = plan;
        Seed = seed;
    }

    public Scvx6DofConfig Config { get; }
    public Dynamics6Dof.Params Craft { get; }
    public Tracker6Dof Tracker { get; }

    /// <summary>The burn time a cold solve starts from (s).</summary>
    public double SigmaGuess { get; }

    /// <summary>The plan flown; null before the first solve.</summary>
    public Ksa6DofPlan? Plan { get; }

    /// <summary>What the last solve that did not converge got to: the next solve starts warm from it, not from the plan flown.</summary>
    public Ksa6DofPlan? Seed { get; }

    /// <summary>A first plan spread over frames (StepCold): its solver part way through, and the time of its first call.</summary>
    public (Scvx6DofSolver Solver, double Since)? Stepping { get; init; }

    /// <summary>
    /// Runs <paramref name="job"/> from the state <paramref name="x0"/> (14 numbers) taken at
    /// <paramref name="now"/> to the site at rest, upright. Update warm-starts from this driver's plan
    /// (cold without one or once it is over), seeded with what is left of it, or from what the last solve that failed got to; the answer's Produced driver flies the new plan from <paramref name="now"/>.
    /// A solve that does not converge is no plan: Ok false with the solver's reason.
    /// </summary>
    public Ksa6DofSolveResult Solve(Ksa6DofJob job, double[] x0, double now)
    {
        Scvx6DofSolver? solver = null;
        bool keep = false;
        try
        {
            TouchdownExperiment.Apply(Config);
            // StepCold: the first plan's solve one iteration a call, from the state and time of its first call, the solver
            // kept between calls; its answer is the plan once the solve ends.
            var stepping = job == Ksa6DofJob.StepCold ? Stepping : null;
            solver = stepping?.Solver ?? new Scvx6DofSolver(Config, Craft);
            Scvx6DofSolver.Result result;
            if (stepping is not null)
            {
                result = solver.Resume(1);
                now = stepping.Value.Since;
            }
            else
            {
                double[] xf = new double[NX];
                xf[6] = 1;
                var from = Seed is not null && now - Seed.SolveTime < Seed.Duration ? Seed
                    : job == Ksa6DofJob.Update && Plan is not null && now - Plan.SolveTime < Plan.Duration ? Plan : null;
                double sigma = SigmaGuess, coast = 0;
                double[]? xWarm = null, uWarm = null;
                if (from is not null) Ahead(from, Config, x0, now, out sigma, out coast, out xWarm, out uWarm);
                else if (Config.HasCoast) (coast, sigma) = Fall(x0);
                result = solver.Solve(x0, xf, sigma, coast, xWarm, uWarm, job == Ksa6DofJob.StepCold ? 1 : int.MaxValue);
            }
            if (job == Ksa6DofJob.StepCold && result.Status == ScvxStatus.IterationLimit && result.Iterations < new Scvx6DofSolver.Options().MaxIterations)
            {
                keep = true;
                return new Ksa6DofSolveResult(job, this, false, result.Status.ToString(), false,
                    new Ksa6DofGuidance(Config, Craft, Tracker, SigmaGuess, Plan, Seed) { Stepping = (solver, now) });
            }
            if (result.Status != ScvxStatus.Converged)
                return new Ksa6DofSolveResult(job, this, false, result.Status + (result.Why.Length > 0 ? ": " + result.Why : ""), false,
                    result.X.All(double.IsFinite) && result.U.All(double.IsFinite) && result.Sigma > 0
                        ? new Ksa6DofGuidance(Config, Craft, Tracker, SigmaGuess, Plan, new Ksa6DofPlan(result.X, result.U, result.Sigma, now, Config.Nodes, result.CoastSigma, Config.CoastIntervals))
                        : null);
            var plan = new Ksa6DofPlan(result.X, result.U, result.Sigma, now, Config.Nodes, result.CoastSigma, Config.CoastIntervals)
            {
                WholeDefect = result.Gate,
                IntervalDefects = result.IntervalDefects,
            };
            return new Ksa6DofSolveResult(job, this, true, null, false, new Ksa6DofGuidance(Config, Craft, Tracker, result.Sigma, plan));
        }
        catch (Exception ex)
        {
            return new Ksa6DofSolveResult(job, this, false, ex.Message, true, null);
        }
        finally
        {
            if (!keep) solver?.Dispose();
        }
    }

    // A cold plan's coast and burn: engine off until a steady burn at two thirds of the thrust stops the craft at the ground.
    private (double Coast, double Burn) Fall(double[] x0)
    {
        double g = -Craft.Gz, a = 2.0 / 3 * Config.Tmax / x0[13] - g, v = -x0[5];
        // A craft that two thirds of its thrust cannot hold burns at once, over the first burn-time guess.
        if (!(a > 0)) return (0, SigmaGuess);
        double ignition = Math.Sqrt(Math.Max(v * v + 2 * g * x0[2], 0) * a / (a + g));
        return (Math.Max(ignition - v, 0) / g, ignition / a);
    }

    // What is left of the plan at now, over the config's nodes (its coast's first), shifted onto the measured state x0 with its end kept.
    private static void Ahead(Ksa6DofPlan plan, Scvx6DofConfig config, double[] x0, double now, out double sigma, out double coast,
        out double[] x, out double[] u)
    {
        double gone = Math.Max(now - plan.SolveTime, 0);
        int nu = plan.NU, n = config.Nodes, ci = config.CoastIntervals;
        coast = ci > 0 ? Math.Max(plan.Coast - gone, 0) : 0;
        sigma = plan.Duration - gone - coast;
        x = new double[n * NX];
        u = new double[n * nu];
        for (int k = 0; k < n; k++)
        {
            var (i, f) = plan.Locate(gone + Scvx6DofSolver.NodeTime(k, n, ci, sigma, coast), k >= ci);
            int i1 = Math.Min(i + 1, plan.Nodes - 1);
            for (int j = 0; j < NX; j++) x[k * NX + j] = plan.X[i * NX + j] * (1 - f) + plan.X[i1 * NX + j] * f;
            for (int j = 0; j < nu; j++) u[k * nu + j] = plan.U[i * nu + j] * (1 - f) + plan.U[i1 * nu + j] * f;
        }
        ColdReferenceShift.Apply(x, n, sigma, x0, ci, coast, keepEnd: true);
    }

    /// <summary>
    /// The plan's command at <paramref name="now"/> for the measured state <paramref name="x"/>: the
    /// thrust (N), corrected by the tracker when <paramref name="track"/>, and the plan's thrust axis in
    /// the site frame, with the plan's turn rate of the craft in the site frame. <paramref name="ended"/> once the plan's time is over (its last node is held).
    /// False without a plan.
    /// </summary>
    public bool Command(double now, double[] x, bool track, out double thrustN, out double3 direction, out double3 rate,
        out Tracker6Dof.Error error, out bool ended)
    {
        thrustN = 0;
        direction = double3.UnitZ;
        rate = double3.Zero;
        error = default;
        ended = false;
        if (Plan is not { } plan) return false;
        double t = now - plan.SolveTime;
        ended = t >= plan.Duration;
        var (k, f) = plan.Locate(Math.Min(t, plan.Duration));
        int k1 = Math.Min(k + 1, plan.Nodes - 1), nu = plan.NU;
        double Lerp(double[] values, int stride, int i) => values[k * stride + i] * (1 - f) + values[k1 * stride + i] * f;
        // The engine is off through the plan's coast.
        var body = plan.InCoast(t) ? double3.Zero : new double3(Lerp(plan.U, nu, 0), Lerp(plan.U, nu, 1), Lerp(plan.U, nu, 2));
        double planned = body.Length();
        double qw = Lerp(plan.X, NX, 6), qx = Lerp(plan.X, NX, 7), qy = Lerp(plan.X, NX, 8), qz = Lerp(plan.X, NX, 9);
        double norm = Math.Sqrt(qw * qw + qx * qx + qy * qy + qz * qz);
        var q = norm > 0 ? new doubleQuat(qx / norm, qy / norm, qz / norm, qw / norm) : doubleQuat.Identity;
        direction = double3.UnitZ.Transform(q);
        rate = new double3(Lerp(plan.X, NX, 10), Lerp(plan.X, NX, 11), Lerp(plan.X, NX, 12)).Transform(q);
        thrustN = track && !plan.InCoast(t) ? Tracker.Correct(plan, k, f, x, planned, out error) : planned;
        return true;
    }
}
