// Stand-in for the game: a view the game renders the map and the world into. It draws nothing; it
// keeps, in order, what it was handed this frame (flight-plan lines and markers), the way the ImGui
// stand-in keeps a frame's text, so a run or a test can print and read it.
namespace KSA;

/// <summary>A view that records what is drawn into it.</summary>
public sealed class MapViewport : IGameViewport
{
    public MapViewport(string name) { Name = name; }

    public string Name { get; }

    /// <summary>What was drawn into the view since the last <see cref="NewFrame"/>.</summary>
    public List<string> Lines { get; } = new();

    public void NewFrame() => Lines.Clear();

    /// <summary>Keeps <paramref name="line"/> when <paramref name="viewport"/> is a recording view.</summary>
    internal static void Record(IViewport viewport, string line)
    {
        if (viewport is MapViewport view) view.Lines.Add(line);
    }

    /// <summary>A patch as the records print it: its parent, its apsides in km and how it ends.</summary>
    internal static string Describe(PatchedConic patch)
    {
        var orbit = patch.Orbit;
        double radius = orbit.Parent.MeanRadius;
        string ap = orbit.IsBound ? ((orbit.Apoapsis - radius) / 1000).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) : "open";
        string pe = ((orbit.Periapsis - radius) / 1000).ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        string end = patch.EndTransition == PatchTransition.None ? "" : " " + patch.EndTransition
            + (patch.EncounterBody is { } body ? " " + body.Id : "");
        return $"{orbit.Parent.Id} pe {pe} km ap {ap}{(orbit.IsBound ? " km" : "")}{end}";
    }
}
