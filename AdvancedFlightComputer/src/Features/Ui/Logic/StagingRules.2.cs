using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The pure lines of the STAGING card's sequence display.</summary>
internal static class StagingRules
{
    /// <summary>A box is "has dv" above this burnt amount - marginal leftovers print as zero.</summary>
    private const double SpentDvMs = 0.5;

    /// <summary>The word written ahead of an engine's stage delay.</summary>
    public const string IgnitionWord = "IGNITION";

    /// <summary>See <see cref="IgnitionWord"/>.</summary>
    public const string DecouplerWord = "DECOUPLER";

    /// <summary>True while a box has burned any measurable amount.</summary>
    public static bool HoldsDv(double dvMs) => dvMs > SpentDvMs;

    /// <summary>True when the cursor's scope shows this box: without a cursor the whole plan does,
    /// with one only the box it picks out.</summary>
    public static bool HasBox(bool activated, int number, int activeSequence, double dvMs)
        => !activated || (number == activeSequence && HoldsDv(dvMs));

    /// <summary>The summary line that leads a sequence's detail card.</summary>
    public static string Total(double dvMs, int sequences)
        => Fmt.DvWhole(dvMs) + ", " + sequences.ToString(Fmt.Inv) + (sequences == 1 ? " SEQUENCE" : " SEQUENCES");

    /// <summary>One sequence's segment label: a <c>&gt;</c> goes first when it is the box that will
    /// fire next, the horizontal form also puts the word <c>SEQ</c> ahead of the number.</summary>
    public static string BoxLabel(int number, bool next, bool withWord, bool burns = false)
        => (next ? "> " : "") + (withWord ? "SEQ " : "") + number.ToString(Fmt.Inv) + (burns ? " BURNS" : "");

    /// <summary>A part's fire-on-stage-start delay, with its word ahead of it.</summary>
    public static string Delay(string word, double seconds)
        => (word.Length > 0 ? word + " " : "") + "+" + seconds.ToString("F1", Fmt.Inv) + " s";

    /// <summary>True when a delay deserves a card line: only when it waits at all and belongs to no
    /// burning engine.</summary>
    public static bool DelayShows(bool burns, double seconds) => !burns && seconds > 0;

    /// <summary>The dv line's text for one box.</summary>
    public static string BoxDv(double dvMs) => HoldsDv(dvMs) ? dvMs.ToString("F0", Fmt.Inv) : "-";

    /// <summary>The detail card's text for one sequence: what fires and when. A delay is printed with
    /// its seconds, only when one is programmed.</summary>
    public static string Card(int number, double dvMs, bool active, bool next, double ignitionS, double decouplerS)
    {
        List<string> lines =
        [
            "SEQ " + number.ToString(Fmt.Inv) + ": " + Fmt.DvWhole(dvMs) + ".",
        ];

        if (active)
        {
            lines.Add("Burns now.");
        }

        if (next)
        {
            lines.Add("Fires next.");
        }

        if (ignitionS > 0)
        {
            lines.Add("Engines light " + ignitionS.ToString("F1", Fmt.Inv) + " s after the staging trigger.");
        }

        if (decouplerS > 0)
        {
            lines.Add("Decouplers fire " + decouplerS.ToString("F1", Fmt.Inv) + " s after the staging trigger.");
        }

        return string.Join(" ", lines);
    }
}
