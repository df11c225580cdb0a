using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The plan action verbs shown on the planning buttons, named once so every page uses the same
/// wording. Pure and stateless.
/// </summary>
internal static class PlanVerbs {
    /// <summary>The fire order.</summary>
    public const string FlyBurn = "FLY BURN";

    /// <summary>Remove the stored order without solving the next one.</summary>
    public const string DeleteBurn = "DELETE BURN";

    /// <summary>The solve.</summary>
    public const string Calculate = "SOLVE";

    /// <summary>The create verb - <paramref name="single"/> on one pass, CREATE N PASSES on several.</summary>
    public static string Create(int passes, string single = "CREATE BURN") =>
        passes > 1 ? $"CREATE {passes} PASSES" : single;

    /// <summary>TAKE OVER, followed by <paramref name="verb"/>.</summary>
    public static string TakeOver(string verb) => "TAKE OVER: " + verb;

    /// <summary>A stop label starting with "STOP " reworded to "END ..."; any other label as it is.</summary>
    public static string EndsOnly(string stopLabel) =>
        stopLabel.StartsWith("STOP ", StringComparison.Ordinal) ? "END " + stopLabel[5..] : stopLabel;

    /// <summary>Who flies the plan at <paramref name="passes"/>: a single pass is STOCK AUTO's alone;
    /// several passes are shared with AFC.</summary>
    public static string FlownByFor(int passes) => passes <= 1 ? "STOCK AUTO" : "AFC PLANS + STOCK AUTO";

    /// <summary>Fire pass <paramref name="pass"/>.</summary>
    public static string FlyPass(int pass) => "FLY PASS " + pass.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Remove pass <paramref name="pass"/>.</summary>
    public static string DeletePass(int pass) => "DELETE PASS " + pass.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
