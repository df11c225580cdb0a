using KSA;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>One line's word and how it is held until another comes.</summary>
internal readonly record struct PlanWord(string Text, bool Warns = false, bool Good = false)
{
    /// <summary>Whether there is a word at all.</summary>
    public bool Shows => !string.IsNullOrEmpty(Text);
}

/// <summary>
/// The words a card or a field shows beside its own values.
/// </summary>
internal static class PlanWords
{
    /// <summary>Kilometres from the mark within which the track is on target.</summary>
    public const double OnTargetKm = 1;

    /// <summary>Metres a flown plan may stand off the track before the word is not this plan's.</summary>
    public const double OffPlanM = 100;

    /// <summary>Kilometres from the mark beyond which the miss counts as far.</summary>
    public const double FarMissKm = 400;

    /// <summary>
    /// What the plan line says: PLANNING or NO PLAN without a plan, LAST PLAN when flying the
    /// last plan, ON PLAN otherwise.
    /// </summary>
    public static PlanWord Of(bool hasPlan, bool noPlanLasts, bool lastPlan = false)
        => !hasPlan ? (noPlanLasts ? NoPlan : Planning)
            : lastPlan ? LastPlan
            : OnPlan;

    /// <summary>
    /// Whether the flown plan is still this craft's plan: off further than <see cref="OffPlanM"/>
    /// says OFF PLAN with the distance.
    /// </summary>
    public static PlanWord Tracking(double offM) => !double.IsFinite(offM) || !(offM > OffPlanM) ? OnPlan : new PlanWord($"OFF PLAN {Fmt.Distance(offM)}", Warns: true);

    /// <summary>
    /// ON TARGET when the ground track meets the mark at a kilometre or less, OFF TARGET past
    /// that, nothing where the miss is not known.
    /// </summary>
    public static PlanWord Miss(double km)
        => double.IsFinite(km) ? (km <= OnTargetKm ? OnTarget : OffTarget) : default;

    /// <summary>The miss word's colour.</summary>
    public static PlanTone MissTone(double km, bool flying)
        => ColorRules.MissTone(km, flying, km >= FarMissKm, OnTargetKm);

    /// <summary>A manual hold until the given time.</summary>
    public static PlanWord Yours(string until) => new PlanWord($"MANUAL UNTIL {until}");

    /// <summary>The flight column's head word, with the distance when the plan is measured to a mark.</summary>
    public static PlanWord FlyingPlan(double toKm)
        => new(double.IsFinite(toKm) ? $"AFC: PLAN TO {Fmt.Km(toKm)}" : "AFC: PLAN");

    public static readonly PlanWord Planning = new("PLANNING");
    public static readonly PlanWord OnPlan = new("ON PLAN", Good: true);
    public static readonly PlanWord LastPlan = new("LAST PLAN");
    public static readonly PlanWord NoPlan = new("NO PLAN", Warns: true);
    public static readonly PlanWord Turning = new("SLEW TO PLAN");
    public static readonly PlanWord OnTarget = new("ON TARGET", Good: true);
    public static readonly PlanWord OffTarget = new("OFF TARGET");
    public static readonly PlanWord FlyingTurn = new("AFC: GRAVITY TURN");
}

/// <summary>The dock's impact mark: its words and how they are held until another comes.</summary>
internal readonly record struct ImpactMark(string Word, ImpactInk Ink);

/// <summary>
/// The dock's impact mark, said once for the head, the panel and the card: ON SITE where the
/// target is met, LANDS HERE where a burn is still to come, IMPACT otherwise.
/// </summary>
internal static class ImpactMarks
{
    private const double ZeroMissKm = 0.05; // below this the run lands where it is measured: say so rather than 0 KM OFF

    public static ImpactMark Of(double missKm, bool saysOnTarget, bool burnToCome)
        => saysOnTarget && missKm <= 1 ? new("ON SITE", ImpactInk.Good)
            : burnToCome ? new("LANDS HERE", ImpactInk.Plain)
            : !double.IsFinite(missKm) ? new("IMPACT", ImpactInk.Bad)
            : new(missKm < ZeroMissKm ? "IMPACT ON SITE" : PageText.ImpactOff(missKm), ImpactInk.Bad);
}

/// <summary>One line of the landing column's chain.</summary>
internal readonly record struct ChainStep(string Text, bool Stock = false, bool Danger = false, bool Warn = false);

/// <summary>
/// The steps of a landing, said once for the card and the filing line.
/// </summary>
internal static class LandChain
{
    public const string StockBurn = "DEORBIT BURN";
    public const string StockBurnIfNeeded = "BURN IF NEEDED";
    public const string Impact = "IMPACT";

    /// <summary>Whether the chain is worth showing at all.</summary>
    public static bool Shows(ReadOnlySpan<ChainStep> steps) => steps.Length > 1;

    public static ChainStep[] For(LandWay way, LandSolver solver, CraftSituation where, bool hasAir, bool entryTakesGlide, bool touchdownTakesBurn, bool belowBrakingStart = false, bool hoverFlies = true)
    {
        var steps = new List<ChainStep>(8);
        switch (way)
        {
            case LandWay.FromOrbit:
                if (!(where.IsFalling() && belowBrakingStart))
                    steps.AddRange([new(where.IsFalling() ? StockBurnIfNeeded : StockBurn, Stock: true), new("COAST"), new("BRAKING BURN")]);
                AddPoweredEnd(steps, solver, hoverFlies);
                break;
            case LandWay.FromHere:
                if (solver == LandSolver.None)
                {
                    if (!hasAir)
                    {
                        steps.Add(new("NO PLAN, ENGINE OFF", Warn: true));
                        steps.Add(new(Impact, Danger: true));
                    }
                    else
                    {
                        steps.Add(new("GLIDE"));
                        AddEntryBurnEnd(steps, touchdownTakesBurn);
                    }
                }
                else AddPoweredEnd(steps, solver, hoverFlies);
                break;
            case LandWay.Boostback:
                steps.AddRange([new("SETTLE"), new("SLEW"), new("BURN"), new(hasAir ? "GLIDE" : "FALL")]);
                if (hasAir && entryTakesGlide)
                {
                    steps.Add(new(LandSolvers.Label(LandSolver.Entry)));
                    AddEntryBurnEnd(steps, touchdownTakesBurn);
                }
                else steps.Add(new(Impact, Danger: true));
                break;
        }
        return [.. steps];
    }

    private static void AddPoweredEnd(List<ChainStep> steps, LandSolver solver, bool hoverFlies)
    {
        steps.Add(new(LandSolvers.Label(solver)));
        if (solver == LandSolver.Gfold && hoverFlies)
            steps.Add(new("HOVER"));
    }

    private static void AddEntryBurnEnd(List<ChainStep> steps, bool touchdownTakesBurn)
    {
        steps.Add(new("LANDING BURN"));
        if (touchdownTakesBurn)
            steps.Add(new(LandSolvers.Label(LandSolver.Touchdown)));
    }
}
