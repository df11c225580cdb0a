/*
 * Plans a lifting entry by successive convexification over an energy grid, and also provides two
 * standalone helpers: a reach-corridor estimate and a start-point predictor. Solve builds the grid
 * and seeds a control history, either from a warm plan or from a bisected constant bank, then
 * shoots it. It then loops: Linearise, Merit, BuildAndSolve, then Defects and Merit on the
 * candidate. A step is accepted by the ratio of actual to predicted merit drop, and the trust
 * radius eta is resized. Merit and BuildAndSolve share ShapeCost, SlackPenalty and
 * CorridorMargin.Cost, so the QP's predicted value and the nonlinear merit are measured on the
 * same terms. The reference arrays x and u are overwritten only on accepted steps, and Publish
 * converts the final reference to physical units.
 */
using System.Diagnostics;
using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Numerics;

namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

/// <summary>
/// Finds a lifting entry whose path stays above its floor and which reaches the hand-over point with a
/// range to go inside the terminal band.
/// </summary>
/// <remarks>
/// Successive convexification over an energy grid. The state is <c>[r; gamma; S]</c> (nondimensional radius,
/// flight-path angle and range to go); the control is the vertical lift-to-drag ratio at each node. Each
/// iteration linearises the shot dynamics about the current reference (central differences), solves a
/// trust-region QP with slack on the dynamics defects, and accepts or rejects the step by the ratio of the
/// actual to the predicted drop in the merit function.
/// </remarks>
public sealed partial class EntryPlanner
{
	/// <summary>The states are <c>(r, gamma, S)</c>.</summary>
	private const int NX = 3;

	/// <summary>
	/// Column indices into x[k, j], Hx and the state scale; every routine assumes the order r,
	/// gamma, S.
	/// </summary>
	private const int IR = 0;
	private const int IG = 1;
	private const int IS = 2;

	/// <summary>Control scale for the lift-to-drag ratio.</summary>
	private const double Us = 0.1;

	/// <summary>Finite-difference step for the control.</summary>
	private const double Hu = 1e-5;

	/// <summary>Finite-difference steps for the state Jacobians.</summary>
	private static readonly double[] Hx = [1e-7, 1e-6, 1e-7];

	/// <summary>State scaling: 5 km in radius, one degree in path angle, 20 km in range.</summary>
	private static double[] StateScale(double r0) => [5000.0 / r0, Math.PI / 180.0, 20000.0 / r0];

	/// <summary>Energy at the hand-over altitude and Mach number.</summary>
	public static double FinalEnergy(EntryModel model, EntryConfig cfg)
	{
		// The radius is in body radii and the speed in speed units, so the result is in the same
		// nondimensional energy as e0.
		double rh = 1.0 + cfg.HandoverAltitude / model.BodyRadius;
		double vh = cfg.HandoverMach * model.SpeedOfSound(cfg.HandoverAltitude) / model.SpeedUnit;
		return EntryDynamics.Energy(rh, vh);
	}

