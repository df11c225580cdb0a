/*
 * Supplies the ascent's aerodynamic pieces: the drag law, the atmosphere closures the solver
 * samples, the handling of the dynamic-pressure limit, and the solver and seed settings.
 * AscentAeroLaw passes every argument unchanged to AscentDynamics.AeroAcceleration, with the
 * heading phi defaulting to 0. AscentMaxQ treats a limit as out of reach when the seed's least
 * attainable peak is finite and above 98 % of it. For example, a 40000 Pa limit gives a bound of
 * 39200 Pa, so a seed peak of 39500 Pa counts as out of reach; a NaN or infinite seed peak never
 * does. The relaxed limit is then rounded to 5000 Pa steps. Atmospheres are queried through the
 * Dual type, and every constant they return is built with a zero second component. AscentSettings
 * is a mutable set of fields that UseScriptSeed rewrites in place.
 */
using System;
using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Numerics.Flight;

namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>
/// The plain aerodynamic acceleration law of an ascent stage, taken as a function of
/// the position, velocity, mass, control and heading.
/// </summary>
public static class AscentAeroLaw
{
    public static double[] Acceleration(
        AscentProblem p, int stage, double[] r, double[] v, double mass, double[] u, double phi = 0) =>
        AscentDynamics.AeroAcceleration(p, stage, r, v, mass, u, phi);
}

/// <summary>
/// Dynamic-pressure limit handling for ascent solves.
///
/// <para>
/// Keep a requested MaxQActive here, but do not always hand it directly to the
/// SCvx solver. If the ballistic seed opens only about 1 kPa above the
/// requested limit, an SCvx-only solve can start outside its convex band:
/// direct seeds can become singular, while the encoded path then keeps the
/// first iteration in a tiny trust region. Relax only that too-close case.
/// Far-out-of-reach requests still fail immediately when MaxQActive is
/// used.
/// </para>
/// </summary>
public static class AscentMaxQ
{
    /// <summary>
    /// The seed's least peak is padded by this factor before being rounded up to a Step. For
    /// example, a seed peak of 32000 Pa becomes 36800, and 36800 / 5000 = 7.36, which rounds up to
    /// 8 steps, or 40000 Pa. With a 60000 Pa ceiling, Highest gives 60000, so the minimum of the
    /// two is 40000.
    /// </summary>
    public const double RelaxFactor = 1.15;
    /// <summary>
    /// The grid both limit helpers snap to: Relaxed rounds up onto it and Highest rounds down. For
    /// example, a 57000 Pa ceiling gives Floor(11.4) = 11 steps, or 55000, so a relaxed limit can
    /// never exceed the ceiling even after rounding up.
    /// </summary>
    public const double Step = 5000.0;

    /// <summary>
    /// True when <paramref name="qMax"/> cannot be reached: the seed's least
    /// attainable peak is already above 98 % of the limit.
    /// </summary>
    public static bool OutOfReach(AscentSolution s, double qMax) =>
        double.IsFinite(s.SeedLeastMaxQ) && s.SeedLeastMaxQ > 0.98 * qMax;

    /// <summary>The highest peak <paramref name="ceiling"/> leaves.</summary>
    public static double Highest(double ceiling) => Math.Floor(ceiling / Step) * Step;

    /// <summary>
    /// The floor an out-of-reach solve is re-issued at: the seed's least
    /// attainable peak, padded by 15 % and rounded up to a 5 kPa step, capped
    /// at the highest step the ceiling leaves.
    /// </summary>
    public static double Relaxed(double seedLeastMaxQ, double ceiling) =>
        Math.Min(Math.Ceiling(RelaxFactor * seedLeastMaxQ / Step) * Step, Highest(ceiling));
}

/// <summary>
/// The atmospheric closures the SCvx ascent needs from its aerodynamic table:
/// density, speed of sound and pressure over altitude, and the drag coefficient
/// over Mach and angle of attack.
/// </summary>
public abstract class AscentAtmosphere
{
    /// <summary>
    /// Density at the given altitude. The vacuum model returns a zero constant, and the KSA model
    /// forwards to its AtmosphereModel.
    /// </summary>
    public abstract Dual Density(Dual altitude);

    /// <summary>Speed of sound at the altitude, in metres per second.</summary>
    public abstract Dual SpeedOfSound(Dual altitude);

    /// <summary>Static pressure at the altitude, in pascals.</summary>
    public abstract Dual Pressure(Dual altitude);

