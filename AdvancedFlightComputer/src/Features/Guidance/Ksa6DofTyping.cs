/*
 * Immutable records: vehicle inputs are built by chaining the With methods, each returning a copy
 * through a with expression, and the plan stores the flattened node arrays U and X. The plan's
 * mesh puts the coast intervals first and then the burn intervals, so node indices, interval
 * lengths and Locate all split at CoastIntervals. SolveTime is the time origin: Coast is added to
 * it for ignition, and Locate measures t from the plan's start.
 */
using System;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// KSA vehicle inputs to the 6-DOF landing solve that we do NOT derive in this codebase. TYPED, like everything else the engine
/// hands the solver: a missing input is none, applied nowhere, and <see cref="IsUsable"/> reports it.
/// </summary>
public sealed record Ksa6DofInputs(
	double3 AccelBias,
	double Ixx, double Iyy, double Izz,
	double MomentLimiterPerPa   = double.NaN,  // [s]    anti-wind-up TIME
	double3 MomentBiasPerPa     = default,  // [m]    the IMBALANCE
	double MomentLimiterStiffnessPerPa = double.NaN, // [s^-1] exact-TVC stiffness
	double MomentLimiterDampingPerPaMs = double.NaN, // [m/rad] exact-TVC damping
	double LArm = double.NaN,               // [m]    ENGINE_CHAMBER_POSITION.z, the lateral moment arm
	double TipRadiusM = double.NaN,         // [m]    r_tip  = ENGINE_TIP_POSITION.x
	double TipHeightM = double.NaN) {       // [m]    h_tip  = ENGINE_TIP_POSITION.z

	/// <summary>
	/// Starting point for the With chain: bias and inertia are zero, the optional geometry and
	/// limiter values keep their NaN defaults, and Catch is left unset.
	/// </summary>
	public static readonly Ksa6DofInputs None = new(default, 0, 0, 0);

	public Ksa6DofInputs WithTipGeometry(double radiusM, double heightM) => this with { TipRadiusM = radiusM, TipHeightM = heightM };
	public Ksa6DofInputs WithArm(double armM) => this with { LArm = armM };

	/// <summary>Forward ATTITUDE-dynamics TIME constant of the anti-wind-up model [s].</summary>
	public Ksa6DofInputs WithMomentLimiter(double perPa)
		=> this with { MomentLimiterPerPa = perPa };

	/// <summary>
	/// Sets the time constant together with the exact stiffness and damping, so all three always
	/// come from one call.
	/// </summary>
	public Ksa6DofInputs WithMomentLimiterExact(double perPa, double stiffPerPa, double dampPerPaMs)
		=> this with { MomentLimiterPerPa = perPa, MomentLimiterStiffnessPerPa = stiffPerPa, MomentLimiterDampingPerPaMs = dampPerPaMs };

	/// <summary>The IMBALANCE in the attitude loop [m].</summary>
	public Ksa6DofInputs WithMomentBias(double3 perPa)
		=> this with { MomentBiasPerPa = perPa };

	/// <summary>Every input the solver consumes is a REAL number from KSA. A VALUE decides nothing — <c>!= None</c> would answer yes from a lone accel bias.</summary>
	public bool IsUsable
		=> double.IsFinite(AccelBias.X) && double.IsFinite(AccelBias.Y) && double.IsFinite(AccelBias.Z)
		&& double.IsFinite(Ixx) && double.IsFinite(Iyy) && double.IsFinite(Izz)
		&& Ixx > 0 && Iyy > 0 && Izz > 0;

	/// <summary>KSA's accelerometer bias [m/s²].</summary>
	public Ksa6DofInputs WithBias(double3 bias) => this with { AccelBias = bias };

	/// <summary>The catch corridor the solver plans INTO: exit position, velocity, attitude and engine state, sigma-scaled, against the clamp-couched vehicle.</summary>
	public CatchCorridorValues Catch { get; init; }

	/// <summary>
	/// Passing the same corridor instance returns this record unchanged instead of building a copy.
	/// </summary>
	public Ksa6DofInputs WithCatch(CatchCorridorValues values)
		=> ReferenceEquals(values, Catch) ? this : this with { Catch = values };

	/// <summary>The moments of inertia about the body axes [kg m²].</summary>
	public Ksa6DofInputs WithInertia(double ixx, double iyy, double izz) => this with { Ixx = ixx, Iyy = iyy, Izz = izz };
}

