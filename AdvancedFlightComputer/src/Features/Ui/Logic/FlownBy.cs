using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Who flies the burn, in one word: MANUAL when the pilot does, AFC once guidance takes it, STOCK AUTO when the stock autopilot
/// flies a node, and AFC PLANS + STOCK AUTO when AFC plans and the stock autopilot flies the burns.
/// </summary>
internal static class FlownBy
{
    /// <summary>The pilot flies.</summary>
    public const string You = "MANUAL";

    /// <summary>AFC guidance flies.</summary>
    public const string Afc = "AFC";
    public const string StockAuto = "STOCK AUTO";
    public const string AfcPlansStockAuto = "AFC PLANS + STOCK AUTO";

    /// <summary>Shown when nobody flies the burn.</summary>
    public const string Nobody = "-";

    /// <summary>Prefix of what a press executes.</summary>
    public const string OnPress = "EXEC:";

    /// <summary>Prefix of the planned burn count.</summary>
    public const string PlansA = "EXEC: PLANS ";

    /// <summary>Short stock autopilot word for a chip.</summary>
    public const string StockChip = "STOCK";

    /// <summary>One burn.</summary>
    public const string BurnWord = "BURN";

    /// <summary>Several burns.</summary>
    public const string BurnsWord = "BURNS";

    /// <summary>The stock autopilot's name.</summary>
    public const string StockAutoName = "STOCK AUTO";

    /// <summary>Follows the pilot's part when AFC takes over afterwards.</summary>
    public const string ThenAfc = "THEN AFC";

    /// <summary>Between two owners.</summary>
    public const string PlanJoin = " + ";

    /// <summary>The text for a press that plans the given number of burns.</summary>
    public static string PlansMany(int burns) =>
        PlansA + burns.ToString(CultureInfo.InvariantCulture);

    /// <summary>Who flies right now.</summary>
    public static string Now(in CraftActivity a)
    {
        // A landing whose deorbit burn the stock autopilot flies.
        if (a.LandingStockAuto)
        {
            return AfcPlansStockAuto;
        }

        if (a.AnyGuidanceLive && !a.PilotHolds || a.RcsFlying)
        {
            return Afc;
        }

        // A multi-burn plan: the stock autopilot flies it only when it is on the node.
        if (a.MultiPassActive)
        {
            return !a.StockAutoOnNode ? You : AfcPlansStockAuto;
        }

        if (!a.StockAutoOnNode)
        {
            return You;
        }

        return StockAuto;
    }

    /// <summary>The owner word for a sentence; anything unknown reads as the pilot.</summary>
    public static string Sentence(string who) => who switch
    {
        You => You,
        Afc => Afc,
        StockAuto => StockAuto,
        AfcPlansStockAuto => AfcPlansStockAuto,
        _ => You,
    };
}
