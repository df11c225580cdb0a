// Stand-in for the game: time, the universe and its current system, the game's settings, its
// documents folder, alerts and the program's frame. Time advances by the frame step (an auto warp
// runs it on to the warp's time in steps of that size); each frame
// steps the vehicles (Vehicle.Update), then draws the game's UI between the loader's BeforeGui and
// AfterGui calls: the menu bar (Game: quicksave, the vehicle editor; View: the transfer planner),
// the burn gauge, the flight computer gauge and the open vehicle editor; after AfterGui the burn
// editor of the planned burn, the transfer planner's target list while it shows, and the popups.
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

/// <summary>A point in simulation time, in seconds since the epoch.</summary>
public readonly struct UniverseTime : IEquatable<UniverseTime>, IComparable<UniverseTime>
{
    private readonly double _seconds;
    public UniverseTime(double seconds) { _seconds = seconds; }
    public static UniverseTime Zero => default;
    /// <summary>"Never": the time of an event that does not come.</summary>
    public static UniverseTime EndOfTime => new(double.PositiveInfinity);
    public double Seconds() => _seconds;
    public bool IsEndOfTime() => double.IsPositiveInfinity(_seconds);
    public static UniverseTime operator +(UniverseTime a, UniverseTime b) => new(a._seconds + b._seconds);
    public static UniverseTime operator +(UniverseTime a, double s) => new(a._seconds + s);
    public static UniverseTime operator -(UniverseTime a, UniverseTime b) => new(a._seconds - b._seconds);
    public static UniverseTime operator -(UniverseTime a, double s) => new(a._seconds - s);
    public static UniverseTime operator *(UniverseTime a, double s) => new(a._seconds * s);
    public static UniverseTime operator *(double s, UniverseTime a) => new(a._seconds * s);
    public static UniverseTime operator /(UniverseTime a, double s) => new(a._seconds / s);
    public static bool operator <(UniverseTime a, UniverseTime b) => a._seconds < b._seconds;
    public static bool operator >(UniverseTime a, UniverseTime b) => a._seconds > b._seconds;
    public static bool operator <=(UniverseTime a, UniverseTime b) => a._seconds <= b._seconds;
    public static bool operator >=(UniverseTime a, UniverseTime b) => a._seconds >= b._seconds;
    public static bool operator ==(UniverseTime a, UniverseTime b) => a._seconds == b._seconds;
    public static bool operator !=(UniverseTime a, UniverseTime b) => a._seconds != b._seconds;
    public bool Equals(UniverseTime o) => _seconds == o._seconds;
    public override bool Equals(object? o) => o is UniverseTime t && Equals(t);
    public override int GetHashCode() => _seconds.GetHashCode();
    public int CompareTo(UniverseTime o) => _seconds.CompareTo(o._seconds);
    public override string ToString() => FormattableString.Invariant($"T+{_seconds:0.00}s");
}

/// <summary>One simulation step: from <see cref="PreviousTime"/> to <see cref="NextTime"/>.</summary>
public readonly struct SimStep
{
    public SimStep(UniverseTime previousTime, UniverseTime nextTime)
    {
        PreviousTime = previousTime;
        NextTime = nextTime;
    }

    public UniverseTime PreviousTime { get; }
    public UniverseTime NextTime { get; }
    public double DeltaTime => (NextTime - PreviousTime).Seconds();
}

public sealed class SimulationSettings
{
    /// <summary>Flight computer runs per second.</summary>
    public float MaxFlightComputerRate = 10f;
}

public sealed class GameSettings
{
    public static GameSettings? Current { get; set; } = new();
    public SimulationSettings? Simulation { get; set; } = new();

    /// <summary>The interface scale the player chose.</summary>
    public static float GetInterfaceScale() => ImGuiHelper.InterfaceScale;
}

public static class Constants
{
    /// <summary>
    /// The game's documents folder. The stand-in never uses the user's documents: it takes the
    /// AFC_GAME_DOCUMENTS environment variable, else a folder under the temp dir.
    /// </summary>
    public static string DocumentsFolderPath { get; set; } =
        Environment.GetEnvironmentVariable("AFC_GAME_DOCUMENTS") is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetTempPath(), "afc-game-documents");
}

