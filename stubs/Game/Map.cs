// Stand-in for the game: what the game's views (the map, the world) are handed to draw. They draw
// nothing; the lines of orbits and plans and their markers are kept in order, the way the ImGui
// stand-in keeps a frame's text, so a run or a test can print and read them.
namespace KSA;

/// <summary>The record of what was drawn into the game's views this frame.</summary>
public static class MapView
{
    private static readonly List<string> _lines = new();

    /// <summary>What the views were handed since the last <see cref="NewFrame"/>, in order.</summary>
    public static IReadOnlyList<string> Lines => _lines;

    public static void NewFrame() => _lines.Clear();

    internal static void Record(IViewport viewport, string line) => _lines.Add(line);

    /// <summary>A patch as the records print it: its parent, its apsides in km and how it ends.</summary>
    internal static string Describe(PatchedConic patch)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var orbit = patch.Orbit;
        double radius = orbit.Parent.MeanRadius;
        string pe = ((orbit.Periapsis - radius) / 1000).ToString("F0", inv) + " km";
        string ap = orbit.IsBound ? ((orbit.Apoapsis - radius) / 1000).ToString("F0", inv) + " km" : "open";
        string end = patch.EndTransition == PatchTransition.None ? ""
            : " " + patch.EndTransition + (patch.EncounterBody is { } body ? " " + body.Id : "");
        return $"{orbit.Parent.Id} pe {pe} ap {ap}{end}";
    }
}

/// <summary>A view the game renders into (the stand-in's main view is one): what it is handed goes to <see cref="MapView"/>.</summary>
public sealed class MapViewport : IGameViewport
{
    public MapViewport(string name) { Name = name; }

    public string Name { get; }
}