	/// <summary>
	/// Finds the lifting solution for one starting energy.
	/// </summary>
	/// <param name="model">Vehicle and body model.</param>
	/// <param name="cfg">Planner settings.</param>
	/// <param name="e0">Starting energy.</param>
	/// <param name="x0In">Start state (dimensionless) as <c>[r; gamma; S]</c>.</param>
	/// <param name="warm">A previous answer for nearly this start: its controls seed the reference instead of the cold seed.</param>
	public Result Solve(EntryModel model, EntryConfig cfg, double e0, ReadOnlySpan<double> x0In, EntryPlan? warm)
	{
		// Timing is reported in the plan as SolveMs.
		var stopwatch = Stopwatch.StartNew();
		var dyn = new EntryDynamics(model);
		double r0 = model.BodyRadius;
		double[] xs = StateScale(r0);
		// x0[0] is the start radius, which Grid uses to place its nodes.
		double[] x0 = x0In.ToArray();
		double ef = FinalEnergy(model, cfg);
		// Energy rises as the vehicle slows (Grid inverts e = 1/r − v²/2), so the plan runs from
		// e0 up to ef; a start at or past ef yields a Result with no plan.
		if (e0 >= ef)
			return new Result { Why = "past the hand-over energy" };

		double rTerminal = cfg.TerminalRangeM / r0;
		bool bandGiven = cfg.HasRangeBand;
		// Ranges are divided by body radius to match the dimensionless S, and the band is widened
		// so it always contains the aim: short 40 km and long 60 km with a 70 km aim give Lo 40 km
		// and Hi 70 km. Without a band Lo = Hi = aim, so Outside is the plain miss distance and
		// there is no extra pull.
		double rShort = bandGiven ? Math.Min(cfg.TerminalRangeShortM / r0, rTerminal) : rTerminal;
		double rLong = bandGiven ? Math.Max(cfg.TerminalRangeLongM / r0, rTerminal) : rTerminal;
		var tb = new TerminalBand(rTerminal, rShort, rLong,
			bandGiven ? cfg.RangeBandShare : cfg.TargetShare,
			bandGiven ? cfg.RangePullShare : 0.0);
		// At least 8 nodes, so the interval, second-difference and interior loops all have work to
		// do.
		int n = Math.Max(cfg.Nodes, 8);
		double[] e = Grid(e0, ef, x0[0], cfg, r0, n);

		// The floor radius, one per node.
		var floor = new double[n];
		// The floor is fixed per node for the whole solve; SlackPenalty and the QP only charge the
		// shortfall below it.
		for (int k = 0; k < n; k++) floor[k] = dyn.FloorRadius(e[k], cfg);
		// The lowest and highest allowed end radius; only an end radius outside this window is
		// penalised.
		double rLow = 1.0 + (cfg.HandoverAltitude - cfg.HandoverAltitudeTol) / r0;
		double rHigh = 1.0 + (cfg.HandoverAltitude + cfg.HandoverAltitudeTol) / r0;

		// The control u is L/D times the bank cosine, so each node's admissible u lies between
		// L/D·cosMax and L/D·cosMin; the min/max used with these allows either order or a negative
		// L/D.
		double cosMax = Math.Cos(cfg.BankMaxDeg * Math.PI / 180.0);
		double cosMin = Math.Cos(cfg.BankMinDeg * Math.PI / 180.0);
		// Roll rate in radians per time unit, scaled by PlanRollRateShare so the plan uses only
		// part of the configured rate.
		double rollRate = cfg.RollRateDegS * Math.PI / 180.0 * model.TimeUnit * cfg.PlanRollRateShare;

		// The reference: the last guess's controls if there is one, else the constant-bank seed.
		var x = new double[n, NX];
		var u = new double[n];
		bool cold = warm == null;
		if (warm != null)
		{
			// The warm plan is sampled at this grid's energies, so its node count and start energy
			// may differ.
			for (int k = 0; k < n; ++k) u[k] = warm.At(e[k]).U;
			Shoot(dyn, cfg, e, x0, u, x);
		}
		else
			ColdSeed(dyn, cfg, e, x0, cosMin, cosMax, rTerminal, u, x);

		// The seed can leave the bank envelope at the shot radii; clamping and then reshooting
		// makes x consistent with the clamped u, so the first linearisation sees zero defects.
		ClampToBounds(dyn, e, x, u, cosMin, cosMax);
		Shoot(dyn, cfg, e, x0, u, x);

		double[] weights = TrapezoidWeights(e);
		// The reach band of the reference at each node. halfMax is the widest half-width; a
		// quarter of it, but never under 50 km, becomes the minimum half-width, so the corridor
		// cost stays bounded where the band pinches.
		ReachBand(dyn, cfg, e, x, cosMin, cosMax, out double[] sShort, out double[] sLong, false);
		double halfMax = 0.0;
		for (int k = 0; k < n; k++) halfMax = Math.Max(halfMax, 0.5 * (sLong[k] - sShort[k]));
		for (int k = 0; k < n; k++)
		{
			// Shifts the band by the aim so it compares with S, as Publish does for its metre
			// output.
			sShort[k] += rTerminal;
			sLong[k] += rTerminal;
		}

		var corridor = new CorridorMargin(sShort, sLong, Math.Max(0.25 * halfMax, 50000.0 / r0));

		// Heat load of the reference, used to normalise the heat cost.
		double qRef = 0.0;
		// Trapezoid integral of heat per energy along the starting reference; the 1e-12 floor
		// keeps the division in Merit finite when that heat is zero.
		for (int k = 0; k < n; k++) qRef += weights[k] * dyn.HeatPerEnergy(e[k], x[k, IR]);
		qRef = Math.Max(qRef, 1e-12);

		double[]? uPrev = null;
		// Only a warm start adds the consistency term; on a cold start uPrev stays null and
		// ShapeCost and the QP skip it.
		if (warm != null)
		{
			uPrev = new double[n];
			for (int k = 0; k < n; k++) uPrev[k] = warm.At(e[k]).U;
		}

		var lin = new Linearisation(n);
		// Trust radius in scaled units: each state may move eta scale units (eta × 5 km in radius)
		// and each control eta × Us per iteration. A cold seed starts with twice the radius.
		double eta = cold ? 2.0 : 1.0;
		int maxIterations = cold ? cfg.ColdIterations : cfg.WarmIterations;
		int iter = 0;
		// Both start infinite so the early-exit test below cannot pass before real values exist;
		// lastStep changes only on accepted steps.
		double maxDefect = double.PositiveInfinity;
		double lastStep = double.PositiveInfinity;
		for (; iter < maxIterations; iter++)
		{
			Linearise(dyn, cfg, e, x, u, lin);
			maxDefect = MaxScaledDefect(lin, xs, n);
			// Early exit needs at least one earlier iteration, defects at a quarter of the gate, a
			// small last accepted step, and an end within a quarter of the range gate.
			if (iter > 0 && maxDefect <= 0.25 * cfg.GateDefect && lastStep < 0.02
				&& tb.Outside(x[n - 1, IS]) * r0 <= 0.25 * cfg.GateRangeM)
				break;

			// The reference's merit uses the defects just computed by Linearise, so no extra
			// shooting is needed.
			double merit = Merit(dyn, cfg, e, x, u, lin.Defect, weights, qRef, floor, rLow, rHigh, tb, xs, uPrev, corridor);
			var solved = BuildAndSolve(dyn, cfg, e, x0, x, u, lin, weights, qRef, floor, rLow, rHigh, tb,
				cosMin, cosMax, rollRate, xs, eta, uPrev, corridor, out double jLin);
			// A failed solve is treated like a rejected step: halve the trust radius and retry,
			// giving up once it falls below 1e-3.
			if (solved == null)
			{
				eta *= 0.5;
				if (eta < 1e-3) break;
				continue;
			}

			var (xc, uc) = solved.Value;
			var defC = new double[n - 1, NX];
			// The candidate is judged by reshooting each interval from its own nodes, so these are
			// the true nonlinear defects, not the QP's linear slacks.
			Defects(dyn, cfg, e, xc, uc, defC);
			double meritC = Merit(dyn, cfg, e, xc, uc, defC, weights, qRef, floor, rLow, rHigh, tb, xs, uPrev, corridor);
			// With merit 10, jLin 8 and meritC 9, predicted is 2 and actual is 1, so rho is 0.5
			// and the step is accepted with eta unchanged.
			double predicted = merit - jLin;
			double actual = merit - meritC;
			double step = MaxScaledStep(x, u, xc, uc, xs, n);
			// When the QP predicts no meaningful gain, the loop ends; the candidate is kept only
			// if it did not raise the merit.
			if (predicted <= 1e-9 * (1.0 + Math.Abs(merit)))
			{
				if (actual >= 0.0) Copy(xc, uc, x, u);
				break;
			}

			double rho = actual / predicted;
			// Below 0.1 the linear model was too optimistic, so the step is rejected and the
			// radius halved.
			if (rho < 0.1)
			{
				eta *= 0.5;
				if (eta < 1e-3) break;
				continue;
			}

			Copy(xc, uc, x, u);
			lastStep = step;
			// For rho in [0.1, 0.25) the step is kept but the radius halved; above 0.7 the radius
			// doubles, capped at 20.
			if (rho < 0.25) eta *= 0.5;
			else if (rho > 0.7) eta = Math.Min(eta * 2.0, 20.0);

			// Converged when the accepted step is under 1e-3 scale units and the true defects pass
			// the gate; iter is bumped so the count includes this iteration.
			if (step < 1e-3 && MaxScaledDefectOf(dyn, cfg, e, x, u, xs) <= cfg.GateDefect)
			{
				iter++;
				break;
			}
		}

		// Relinearises at the final reference so maxDefect describes what is published, even after
		// a rejected last step.
		Linearise(dyn, cfg, e, x, u, lin);
		maxDefect = MaxScaledDefect(lin, xs, n);
		// Signed error in metres; positive means the end has more range to go than the aim.
		double rangeErr = (x[n - 1, IS] - rTerminal) * r0;
		double outside = tb.Outside(x[n - 1, IS]) * r0;
		bool ok = maxDefect <= cfg.GateDefect && outside <= cfg.GateRangeM;
		EntryPlan plan = Publish(dyn, cfg, e, x, u, floor, cosMin, ok, iter, maxDefect, rangeErr,
			stopwatch.Elapsed.TotalMilliseconds, cold);
		// A site nearer than the steepest bank reaches (that bank, held, flies past it) or farther
		// than the shallowest reaches (held, it falls short of it) is reported first; then a defect
		// failure ahead of any range failure, whose message depends on whether a band was configured.
		var steepest = new double[n, NX];
		var shallowest = new double[n, NX];
		if (!ok) ShootConstantBank(dyn, cfg, e, x0, Math.Min(cosMin, cosMax), new double[n], steepest);
		if (!ok) ShootConstantBank(dyn, cfg, e, x0, Math.Max(cosMin, cosMax), new double[n], shallowest);
		string why = ok ? ""
			: steepest[n - 1, IS] < rShort ? "site too close: the steepest bank flies past it"
			: shallowest[n - 1, IS] > rLong ? "site too far: the shallowest bank falls short of it"
			: maxDefect > cfg.GateDefect ? $"defect {maxDefect:F3} over the gate"
			: bandGiven ? $"ends {outside / 1000.0:F1} km outside bellyflop's reach"
			: $"misses the target by {rangeErr / 1000.0:F1} km";
		return new Result { Plan = plan, Why = why };
	}

