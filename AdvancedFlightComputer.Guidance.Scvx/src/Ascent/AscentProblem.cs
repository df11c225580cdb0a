/*
 * Holds the whole ascent setup as init-only properties, with required ones for the body, lift-off
 * state, stack and target. The With* methods build a fresh instance that copies every property and
 * swaps one or two; arrays such as R0, V0 and Stages are passed by reference, so the variants
 * share them. WithInitialReserve is the one exception: it clones Stages before it rewrites a slot.
 * Validate runs its checks in a fixed order and returns the first failure's message, or an empty
 * string when every check passes. It relies on FinalMassFloor and on each recovery's own Validate,
 * which receives this problem.
 */
namespace AdvancedFlightComputer.Guidance.Scvx.Ascent;

/// <summary>Everything the ascent solve needs: the stack, the geometry of launch, the structural
/// and aerodynamic limits, and the orbit to reach.</summary>
public sealed class AscentProblem
{
    /// <summary>Central body, m³/s².</summary>
    public required double Mu { get; init; }

    /// <summary>Body radius, metres.</summary>
    public required double BodyRadius { get; init; }

    /// <summary>Body rotation `Ω̂·Ω`, rad/s.</summary>
    public required double Omega { get; init; }

    /// <summary>Lift-off position in the inertial frame, metres.</summary>
    public required double[] R0 { get; init; }

    /// <summary>Lift-off velocity in the inertial frame, metres per second.</summary>
    public required double[] V0 { get; init; }

    /// <summary>Lift-off mass, kilograms.</summary>
    public required double M0 { get; init; }

    /// <summary>The stack as flown, lift-off stage first.</summary>
    public required AscentStage[] Stages { get; init; }

    /// <summary>Air density, scale height and wind; the air rotates with the body.</summary>
    public required AscentAtmosphere Atmosphere { get; init; }

    /// <summary>Radius the ground sits at, metres.</summary>
    public required double GroundRadius { get; init; }

    /// <summary>Target orbit radius, metres.</summary>
    public required double TargetRadius { get; init; }

    /// <summary>Target orbit speed, metres per second.</summary>
    public required double TargetSpeed { get; init; }

    /// <summary>Target radial rate.</summary>
    public double TargetRadialRate { get; init; } = 0.0;

    /// <summary>Orbit plane normal, a unit vector in the inertial frame.</summary>
    public required double[] PlaneNormal { get; init; }

    /// <summary>Lower bound of the plane turn.</summary>
    public double PlaneTurnMin { get; init; }

    /// <summary>Upper bound of the plane turn.</summary>
    public double PlaneTurnMax { get; init; }

    /// <summary>Dynamic pressure limit, pascals.</summary>
    public double QMax { get; init; } = 35000.0;

    /// <summary>Dynamic pressure times angle of attack limit, pascals·radians.</summary>
    public double QAlphaMax { get; init; } = 3500.0;

    /// <summary>A hint at which way the stack leans once it is over, a unit vector.</summary>
    public double[]? LiftoffDirection { get; init; }

    /// <summary>How the attitude looks while the stack is still held on the pad, or `null` when it is not.</summary>
    public RollProgram? PadRoll { get; init; }

    /// <summary>Cap on the angle between the bodyline and `r̂`, radians.</summary>
    public double RollAngleRad { get; init; }

    /// <summary>How altitude and speed may relax at the guidance switch to open the feasible set.</summary>
    public AscentSettings Settings { get; init; } = new();

    /// <summary>Any boosters that come back, one record per recovered set.</summary>
    public IReadOnlyList<AscentRecovery> Recoveries { get; init; } = [];

    /// <summary>The first recovered set, kept for callers that only ever list one.</summary>
    public AscentRecovery? Recovery
    {
        // Reads through to the list, so a problem with several recoveries exposes only the first
        // here.
        get => Recoveries.Count > 0 ? Recoveries[0] : null;
        // Setting this replaces the whole list with one entry, or with an empty list for null. If
        // an initializer sets both Recovery and Recoveries, whichever assignment comes later wins.
        init => Recoveries = value is null ? [] : [value];
    }