/// <summary>The rules of the running game.</summary>
public sealed class GameRules
{
    public bool LifeSupport;
    public bool Radiation;
}

public sealed class KittenCondition
{
    /// <summary>Time from which the kitten is incapacitated; end of time when healthy.</summary>
    public UniverseTime IncapacitatedFrom = UniverseTime.EndOfTime;
    public bool IsIncapacitated(UniverseTime now) => now >= IncapacitatedFrom;
}

public sealed class KittenRosterEntryData
{
    public KittenRosterEntryData(KeyHash hash) { Hash = hash; }
    public KeyHash Hash { get; }
    public bool Kia;
    public KittenCondition Condition { get; } = new();
}

public sealed class KittenRoster
{
    private readonly Dictionary<KeyHash, KittenRosterEntryData> _entries = new();
    public KittenRosterEntryData Add(KeyHash hash) => _entries[hash] = new KittenRosterEntryData(hash);
    public KittenRosterEntryData? Find(KeyHash hash) => _entries.GetValueOrDefault(hash);
}

/// <summary>A hashed key (of a kitten, a vehicle...); Zero is "none".</summary>
public readonly record struct KeyHash(ulong Value)
{
    public static KeyHash Zero => default;
    public static KeyHash Of(string key) => new((ulong)StringComparer.Ordinal.GetHashCode(key) | 1UL);
}

/// <summary>The universe: the current system and the simulation clock.</summary>
public static class Universe
{
    private static UniverseTime _time;

    public static CelestialSystem? CurrentSystem { get; set; }
    public static GameRules Rules { get; set; } = new();
    public static KittenRoster KittenRoster { get; set; } = new();

    public static UniverseTime GetElapsedTime() => _time;
    public static double GetElapsedSeconds() => _time.Seconds();
    /// <summary>The time warp factor: 1 at real time.</summary>
    public static double SimulationSpeed { get; set; } = 1.0;
    public static double GetSimulationSpeed() => SimulationSpeed;
    /// <summary>Back to real time (1x).</summary>
    public static void ResetSimulationSpeed() => SimulationSpeed = 1.0;
    /// <summary>Sets the time acceleration; the notice to the player is not modelled.</summary>
    public static void SetSimulationSpeed(double speed, bool notify) => SimulationSpeed = speed;

    /// <summary>Starts a new world at <paramref name="time"/> with the given system.</summary>
    public static void Start(CelestialSystem system, UniverseTime time)
    {
        CurrentSystem = system;
        _time = time;
        _autoWarpTo = null;
    }

    /// <summary>Advances the clock by one step and moves every vehicle of the system over it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Simulate(in SimStep step)
    {
        foreach (var vehicle in CurrentSystem?.All.OfType<Vehicle>().ToArray() ?? [])
            if (!vehicle.IsDisposed)
                vehicle.Update(step.PreviousTime, step.DeltaTime);
        _time = step.NextTime;
    }

    /// <summary>Loads the save in <paramref name="saveDirectory"/>: the world it holds becomes current.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void LoadFrom(DirectoryInfo saveDirectory)
    {
        string file = Path.Combine(saveDirectory.FullName, "universe.txt");
        if (File.Exists(file) && double.TryParse(File.ReadAllText(file), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds))
            _time = new UniverseTime(seconds);
    }