	/// <summary>Energy grid, evenly spaced in speed at the mean radius where that is possible, else in energy.</summary>
	private static double[] Grid(double e0, double ef, double r0, EntryConfig cfg, double bodyR, int n)
	{
		// Midpoint between the start radius and the hand-over radius; both speed ends use this one
		// radius, so speed maps to energy alone.
		double rMid = 0.5 * (r0 + 1.0 + cfg.HandoverAltitude / bodyR);
		var e = new double[n];
		double v0 = EntryDynamics.Speed(e0, rMid);
		double vf = EntryDynamics.Speed(ef, rMid);
		// Speed spacing needs a falling, positive speed; otherwise the nodes are even in energy.
		bool bySpeed = v0 > vf && vf > 0.0;
		for (int k = 0; k < n; k++)
		{
			double f = (double)k / (n - 1);
			if (bySpeed)
			{
				double v = v0 + (vf - v0) * f;
				// Inverts the speed at rMid. Equal speed steps give energy steps of about v·dv, so
				// nodes crowd towards the slow end: 0.095 between v = 1.0 and 0.9, but 0.015
				// between 0.2 and 0.1.
				e[k] = 1.0 / rMid - 0.5 * v * v;
			}
			else
			{
				e[k] = e0 + (ef - e0) * f;
			}
		}

		// Pins the ends exactly, since the round trip through speed need not reproduce e0 and ef
		// bit for bit.
		e[0] = e0;
		e[n - 1] = ef;
		return e;
	}

	/// <summary>Constant-bank seed: bisects the bank cosine so the final range to go meets the aim.</summary>
	private static void ColdSeed(EntryDynamics dyn, EntryConfig cfg, double[] e, double[] x0, double cosMin,
		double cosMax, double sT, double[] u, double[,] x)
	{
		int n = e.Length;

		// Each call overwrites u and x with the shot for this bank cosine and returns the range
		// left at the end.
		double FinalRange(double lambda)
		{
			ShootConstantBank(dyn, cfg, e, x0, lambda, u, x);
			// A shot that climbs out of the air (or turns over where the air thins out) skips on past
			// any site: it counts as flying too far.
			for (int k = 1; k < n; k++)
				if (!(x[k, IR] < 1.0 + dyn.Model.AtmosphereTop / dyn.R0 && Math.Abs(x[k, IG]) < 0.5 * Math.PI))
					return double.NegativeInfinity;
			return x[n - 1, IS] - sT;
		}

		// lambda is a bank cosine, and lo is whichever limit gives the smaller one. The bracketing
		// below assumes the final range left falls as lambda rises.
		double lo = Math.Min(cosMax, cosMin);
		double hi = Math.Max(cosMax, cosMin);
		double atLo = FinalRange(lo);
		double lambda;
		// If the largest cosine still leaves range, it is taken; if the smallest already
		// overshoots, that is taken; otherwise the root is bisected.
		if (FinalRange(hi) > 0.0)
		{
			lambda = hi;
		}
		else if (atLo < 0.0)
		{
			lambda = lo;
		}
		else
		{
			// Thirty halvings shrink the bracket to about 1e-9 of its width.
			for (int i = 0; i < 30; i++)
			{
				double mid = 0.5 * (lo + hi);
				if (FinalRange(mid) > 0.0)
					lo = mid;
				else
					hi = mid;
			}

			// The short side: where the range left never reaches the aim, hi skips out.
			lambda = lo;
		}

		// Reshoots at the chosen lambda, because the last shot inside the loop was at a different
		// midpoint.
		ShootConstantBank(dyn, cfg, e, x0, lambda, u, x);
	}

	/// <summary>
	/// Holds the bank cosine fixed rather than u: u is rebuilt at each node from the L/D at the
	/// radius just reached, and each interval passes that same u for both its ends.
	/// </summary>
	private static void ShootConstantBank(EntryDynamics dyn, EntryConfig cfg, double[] e, double[] x0, double lambda,
		double[] u, double[,] x)
	{
		int n = e.Length;
		Span<double> cur = stackalloc double[NX];
		Span<double> next = stackalloc double[NX];
		x0.CopyTo(cur);
		for (int j = 0; j < NX; j++) x[0, j] = x0[j];
		u[0] = lambda * dyn.LiftToDrag(e[0], x0[IR]);
		for (int k = 0; k < n - 1; k++)
		{
			dyn.Propagate(e[k], e[k + 1], cur, u[k], u[k], cfg.SubSteps, next);
			u[k + 1] = lambda * dyn.LiftToDrag(e[k + 1], next[IR]);
			for (int j = 0; j < NX; j++) x[k + 1, j] = next[j];
			next.CopyTo(cur);
		}
	}

	/// <summary>
	/// Overwrites all of x from x0, passing both end controls of each interval to Propagate, so
	/// x[0] always equals x0.
	/// </summary>
	private static void Shoot(EntryDynamics dyn, EntryConfig cfg, double[] e, double[] x0, double[] u, double[,] x)
	{
		int n = e.Length;
		Span<double> cur = stackalloc double[NX];
		Span<double> next = stackalloc double[NX];
		x0.CopyTo(cur);
		for (int j = 0; j < NX; j++) x[0, j] = x0[j];
		for (int k = 0; k < n - 1; k++)
		{
			dyn.Propagate(e[k], e[k + 1], cur, u[k], u[k + 1], cfg.SubSteps, next);
			for (int j = 0; j < NX; j++) x[k + 1, j] = next[j];
			next.CopyTo(cur);
		}
	}

	/// <summary>
	/// Clamps u using the L/D at each node's current radius, so the bound moves with the state it
	/// was computed from.
	/// </summary>
	private static void ClampToBounds(EntryDynamics dyn, double[] e, double[,] x, double[] u, double cosMin, double cosMax)
	{
		for (int k = 0; k < e.Length; k++)
		{
			double ld = dyn.LiftToDrag(e[k], x[k, IR]);
			double a = ld * cosMax;
			double b = ld * cosMin;
			u[k] = Math.Clamp(u[k], Math.Min(a, b), Math.Max(a, b));
		}
	}

	/// <summary>
	/// Quadrature weights on an uneven grid: each node gets half of each adjacent interval.
	/// Energies 0, 1 and 3 give weights 0.5, 1.5 and 1.0.
	/// </summary>
	private static double[] TrapezoidWeights(double[] e)
	{
		int n = e.Length;
		var w = new double[n];
		for (int k = 0; k < n - 1; k++)
		{
			double de = e[k + 1] - e[k];
			w[k] += 0.5 * de;
			w[k + 1] += 0.5 * de;
		}

		return w;
	}

	/// <summary>
	/// In parallel mode the body must write only its own index k; Linearise and Defects keep to
	/// that.
	/// </summary>
	private static void For(EntryConfig cfg, int count, Action<int> body)
	{
		if (cfg.ParallelLinearise)
		{
			Parallel.For(0, count, body);
			return;
		}

		for (int i = 0; i < count; i++) body(i);
	}