    /// <summary>
    /// The Mach-only drag coefficient. The two-argument overload falls back to this one by default,
    /// so a subclass that overrides only this method gets the same coefficient at every angle of
    /// attack.
    /// </summary>
    public abstract Dual DragCoefficient(Dual mach);

    /// <summary>
    /// Drag coefficient over Mach and angle of attack.
    ///
    /// The default is the Mach-only form, which is what a constant-Cd atmosphere needs.
    /// </summary>
    public virtual Dual DragCoefficient(Dual mach, Dual angleOfAttack) => DragCoefficient(mach);

    /// <summary>
    /// The table the body's axis-aligned acceleration is taken from at the nose-first
    /// heading, or null when this atmosphere model carries no table and so no body axis
    /// acceleration.
    /// </summary>
    public virtual BodyAeroTable BodyForce => null;

    /// <summary>
    /// The atmosphere with its axis-aligned acceleration removed, or the atmosphere itself when it
    /// has none to remove.
    /// </summary>
    public virtual AscentAtmosphere DragOnly() => this;
}

/// <summary>
/// Vacuum: zero density, pressure and drag coefficient everywhere, with a unit
/// speed of sound so the Mach number stays finite.
/// </summary>
public sealed class VacuumAscentAtmosphere : AscentAtmosphere
{
    /// <summary>
    /// The class has no fields, so this single shared instance can serve every caller.
    /// </summary>
    public static readonly VacuumAscentAtmosphere Instance = new();

    /// <summary>
    /// Density is zero at every altitude, with a zero second component as well.
    /// </summary>
    public override Dual Density(Dual altitude) => new(0, 0);

    public override Dual SpeedOfSound(Dual altitude) => new(1, 0);

    public override Dual Pressure(Dual altitude) => new(0, 0);

    /// <summary>
    /// The coefficient is zero for any Mach, and since the two-argument overload is not overridden,
    /// it is also zero at every angle of attack.
    /// </summary>
    public override Dual DragCoefficient(Dual mach) => new(0, 0);
}

/// <summary>
/// An AtmosphereModel paired with an AeroTable for the ascent.
///
/// The density, the speed of sound and the pressure are the atmosphere model's.
/// The drag coefficient is the table's, taken at the table's AlphaMaxRad less the
/// angle of attack, or the constant coefficient when there is no table.
/// </summary>
public sealed class KsaAscentAtmosphere : AscentAtmosphere
{
    /// <summary>
    /// Always non-null, because the constructor throws otherwise. Density, speed of sound and
    /// pressure all come from this model.
    /// </summary>
    private readonly AtmosphereModel _atmosphere;
    /// <summary>
    /// May be null. When it is, both drag-coefficient overloads return the constant _cd instead of
    /// a table lookup.
    /// </summary>
    private readonly AeroTable _table;
    /// <summary>
    /// Used only when _table is null. It defaults to 0, so a model built with neither a table nor a
    /// coefficient has zero drag coefficient, as in vacuum.
    /// </summary>
    private readonly double _cd;
    /// <summary>
    /// Either null or a table taken nose first; the constructor rejects any other.
    /// </summary>
    private readonly BodyAeroTable _bodyForce;

    /// <summary>
    /// Validates the inputs in order: the atmosphere first, then the body table. The drag table and
    /// the constant coefficient are stored without checks.
    /// </summary>
    public KsaAscentAtmosphere(AtmosphereModel atmosphere, AeroTable table, double constantCd = 0,
        BodyAeroTable bodyForce = null)
    {
        // A null atmosphere is rejected here, because every density, sound-speed and pressure
        // query depends on it.
        _atmosphere = atmosphere ?? throw new ArgumentNullException(nameof(atmosphere));
        // A null table is accepted and switches both drag-coefficient overloads to the constant
        // coefficient.
        _table = table;
        _cd = constantCd;
        // A null body table is allowed and means no body-axis acceleration. A non-null table must
        // report NoseFirst, matching the heading BodyForce is defined at.
        if (bodyForce != null && !bodyForce.NoseFirst)
        {
            throw new ArgumentException(
                "The ascent's body-axis table must be taken nose first.", nameof(bodyForce));
        }
        _bodyForce = bodyForce;
    }

    /// <summary>
    /// Returns the stored body table, which may be null.
    /// </summary>
    public override BodyAeroTable BodyForce => _bodyForce;

