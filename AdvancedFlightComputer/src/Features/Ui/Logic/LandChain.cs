/*
 * Builds the list of guidance steps the Land panel shows for a landing way. For packs the
 * situation into PathFacts, asks ConsolePages for the first mode and hands it to Follow. Follow
 * walks GuidanceModes from mode to mode and collects each one's steps. The constants are the step
 * words, and HasSettings says which of them open a settings page.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The chain of guidance steps a Land panel shows, and the words its steps use.
/// </summary>
internal static class LandChain
{
    // The stock words for the steps a chain names. Kept as the vocabulary name, never a
    // command: the panel flies nothing.
    public const string StockBurn = "DEORBIT BURN";
    public const string StockBurnIfNeeded = "BURN IF NEEDED";
    /// <summary>
    /// IMPACT, HOLD, YOU FLY and PARACHUTES are not in HasSettings, so those steps report no
    /// settings.
    /// </summary>
    public const string Impact = "IMPACT";
    public const string Bellyflop = "BELLYFLOP";
    public const string Hold = "HOLD";
    /// <summary>The pilot in the seat flying the craft.</summary>
    public const string YouFly = "YOU FLY";
    public const string Parachutes = "PARACHUTES";

    /// <summary>A chain the panel shows: at least one step.</summary>
    public static bool Shows(ReadOnlySpan<ChainStep> steps) => steps.Length > 0;

    /// <summary>
    /// The chain the way the panel flies it, followed from the mode the Land page picks for
    /// these facts. The Hover way is not a chain: it has no steps.
    /// </summary>
    public static ChainStep[] For(
        LandWay way,
        LandSolver solver,
        CraftSituation where,
        bool hasAir,
        bool flip = false,
        bool canLand = true,
        bool belowBrakingStart = false,
        bool hoverFlies = true,
        bool chutes = false)
    {
        if (way == LandWay.Hover)
        {
            // An empty array makes Shows false, so a Hover landing shows no chain.
            return Array.Empty<ChainStep>();
        }

        // The last fact is true only for an Entry way with no air.
        var facts = new PathFacts(
            way,
            hasAir,
            canLand,
            chutes,
            flip,
            hoverFlies,
            where,
            belowBrakingStart,
            solver is LandSolver.Gfold,
            way is LandWay.Entry && !hasAir);
        // The flip flag reaches the mode choice only when flip and hasAir are both set and the way
        // is FromHere or Glide. The ascent choice is always CatsUpfg.
        return Follow(
            ConsolePages.ModeIdFor(ConsolePage.Land, way, solver, AscentChoice.CatsUpfg, hasAir, flip & hasAir && way is LandWay.FromHere or LandWay.Glide), in facts);
    }

    /// <summary>
    /// A chain from the step it opens on: the steps of each mode in turn, stopping where no
    /// mode follows or where one repeats.
    /// </summary>
    public static ChainStep[] Follow(GuidanceModeId? first, in PathFacts facts)
    {
        var steps = new List<ChainStep>(8);
        var seen = new HashSet<GuidanceModeId>();
        for (GuidanceModeId? id = first; id.HasValue; id = GuidanceModes.NextOf(id.GetValueOrDefault(), in facts))
        {
            var from = id.GetValueOrDefault();
            // Stops at the first repeated mode before its steps are added again, so a loop such as
            // A to B to A yields A's steps, then B's, and ends.
            if (!seen.Add(from))
            {
                break;
            }
            steps.AddRange(GuidanceModes.StepsOf(from, in facts));
        }
        return steps.ToArray();
    }

    /// <summary>
    /// Whether a step opens a page with settings a pilot can prefill. Kept where the steps
    /// are, so a new chain step is a decision here and not a hardcoded list elsewhere.
    /// </summary>
    public static bool HasSettings(string step) => step switch
    {
        StockBurn or StockBurnIfNeeded or Bellyflop or "TOUCHDOWN" or "G-FOLD"
            or "HOVER" or "GLIDE" or "BURN" => true,
        _ => step == "ORBITAL ENTRY" || step == "RETRO BURN" || step == "BRAKING BURN",
    };
}