	/// <summary>Shoots each interval from its reference node and takes central-difference Jacobians.</summary>
	private static void Linearise(EntryDynamics dyn, EntryConfig cfg, double[] e, double[,] x, double[] u, Linearisation lin)
	{
		int n = e.Length;
		// Each interval needs 11 propagations: one nominal, six for the state columns and four for
		// the two controls.
		For(cfg, n - 1, k =>
		{
			Span<double> xk = stackalloc double[NX];
			Span<double> xp = stackalloc double[NX];
			Span<double> plus = stackalloc double[NX];
			Span<double> minus = stackalloc double[NX];
			for (int j = 0; j < NX; j++) xk[j] = x[k, j];

			dyn.Propagate(e[k], e[k + 1], xk, u[k], u[k + 1], cfg.SubSteps, plus);
			for (int j = 0; j < NX; j++)
			{
				// Phi is the shot end point and Defect its gap to the next reference node;
				// BuildAndSolve anchors its linear model at Phi.
				lin.Phi[k, j] = plus[j];
				lin.Defect[k, j] = plus[j] - x[k + 1, j];
			}

			for (int i = 0; i < NX; i++)
			{
				xk.CopyTo(xp);
				xp[i] += Hx[i];
				dyn.Propagate(e[k], e[k + 1], xp, u[k], u[k + 1], cfg.SubSteps, plus);
				xk.CopyTo(xp);
				xp[i] -= Hx[i];
				dyn.Propagate(e[k], e[k + 1], xp, u[k], u[k + 1], cfg.SubSteps, minus);
				// A[k, j, i] is the change of end state j per unit change of start state i.
				for (int j = 0; j < NX; j++) lin.A[k, j, i] = (plus[j] - minus[j]) / (2.0 * Hx[i]);
			}

			dyn.Propagate(e[k], e[k + 1], xk, u[k] + Hu, u[k + 1], cfg.SubSteps, plus);
			dyn.Propagate(e[k], e[k + 1], xk, u[k] - Hu, u[k + 1], cfg.SubSteps, minus);
			// Bm is the sensitivity to the interval's first control and Bp to its second, matching
			// the two control slots in the QP's dynamics rows.
			for (int j = 0; j < NX; j++) lin.Bm[k, j] = (plus[j] - minus[j]) / (2.0 * Hu);

			dyn.Propagate(e[k], e[k + 1], xk, u[k], u[k + 1] + Hu, cfg.SubSteps, plus);
			dyn.Propagate(e[k], e[k + 1], xk, u[k], u[k + 1] - Hu, cfg.SubSteps, minus);
			for (int j = 0; j < NX; j++) lin.Bp[k, j] = (plus[j] - minus[j]) / (2.0 * Hu);
		});
	}

	private static void Defects(EntryDynamics dyn, EntryConfig cfg, double[] e, double[,] x, double[] u, double[,] def)
	{
		int n = e.Length;
		For(cfg, n - 1, k =>
		{
			Span<double> xk = stackalloc double[NX];
			Span<double> next = stackalloc double[NX];
			for (int j = 0; j < NX; j++) xk[j] = x[k, j];
			dyn.Propagate(e[k], e[k + 1], xk, u[k], u[k + 1], cfg.SubSteps, next);
			for (int j = 0; j < NX; j++) def[k, j] = next[j] - x[k + 1, j];
		});
	}

	private static double MaxScaledDefect(Linearisation lin, double[] xs, int n)
	{
		double m = 0.0;
		// Largest defect in scale units: a 2.5 km radius gap counts as 0.5.
		for (int k = 0; k < n - 1; k++)
			for (int j = 0; j < NX; j++)
				m = Math.Max(m, Math.Abs(lin.Defect[k, j]) / xs[j]);
		return m;
	}

	private static double MaxScaledDefectOf(EntryDynamics dyn, EntryConfig cfg, double[] e, double[,] x, double[] u, double[] xs)
	{
		int n = e.Length;
		var def = new double[n - 1, NX];
		// Reshoots rather than reusing lin, because lin was built about the reference before the
		// accepted step.
		Defects(dyn, cfg, e, x, u, def);
		double m = 0.0;
		for (int k = 0; k < n - 1; k++)
			for (int j = 0; j < NX; j++)
				m = Math.Max(m, Math.Abs(def[k, j]) / xs[j]);
		return m;
	}

	private static double MaxScaledStep(double[,] x, double[] u, double[,] xc, double[] uc, double[] xs, int n)
	{
		double m = 0.0;
		// Node 0 is included, although its state is fixed by the start equality.
		for (int k = 0; k < n; k++)
		{
			for (int j = 0; j < NX; j++)
				m = Math.Max(m, Math.Abs(xc[k, j] - x[k, j]) / xs[j]);
			m = Math.Max(m, Math.Abs(uc[k] - u[k]) / Us);
		}

		return m;
	}

	private static void Copy(double[,] xs, double[] us, double[,] xd, double[] ud)
	{
		// Array.Copy on two-dimensional arrays copies in flat row-major order, so the shapes must
		// match.
		Array.Copy(xs, xd, xs.Length);
		Array.Copy(us, ud, us.Length);
	}

	/// <summary>Nonlinear merit: heat, control shape and corridor cost plus the weighted defect and slack penalty.</summary>
	private static double Merit(EntryDynamics dyn, EntryConfig cfg, double[] e, double[,] x, double[] u, double[,] def,
		double[] c, double qRef, double[] floor, double rfMin, double rfMax, TerminalBand tb, double[] xs,
		double[]? uPrev, CorridorMargin corridor)
	{
		int n = e.Length;
		double heat = 0.0;
		for (int k = 0; k < n; k++) heat += c[k] * dyn.HeatPerEnergy(e[k], x[k, IR]);
		// c holds the trapezoid weights, so heat/qRef is 1 for the starting reference.
		double j = cfg.HeatWeight * heat / qRef + ShapeCost(cfg, u, uPrev) + corridor.Cost(cfg, x, n);
		double penalty = 0.0;
		for (int k = 0; k < n - 1; k++)
			for (int i = 0; i < NX; i++)
				penalty += Math.Abs(def[k, i]) / xs[i];
		penalty += SlackPenalty(cfg, x, floor, rfMin, rfMax, tb, xs, n);
		return j + cfg.PenaltyWeight * penalty;
	}

	/// <summary>
	/// The floor held by each enabled limit on its own, kept only where that limit's floor lies at or below
	/// the equilibrium glide at the minimum bank.
	/// </summary>
	private static double[] HeldFloor(EntryDynamics dyn, EntryConfig cfg, double[] e, double cosMin)
	{
		// Returns a copy of cfg with just the given limits set; the > 0 tests below treat a zero
		// limit as disabled.
		EntryConfig Only(double heat, double q, double load)
		{
			EntryConfig o = cfg.Clone();
			o.HeatingRateMax = heat;
			o.DynamicPressureMax = q;
			o.LoadFactorMax = load;
			return o;
		}

		int n = e.Length;
		var limits = new List<EntryConfig>(3);
		if (cfg.HeatingRateMax > 0.0) limits.Add(Only(cfg.HeatingRateMax, 0.0, 0.0));
		if (cfg.DynamicPressureMax > 0.0) limits.Add(Only(0.0, cfg.DynamicPressureMax, 0.0));
		if (cfg.LoadFactorMax > 0.0) limits.Add(Only(0.0, 0.0, cfg.LoadFactorMax));

		// The altitude floor is always kept; each limit can raise it only where that limit's floor
		// does not exceed the glide radius.
		double rAlt = 1.0 + cfg.AltitudeFloor / dyn.Model.BodyRadius;
		var held = new double[n];
		for (int k = 0; k < n; k++)
		{
			double rGlide = dyn.EquilibriumGlideRadius(e[k], cosMin, cfg);
			double r = rAlt;
			foreach (EntryConfig limit in limits)
			{
				double rf = dyn.FloorRadius(e[k], limit);
				if (rf <= rGlide) r = Math.Max(r, rf);
			}

			held[k] = r;
		}

		return held;
	}

