/*
 * Reads environment variables whose names start with the prefix and matches the rest of each name,
 * ignoring case, to public settable Scvx6DofConfig properties. Values are parsed as bool, double
 * or int using the invariant culture, and the list is built once, on the first Apply. Every Apply
 * writes the cached values onto the given config. When VirtualControlScale has at least 13
 * entries, Apply also overwrites entries 6–9 and 10–12 from AFC_XVC_Q and AFC_XVC_W, which are
 * reread on every call. Text holds a "Name=value; …" summary and stays empty until the first
 * Apply.
 */
using System.Globalization;
using System.Reflection;
using AdvancedFlightComputer.Guidance.Scvx.SixDof;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>Scratch-only planner configuration overrides read from environment variables. Not product UI.</summary>
internal static class TouchdownExperiment
{
    private const string Prefix = "AFC_XCFG_";
    private static List<(PropertyInfo Property, object Value)>? _overrides;
    internal static string Text { get; private set; } = "";

    internal static void Apply(Scvx6DofConfig cfg)
    {
        // The list is parsed only once, so later changes to the prefixed variables are not seen.
        _overrides ??= Read();
        foreach (var (property, value) in _overrides) property.SetValue(cfg, value);
        if (cfg.VirtualControlScale is { Length: >= 13 } cone)
        {
            if (Number("AFC_XVC_Q") is { } q) for (int i = 6; i <= 9; i++) cone[i] = q;
            if (Number("AFC_XVC_W") is { } w) for (int i = 10; i <= 12; i++) cone[i] = w;
        }
    }

    /// <summary>
    /// Missing, unparsable, zero, negative and NaN text all give null, and a null leaves the array
    /// entries unchanged.
    /// </summary>
    private static double? Number(string name) =>
        double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture,
            out double value) && value > 0 ? value : null;

    private static List<(PropertyInfo, object)> Read()
    {
        var values = new List<(PropertyInfo, object)>();
        var labels = new List<string>();
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            string key = entry.Key as string ?? "";
            if (!key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string name = key[Prefix.Length..];
            string text = (entry.Value as string ?? "").Trim();
            var property = typeof(Scvx6DofConfig).GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            // Skips names that match no property and properties without a setter.
            if (property?.SetMethod is null) continue;
            // A bool accepts "true" or "false" in any case, and also "1" or "0". Unparsable text,
            // or any other property type, gives null, and that variable is dropped.
            object? value = property.PropertyType == typeof(bool)
                ? bool.TryParse(text, out bool flag) ? flag : text == "1" ? true : text == "0" ? false : null
                : property.PropertyType == typeof(double) &&
                    double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                    ? number : property.PropertyType == typeof(int) &&
                    int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer)
                    ? integer : null;
            if (value is not null)
            {
                values.Add((property, value));
                // Uses the property's own name casing, not the casing of the variable.
                labels.Add(FormattableString.Invariant($"{property.Name}={value}"));
            }
        }
        Text = string.Join("; ", labels);
        return values;
    }
}