    /// <summary>The same problem with one booster set recovered.</summary>
    public AscentProblem WithRecovery(AscentRecovery recovery)
        => WithRecoveries(recovery is null ? [] : [recovery]);

    /// <summary>The same problem with these booster sets recovered.</summary>
    public AscentProblem WithRecoveries(IReadOnlyList<AscentRecovery> recoveries)
        => new()
        {
            Mu = Mu, BodyRadius = BodyRadius, Omega = Omega, R0 = R0, V0 = V0, M0 = M0, Stages = Stages,
            Atmosphere = Atmosphere, GroundRadius = GroundRadius, TargetRadius = TargetRadius,
            TargetSpeed = TargetSpeed, TargetRadialRate = TargetRadialRate, PlaneNormal = PlaneNormal,
            QMax = QMax, QAlphaMax = QAlphaMax, PlaneTurnMin = PlaneTurnMin, PlaneTurnMax = PlaneTurnMax,
            LiftoffDirection = LiftoffDirection, PadRoll = PadRoll, RollAngleRad = RollAngleRad,
            Settings = Settings, Recoveries = recoveries,
        };

    /// <summary>The same problem with a new propellant reserve held back by the recovered boosters.
    /// The change in reserve is taken off the recovering stage's propellant and added to its
    /// jettison mass; when that stage shares its flow with the stage above, the stage above takes
    /// on the remainder as propellant.</summary>
    public AscentProblem WithInitialReserve(double reserveKg)
    {
        // Only the first recovery's stage is adjusted, and the call fails outright when nothing is
        // recovered.
        var recovery = Recovery
            ?? throw new InvalidOperationException("no booster to keep a reserve in");
        // The clone keeps the original problem's Stages array unchanged when the slots below are
        // reassigned. The clone is shallow, so stages that are not reassigned stay shared.
        var stages = (AscentStage[])Stages.Clone();
        var booster = stages[recovery.Stage];
        // Worked example: with an initial reserve of 500 and a new reserve of 2000, delta is 1500.
        // At FlowShare 0.5 the booster loses 3000 of propellant and gains 1500 of jettison mass,
        // and the stage above gains 1500 × (2 − 1) = 1500 of propellant. The stack's total mass is
        // therefore unchanged. A smaller reserve gives a negative delta and runs the same
        // arithmetic in reverse.
        var delta = reserveKg - recovery.InitialReserveKg;
        stages[recovery.Stage] = booster.With(
            booster.PropellantMass - delta / recovery.FlowShare,
            booster.JettisonMass + delta,
            booster.LiquidCarriesOver);
        // A shared flow assumes a stage exists at Stage + 1; without one, the index throws. At
        // FlowShare 1 the booster's propellant change equals its jettison change, so nothing moves
        // upward.
        if (recovery.FlowShare < 1.0)
        {
            var upper = stages[recovery.Stage + 1];
            stages[recovery.Stage + 1] = upper.With(
                upper.PropellantMass + delta * (1.0 / recovery.FlowShare - 1.0),
                upper.JettisonMass,
                upper.LiquidCarriesOver);
        }
        // Every recovery on the same stage gets the new reserve, not just the first. This keeps
        // them equal, which Validate requires of recoveries that leave from one stage.
        return new AscentProblem
        {
            Mu = Mu, BodyRadius = BodyRadius, Omega = Omega, R0 = R0, V0 = V0, M0 = M0, Stages = stages,
            Atmosphere = Atmosphere, GroundRadius = GroundRadius, TargetRadius = TargetRadius,
            TargetSpeed = TargetSpeed, TargetRadialRate = TargetRadialRate, PlaneNormal = PlaneNormal,
            QMax = QMax, QAlphaMax = QAlphaMax, PlaneTurnMin = PlaneTurnMin, PlaneTurnMax = PlaneTurnMax,
            LiftoffDirection = LiftoffDirection, PadRoll = PadRoll, RollAngleRad = RollAngleRad,
            Settings = Settings,
            Recoveries = Recoveries.Select(r => r.Stage == recovery.Stage
                ? r.WithInitialReserve(reserveKg) : r).ToArray(),
        };
    }