	/// <summary>Control smoothness, curvature and consistency with the previous guess.</summary>
	private static double ShapeCost(EntryConfig cfg, double[] u, double[]? uPrev)
	{
		int n = u.Length;
		double j = 0.0;
		for (int k = 0; k < n - 1; k++)
		{
			// Same quadratics that BuildAndSolve writes into P, so the QP value and the merit
			// agree on this term.
			double d = (u[k + 1] - u[k]) / Us;
			j += cfg.SmoothWeight * d * d;
		}

		for (int k = 1; k < n - 1; k++)
		{
			double d = (u[k + 1] - 2.0 * u[k] + u[k - 1]) / Us;
			j += cfg.CurvatureWeight * d * d;
		}

		if (uPrev != null)
		{
			for (int k = 0; k < n; k++)
			{
				double d = (u[k] - uPrev[k]) / Us;
				// Divided by n so the consistency pull does not grow with the node count.
				j += cfg.ConsistencyWeight * d * d / n;
			}
		}

		return j;
	}

	/// <summary>Floor, terminal band, aim and hand-over radius violations, scaled.</summary>
	private static double SlackPenalty(EntryConfig cfg, double[,] x, double[] floor, double rfMin, double rfMax,
		TerminalBand tb, double[] xs, int n)
	{
		double p = 0.0;
		for (int k = 0; k < n; k++)
			p += cfg.FloorShare * Math.Max(0.0, floor[k] - x[k, IR]) / xs[IR];

		double sEnd = x[n - 1, IS];
		// With Lo 40 km, Hi 70 km and an aim of 70 km, an end at 30 km is 10 km outside the band
		// and 40 km from the aim, and both terms add.
		p += (tb.BandShare * tb.Outside(sEnd) + tb.PullShare * Math.Abs(sEnd - tb.Aim)) / xs[IS];

		double rEnd = x[n - 1, IR];
		p += cfg.TargetShare * (Math.Max(0.0, rEnd - rfMax) + Math.Max(0.0, rfMin - rEnd)) / xs[IR];
		return p;
	}