    /// <summary>
    /// When there is no body table, returns this same instance, so repeated calls allocate nothing.
    /// Otherwise it builds a new model sharing the same atmosphere, drag table and constant
    /// coefficient, dropping only the body table; that copy passes the constructor's nose-first
    /// check because the table it receives is null.
    /// </summary>
    public override AscentAtmosphere DragOnly() => _bodyForce == null
        ? this
        : new KsaAscentAtmosphere(_atmosphere, _table, _cd, bodyForce: null);

    /// <summary>
    /// The atmosphere model passed at construction; never null.
    /// </summary>
    public AtmosphereModel Atmosphere => _atmosphere;

    /// <summary>
    /// The drag table passed at construction, which may be null when the constant coefficient is in
    /// use.
    /// </summary>
    public AeroTable Table => _table;

    /// <summary>
    /// Forwards the altitude, second component included, to the atmosphere model.
    /// </summary>
    public override Dual Density(Dual altitude) => _atmosphere.Density(altitude);

    /// <summary>
    /// Forwards to the model's SpeedOfSoundAt.
    /// </summary>
    public override Dual SpeedOfSound(Dual altitude) => _atmosphere.SpeedOfSoundAt(altitude);

    /// <summary>
    /// Forwards to the model's Pressure.
    /// </summary>
    public override Dual Pressure(Dual altitude) => _atmosphere.Pressure(altitude);

    /// <summary>
    /// Samples the table at AlphaMaxRad, which is the same point the two-argument overload uses at
    /// zero angle of attack. Both overloads therefore agree for a straight, nose-first flight.
    /// Without a table, the constant coefficient is returned.
    /// </summary>
    public override Dual DragCoefficient(Dual mach) => _table == null
        ? new Dual(_cd, 0)
        : _table.Cd(mach, new Dual(_table.AlphaMaxRad, 0));

    /// <summary>
    /// The table is indexed by AlphaMaxRad less the angle of attack. For example, with AlphaMaxRad
    /// = 0.5 rad, an angle of 0.1 rad is looked up at 0.4 rad, and an angle equal to AlphaMaxRad is
    /// looked up at 0. The subtraction is done in Dual arithmetic, so the angle's second component
    /// passes into the lookup argument with its sign reversed.
    /// </summary>
    public override Dual DragCoefficient(Dual mach, Dual angleOfAttack) => _table == null
        ? new Dual(_cd, 0)
        : _table.Cd(mach, _table.AlphaMaxRad - angleOfAttack);
}

/// <summary>
/// Solver settings for a transcription.
/// </summary>
public sealed class AscentSettings
{
    /// <summary>
    /// Accepted-step model/actual ratio threshold. Default = 0.
    /// </summary>
    public double RhoAccept;

    /// <summary>
    /// Nodes per ascent stage. Default = 60.
    /// </summary>
    public int NodesPerStage = 60;

    /// <summary>Nodes per coast phase. Default = 25.</summary>
    public int CoastNodes = 25;

    /// <summary>
    /// Lower throttle limit used by the exact inactive-choice lifting rule.
    /// Default = 0.99 p.u.
    ///
    /// <para>
    /// The rule lifts this exact infimum throttle only when a shrunken straight
    /// line is infeasible solely by the thrust's lower edge.
    /// </para>
    /// </summary>
    public double ThrottleMin = 0.99;

    /// <summary>
    /// Alpha rounding grid for the accepted-path atmosphere splines. Default = 0.05 rad.
    /// </summary>
    public double AlphaRounding = 0.05;

    /// <summary>
    /// Backoff on the path constraints. Default = 0.98.
    /// </summary>
    public double PathBackoff = 0.98;

    /// <summary>Above this dynamic pressure an atmosphere-free stage seeds a hover burn. Default = 100 Pa.</summary>
    public double QActive = 100;

    /// <summary>
    /// Trust region on physical-scaled position.
    /// </summary>
    public double PositionTrust = 0.0783927971443699;

    /// <summary>
    /// Trust region on physical-scaled velocity.
    /// </summary>
    public double VelocityTrust = 1000.0 / Math.Sqrt(6.249480715136724e+07);

    /// <summary>Divide raw position defects by this value before ordinary SCvx shrink/growth decisions. Default = 0.05.</summary>
    public double PositionDefectScale = 0.05;

    /// <summary>Trust-radius seed at the requested time constant, in seconds. Default = 300 s.</summary>
    public double SigmaTrustSeconds = 300.0;

