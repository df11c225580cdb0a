using System;
using System.Collections.Generic;
using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// A tunable as data: what the Setup screen draws for it, and what a default means.
// Adding a setting is adding a row to the catalogue, with no new widget code.
internal readonly record struct SettingSpec(
    string Key, string Label, string Unit, UiTier Tier,
    double Default, double Min, double Max, string Format, string Help);

// A yes/no setting the same way.
internal readonly record struct BoolSpec(
    string Key, string Label, UiTier Tier, bool Default, string Help);

// The rule behind a tunable: what it reads as on the display, whether it sits off its
// default, and the words its reset prompt uses.
internal static class SettingMath
{
    // A cost weight is a fraction on [0, 1], and the display reads it as a share.
    public const string ShareUnit = "frac";
    public const string PercentFormat = "%.1f";

    // Keeps a typed or restored value inside its limits, and turns a value it cannot
    // read at all back into the default.
    public static double Clamp(in SettingSpec spec, double value) =>
        double.IsNaN(value) ? spec.Default : Math.Clamp(value, spec.Min, spec.Max);

    // Off the default by more than the display could show as the same number.
    public static bool IsChanged(in SettingSpec spec, double value) =>
        Math.Abs(value - spec.Default) > 1e-9 * Math.Max(1, Math.Abs(spec.Default));

    public static bool IsChanged(in BoolSpec spec, bool value) => value != spec.Default;

    public static bool ShowsPercent(in SettingSpec spec) => spec.Unit == ShareUnit;

    public static string ShownUnit(in SettingSpec spec) => ShowsPercent(spec) ? "%" : spec.Unit;

    public static string ShownFormat(in SettingSpec spec) => ShowsPercent(spec) ? PercentFormat : spec.Format;

    public static double ToShown(in SettingSpec spec, double value) => ShowsPercent(spec) ? value * 100.0 : value;

    public static double FromShown(in SettingSpec spec, double shown) => ShowsPercent(spec) ? shown / 100.0 : shown;

    // The name a box bears, the unit folded in when there is one.
    public static string DisplayLabel(in SettingSpec spec)
    {
        string unit = ShownUnit(spec);
        return unit.Length > 0 ? spec.Label + " (" + unit + ")" : spec.Label;
    }

    // What a box shows when it holds the default.
    public static string GhostText(in SettingSpec spec)
    {
        string value = DefaultValue(spec);
        string unit = ShownUnit(spec);
        return unit.Length > 0 ? "DEFAULT " + value + " " + unit : "DEFAULT " + value;
    }

    public static string GhostText(in BoolSpec spec) => spec.Default ? "DEFAULT ON" : "DEFAULT OFF";

    // The default as it reads on the display: in the unit it is shown in, and at the
    // precision its own format allows.
    public static string DefaultValue(in SettingSpec spec) =>
        ToShown(spec, spec.Default).ToString(DotNetFormat(ShownFormat(spec)), Inv);

    public static string DefaultValue(in BoolSpec spec) => spec.Default ? "ON" : "OFF";

    // Turns a printf-style "%.Nf" into .NET's "FN"; anything else reads as general.
    public static string DotNetFormat(string printf) =>
        printf.Length >= 4 && printf[0] == '%' && printf[1] == '.' && printf[^1] == 'f'
            && int.TryParse(printf.AsSpan(2, printf.Length - 3), NumberStyles.None, Inv, out int digits)
            ? "F" + digits.ToString(Inv)
            : "G";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

// Long text bound for a narrow column: cut to the display width, or split across
// several rows, with the spaces the row boundaries did not keep dropped.
internal static class ShortLines
{
    public const int Max = 70;

    // Cuts to at most max characters, the ellipsis included.
    public static string Cut(string text, int max)
    {
        text ??= "";
        return text.Length <= max ? text : text[..Math.Max(0, max - 3)].TrimEnd() + "...";
    }

    // Greedy rows on word boundaries, at most `width` characters each.
    public static List<string> Split(string text, int width)
    {
        var rows = new List<string>();
        if (string.IsNullOrEmpty(text)) return rows;
        width = Math.Max(1, width);

        int at = 0;
        while (at < text.Length && text[at] == ' ') at++;
        while (at < text.Length)
        {
            int len = Math.Min(width, text.Length - at);
            if (at + len < text.Length)
            {
                int space = text.LastIndexOf(' ', at + len, len);
                if (space > at) len = space - at;
            }
            rows.Add(text.Substring(at, len).TrimEnd());
            at += len;
            while (at < text.Length && text[at] == ' ') at++;
        }
        return rows;
    }
}