	/// <summary>
	/// Builds the convex subproblem about the reference and solves it. Returns the new states and controls,
	/// or null when the solver fails; <paramref name="jLin"/> is the subproblem's own estimate of the merit.
	/// </summary>
	private static (double[,], double[])? BuildAndSolve(EntryDynamics dyn, EntryConfig cfg, double[] e, double[] x0,
		double[,] xr, double[] ur, Linearisation lin, double[] c, double qRef, double[] floor, double rfMin,
		double rfMax, TerminalBand tb, double cosMin, double cosMax, double rollRate, double[] xs, double eta,
		double[]? uPrev, CorridorMargin corridor, out double jLin)
	{
		// Stays infinite on failure, which the caller never reads because it gets null.
		jLin = double.PositiveInfinity;
		int n = e.Length;
		int nd = n - 1;

		// Variables: states, controls, defect slacks, their magnitudes, floor slacks, pull slacks (+/-),
		// hand-over radius slack and terminal band slack.
		int iX = 0;
		// Flat variable layout. For n = 8: states 0–23, controls 24–31, defect slacks 32–52, their
		// magnitudes 53–73, floor slacks 74–81, then plus 82, minus 83, hand-over slack 84, band
		// slack 85, giving 86 in all.
		int iU = 3 * n;
		int iW = iU + n;
		int iT = iW + 3 * nd;
		int iFloor = iT + 3 * nd;
		int iPlus = iFloor + n;
		int iMinus = iPlus + 1;
		int iRf = iMinus + 1;
		int iBand = iRf + 1;
		int nVar = iBand + 1;

		int StateVar(int k, int j) => iX + 3 * k + j;
		int DefectVar(int k, int j) => iW + 3 * k + j;
		int DefectAbsVar(int k, int j) => iT + 3 * k + j;

		// Each inequality row reads terms·z ≤ rhs.
		var gRows = new List<(int, double)[]>();
		var h = new List<double>();

		void AddRow(double rhs, params (int, double)[] terms)
		{
			gRows.Add(terms);
			h.Add(rhs);
		}

		var cost = new double[nVar];
		// P holds the Hessian of ½zᵀPz + costᵀz, and only entries with row ≤ column are added.
		var P = new SparseCcs(nVar, nVar);
		double wh = cfg.HeatWeight / qRef;
		var heat = new double[n];
		var heatSlope = new double[n];
		var heatCurv = new double[n];
		for (int k = 0; k < n; ++k)
		{
			// Heat per energy expanded to second order in r about the reference.
			double er = xr[k, IR];
			double q = dyn.HeatPerEnergy(e[k], er);
			double qp = dyn.HeatPerEnergy(e[k], er + 2.0e-6);
			double qm = dyn.HeatPerEnergy(e[k], er - 2.0e-6);
			double d = (qp - qm) / 4.0e-6;
			// d²/q is the curvature of an exponential with this value and slope, which is never
			// negative; the 1e-300 guard avoids dividing by zero heat.
			double dd = Math.Max(d * d / Math.Max(q, 1e-300), 0.0);
			heat[k] = q;
			heatSlope[k] = d;
			heatCurv[k] = dd;
			// Expanding q + d(r − er) + ½dd(r − er)² leaves (d − dd·er) as the linear coefficient
			// and dd as the quadratic one.
			cost[StateVar(k, IR)] += wh * c[k] * (d - dd * er);
			P.Add(StateVar(k, IR), StateVar(k, IR), wh * c[k] * dd);
		}

		// Control smoothness: first differences.
		double ts = cfg.SmoothWeight / (Us * Us);
		var diag = new double[n];
		for (int k = 0; k < n - 1; ++k)
		{
			diag[k] += 2.0 * ts;
			diag[k + 1] += 2.0 * ts;
			// ts(u_{k+1} − u_k)² adds 2ts to both diagonals and −2ts off-diagonal; diagonals are
			// pooled in diag and added once at the end.
			P.Add(iU + k, iU + k + 1, -2.0 * ts);
		}

		// Proximal term towards the reference.
		double wtr = cfg.ProximalWeight;
		for (int k = 0; k < n; ++k)
		{
			for (int j = 0; j < NX; ++j)
			{
				double scale = xs[j] * xs[j];
				// The proximal pull is not part of Merit or jLin; it only regularises the
				// subproblem about the reference.
				P.Add(StateVar(k, j), StateVar(k, j), 2.0 * wtr / scale);
				cost[StateVar(k, j)] += -2.0 * wtr * xr[k, j] / scale;
			}

			diag[k] += 2.0 * wtr / (Us * Us);
			cost[iU + k] += -2.0 * wtr * ur[k] / (Us * Us);
		}

		// Control curvature: second differences at the interior nodes.
		double ct = cfg.CurvatureWeight / (Us * Us);
		for (int k = 1; k < n - 1; ++k)
		{
			diag[k - 1] += 2.0 * ct;
			diag[k] += 8.0 * ct;
			diag[k + 1] += 2.0 * ct;
			// (u_{k−1} − 2u_k + u_{k+1})² gives diagonals 2, 8 and 2 and off-diagonals −4, −4 and
			// +2, all times ct.
			P.Add(iU + k - 1, iU + k, -4.0 * ct);
			P.Add(iU + k, iU + k + 1, -4.0 * ct);
			P.Add(iU + k - 1, iU + k + 1, 2.0 * ct);
		}

		// Consistency with the previous guess.
		if (uPrev != null)
		{
			// Scaled by 1/n to match ShapeCost's consistency term.
			double tm = cfg.ConsistencyWeight / (Us * Us * n);
			for (int k = 0; k < n; ++k)
			{
				diag[k] += 2.0 * tm;
				cost[iU + k] += -2.0 * tm * uPrev[k];
			}
		}

		for (int k = 0; k < n; ++k) P.Add(iU + k, iU + k, diag[k]);

		// Corridor: range to go kept near the middle of the reach band.
		if (cfg.CorridorWeight > 0.0)
		{
			// Covers nodes up to n − 2, matching CorridorMargin.Cost.
			for (int k = 0; k < n - 1; ++k)
			{
				double wc = cfg.CorridorWeight / (n * corridor.Half[k] * corridor.Half[k]);
				P.Add(StateVar(k, IS), StateVar(k, IS), 2.0 * wc);
				cost[StateVar(k, IS)] += -2.0 * wc * corridor.Mid[k];
			}
		}

		// Penalties on the slacks.
		double pw = cfg.PenaltyWeight;
		for (int k = 0; k < nd; ++k)
			for (int j = 0; j < NX; ++j)
				cost[DefectAbsVar(k, j)] = pw / xs[j];
		for (int k = 0; k < n; ++k) cost[iFloor + k] = cfg.FloorShare * pw / xs[IR];
		cost[iPlus] = tb.PullShare * pw / xs[IS];
		cost[iMinus] = tb.PullShare * pw / xs[IS];
		cost[iBand] = tb.BandShare * pw / xs[IS];
		cost[iRf] = cfg.TargetShare * pw / xs[IR];

		// Equalities: start state, linearised dynamics with defect slack, and the aim split into pull slacks.
		int rows = 3 + 3 * nd + 1;
		var A = new SparseCcs(rows, nVar);
		var beq = new double[rows];
		int row = 0;
		for (int j = 0; j < NX; ++j)
		{
			A.Add(row, StateVar(0, j), 1.0);
			beq[row++] = x0[j];
		}

		for (int k = 0; k < nd; ++k)
		{
			for (int j = 0; j < NX; ++j)
			{
				// Row form of x_{k+1} = Phi + A(x_k − xr_k) + Bm(u_k − ur_k) + Bp(u_{k+1} −
				// ur_{k+1}) + w; at the reference itself w equals the negative defect.
				A.Add(row, StateVar(k + 1, j), 1.0);
				double rhs = lin.Phi[k, j];
				for (int i = 0; i < NX; ++i)
				{
					A.Add(row, StateVar(k, i), -lin.A[k, j, i]);
					rhs -= lin.A[k, j, i] * xr[k, i];
				}

				A.Add(row, iU + k, -lin.Bm[k, j]);
				A.Add(row, iU + k + 1, -lin.Bp[k, j]);
				rhs -= lin.Bm[k, j] * ur[k] + lin.Bp[k, j] * ur[k + 1];
				A.Add(row, DefectVar(k, j), -1.0);
				beq[row++] = rhs;
			}
		}

		// S_end − aim = plus − minus with both non-negative and equally priced, so at the optimum
		// their sum is |S_end − aim|.
		A.Add(row, StateVar(n - 1, IS), 1.0);
		A.Add(row, iPlus, -1.0);
		A.Add(row, iMinus, 1.0);
		beq[row++] = tb.Aim;

		// Inequalities. Defect magnitudes.
		for (int k = 0; k < nd; ++k)
		{
			for (int j = 0; j < NX; ++j)
			{
				// Together these two rows force the magnitude slack to be at least |w|.
				AddRow(0.0, (DefectVar(k, j), 1.0), (DefectAbsVar(k, j), -1.0));
				AddRow(0.0, (DefectVar(k, j), -1.0), (DefectAbsVar(k, j), -1.0));
			}
		}

		// Floor, softened.
		for (int k = 0; k < n; ++k)
		{
			// r + slack ≥ floor with a non-negative slack.
			AddRow(-floor[k], (StateVar(k, IR), -1.0), (iFloor + k, -1.0));
			AddRow(0.0, (iFloor + k, -1.0));
		}

		// Bank envelope.
		for (int k = 0; k < n; ++k)
		{
			// Bounds use L/D at the reference radius, not the candidate's, so the candidate's own
			// envelope can differ slightly.
			double ld = dyn.LiftToDrag(e[k], xr[k, IR]);
			double lo = Math.Min(ld * cosMax, ld * cosMin);
			AddRow(Math.Max(ld * cosMax, ld * cosMin), (iU + k, 1.0));
			AddRow(-lo, (iU + k, -1.0));
		}

		// Roll rate: the change in the control over each interval's flight time.
		for (int k = 0; k < nd; ++k)
		{
			double eMid = 0.5 * (e[k] + e[k + 1]);
			double rMid = 0.5 * (xr[k, IR] + xr[k + 1, IR]);
			double drag = Math.Max(dyn.Drag(eMid, rMid), 1e-5);
			double v = Math.Max(EntryDynamics.Speed(eMid, rMid), 1e-4);
			// Energy rises at drag × speed, so the interval's flight time is de/(D·v); the guards
			// stop it blowing up at tiny drag or speed.
			double dt = (e[k + 1] - e[k]) / (drag * v);
			// The change in L/D·cos(bank) is at most |L/D| × roll rate × time; the 1e-4 floor
			// keeps a little room even for very short intervals.
			double du = Math.Max(Math.Abs(dyn.LiftToDrag(eMid, rMid)) * rollRate * dt, 1e-4);
			AddRow(du, (iU + k + 1, 1.0), (iU + k, -1.0));
			AddRow(du, (iU + k + 1, -1.0), (iU + k, 1.0));
		}

		// Hand-over radius window, softened.
		AddRow(rfMax, (StateVar(n - 1, IR), 1.0), (iRf, -1.0));
		AddRow(-rfMin, (StateVar(n - 1, IR), -1.0), (iRf, -1.0));
		AddRow(0.0, (iRf, -1.0));
		AddRow(0.0, (iPlus, -1.0));
		AddRow(0.0, (iMinus, -1.0));

		// Terminal band, softened.
		AddRow(tb.Hi, (StateVar(n - 1, IS), 1.0), (iBand, -1.0));
		AddRow(-tb.Lo, (StateVar(n - 1, IS), -1.0), (iBand, -1.0));
		AddRow(0.0, (iBand, -1.0));

		// Trust region.
		for (int k = 1; k < n; ++k)
		{
			for (int j = 0; j < NX; ++j)
			{
				AddRow(xr[k, j] + eta * xs[j], (StateVar(k, j), 1.0));
				AddRow(-xr[k, j] + eta * xs[j], (StateVar(k, j), -1.0));
			}
		}

		for (int k = 0; k < n; ++k)
		{
			AddRow(ur[k] + eta * Us, (iU + k, 1.0));
			AddRow(-ur[k] + eta * Us, (iU + k, -1.0));
		}

		var G = new SparseCcs(gRows.Count, nVar);
		for (int r = 0; r < gRows.Count; r++)
		{
			foreach (var (col, val) in gRows[r])
				G.Add(r, col, val);
		}

		var problem = new ConicProblem
		{
			C = cost,
			P = P,
			A = A,
			B = beq,
			G = G,
			H = h.ToArray(),
			PositiveOrthantDim = gRows.Count
		};

		ConicResult result;
		try
		{
			// Any exception or non-optimal status returns null, and the caller then shrinks the
			// trust radius.
			result = ClarabelSolver.Solve(problem, false, 200, 1e-8, 0.0);
		}
		catch (Exception)
		{
			return null;
		}

		if (!result.IsOptimal)
			return null;

		double[] z = result.X;
		var xc = new double[n, NX];
		var uc = new double[n];
		for (int k = 0; k < n; ++k)
		{
			for (int j = 0; j < NX; ++j) xc[k, j] = z[StateVar(k, j)];
			uc[k] = z[iU + k];
		}

		// jLin uses the quadratic heat model and the candidate's own shape, corridor and slack
		// costs, without the proximal term, so it compares directly with Merit.
		double jCost = 0.0;
		for (int k = 0; k < n; ++k)
		{
			double dr = xc[k, IR] - xr[k, IR];
			jCost += wh * c[k] * (heat[k] + heatSlope[k] * dr + 0.5 * heatCurv[k] * dr * dr);
		}

		jCost += ShapeCost(cfg, uc, uPrev) + corridor.Cost(cfg, xc, n);
		double viol = 0.0;
		for (int k = 0; k < nd; ++k)
			for (int j = 0; j < NX; ++j)
				viol += Math.Abs(z[DefectVar(k, j)]) / xs[j];
		viol += SlackPenalty(cfg, xc, floor, rfMin, rfMax, tb, xs, n);
		jLin = jCost + cfg.PenaltyWeight * viol;
		return (xc, uc);
	}

