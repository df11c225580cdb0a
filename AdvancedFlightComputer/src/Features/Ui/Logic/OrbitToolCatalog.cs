/*
 * Maps between the orbit tool keys, the five tool rows and the text the window prints. ToolIndex
 * turns a key into a row from 0 to 4, which indexes ToolLabels and ToolDescriptions, and
 * KeyForTool turns a row back into a key. Both circularize keys share row 0, so the side travels
 * separately in a CircularizeAt, which CircularizeSide restores from a key. StartKey and KeyOfCue
 * pick the key for the starting tool and for the CIRCULARIZE cue, and both choose the apoapsis
 * side.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The orbit Maneuver page's tool catalog, with no game state in it: which
/// tool a cue and a link key name, and the labels and descriptions the
/// window prints.
/// </summary>
internal static class OrbitToolCatalog
{
    /// <summary>The tool keys.</summary>
    public const string KeySetPeriapsis = "AFC Set Periapsis";
    /// <summary>
    /// Every switch below matches these strings exactly, so a key differing in case or spacing gets
    /// -1 from ToolIndex, false from IsTool and itself back from DisplayName.
    /// </summary>
    public const string KeySetApoapsis = "AFC Set Apoapsis";
    public const string KeyMatchInclination = "AFC Match Inclination";
    public const string KeySetInclination = "AFC Set Inclination";
    /// <summary>
    /// For row 0, KeyForTool returns this key or the periapsis one based on its CircularizeAt
    /// argument alone.
    /// </summary>
    public const string KeyCircularizeApoapsis = "Circularize Apoapsis";
    public const string KeyCircularizePeriapsis = "Circularize Periapsis";

    /// <summary>The eccentricity below which an orbit counts as circular.</summary>
    public const double CircularEccentricity = 0.001;

    /// <summary>The cue that names the circularize tool.</summary>
    public const string CueCircularize = "CIRCULARIZE";

    /// <summary>The tool a cue names, or null for a cue with no tool.</summary>
    public static string KeyOfCue(string subPage) => subPage switch
    {
        CueCircularize => KeyCircularizeApoapsis,
        _ => null,
    };

    /// <summary>
    /// The tool to start on: set apoapsis for a circular orbit, circularize
    /// at apoapsis otherwise.
    /// </summary>
    public static string StartKey(double eccentricity)
        => eccentricity < CircularEccentricity ? KeySetApoapsis : KeyCircularizeApoapsis;

    /// <summary>
    /// The window's one-line description for a tool (ToolDescriptions).
    /// Empty when the index is out of range.
    /// </summary>
    public static string Description(int tool)
        => tool >= 0 && tool < ToolDescriptions.Length ? ToolDescriptions[tool] : "";

    /// <summary>Tool order for cues and pins: (0 circularize, 1 apoapsis, 2
    /// periapsis, 3 match, 4 inclination), -1 when the name is not one.
    /// Inverse of <see cref="KeyForTool"/>.</summary>
    public static int ToolIndex(string key) => key switch
    {
        KeyCircularizeApoapsis or KeyCircularizePeriapsis => 0,
        KeySetApoapsis => 1,
        KeySetPeriapsis => 2,
        KeyMatchInclination => 3,
        KeySetInclination => 4,
        _ => -1,
    };

    /// <summary>
    /// Selection index to key: row 0 circularizes at the chosen apse. The
    /// inverse of <see cref="ToolIndex"/>, the keys of
    /// <see cref="ToolLabels"/> the rows print; any other index yields
    /// set apoapsis.
    /// </summary>
    public static string KeyForTool(int index, CircularizeAt at) => index switch
    {
        0 => at == CircularizeAt.Apoapsis ? KeyCircularizeApoapsis : KeyCircularizePeriapsis,
        2 => KeySetPeriapsis,
        3 => KeyMatchInclination,
        4 => KeySetInclination,
        _ => KeySetApoapsis,
    };

    /// <summary>Whether a key names one of the plane tools.</summary>
    public static bool IsPlaneTool(string key)
        => key == KeyMatchInclination || key == KeySetInclination;

    /// <summary>The tool's name as the tool page and the menu print it, one
    /// list so the two readings agree.</summary>
    public static string DisplayName(string key) => key switch
    {
        KeySetPeriapsis => "SET PERIAPSIS",
        KeySetApoapsis => "SET APOAPSIS",
        KeyMatchInclination => "MATCH INCLINATION",
        KeySetInclination => "SET INCLINATION",
        KeyCircularizeApoapsis => "CIRCULARIZE AT APOAPSIS",
        KeyCircularizePeriapsis => "CIRCULARIZE AT PERIAPSIS",
        _ => key,
    };

    /// <summary>Whether a key is one of the catalog's tools.</summary>
    public static bool IsTool(string key) => key == KeySetPeriapsis || key == KeySetApoapsis
        || key == KeyMatchInclination || key == KeySetInclination
        || key == KeyCircularizeApoapsis || key == KeyCircularizePeriapsis;

    /// <summary>Side a circularize key names. Unchanged for any other key.</summary>
    public static void CircularizeSide(string key, ref CircularizeAt at)
    {
        // Passing by ref leaves the caller's side in place for any other key, so a plane or apse
        // key keeps the last circularize side chosen.
        if(key == KeyCircularizeApoapsis) at = CircularizeAt.Apoapsis;
        else if(key == KeyCircularizePeriapsis) at = CircularizeAt.Periapsis;
    }

    /// <summary>AT labels and the labels the tool rows list.</summary>
    public static readonly string[] AtLabels = { "APOAPSIS", "PERIAPSIS" };
    /// <summary>
    /// ToolLabels and ToolDescriptions are both indexed in ToolIndex order, so each must keep five
    /// entries in that order. Description checks the range, but LinkLabel indexes ToolLabels
    /// directly and relies on KeyOfCue returning a key that ToolIndex maps to 0. Example:
    /// KeyForTool(7, either side) falls to the default arm and gives set apoapsis, which is row 1.
    /// </summary>
    public static readonly string[] ToolLabels
        = { "CIRCULARIZE", "SET AP", "SET PE", "MATCH", "SET INC" };

    /// <summary>The one-line description each tool's label prints: what the
    /// tool does.</summary>
    public static readonly string[] ToolDescriptions =
    {
        "Circularizes the orbit at the picked point.",
        "Sets the apoapsis to the entered value.",
        "Sets the periapsis to the entered value.",
        "Matches the orbit plane to the target plane.",
        "Changes the orbit to the entered inclination.",
    };
}