    /// <summary>The same problem with a different plane-turn envelope.</summary>
    public AscentProblem WithPlaneTurn(double min, double max)
        => new()
        {
            Mu = Mu, BodyRadius = BodyRadius, Omega = Omega, R0 = R0, V0 = V0, M0 = M0, Stages = Stages,
            Atmosphere = Atmosphere, GroundRadius = GroundRadius, TargetRadius = TargetRadius,
            TargetSpeed = TargetSpeed, TargetRadialRate = TargetRadialRate, PlaneNormal = PlaneNormal,
            QMax = QMax, QAlphaMax = QAlphaMax, PlaneTurnMin = min, PlaneTurnMax = max,
            LiftoffDirection = LiftoffDirection, PadRoll = PadRoll, RollAngleRad = RollAngleRad,
            Settings = Settings, Recoveries = Recoveries,
        };

    /// <summary>The same problem with a different air and structure with which to fly.</summary>
    public AscentProblem WithAero(AscentAtmosphere atmosphere, double qAlphaMax)
        => new()
        {
            Mu = Mu, BodyRadius = BodyRadius, Omega = Omega, R0 = R0, V0 = V0, M0 = M0, Stages = Stages,
            Atmosphere = atmosphere, GroundRadius = GroundRadius, TargetRadius = TargetRadius,
            TargetSpeed = TargetSpeed, TargetRadialRate = TargetRadialRate, PlaneNormal = PlaneNormal,
            QMax = QMax, QAlphaMax = qAlphaMax, PlaneTurnMin = PlaneTurnMin, PlaneTurnMax = PlaneTurnMax,
            LiftoffDirection = LiftoffDirection, PadRoll = PadRoll, RollAngleRad = RollAngleRad,
            Settings = Settings, Recoveries = Recoveries,
        };

    /// <summary>Mass left once every stage has burnt its propellant and all but the last have been dropped.</summary>
    public double FinalMassFloor
    {
        get
        {
            // Worked example: M0 = 100000, with stages burning 60000 and 20000 and jettisoning
            // 8000 and 3000. The result is 100000 − 60000 − 8000 − 20000 = 12000, because the last
            // stage's jettison mass stays aboard. Coast stages are subtracted like any other
            // stage.
            var m = M0;
            for (int i = 0; i < Stages.Length; i++)
            {
                m -= Stages[i].PropellantMass;
                if (i < Stages.Length - 1) m -= Stages[i].JettisonMass;
            }
            return m;
        }
    }

