namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The Orbit page's tools, named once. UI code keys AFC UI state by exact strings everywhere — typing each AFC UI state key by hand in six files is how a renamed key compiles into a silent no-op.
/// </summary>
internal static class OrbitToolCatalog
{
    // Tool screen keys.
    public const string KeySetPeriapsis = "AFC Set Periapsis";
    public const string KeySetApoapsis = "AFC Set Apoapsis";
    public const string KeyMatchInclination = "AFC Match Inclination";
    public const string KeySetInclination = "AFC Set Inclination";
    public const string KeyCircularizeApoapsis = "Circularize Apoapsis";
    public const string KeyCircularizePeriapsis = "Circularize Periapsis";

    /// <summary>What counts as a circular orbit.</summary>
    public const double CircularEccentricity = 0.001;

    /// <summary>Sub-page a circularize was entered from: settle the orbit rather than reshape it.</summary>
    public const string CueCircularize = "CIRCULARIZE";

    /// <summary>The tool screen a cue sub-page opens, or null for a text sub-page that opens no tool.</summary>
    public static string? KeyOfCue(string subPage)
    {
        return subPage == CueCircularize ? KeyCircularizeApoapsis : null;
    }

    /// <summary>A non-circular orbit goes to the circularize screen. A circular orbit opens SET AP.</summary>
    public static string StartKey(double eccentricity)
    {
        return eccentricity >= CircularEccentricity ? KeyCircularizeApoapsis : KeySetApoapsis;
    }

    /// <summary>What a tool button does, by its index. Falls back to nothing.</summary>
    public static string Description(int tool)
    {
        return tool >= 0 && tool < ToolDescriptions.Length ? ToolDescriptions[tool] : "";
    }

    /// <summary>Toolbox button index of a tool screen key, -1 for none. Both circularize sides share one button.</summary>
    public static int ToolIndex(string key)
    {
        switch (key)
        {
            case KeyCircularizeApoapsis:
            case KeyCircularizePeriapsis: return 0;   // CIRCULARIZE
            case KeySetApoapsis: return 1;            // SET AP
            case KeySetPeriapsis: return 2;           // SET PE
            case KeyMatchInclination: return 3;       // MATCH
            case KeySetInclination: return 4;         // SET INC
            default: return -1;
        }
    }

    /// <summary>Tool screen key for a toolbox button, side toggle applied to circularize.</summary>
    public static string KeyForTool(int index, CircularizeAt at)
    {
        switch (index)
        {
            case 0: return at == CircularizeAt.Apoapsis ? KeyCircularizeApoapsis : KeyCircularizePeriapsis;
            case 2: return KeySetPeriapsis;
            case 3: return KeyMatchInclination;
            case 4: return KeySetInclination;
            default: return KeySetApoapsis;
        }
    }

    /// <summary>True for the tools that change the orbit plane.</summary>
    public static bool IsPlaneTool(string key)
    {
        return key == KeyMatchInclination || key == KeySetInclination;
    }

    /// <summary>Name shown for a tool screen key; any other key is shown as it is.</summary>
    public static string DisplayName(string key)
    {
        switch (key)
        {
            case KeySetPeriapsis: return "SET PERIAPSIS";
            case KeySetApoapsis: return "SET APOAPSIS";
            case KeyMatchInclination: return "MATCH INCLINATION";
            case KeySetInclination: return "SET INCLINATION";
            case KeyCircularizeApoapsis: return "CIRCULARIZE AT APOAPSIS";
            case KeyCircularizePeriapsis: return "CIRCULARIZE AT PERIAPSIS";
            default: return key;
        }
    }

    /// <summary>True when the key names one of the tool screens.</summary>
    public static bool IsTool(string key)
    {
        return key == KeySetPeriapsis || key == KeySetApoapsis || key == KeyMatchInclination
               || key == KeySetInclination || key == KeyCircularizeApoapsis || key == KeyCircularizePeriapsis;
    }

    /// <summary>Sets the circularize side from a circularize key; other keys leave it unchanged.</summary>
    public static void CircularizeSide(string key, ref CircularizeAt at)
    {
        if (key == KeyCircularizeApoapsis)
        {
            at = CircularizeAt.Apoapsis;
            return;
        }
        if (key == KeyCircularizePeriapsis)
            at = CircularizeAt.Periapsis;
    }

    /// <summary>Circularize at apoapsis or periapsis.</summary>
    public static readonly string[] AtLabels = ["APOAPSIS", "PERIAPSIS"];

    /// <summary>Tool row in order — CIRCULARIZE offers both sides, so its own header switches with them.</summary>
    public static readonly string[] ToolLabels = ["CIRCULARIZE", "SET AP", "SET PE", "MATCH", "SET INC"];

    /// <summary>What each tool button does, in <see cref="ToolLabels"/> order.</summary>
    public static readonly string[] ToolDescriptions =
    [
        "Circularizes the orbit at the picked point.",
        "Sets the apoapsis to the entered value.",
        "Sets the periapsis to the entered value.",
        "Matches the orbit plane to the target plane.",
        "Changes the orbit to the entered inclination.",
    ];
}