    /// <summary>Writes the world to the save in <paramref name="saveDirectory"/>.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void SaveTo(DirectoryInfo saveDirectory)
    {
        saveDirectory.Create();
        File.WriteAllText(Path.Combine(saveDirectory.FullName, "universe.txt"),
            _time.Seconds().ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    // ---- burns (finite-burn warp): the automatic warp to a time ----
    private static UniverseTime? _autoWarpTo;

    /// <summary>Whether an auto warp runs: from its start until the clock reaches its time or it is stopped.</summary>
    public static bool IsAutoWarpActive => _autoWarpTo is { } end && _time < end;

    /// <summary>The time the running auto warp stops at; null when none runs.</summary>
    public static UniverseTime? AutoWarpTime => IsAutoWarpActive ? _autoWarpTo : null;

    /// <summary>
    /// Starts an auto warp to <paramref name="time"/>; a time not ahead of the clock starts none. The
    /// stand-in warps at one rate (each frame runs the simulation on to the warp's time, see
    /// <see cref="Program.RunFrame"/>), so <paramref name="rate"/> and <paramref name="notify"/> change nothing.
    /// </summary>
    public static void AutoWarpTo(UniverseTime time, int rate, bool notify) => _autoWarpTo = time > _time ? time : null;

    /// <summary>Stops the running auto warp, if any; the clock stays where it is.</summary>
    public static void AutoWarpStop(bool notify) => _autoWarpTo = null;
}

/// <summary>The game's message console.</summary>
public sealed class GameConsole
{
    public bool MessageFading { get; private set; } = true;
    public List<string> Messages { get; } = new();
    public void DisableMessageFading() => MessageFading = false;
    public void EnableMessageFading() => MessageFading = true;
}

/// <summary>The program: the controlled vehicle, the console window and the frame.</summary>
public sealed class Program
{
    private Program() { }
    public static GameConsole? ConsoleWindow = new();
    public static Vehicle? ControlledVehicle { get; set; }
    public static bool IsEditorOpen { get; set; }
    /// <summary>The vehicles of the current system that are still in the game.</summary>
    public static IEnumerable<Vehicle> VehiclesInFrame =>
        Universe.CurrentSystem?.All.OfType<Vehicle>().Where(v => !v.IsDisposed) ?? [];
    /// <summary>A vehicle is controlled and the flight view (not the editor) is up.</summary>
    public static bool IsControlledVehicleActive => ControlledVehicle is not null && !IsEditorOpen;

    /// <summary>The loader's per-frame calls (the mods' BeforeGui and AfterGui).</summary>
    public static event Action<double>? BeforeGui;
    public static event Action<double>? AfterGui;

    /// <summary>
    /// One frame: the queued inputs apply, the simulation steps by <paramref name="dt"/> (on to the time of a running auto
    /// warp), then the UI is drawn: the loader's
    /// BeforeGui, the game's main menu bar, the loader's AfterGui; then the frame renders, and the system's
    /// pre-render hands the views (<see cref="MapView"/>) their lines.
    /// </summary>
    public static void RunFrame(double dt)
    {
        InputEvents.Apply();
        // A running auto warp carries the simulation on, step after step of dt (the last one cut at
        // the warp's time), to the warp's time within this frame, unless something stops it.
        do
        {
            UniverseTime now = Universe.GetElapsedTime();
            var step = new SimStep(now, Universe.AutoWarpTime is { } end && end < now + dt ? end : now + dt);
            Universe.Simulate(in step);
        } while (Universe.IsAutoWarpActive);
        ImGuiHost.NewFrame();
        MapView.NewFrame(); // map: the views' record starts afresh each frame
        BeforeGui?.Invoke(dt);
        DrawMainMenuBar();
        DrawBurnCanvas();
        if (ShowGauge) DrawGauge();
        _editor?.OnDrawUi(ImGuiWindowFlags.None);
        AfterGui?.Invoke(dt);
        DrawBurnEditor();
        if (TransferPlanner.ShowPlanWindow) TransferPlanner.DrawPlanWindow(ControlledVehicle);
        Popup.DrawAll();
        Universe.CurrentSystem?.OnPreRender(MainViewport); // map: the frame renders, the system hands the views their lines
    }

    /// <summary>The game's main view, which the frame's overlays draw into.</summary>
    public static IGameViewport MainViewport { get; } = new MapViewport("main");

    /// <summary>The running program.</summary>
    public static Program? Instance { get; } = new();

    /// <summary>Whether the flight's vehicle gauges draw: in flight, with a craft under control.</summary>
    public bool ShouldDrawVehicleCanvas() => !IsEditorOpen && ControlledVehicle != null;

    /// <summary>The burn the gauge shows: the controlled vehicle's next executable burn.</summary>
    public static Burn? ActiveBurn => ControlledVehicle?.FlightComputer.BurnPlan.FindFirstExecutableBurn();

    private static readonly GaugeCanvas BurnCanvas = new();
    private static VehicleEditor? _editor;

    /// <summary>The save the Game menu's Quicksave writes (and a run loads at its start).</summary>
    public static DirectoryInfo QuicksaveDirectory => new(Path.Combine(Constants.DocumentsFolderPath, "saves", "quicksave"));

    // The stock burn editor of the planned burn, as the game shows it for the selected burn.
    private static void DrawBurnEditor()
    {
        if (ActiveBurn is not { } burn || !ImGui.Begin("Burn editor", ImGuiWindowFlags.None)) return;
        burn.DrawBurnEditorWindowContent(burn.Vehicle, burn.Vehicle.FlightComputer, true, false);
        ImGui.End();
    }

    // The burn gauge's canvas, drawn while there is a burn to show.
    private static void DrawBurnCanvas()
    {
        if (ActiveBurn is null) return;
        BurnCanvasHost.Draw(BurnCanvas, new float2(0, 0), new float2(320, 200));
    }

    /// <summary>Whether the frame draws the flight computer gauge of the controlled vehicle.</summary>
    public static bool ShowGauge { get; set; }

    // The flight computer gauge: a button per value of every enum type it offers ("Type.Value"),
    // pressed as the game's gauge is clicked (unless disabled), and the lit ones listed.
    private static void DrawGauge()
    {
        if (ControlledVehicle is not { } vehicle || !ImGui.Begin("Flight computer gauge", ImGuiWindowFlags.None)) return;
        var lit = new List<string>();
        foreach (var option in GaugeButtonFlightComputer.EnumTypes.ToArray())
            foreach (Enum value in Enum.GetValues(option.Type))
            {
                var button = new GaugeButtonFlightComputer(vehicle, value);
                string label = $"{option.Type.Name}.{value}";
                if (ImGui.SmallButton(label) && !button.IsDisabled()) button.Press();
                // Bit 0 is the stock "set" state; a mod's buttons light bit 1.
                if ((button.PackData().X & 3u) != 0) lit.Add(label);
            }
        ImGui.Text("lit: " + string.Join(", ", lit));
        ImGui.End();
    }

    private static void DrawMainMenuBar()
    {
        if (!ImGui.BeginMainMenuBar()) return;
        if (ImGui.BeginMenu("Game"))
        {
            if (ImGui.MenuItem("Quicksave")) Universe.SaveTo(QuicksaveDirectory);
            // The editor opens on the controlled craft's parts; pressed again, it closes back to the flight.
            bool editor = IsEditorOpen;
            if (ImGui.MenuItem("Vehicle Editor", "", ref editor, ControlledVehicle is not null || IsEditorOpen))
                (IsEditorOpen, _editor) = (editor, editor ? new VehicleEditor { EditingSpace = ControlledVehicle!.Parts } : null);
            if (ImGui.MenuItem("Quit")) ConsoleWindow?.Messages.Add("Quit pressed");
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("View"))
        {
            bool planner = TransferPlanner.ShowPlanWindow;
            if (ImGui.MenuItem("Transfer Planner", "", ref planner)) TransferPlanner.ShowPlanWindow = planner;
            ImGui.EndMenu();
        }
        ImGui.EndMainMenuBar();
    }
}

/// <summary>On-screen notices.</summary>
public static class TimedAlert
{
    public static List<string> Shown { get; } = new();

    public static void Create(string text, byte4 color, double seconds) => Shown.Add(text);
    public static void CreateWarning(string text, double seconds) => Shown.Add("WARNING: " + text);
}

/// <summary>A localised message with {0}-style arguments.</summary>
public sealed class LString
{
    private readonly string _text;
    public LString(string text) { _text = text; }
    public string Format(params object[] args) => string.Format(System.Globalization.CultureInfo.InvariantCulture, _text, args);
}

public static class LStrings
{
    public static LString AlertAutoBurnStopped { get; } = new("Auto burn stopped.");
    public static LString AlertAutoBurnStoppedVehicle { get; } = new("Auto burn of {0} stopped.");
}