    /// <summary>Reports what is wrong with the problem, or an empty string when nothing is.</summary>
    public string Validate()
    {
        // The !(x > 0.0) form also rejects NaN, which a plain x <= 0.0 test would let through.
        if (!(Mu > 0.0) || !(BodyRadius > 0.0) || !double.IsFinite(Omega)) return "the body is not valid";
        if (R0 is not { Length: 3 } || V0 is not { Length: 3 } || PlaneNormal is not { Length: 3 })
            return "the lift-off state is not valid";
        // All nine components of R0, V0 and PlaneNormal must be finite. This runs only after the
        // three length checks have passed.
        foreach (var v in R0.Concat(V0).Concat(PlaneNormal))
            if (!double.IsFinite(v)) return "the lift-off state is not finite";
        if (Stages is null || Stages.Length == 0) return "there are no stages";
        // Every stage index used below exists, since an empty stack has already returned.
        if (Stages[0].IsCoast) return "the first stage cannot be a coast";
        // A stage that carries its liquid load over must hand it, past any coasts that carry it on,
        // to a stage that burns liquid.
        for (int i = 0; i < Stages.Length; i++)
        {
            // Only stages that carry liquid over are walked; the others need nothing from the
            // stages above them.
            if (!Stages[i].LiquidCarriesOver) continue;
            // A carrying coast is valid only directly after another carrying stage. A chain can
            // therefore start only at a stage that is not a coast, since the first stage can never
            // be a coast.
            if (Stages[i].IsCoast && (i == 0 || !Stages[i - 1].LiquidCarriesOver))
                return $"coast stage {i + 1} cannot carry a liquid load without a preceding carry-over stage";
            // The walk skips carrying coasts and stops at the first stage that is not one. For
            // example, in [A carries, B coast carries, C], it stops at C, and C must burn liquid.
            int above = i + 1;
            while (above < Stages.Length && Stages[above].IsCoast && Stages[above].LiquidCarriesOver) above++;
            // Running off the end of the stack and landing on a stage without liquid engines give
            // different messages.
            if (above >= Stages.Length || !Stages[above].HasLiquid)
                return $"stage {i + 1} carries its liquid load into {(above >= Stages.Length ? "nothing" : "a stage with no liquid engines")}";
        }
        // The mass checks come after the stage checks because FinalMassFloor reads every stage.
        if (!(M0 > 0.0)) return "the lift-off mass is not positive";
        // A floor of zero fails too: the final stage must keep some mass once all propellant is
        // gone.
        if (!(FinalMassFloor > 0.0))
            return $"the stages burn and drop more than the vehicle weighs ({FinalMassFloor:F0} kg left)";
        // The target radius is compared with BodyRadius, not GroundRadius.
        if (!(TargetRadius > BodyRadius) || !(TargetSpeed > 0.0)) return "the target orbit is not above the surface";
        if (!(QMax > 0.0) || !(QAlphaMax > 0.0)) return "the structural limits must be positive";
        // A pad roll needs a first stage that is pinned and has a solid motor. Its three
        // parameters must each be both finite and positive, which rules out infinity, NaN, zero
        // and negative values.
        if (PadRoll is { } roll && (!Stages[0].IsPinned || Stages[0].Solid is null
            || !double.IsFinite(roll.ClearanceM) || !(roll.ClearanceM > 0.0)
            || !double.IsFinite(roll.MaxSeconds) || !(roll.MaxSeconds > 0.0)
            || !double.IsFinite(roll.MaxTurnRateDegS) || !(roll.MaxTurnRateDegS > 0.0)))
            return "the pad roll program needs a fixed solid burn, clearance height, roll timeout and turn rate";
        // Equal bounds pass, so a single fixed plane turn is allowed.
        if (!(double.IsFinite(PlaneTurnMin) && double.IsFinite(PlaneTurnMax)) || PlaneTurnMin > PlaneTurnMax)
            return "the plane-turn bounds are not valid";
        // A stage's jettison is one number however many boosters came off it, so every recovery
        // of one must agree on the reserve the stack leaves them there with and on how its
        // handover shares the stage above.
        for (int i = 0; i < Recoveries.Count; i++)
        {
            var r = Recoveries[i];
            // Each recovery is checked on its own before it is compared with the others. This
            // means a malformed entry is reported ahead of any disagreement.
            if (r is null) return "a recovered booster is missing";
            var why = r.Validate(this);
            if (!string.IsNullOrEmpty(why)) return why;
            // Each recovery is compared only with the entries before it, so every pair is checked
            // once. The comparison uses exact double equality, so values that differ only by
            // rounding still fail.
            for (int j = 0; j < i; j++)
                if (Recoveries[j].Stage == r.Stage &&
                    (Recoveries[j].FlowShare != r.FlowShare ||
                     Recoveries[j].BoosterDryKg != r.BoosterDryKg ||
                     Recoveries[j].BoostersOnStage != r.BoostersOnStage ||
                     Recoveries[j].InitialReserveKg != r.InitialReserveKg))
                    return $"the boosters leaving at stage {r.Stage + 1} disagree on the reserve they share";
        }
        // An empty string is the only result that means the problem passed every check.
        return "";
    }

    /// <summary>The roll program flown off the pad: the clearance height in metres, the longest it
    /// may last in seconds, and the top turn rate in degrees per second.</summary>
    public sealed record RollProgram(double ClearanceM, double MaxSeconds, double MaxTurnRateDegS = 5.0);
}
