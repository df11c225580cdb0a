/*
 * Builds the label text for the flight-plan buttons and the ownership readout as plain string
 * functions with no shared state. A pass count of one or less, zero and negatives included, keeps
 * the single-burn wording, while two gives "CREATE 2 PASSES" and the AFC-plus-stock readout.
 * EndsOnly turns "STOP BURN" into "END BURN" by dropping the five characters of "STOP ".
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

using System.Globalization;

/// <summary>The flight plan buttons, and the names the buttons are known by.</summary>
internal static class PlanVerbs
{
    /// <summary>
    /// Fixed labels for the single-burn buttons; the numbered pass buttons come from FlyPass and
    /// DeletePass, which format the number with the invariant culture.
    /// </summary>
    public const string FlyBurn = "FLY BURN";
    public const string DeleteBurn = "DELETE BURN";
    public const string Calculate = "SOLVE";

    /// <summary>The create button, counting the passes when there is more than one.</summary>
    public static string Create(int passes, string single = "CREATE BURN") => passes <= 1 ? single : $"CREATE {passes} PASSES";

    /// <summary>Takes control of a verb.</summary>
    public static string TakeOver(string verb) => "TAKE OVER: " + verb;

    /// <summary>Turns a leading ‘STOP ’ into ‘END ’; any other label stays as written.</summary>
    public static string EndsOnly(string stopLabel) => stopLabel.StartsWith("STOP ", System.StringComparison.Ordinal) ? "END " + stopLabel.Substring(5) : stopLabel;

    /// <summary>Who flies the ownership line's readout.</summary>
    public static string FlownByFor(int passes) => passes <= 1 ? "STOCK AUTO" : "AFC PLANS + STOCK AUTO";

    /// <summary>Pass N's fly button.</summary>
    public static string FlyPass(int pass) => "FLY PASS " + pass.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Pass N's delete button.</summary>
    public static string DeletePass(int pass) => "DELETE PASS " + pass.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