    /// <summary>Absolute lower clamp on the trusted-defect time constant, in seconds. Default = 20 s.</summary>
    public double SigmaMinSeconds = 20.0;

    /// <summary>Absolute upper clamp on the trusted-defect time constant, in seconds. Default = 700 s.</summary>
    public double SigmaMaxSeconds = 700.0;

    /// <summary>Virtual-control penalty in exactly weighted L1 units. Default = 100000.</summary>
    public double RhoVirtualControl = 100000;

    /// <summary>Per-channel terminal violation penalty. Default = 100000.</summary>
    public double RhoTerminal = 100000;

    /// <summary>Per-channel mixed SOC path violation penalty. Default = 1.</summary>
    public double RhoPath = 1;

    /// <summary>Affine acceleration residual penalty in exactly weighted L1 units. Default = 100.</summary>
    public double RhoAccel = 100;

    /// <summary>Second-difference smoothness weight on the delta-v magnitude. Default = 0.004.</summary>
    public double SmoothingWeight = 0.004;

    /// <summary>
    /// Compress every higher control-move trust by the pull-up expected-change ratio. Default = true.
    /// </summary>
    public bool ScaleControlTrust = true;

    /// <summary>
    /// Exact backoff L1 merit for terminal/path slacks. Default = true.
    /// </summary>
    public bool ExactBackoffMerit = true;

    /// <summary>Per-iteration tolerate-and-report threshold on predicted change, in metres. Default = 1e-5.</summary>
    public double PredictedTolerance = 1e-5;

    /// <summary>Propellant-defect convergence gate, in metres. Default = 1e-4.</summary>
    public double DefectTolerance = 1e-4;

    /// <summary>Target-ellipsoid margin convergence gate. Default = 2e-5.</summary>
    public double TerminalTolerance = 2e-5;

    /// <summary>Conic-portion displacement convergence gate, in metres. Default = 0.002.</summary>
    public double PathTolerance = 0.002;

    /// <summary>Iteration ceiling. Default = 350.</summary>
    public int MaxIterations = 350;

    /// <summary>Initial relative trust-region size. Default = 0.1.</summary>
    public double TrustInitial = 0.1;

    /// <summary>Absolute relative trust-region floor. Default = 0.0005.</summary>
    public double TrustMin = 0.0005;

    /// <summary>Absolute relative trust-region ceiling. Default = 0.3.</summary>
    public double TrustMax = 0.3;

    /// <summary>Accepted-step model/actual ratio below which positive predicted change shrinks trust. Default = 0.25.</summary>
    public double RhoShrink = 0.25;

    /// <summary>Accepted-step model/actual ratio at or above which positive predicted change grows trust. Default = 0.7.</summary>
    public double RhoGrow = 0.7;

    /// <summary>Trust-region shrink factor. Default = 0.5.</summary>
    public double Shrink = 0.5;

    /// <summary>Trust-region growth factor. Default = 1.5.</summary>
    public double Grow = 1.5;

    /// <summary>Consecutive rejected predicted changes at or below this shrink normally; below this can stall finite-precision. Default = 6.</summary>
    public int StallMax = 6;

    /// <summary>
    /// Accept an exactly finite current point with at most this positive predicted
    /// change after retries, throttle headroom and velocity-defect recovery stalled.
    /// Default = 0.001 m.
    /// </summary>
    public double StallAcceptGain = 0.001;

    /// <summary>
    /// Trust cap while a feasible interior point still turns the plane to its
    /// nose-first heading. Default = 0.05.
    /// </summary>
    public double PlaneTurnTrust = 0.05;

    /// <summary>
    /// Scale on the stage gross mass in the plane-turn dwell's heading price.
    ///
    /// <para>
    /// Default = 0.001.
    /// </para>
    /// </summary>
    public double PlaneTurnPrice = 1e-3;

    /// <summary>
    /// Trust cap used only after an exactly finite rejected point retreats to
    /// the last accepted finite iterate. Default = 0.2.
    /// </summary>
    public double RecoveryTrust = 0.2;

    /// <summary>
    /// Hold the throttle floor only while a positive predicted change requires it.
    /// Default = true.
    /// </summary>
    public bool RecoveryHoldAtNeed = true;

    /// <summary>Warm-start the finite-point recovery solve. Default = false.</summary>
    public bool RecoveryWarmStart;

    /// <summary>
    /// Penalty on raw predicted defect in the rejected-finite-point SOC recovery.
    /// Default = 1000.
    /// </summary>
    public double RhoRecovery = 1000;

