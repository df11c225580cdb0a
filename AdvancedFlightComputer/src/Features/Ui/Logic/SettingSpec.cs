/*
 * Describes numeric and on/off pilot settings as record structs, with pure helpers that turn a
 * spec into the panel's label, ghost hint, shown value and stored value. The unit "frac" alone
 * switches a spec to percent: ToShown multiplies by 100 for drawing, FromShown divides a typed
 * number back, and Clamp bounds the stored fraction. Under Clamp an infinite entry lands on Min or
 * Max, and System.Math.Clamp throws if a spec's Min exceeds its Max. A share defaulting to 0.95
 * reads "DEFAULT 95.0 %". IsChanged allows 1e-5 around a default of 10000 but 1e-9 around 0.5,
 * since the scale never drops below one.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// A pilot setting: a persisted value with a key, a label, a unit, a tier, a
/// default and the limits it is clamped to while it is typed in. The panel draws
/// one of these per field, and both the ghost hint and the changed mark read the
/// same default the clamp was given, so the three of them cannot drift apart.
/// </summary>
internal readonly record struct SettingSpec(
    string Key, string Label, string Unit, UiTier Tier,
    double Default, double Min, double Max, string Format, string Help);

/// <summary>
/// <see cref="SettingSpec"/>'s bool counterpart, for the switches.
/// </summary>
internal readonly record struct BoolSpec(
    string Key, string Label, UiTier Tier, bool Default, string Help);

/// <summary>
/// The small, testable part of rendering a <see cref="SettingSpec"/>: clamping a
/// typed value and deciding what the ghost hint says. Kept free of ImGui so the
/// value a restore writes is provably the one the slider would show.
/// </summary>
internal static class SettingMath
{
    /// <summary>The unit a state share is held in.</summary>
    public const string ShareUnit = "frac";

    /// <summary>
    /// The per-cent reading of a state share: formatted as 95.0 %, typed as 95.
    /// </summary>
    public const string PercentFormat = "%.1f";

    /// <summary>
    /// The value clamped to its limits. NaN fails every comparison, so it is
    /// replaced by the default, the number the setting ships with.
    /// </summary>
    public static double Clamp(in SettingSpec spec, double value)
        => double.IsNaN(value) ? spec.Default : System.Math.Clamp(value, spec.Min, spec.Max);

    /// <summary>
    /// True once the value has left the default. The tolerance scales with the
    /// magnitude, so a five-digit setting is not flagged for the noise of printing
    /// it to three decimals.
    /// </summary>
    public static bool IsChanged(in SettingSpec spec, double value)
        => System.Math.Abs(value - spec.Default) > 1e-9 * System.Math.Max(1.0, System.Math.Abs(spec.Default));

    /// <inheritdoc cref="IsChanged(in SettingSpec, double)"/>
    public static bool IsChanged(in BoolSpec spec, bool value) => value != spec.Default;

    /// <summary>
    /// Whether a <see cref="SettingSpec"/> is a share of a state rather than a
    /// number of something: stored as a fraction, read by the pilot as a
    /// percentage. Decided by the unit alone.
    /// </summary>
    public static bool ShowsPercent(in SettingSpec spec) => spec.Unit == ShareUnit;

    /// <summary>The unit the setting is read in: "%" for a share, its own unit otherwise.</summary>
    public static string ShownUnit(in SettingSpec spec) => ShowsPercent(spec) ? "%" : spec.Unit;

    /// <summary>The printf format the value is drawn with: one decimal digit on a share.</summary>
    public static string ShownFormat(in SettingSpec spec) => ShowsPercent(spec) ? PercentFormat : spec.Format;

    /// <summary>The value as it is drawn: the fraction scaled by 100 on a share, itself otherwise.</summary>
    public static double ToShown(in SettingSpec spec, double value) => ShowsPercent(spec) ? value * 100.0 : value;

    /// <summary>The value a typed number is stored as: the pilot types the share, the controller reads the fraction.</summary>
    public static double FromShown(in SettingSpec spec, double shown) => ShowsPercent(spec) ? shown / 100.0 : shown;

    /// <summary>The label the panel prints beside a value: <c>Label (unit)</c>, or the label alone for a count.</summary>
    public static string DisplayLabel(in SettingSpec spec)
        => ShownUnit(spec) is { Length: > 0 } u ? $"{spec.Label} ({u})" : spec.Label;

    /// <summary>
    /// The drag hint's ghost: the default, with its unit, so the pilot can learn
    /// what the default is.
    /// </summary>
    public static string GhostText(in SettingSpec spec)
        => ShownUnit(spec) is { Length: > 0 } u
            ? $"DEFAULT {DefaultValue(spec)} {u}"
            : $"DEFAULT {DefaultValue(spec)}";

    /// <inheritdoc cref="GhostText(in SettingSpec)"/>
    public static string GhostText(in BoolSpec spec) => spec.Default ? "DEFAULT ON" : "DEFAULT OFF";

    /// <summary>
    /// The default value as the readout draws its current value, in its own
    /// format: the field, and the ghost beside it, read the same.
    /// </summary>
    public static string DefaultValue(in SettingSpec spec)
        => ToShown(spec, spec.Default).ToString(DotNetFormat(ShownFormat(spec)), Inv);

    /// <inheritdoc cref="DefaultValue(in SettingSpec)"/>
    public static string DefaultValue(in BoolSpec spec) => spec.Default ? "ON" : "OFF";

    /// <summary>The printf format each <see cref="SettingSpec"/> uses, in .NET's spelling.</summary>
    public static string DotNetFormat(string printf)
        => printf.Length >= 4 && printf[0] == '%' && printf[1] == '.' && printf[^1] == 'f'
            && int.TryParse(printf.AsSpan(2, printf.Length - 3), System.Globalization.NumberStyles.None, Inv, out int digits)
            ? "F" + digits.ToString(Inv)
            : "G";

    /// <summary>
    /// The invariant culture keeps the decimal point a dot and the digit parsing fixed, whatever
    /// culture the game runs under. DotNetFormat maps "%.1f" to "F1" and "%.3f" to "F3"; anything
    /// else, such as "%d", "%.f" or "%5.2f", falls back to "G".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