/// <summary>
/// A solved 6-DOF landing plan, typed: the comparable plan and the attained defect carried as separate values.
/// </summary>
public sealed record Ksa6DofPlan(
	double[] X,
	double[] U,
	double Sigma,
	double SolveTime,
	int Nodes,
	double Coast = 0,
	int CoastIntervals = 0) {
	/// <summary>
	/// Controls per node from the flattened U array. For example, 120 values over 40 nodes give 3.
	/// Zero nodes return 0 rather than dividing by zero, and integer division drops any remainder.
	/// </summary>
	public int NU => Nodes <= 0 ? 0 : U.Length / Nodes;

	public CatchExcess CatchExcess { get; init; } = CatchExcess.None;

	/// <summary>
	/// NaN until a defect is assigned, so an unmeasured plan can be told apart from a zero defect.
	/// </summary>
	public double WholeDefect { get; init; } = double.NaN;

	public double[] IntervalDefects { get; init; }

	public double Duration => Coast + Sigma;
	public bool HasCoast => CoastIntervals > 0;
	/// <summary>
	/// Ignition follows the coast, measured from SolveTime.
	/// </summary>
	public double IgnitionTime => SolveTime + Coast;

	/// <summary>
	/// Delegates to the solver so node times match the mesh the solver used.
	/// </summary>
	public double NodeTime(int k) => Scvx6DofSolver.NodeTime(k, Nodes, CoastIntervals, Sigma, Coast);

	/// <summary>Length of node k's mesh interval: Coast/CoastIntervals while coasting, Sigma/burnIntervals during the burn.</summary>
	public double IntervalDt(int k) => k >= CoastIntervals
		? Sigma / (Nodes - 1 - CoastIntervals)
		: Coast / CoastIntervals;

	/// <summary>
	/// A time equal to Coast already counts as burn.
	/// </summary>
	public bool InCoast(double t) => CoastIntervals > 0 && t < Coast;

	/// <summary>The mesh segment as TYPE: the coast interval's index and fraction while coasting, the burn interval's otherwise.</summary>
	public (int Interval, double Fraction) Locate(double t, bool burnSide = true)
	{
		// Inside the coast — or ON its last instant when the caller asked for the coast's side — is the coast segment.
		if (CoastIntervals > 0 && (t < Coast || (!burnSide && t <= Coast)))
		{
			// With Coast 10 and 4 intervals, each interval is 2.5 long; t=6 gives alpha 2.4, so
			// interval 2 at fraction 0.4. When t=10 is taken on the coast side, alpha is 4, which
			// becomes interval 3 at fraction 1.
			double alpha = Coast > 0.0 ? Math.Clamp(t / (Coast / CoastIntervals), 0.0, CoastIntervals) : 0.0;
			var cs = Math.Min((int)alpha, CoastIntervals - 1);
			return (cs, alpha - cs);
		}

		int intervals = Nodes - 1 - CoastIntervals;
		// With 11 nodes and 4 coast intervals there are 6 burn intervals; Sigma 12 makes each 2
		// long. The end time clamps to 5.999, giving interval 9 at fraction 0.999, so the index
		// never runs past the last interval.
		double a = Sigma > 0.0 ? Math.Clamp((t - Coast) / (Sigma / intervals), 0.0, intervals - 0.001) : 0.0;
		int b = (int)a;
		return (CoastIntervals + b, a - b);
	}
}
