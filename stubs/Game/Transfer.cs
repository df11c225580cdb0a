// Stand-in for the game: the stock transfer planner and the OrbitalTransfers statics, as far as
// the mod reaches them. The planner keeps its state in private static fields that the mod reads by
// reflection.
using System.Runtime.CompilerServices;

namespace KSA;

/// <summary>A unit the planner shows times in.</summary>
public sealed class TimeObject
{
    public TimeObject(string name, double seconds) { Name = name; Seconds = seconds; }
    public string Name { get; }
    public double Seconds { get; }
}

/// <summary>A body or vehicle the planner can pick (index -1: none).</summary>
public sealed class TransferObject
{
    public TransferObject(int index) { Index = index; }
    public TransferObject(Vehicle vehicle) { Body = vehicle; Index = 0; }
    public TransferObject(Astronomical body) { Body = body; Index = 0; }
    public int Index { get; }
    public Astronomical? Body { get; }
    public string GetKey() => Body?.Id ?? "";
}

public static class OrbitalTransfers
{
    /// <summary>A planned transfer from a source vehicle to a target.</summary>
    public sealed class TransferInfo
    {
        public TransferInfo(Vehicle source, Astronomical target)
        {
            Source = source;
            Target = target;
        }

        public Vehicle Source { get; set; }
        public Astronomical Target { get; set; }
    }

    /// <summary>Time of flight of the Hohmann transfer between the two orbits' semi-major axes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static UniverseTime HohmannFlight(Orbit origin, Orbit destination)
    {
        double a = (origin.SemiMajorAxis + destination.SemiMajorAxis) / 2;
        return new UniverseTime(Math.PI * Math.Sqrt(a * a * a / origin.Mu));
    }
}

/// <summary>The stock transfer planner window.</summary>
public static class TransferPlanner
{
    private static List<TimeObject> timeUnits = new() { new("s", 1), new("min", 60), new("h", 3600), new("d", 86400) };
    private static TimeObject selectedTimeUnit = timeUnits[0];
    private static TransferObject sourceBody = new(-1);
    private static OrbitalTransfers.TransferInfo? transferInfo;

    public static bool ShowPlanWindow { get; set; }

    /// <summary>Picks the planner's source: the controlled vehicle.</summary>
    public static void SetSource(Vehicle? vehicle) => sourceBody = vehicle is null ? new TransferObject(-1) : new TransferObject(vehicle);

    /// <summary>Fills <paramref name="list"/> with the system's bodies (and, with getAll, its vehicles).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateWithPlanets(Span<TransferObject> list, ref int count, bool getAll)
    {
        foreach (var a in Universe.CurrentSystem?.All.ToArray() ?? [])
        {
            if (count >= list.Length) break;
            if (a is Vehicle && !getAll) continue;
            list[count++] = new TransferObject(a);
        }
    }
}