	/// <summary>Writes the solution out in physical units.</summary>
	private static EntryPlan Publish(EntryDynamics dyn, EntryConfig cfg, double[] e, double[,] x, double[] u,
		double[] floor, double cosMin, bool ok, int iter, double maxDefect, double rangeErr, double ms, bool cold)
	{
		int n = e.Length;
		EntryModel model = dyn.Model;
		double bodyR = model.BodyRadius;
		double g0 = model.G0;
		double speedUnit = model.SpeedUnit;
		var r = new double[n];
		var gamma = new double[n];
		var s = new double[n];
		var uOut = (double[])u.Clone();
		var drag = new double[n];
		var speed = new double[n];
		var alt = new double[n];
		var hdot = new double[n];
		var mach = new double[n];
		var ld = new double[n];
		var dragMax = new double[n];
		var dragMin = new double[n];
		var floorAlt = new double[n];
		for (int k = 0; k < n; k++)
		{
			r[k] = x[k, IR];
			gamma[k] = x[k, IG];
			s[k] = x[k, IS];
			double v = EntryDynamics.Speed(e[k], r[k]);
			speed[k] = v * speedUnit;
			// Altitude is radius minus one, times the body radius, so radius 1 is the surface.
			alt[k] = (r[k] - 1.0) * bodyR;
			drag[k] = dyn.Drag(e[k], r[k]) * g0;
			// Climb rate from speed and path angle; it is negative while descending.
			hdot[k] = speed[k] * Math.Sin(gamma[k]);
			mach[k] = model.Mach(alt[k], speed[k]);
			ld[k] = model.Ld(mach[k]);
			floorAlt[k] = (floor[k] - 1.0) * bodyR;
			double dragAtFloor = dyn.Drag(e[k], floor[k]);
			double rGlide = dyn.EquilibriumGlideRadius(e[k], cosMin, cfg);
			double dragAtGlide = dyn.Drag(e[k], rGlide);
			// The floor radius gives the largest drag allowed at this energy and the glide radius
			// at the minimum bank gives the smallest.
			dragMax[k] = dragAtFloor * g0;
			dragMin[k] = dragAtGlide * g0;
		}

		// The reach band is recomputed about the final reference and shifted by the aim in metres.
		ReachBand(dyn, cfg, e, x, cosMin, Math.Cos(cfg.BankMaxDeg * Math.PI / 180.0),
			out double[] sShort, out double[] sLong, false);
		var rangeShort = new double[n];
		var rangeLong = new double[n];
		for (int k = 0; k < n; k++)
		{
			rangeShort[k] = sShort[k] * bodyR + cfg.TerminalRangeM;
			rangeLong[k] = sLong[k] * bodyR + cfg.TerminalRangeM;
		}

		return new EntryPlan
		{
			E = (double[])e.Clone(),
			R = r,
			Gamma = gamma,
			S = s,
			U = uOut,
			DragMs2 = drag,
			SpeedMs = speed,
			AltitudeM = alt,
			HdotMs = hdot,
			Mach = mach,
			LiftToDrag = ld,
			DragMaxMs2 = dragMax,
			DragMinMs2 = dragMin,
			FloorAltitudeM = floorAlt,
			RangeShortM = rangeShort,
			RangeLongM = rangeLong,
			BodyRadius = bodyR,
			Converged = ok,
			Iterations = iter,
			MaxDefect = maxDefect,
			TerminalRangeErrorM = rangeErr,
			SolveMs = ms,
			Cold = cold
		};
	}

	/// <summary>Reachable range band, in metres, from a start energy.</summary>
	public static (double, double) Corridor(EntryModel model, EntryConfig cfg, double e0, int nodes = 40)
		=> Corridor(model, cfg, e0, null, nodes);

	/// <summary>
	/// Reachable range band, in metres. With a start state it is that state's reach band; without one it is
	/// the range flown at the floor and at the equilibrium glide from 80 km.
	/// </summary>
	public static (double, double) Corridor(EntryModel model, EntryConfig cfg, double e0, double[]? x0, int nodes = 40)
	{
		// A start state of the wrong length falls through to the stateless estimate.
		if (x0 != null && x0.Length == NX)
		{
			var dynAt = new EntryDynamics(model);
			double efAt = FinalEnergy(model, cfg);
			// Written as !(e0 < ef) so a NaN energy also returns an empty band.
			if (!(e0 < efAt))
				return (0.0, 0.0);

			int nAt = Math.Max(nodes, 8);
			double[] eAt = Grid(e0, efAt, x0[0], cfg, model.BodyRadius, nAt);
			// A one-node state array holding only the start; the band is read at that node.
			var xAt = new double[1, NX];
			for (int j = 0; j < NX; j++) xAt[0, j] = x0[j];
			ReachBand(dynAt, cfg, eAt, xAt, Math.Cos(cfg.BankMinDeg * Math.PI / 180.0),
				Math.Cos(cfg.BankMaxDeg * Math.PI / 180.0), out double[] sShort, out double[] sLong, true);
			return (sShort[0] * model.BodyRadius, sLong[0] * model.BodyRadius);
		}

		var dyn = new EntryDynamics(model);
		double ef = FinalEnergy(model, cfg);
		if (!(e0 < ef))
			return (0.0, 0.0);

		int n = Math.Max(nodes, 8);
		// The 80 km radius only places the grid nodes; the ranges come from the drag profiles
		// below.
		double[] e = Grid(e0, ef, 1.0 + 80000.0 / model.BodyRadius, cfg, model.BodyRadius, n);
		double cosMin = Math.Cos(cfg.BankMinDeg * Math.PI / 180.0);
		double sFloor = 0.0;
		double sGlide = 0.0;
		double prevFloor = 0.0;
		double prevGlide = 0.0;
		for (int k = 0; k < n; k++)
		{
			// Range per energy is about 1/D, integrated by trapezoids. Flying at the floor means
			// higher drag and a shorter range, so sFloor is the short end; the 1e-5 guard caps
			// 1/D.
			double invFloor = 1.0 / Math.Max(dyn.Drag(e[k], dyn.FloorRadius(e[k], cfg)), 1e-5);
			double invGlide = 1.0 / Math.Max(dyn.Drag(e[k], dyn.EquilibriumGlideRadius(e[k], cosMin, cfg)), 1e-5);
			if (k > 0)
			{
				double de = e[k] - e[k - 1];
				sFloor += 0.5 * de * (invFloor + prevFloor);
				sGlide += 0.5 * de * (invGlide + prevGlide);
			}

			prevFloor = invFloor;
			prevGlide = invGlide;
		}

		return (sFloor * model.BodyRadius, sGlide * model.BodyRadius);
	}

