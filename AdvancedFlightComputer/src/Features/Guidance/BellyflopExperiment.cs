/*
 * Lets environment variables prefixed AFC_XBF_ overwrite settable public bool, double or int
 * properties of BellyflopConfig. The first Apply scans the environment once, caching parsed
 * property-value pairs and setting Text. Every call then writes the cached values into the given
 * config. Number instead reads one variable on every call, with no caching.
 */
using System.Globalization;
using System.Reflection;
using AdvancedFlightComputer.Guidance.Scvx.Bellyflop;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Environment-variable overrides (AFC_XBF_*) for public BellyflopConfig properties.
/// They are read once per process and applied to every config passed in.
/// </summary>
internal static class BellyflopExperiment
{
    private const string Prefix = "AFC_XBF_";
    /// <summary>
    /// Null until the first Apply; environment changes after that are not seen.
    /// </summary>
    private static List<(PropertyInfo Target, object Value)>? _overrides;

    /// <summary>Applies the environment overrides to the given config.</summary>
    internal static BellyflopConfig Apply(BellyflopConfig cfg)
    {
        // Resolve once, re-assert on every call.
        _overrides ??= Read();
        // Mutates cfg in place and returns the same instance.
        foreach (var (target, value) in _overrides) target.SetValue(cfg, value);
        return cfg;
    }

    /// <summary>The double-valued override for the named variable; falls back when unset or unparsable.</summary>
    internal static double Number(string name, double fallback) =>
        double.TryParse(Environment.GetEnvironmentVariable(Prefix + name), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    private static List<(PropertyInfo, object)> Read()
    {
        List<(PropertyInfo, object)> found = [];
        List<string> echo = [];
        foreach (System.Collections.DictionaryEntry? entry in Environment.GetEnvironmentVariables())
        {
            var key = entry?.Key as string ?? "";
            if (!key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The prefix match ignores case, and the remainder is matched to a property name
            // ignoring case, so afc_xbf_Foo targets a property named foo.
            var name = key.Substring(Prefix.Length);
            var raw = (entry?.Value as string ?? "").Trim();
            // Variables that name no property, or a read-only one, are skipped.
            if (typeof(BellyflopConfig).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is not { SetMethod: not null } property) continue;
            // Bools accept true or false in any case, or 1 and 0; doubles use invariant culture,
            // so 0,5 fails. Other property types and unparsable text give null and are skipped.
            object? value = property.PropertyType == typeof(bool)
                ? bool.TryParse(raw, out var b) ? b : raw == "1" ? true : raw == "0" ? false : null
                : property.PropertyType == typeof(double)
                    ? double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null
                    : property.PropertyType == typeof(int)
                        ? int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null
                        : null;
            if (value == null) continue;
            found.Add((property, value));
            echo.Add(FormattableString.Invariant($"{property.Name}={value}"));
        }

        // Text is set only here, so it stays empty until the first Apply.
        Text = string.Join("; ", echo);
        return found;
    }

    /// <summary>The overrides in effect, as "Name=Value" pairs; empty when none.</summary>
    internal static string Text { get; private set; } = "";
}
