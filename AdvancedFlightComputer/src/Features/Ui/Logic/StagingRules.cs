/*
 * Holds the stateless rules and text for the staging boxes and cards; each method maps its inputs
 * straight to a bool or a string. The 0.5 m/s threshold decides, through HoldsDv, HasBox and
 * BoxDv, whether a sequence counts as burning anything at all. The text methods share
 * invariant-culture number formatting, so the labels read the same in every locale.
 */
using System.Collections.Generic;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The staging pages' pure rules.</summary>
internal static class StagingRules
{
    /// <summary>The per-sequence dv below which a staging burns nothing.</summary>
    private const double SpentDvMs = 0.5;

    /// <summary>The word for the ignition wait.</summary>
    public const string IgnitionWord = "IGNITION";

    /// <summary>The word for the decoupler wait.</summary>
    public const string DecouplerWord = "DECOUPLER";

    /// <summary>Whether a sequence burns anything.</summary>
    public static bool HoldsDv(double dvMs) => dvMs > SpentDvMs;

    /// <summary>Whether sequence <paramref name="number"/>'s box is drawn: always before
    /// activation, after it only for the <paramref name="activeSequence"/> while it still burns
    /// something.</summary>
    public static bool HasBox(bool activated, int number, int activeSequence, double dvMs)
        => !activated || (number == activeSequence && dvMs > SpentDvMs);

    /// <summary>The run's total line, singular under one: "X m/s, 1 SEQUENCE".</summary>
    public static string Total(double dvMs, int sequences)
        => Fmt.DvWhole(dvMs) + ", " + sequences.ToString(Fmt.Inv)
           + (sequences == 1 ? " SEQUENCE" : " SEQUENCES");

    /// <summary>A box's head: the sequence number, "> " before it for the next one, "SEQ " where
    /// asked for and " BURNS" after it for a burn-only sequence.</summary>
    public static string BoxLabel(int number, bool next, bool withWord, bool burns = false)
        => (next ? "> " : "") + (withWord ? "SEQ " : "")
           + number.ToString(Fmt.Inv) + (burns ? " BURNS" : "");

    /// <summary>A box's delay cell: <c>+4.0 s</c>, <c>IGNITION +2.0 s</c>, or
    /// <c>DECOUPLER +0.0 s</c>.</summary>
    public static string Delay(string word, double seconds)
        => (word.Length > 0 ? word + " " : "") + '+' + seconds.ToString("F1", Fmt.Inv) + " s";

    /// <summary>Whether a box's delay cell is drawn at all: not for a burn-only sequence, and
    /// only for a wait above zero.</summary>
    public static bool DelayShows(bool burns, double seconds)
        => !burns && seconds > 0;

    /// <summary>A box's dv cell: the sequence's own predicted burn in whole m/s, "-" where it
    /// burns nothing.</summary>
    public static string BoxDv(double dvMs) => HoldsDv(dvMs) ? dvMs.ToString("F0", Fmt.Inv) : "-";

    /// <summary>One sequence's own card: its number and planned dv, whether it is burning now,
    /// whether it fires next, and when its engines light and its decouplers fire after the
    /// staging trigger.</summary>
    public static string Card(int number, double dvMs, bool active, bool next,
                              double ignitionS, double decouplerS)
    {
        // The number and dv sentence is always first; the flags and waits below only append to it,
        // in a fixed order.
        var sentences = new List<string> { "SEQ " + number.ToString(Fmt.Inv) + ": " + Fmt.DvWhole(dvMs) + '.' };
        if (active) sentences.Add("Burns now.");
        if (next) sentences.Add("Fires next.");
        // Zero or negative waits add nothing, and a wait prints to one decimal. Example: ignitionS
        // 2 adds "Engines light 2.0 s after the staging trigger."
        if (ignitionS > 0) sentences.Add("Engines light " + ignitionS.ToString("F1", Fmt.Inv)
                                         + " s after the staging trigger.");
        if (decouplerS > 0) sentences.Add("Decouplers fire " + decouplerS.ToString("F1", Fmt.Inv)
                                          + " s after the staging trigger.");
        // Sentences are joined with single spaces; with no flags and no waits, the card is just
        // the number and dv.
        return string.Join(" ", sentences);
    }
}