    /// <summary>Finite-point recovery tolerance on raw defect, in metres. Default = 1e-4.</summary>
    public double RecoveryTolerance = 1e-4;

    /// <summary>
    /// Ascent floor on the vehicle speed, in metres per second. Default = 130 m/s.
    ///
    /// <para>
    /// The vehicle travels vertically until its speed reaches this floor. Zero turns it off.
    /// </para>
    /// </summary>
    public double PitchOverSpeed = 130;

    /// <summary>
    /// Fraction of the body propellant the final burn ends with, so the throttle is
    /// forced to 1 until it is spent. Pushing no further than this keeps the normalized
    /// thrust accelerations finite going into SECO; it may otherwise run the gross mass
    /// to zero, a singular point every thrust constraint depends on. Default = 0.8.
    /// </summary>
    public double FinalBurnFraction = 0.8;

    /// <summary>
    /// End the final body burn by energy rather than running it
    /// to its body propellant floor. Default = true.
    /// </summary>
    public bool SeedEnergyCutoff = true;

    /// <summary>
    /// Vacuum-energy band before the final cutoff, as the fraction of the remaining
    /// specific energy left to the target's on which the seed's simulator runs at
    /// fine repair substeps. Default = 0.1.
    /// </summary>
    public double SeedPathBand = 0.1;

    /// <summary>
    /// Repair substeps across a stage's remaining cut-off band. Default = 20.
    /// </summary>
    public int SeedSubsteps = 20;

    /// <summary>
    /// Lower bound, in degrees, on the angle of attack the seed's constrained search tries at each burn's
    /// start. Default = 0.25.
    /// </summary>
    public double KickMinDeg = 0.25;

    /// <summary>
    /// Upper bound, in degrees, on the same search. Default = 30.
    /// </summary>
    public double KickMaxDeg = 30.0;

    /// <summary>Number of constant-heading candidates tried per ascent stage. Default = 25.</summary>
    public int KickScan = 25;

    /// <summary>
    /// Space the seed's start search logarithmically in angle of attack. Default = true.
    /// </summary>
    public bool KickScanLog = true;

    /// <summary>Search bracket tolerance, in degrees, on the start alpha.</summary>
    public double KickToleranceDeg = 1e-3;

    /// <summary>Cost assigned to a constant start whose span terminates before the target. Default = 1000 m.</summary>
    public double BadSeedCost = 1e3;

    /// <summary>How many window slides a constant start's search makes if no angle of attack in it brackets a terminating one. Default = 4.</summary>
    public int KickWindowSlides = 4;

    /// <summary>Tolerance handed to the subproblem's conic backends. Default = 1e-6.</summary>
    public double SubproblemEps = 1e-6;

    /// <summary>Iteration ceiling handed to the subproblem's conic backends. Default = 200.</summary>
    public int SubproblemMaxIterations = 200;

    /// <summary>Reuse one Clarabel solver's structural state across the loop's subproblems. Default = true.</summary>
    public bool UseClarabelPersistent = true;

    /// <summary>
    /// Clarabel equilibration iteration ceiling for the loop's solver
    /// (-1 = the library default of 10, 0 = off). Default = -1.
    /// </summary>
    public int ClarabelEquilibrateMaxIter = -1;

    /// <summary>
    /// Iterative refinement on every admitted factorization. Default = false.
    /// </summary>
    public bool ClarabelIterativeRefinement = false;

    /// <summary>
    /// Switches the seed to the scripted form: no energy cutoff, no path band and a
    /// narrow linearly spaced kick search.
    /// </summary>
    public AscentSettings UseScriptSeed()
    {
        // With the energy cutoff off, the final body burn runs to its body propellant floor
        // instead of ending on energy.
        SeedEnergyCutoff = false;
        // A zero band leaves no span of the remaining energy for the seed's simulator to run at
        // fine repair substeps.
        SeedPathBand = 0;
        // Narrows the start-alpha search from the default 0.25 to 30 degrees to 1 to 4 degrees.
        KickMinDeg = 1.0;
        KickMaxDeg = 4.0;
        // Tries 13 candidates per ascent stage instead of the default 25.
        KickScan = 13;
        // Spaces the candidates linearly rather than logarithmically across the narrowed window.
        KickScanLog = false;
        // Returns the same instance so the call can be chained after construction. Because the
        // fields are changed in place, every holder of this object sees the scripted-seed values.
        return this;
    }
}