	/// <summary>
	/// Coasts a state at the pre-start bank until drag reaches the planning threshold. Returns the energy, the
	/// dimensionless state <c>[r; gamma; S]</c> and the seconds flown, or null if the vehicle lands, skips out
	/// or four hours pass first.
	/// </summary>
	public static (double, double[], double)? PredictStart(EntryModel model, EntryConfig cfg, double radiusM,
		double speedMs, double gammaRad, double rangeRad)
	{
		var dyn = new EntryDynamics(model);
		double r0 = model.BodyRadius;
		double g0 = model.G0;

		// Dimensionless point-mass equations with bank fixed at PreStartBankDeg; rotation terms
		// come from the model, and vSafe keeps the gamma rate finite near zero speed.
		void Derivatives(double rr, double vv, double gg, out double dr, out double dv, out double dg, out double ds)
		{
			double altitude = (rr - 1.0) * r0;
			double drag = model.DragAccel(altitude, vv * model.SpeedUnit) / g0;
			double lift = model.Ld(model.Mach(altitude, vv * model.SpeedUnit))
				* Math.Cos(cfg.PreStartBankDeg * Math.PI / 180.0);
			double vSafe = Math.Max(vv, 1e-4);
			model.RotationTerms(rr, vv, gg, out double rotV, out double rotG);
			dr = vv * Math.Sin(gg);
			dv = -drag - Math.Sin(gg) / (rr * rr) + rotV;
			dg = (lift * drag + (vv * vv - 1.0 / rr) * Math.Cos(gg) / rr + rotG) / vSafe;
			ds = -vv * Math.Cos(gg) / rr;
		}

		double r = radiusM / r0;
		double v = speedMs / model.SpeedUnit;
		double gamma = gammaRad;
		double s = rangeRad;
		// Converted to g units, the same units as dyn.Drag.
		double dragStart = cfg.PlanStartDrag / g0;
		// Fixed 0.5 s step with a four-hour cap, both in the model's time units.
		double h = 0.5 / model.TimeUnit;
		double tMax = 14400.0 / model.TimeUnit;
		double t = 0.0;
		double rTop = 1.0 + model.AtmosphereTop / r0;
		// A skip-out counts only after the vehicle has been below the atmosphere top and then
		// climbs back above it.
		bool wasInside = r < rTop;
		while (t < tMax)
		{
			double energy = EntryDynamics.Energy(r, v);
			// Checked before each step, so a start already above the threshold returns at t = 0.
			if (dyn.Drag(energy, r) >= dragStart)
				return (energy, new[] { r, gamma, s }, t * model.TimeUnit);
			if (r < 1.0)
				return null;

			bool inside = r < rTop;
			if (wasInside && !inside && gamma > 0.0)
				return null;
			wasInside |= inside;

			// Classic fourth-order Runge–Kutta; range to go is integrated but does not feed back
			// into the other rates.
			Derivatives(r, v, gamma, out double k1r, out double k1v, out double k1g, out double k1s);
			Derivatives(r + 0.5 * h * k1r, v + 0.5 * h * k1v, gamma + 0.5 * h * k1g,
				out double k2r, out double k2v, out double k2g, out double k2s);
			Derivatives(r + 0.5 * h * k2r, v + 0.5 * h * k2v, gamma + 0.5 * h * k2g,
				out double k3r, out double k3v, out double k3g, out double k3s);
			Derivatives(r + h * k3r, v + h * k3v, gamma + h * k3g,
				out double k4r, out double k4v, out double k4g, out double k4s);
			r += h / 6.0 * (k1r + 2.0 * k2r + 2.0 * k3r + k4r);
			v += h / 6.0 * (k1v + 2.0 * k2v + 2.0 * k3v + k4v);
			gamma += h / 6.0 * (k1g + 2.0 * k2g + 2.0 * k3g + k4g);
			s += h / 6.0 * (k1s + 2.0 * k2s + 2.0 * k3s + k4s);
			t += h;
		}

		return null;
	}

	/// <summary>
	/// Plan is null only when the start was past the hand-over energy; otherwise Why is empty on
	/// success or names the failed gate.
	/// </summary>
	public sealed class Result
	{
		public EntryPlan? Plan { get; init; }

		public string Why { get; init; } = "";
	}

	/// <summary>
	/// Per-interval arrays (n − 1 rows) filled by Linearise and read by BuildAndSolve and
	/// MaxScaledDefect.
	/// </summary>
	private sealed class Linearisation
	{
		public readonly double[,,] A;
		public readonly double[,] Bm;
		public readonly double[,] Bp;
		public readonly double[,] Phi;
		public readonly double[,] Defect;

		public Linearisation(int n)
		{
			A = new double[n - 1, NX, NX];
			Bm = new double[n - 1, NX];
			Bp = new double[n - 1, NX];
			Phi = new double[n - 1, NX];
			Defect = new double[n - 1, NX];
		}
	}

	/// <summary>The middle and half-width of the reach band at each node.</summary>
	private sealed class CorridorMargin
	{
		public readonly double[] Mid;
		public readonly double[] Half;

		public CorridorMargin(double[] sShort, double[] sLong, double halfFloor)
		{
			Mid = Mids(sShort, sLong);
			Half = Halves(sShort, sLong, halfFloor);
		}

		private static double[] Mids(double[] a, double[] b)
		{
			var m = new double[a.Length];
			for (int k = 0; k < a.Length; k++) m[k] = 0.5 * (a[k] + b[k]);
			return m;
		}

		private static double[] Halves(double[] a, double[] b, double floor)
		{
			var w = new double[a.Length];
			for (int k = 0; k < a.Length; k++) w[k] = Math.Max(0.5 * (b[k] - a[k]), floor);
			return w;
		}

		public double Cost(EntryConfig cfg, double[,] x, int n)
		{
			if (!(cfg.CorridorWeight > 0.0))
				return 0.0;

			double sum = 0.0;
			for (int k = 0; k < n - 1; k++)
			{
				// Deviation in half-widths: an offset equal to the half-width costs 1 before
				// weighting, and the sum is divided by n.
				double d = (x[k, IS] - Mid[k]) / Half[k];
				sum += d * d;
			}

			return cfg.CorridorWeight * sum / n;
		}
	}

	private readonly record struct TerminalBand(double Aim, double Lo, double Hi, double BandShare, double PullShare)
	{
		/// <summary>
		/// Distance outside [Lo, Hi], zero inside: with Lo 40 and Hi 70, s = 75 gives 5 and s = 30
		/// gives 10.
		/// </summary>
		public double Outside(double s) => Math.Max(0.0, Math.Max(s - Hi, Lo - s));
	}
}
