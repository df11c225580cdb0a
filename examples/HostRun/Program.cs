// The host's part of a run: a small world in the game stand-in (a body with an atmosphere, a launch
// pad, one vehicle with gimballed engines, RCS, aero surfaces and two stages, and a moon to go to), the mod loaded through its loader attributes,
// then frames: each frame steps the world, draws the game's menu bar (where the AFC menu appears)
// and the mod's windows, and presses the next label given on the command line. Every frame's drawn
// text, what the map view was handed, and the vehicle's state and commands are printed. A label "hold:<key>" (a ThrusterMapFlags
// name, e.g. hold:PitchUp) holds that rotation key from its frame on; "orbit:<pe km>x<ap km>" places
// the vehicle at the apoapsis of that orbit; "point:prograde" turns its nose along its velocity. The flight computer gauge is
// drawn: its buttons are pressed as "<type>.<value>", e.g. AfcPilot.Afc for the PILOT AFC button. A
// console button answers to its id as well as its label (e.g. AfcFooterCommit for the footer's commit);
// pressing an open menu's label again closes it. "auto:<seconds>" is the player flying the planned burns with the
// stock auto-burn for that much game time (as the tests' GameHost.FlyStockAuto): the next staging row fires first
// when no engine is lit (so "auto:0" only stages), then the world steps 2 s at a time, the last step cut at the
// loaded burn's ignition, 0.01 s steps while it burns, with the burn mode on AutoBurn whenever a burn is loaded.
// "craft:<pe km>x<ap km>" adds a second craft in that orbit, "control:<id>" switches the controlled craft and
// "wait:<seconds>" lets that much real time pass before the frame; "spin:<hours>" turns the body once in that many hours. Every craft's state is printed, the controlled
// one first. At the end the mod's hand-flying log (commanded rate and torque split) is printed.
//   dotnet run --project examples/HostRun -- [label to press]...
using System.Globalization;
using System.Reflection;
using AdvancedFlightComputer.Api;
using Brutal.ImGuiApi;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;
using StarMap;
using Game = KSA.Program;

const double FrameStep = 0.1;
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

Console.WriteLine($"documents folder: {Constants.DocumentsFolderPath}");
DateTime started = DateTime.UtcNow;
Vehicle vehicle = BuildWorld();
Game.ShowGauge = true;
ThrusterMapFlags held = ThrusterMapFlags.None;

// The loader: the mod assembly's [StarMapMod] class, its attributed methods in the loader's order.
Assembly modAssembly = Assembly.Load(new AssemblyName("AdvancedFlightComputer"));
var mod = LoadedMod.Load(modAssembly, new Mod("AdvancedFlightComputer", Path.GetDirectoryName(modAssembly.Location)!));
mod.AllModsLoaded();
Game.BeforeGui += mod.BeforeGui;
Game.AfterGui += mod.AfterGui;
Console.WriteLine($"loaded {mod.EntryType.FullName}; patched methods: {HarmonyLib.Harmony.GetAllPatchedMethods().Count()}");

// The player's quicksave is loaded (the mod follows the save).
Universe.LoadFrom(new DirectoryInfo(Path.Combine(Constants.DocumentsFolderPath, "saves", "quicksave")));

// Each label is pressed in its own frame; one frame more shows where the presses left the UI.
int frames = args.Length + 1;
for (int frame = 0; frame < frames; frame++)
{
    string pressing = frame < args.Length ? args[frame] : "";
    if (pressing.StartsWith("hold:", StringComparison.Ordinal)) held |= Enum.Parse<ThrusterMapFlags>(pressing[5..]);
    else if (pressing.StartsWith("orbit:", StringComparison.Ordinal)) PlaceInOrbit(vehicle, pressing[6..]);
    else if (pressing.StartsWith("wait:", StringComparison.Ordinal)) Thread.Sleep(TimeSpan.FromSeconds(double.Parse(pressing[5..])));
    else if (pressing.StartsWith("craft:", StringComparison.Ordinal)) AddCraft(vehicle.Parent, pressing[6..]);
    else if (pressing.StartsWith("control:", StringComparison.Ordinal))
        Game.ControlledVehicle = vehicle = Universe.CurrentSystem!.All.OfType<Vehicle>().First(v => v.Id == pressing[8..]);
    else if (pressing == "point:prograde") vehicle.Attitude = Vehicle.PointingAlong(vehicle.VelocityCci);
    else if (pressing.StartsWith("auto:", StringComparison.Ordinal)) FlyStockAuto(vehicle, double.Parse(pressing[5..]));
    else if (pressing.StartsWith("spin:", StringComparison.Ordinal)) Spin(vehicle, double.Parse(pressing[5..]));
    else if (pressing.Length > 0) ImGuiHost.Press(pressing);
    // The keyboard: a held key is in the pilot's inputs every frame.
    if (vehicle.ManualInputs is { } inputs) inputs.ThrusterCommandFlags |= held;
    Game.RunFrame(FrameStep);
    Console.WriteLine();
    Console.WriteLine($"=== frame {frame + 1} at {Universe.GetElapsedTime()}{(pressing.Length > 0 ? $", pressing \"{pressing}\"" : "")}");
    foreach (string line in ImGuiHost.Lines) Console.WriteLine("  " + line);
    foreach (string line in MapView.Lines) Console.WriteLine("  [map] " + line);
    foreach (string missed in ImGuiHost.DropQueued()) Console.WriteLine($"  (\"{missed}\" was not drawn this frame, so it was not pressed)");
    PrintVehicle(vehicle);
    foreach (Vehicle other in Universe.CurrentSystem!.All.OfType<Vehicle>().Where(v => v != vehicle && !v.IsDisposed)) PrintVehicle(other);
}

Game.BeforeGui -= mod.BeforeGui;
Game.AfterGui -= mod.AfterGui;
mod.Unload();
Console.WriteLine($"\nunloaded; patched methods left: {HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Count > 0)}");
Console.WriteLine("game log:");
foreach (string entry in DefaultCategory.Log.Entries) Console.WriteLine("  " + entry);
// This run's hand-flying log (the newest): the commanded rate (cmd*, deg/s) and the torque split (demand*, surf*, rcs*, N m).
string logs = Path.Combine(Constants.DocumentsFolderPath, "navbox-logs");
foreach (string log in (Directory.Exists(logs) ? Directory.GetFiles(logs, "*-hand-flying.csv") : [])
    .Where(f => File.GetLastWriteTimeUtc(f) >= started).OrderBy(File.GetLastWriteTimeUtc).TakeLast(1))
{
    Console.WriteLine($"hand-flying log {Path.GetFileName(log)}:");
    foreach (string row in File.ReadLines(log)) Console.WriteLine("  " + row);
}
return 0;

static Vehicle BuildWorld()
{
    // A body of 1000 km radius with surface gravity 9.81 m/s² and a 60 km atmosphere.
    const double radius = 1_000_000;
    double mass = 9.81 * radius * radius / Celestial.G;
    var body = new Celestial("Homeworld", mass, radius, 60_000) { SurfacePressure = 101_325, ScaleHeight = 6_000 };
    var system = new CelestialSystem("Home");
    system.All.Add(body);
    // A second body to go to: a moon on a circular 12 000 km orbit inclined 5 degrees (a hundredth of the body's mass).
    var moon = new Celestial("Moonlet", mass / 100, 250_000, 0, body) { SphereOfInfluence = 1_900_000 };
    double tilt = 5 * Math.PI / 180;
    moon.SetOrbit(Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(12_000_000, 0, 0),
        new double3(0, Math.Cos(tilt), Math.Sin(tilt)) * Math.Sqrt(body.Mu / 12_000_000)));
    system.All.Add(moon);
    Universe.Start(system, new UniverseTime(0));

    // The stack along its long axis (+X, the nose), each part at its centre, at real lengths: probe core with
    // battery and chute on top (0.5 m), upper stage (4 m tank with RCS, 1.5 m gimballed engine of 0.8 g at ignition, as upper stages are) under a fairing,
    // decoupler (0.5 m), booster (10 m tank with a belly plate and grid fins at its top, 2 m gimballed engine with legs),
    // flaps at the stack's two ends.
    // The booster's side area lies ahead of its centre of mass, so that the air holds it engine first as it falls.
    var probe = new Part("probe-core", 50);
    probe.Add(new Control());
    probe.Add(new PowerConsumer(20));
    probe.Add(new Battery(360_000, 360_000));
    probe.Add(new Avionics());
    probe.Add(new Parachute());
    // The nose: a 1 m² cone face that the air strikes nose first.
    probe.Add(new AeroSurface { Normal = double3.UnitX, Area = 1, TwoSided = false });
    var upperTank = new Part("upper-tank", 250) { PositionParentAsmb = new double3(-2.25, 0, 0) };
    var upperFuel = upperTank.Add(new Tank(2_000));
    var rcsFuel = upperTank.Add(new Tank(50));
    upperTank.Add(new ThrusterController(
        new Rocket(400, 2_200, new RocketCore(rcsFuel)), new Rocket(400, 2_200, new RocketCore(rcsFuel))));
    // Attitude RCS: a block at the top and one at the bottom of the upper stage pushing either way across the long axis,
    // each jet 1 m off the axis (the bottom block's mirrored) so that a block's opposite jets roll the craft.
    foreach (var (x, side) in new[] { (0f, 1f), (-5f, -1f) })
        foreach (float3 push in new[] { new float3(0, 0, 1), new float3(0, 0, -1), new float3(0, 1, 0), new float3(0, -1, 0) })
            upperTank.Add(new ThrusterController(new Rocket(200, 2_200, new RocketCore(rcsFuel))) { PositionAsmb = new float3(x, side * push.Z, side * push.Y), ThrustDirectionAsmb = push });
    var upperEngine = new Part("upper-engine", 150) { PositionParentAsmb = new double3(-2.75, 0, 0) };
    var upper = upperEngine.Add(new EngineController(new Rocket(20_000, 3_300, new RocketCore(upperFuel))));
    Gimballed(upperEngine, upper, -5);
    // The fairing: a stock aeroshroud on a radial decoupler beside the upper stage, its own staging row.
    const string shroudId = "CoreFairingA_Prefab_AeroshroudSmallV1A";
    var fairingMount = new Part("CoreStructuralA_Prefab_RadialDecouplerSmallA", 20);
    fairingMount.Add(new Decoupler());
    var fairing = new Part(shroudId, 120)
    {
        Template = new PartTemplate(shroudId) { EditorTags = [new EditorTag("Structural"), EditorTag.Radial] },
    };
    var decoupler = new Part("decoupler", 40) { PositionParentAsmb = new double3(-1, 0, 0) };
    decoupler.Add(new Decoupler());
    var boosterTank = new Part("booster-tank", 540) { PositionParentAsmb = new double3(-5.25, 0, 0) };
    var boosterFuel = boosterTank.Add(new Tank(6_000));
    // The belly: a 20 m² plate on the -Z side of the booster, over its upper part, just behind the stack's centre of
    // mass, so that the grid fins can trim the stack belly first (and the booster alone still falls engine first).
    boosterTank.Add(new AeroSurface { Offset = new double3(1.8, 0, -1), Normal = double3.UnitZ, Area = 20 });
    var boosterEngine = new Part("booster-engine", 400) { PositionParentAsmb = new double3(-6, 0, 0) };
    var booster = boosterEngine.Add(new EngineController(new Rocket(250_000, 2_900, new RocketCore(boosterFuel))));
    Gimballed(boosterEngine, booster, -17.25f);
    // The engine end's base: a 1 m² face that the air strikes engine first, as the nose's cone nose first.
    boosterEngine.Add(new AeroSurface { Offset = new double3(-1, 0, 0), Normal = -double3.UnitX, Area = 1, TwoSided = false });
    // Four 2 m² grid fins at the top of the booster, ahead of its centre of mass, so that it falls engine first:
    // two hinged for pitch on one part and two for yaw on another (each part's fins move together).
    var pitchFins = new Part("pitch-fins", 30) { PositionParentAsmb = new double3(4.5, 0, 0) };
    var yawFins = new Part("yaw-fins", 30) { PositionParentAsmb = new double3(4.5, 0, 0) };
    foreach (double side in new[] { 1.5, -1.5 })
    {
        pitchFins.Add(new AeroSurface { Offset = new double3(0, side, 0), Normal = double3.UnitZ, Hinge = double3.UnitY, Area = 2 });
        yawFins.Add(new AeroSurface { Offset = new double3(0, 0, side), Normal = double3.UnitY, Hinge = double3.UnitZ, Area = 2 });
    }
    // The landing legs.
    boosterEngine.Add(new KeyframeAnimationModule("LandingLeg", 2));
    // Four flaps, one at each side of the upper stage's top and of the booster's bottom, each its own part, hinged
    // along the long axis: edge-on nose or engine first, belly first they turn the stack in pitch (top against bottom),
    // roll (side against side) and yaw (folded, each pushes sideways).
    foreach (var (host, x, area) in new[] { (upperTank, 1.75, 0.5), (boosterTank, -4.5, 0.7) })
        foreach (double side in new[] { 1.5, -1.5 })
        {
            var flap = host.Attach(new Part("flap", 10) { PositionParentAsmb = new double3(x, 0, 0) });
            flap.Add(new AeroSurface { Offset = new double3(0, side, 0), Normal = double3.UnitZ, Hinge = double3.UnitX, Area = area, MinDeg = -45, MaxDeg = 45 });
        }
    upperTank.Attach(fairingMount).Attach(fairing);
    boosterTank.Attach(pitchFins);
    boosterTank.Attach(yawFins);
    probe.Attach(upperTank).Attach(upperEngine).Attach(decoupler).Attach(boosterTank, internalAttach: false).Attach(boosterEngine);
    var tree = new PartTree(probe);
    tree.AddSequence(boosterEngine);
    tree.AddSequence(decoupler, upperEngine);
    tree.AddSequence(fairingMount);

    // On the launch pad on the equator, nose up.
    var vehicle = new Vehicle("AFC-1", body, tree);
    double3 pad = new(radius, 0, 0);
    vehicle.PlaceLanded(pad);
    vehicle.Attitude = Vehicle.PointingAlong(pad);
    system.All.Add(vehicle);
    Game.ControlledVehicle = vehicle;
    return vehicle;
}

// An engine gimballed at its top (x, along the long axis), its nozzle exit 1 m below the pivot, 6 degrees each way.
static void Gimballed(Part part, EngineController engine, float pivotX)
{
    var nozzles = engine.Rockets.SelectMany(r => r.AllNozzles).ToList();
    part.Add(new GimbalController(new GimbalData
    {
        PivotPosVehicleAsmb = new float3(pivotX, 0, 0),
        ThrustOffsetGimbal = new float3(-1, 0, 0),
        MaximumThrust = engine.Rockets.Sum(r => r.Thrust),
        Nozzles = nozzles,
    }));
}

// "orbit:<periapsis km>x<apoapsis km>": the vehicle is placed at the apoapsis of that equatorial
// orbit, moving east (a periapsis under the surface gives a fall back to the ground).
static void PlaceInOrbit(Vehicle v, string spec)
{
    string[] km = spec.Split('x');
    double pe = v.Parent.MeanRadius + double.Parse(km[0]) * 1000, ap = v.Parent.MeanRadius + double.Parse(km[1]) * 1000;
    double speed = Math.Sqrt(v.Parent.Mu * (2 / ap - 2 / (pe + ap)));
    v.PlaceInFlight(Universe.GetElapsedTime(), new double3(ap, 0, 0), new double3(0, speed, 0));
}

// "spin:<hours>": the body turns about its pole once in that many hours (the world starts still); a craft on
// the ground turns with it.
static void Spin(Vehicle v, double hours)
{
    v.Parent.AngularVelocity = 2 * Math.PI / (hours * 3600);
    if (v.Landed) v.PlaceLanded(v.PositionCci);
}

// "craft:<pe km>x<ap km>": a second craft (AFC-2, a probe core with a catch arm) at the periapsis of that
// equatorial orbit on the far side of the body, moving east; a negative apoapsis is a hyperbola's (an escape).
static void AddCraft(Celestial body, string spec)
{
    string[] km = spec.Split('x');
    double pe = body.MeanRadius + double.Parse(km[0]) * 1000, ap = double.Parse(km[1]) * 1000;
    double a = ap < 0 ? ap : (pe + body.MeanRadius + ap) / 2;
    var probe = new Part("probe-core", 50);
    probe.Add(new Control());
    probe.Add(new Battery(360_000, 360_000));
    probe.Attach(new Part("catch-arm", 200) { PositionParentAsmb = new double3(2, 0, 0) });
    var craft = new Vehicle("AFC-2", body, new PartTree(probe));
    craft.PlaceInFlight(Universe.GetElapsedTime(), new double3(-pe, 0, 0), new double3(0, -Math.Sqrt(body.Mu * (2 / pe - 1 / a)), 0));
    Universe.CurrentSystem!.All.Add(craft);
}

// "auto:<seconds>": stage when nothing is lit, then step the world with the stock auto-burn flying the loaded burns.
static void FlyStockAuto(Vehicle v, double seconds)
{
    if (!v.LitRockets().Any()) v.Parts.SequenceList.ActivateNextSequence(v);
    FlightComputer fc = v.FlightComputer;
    UniverseTime end = Universe.GetElapsedTime() + seconds;
    while (Universe.GetElapsedTime() < end)
    {
        InputEvents.Apply();
        if (fc.Burn is not null && fc.BurnMode != FlightComputerBurnMode.AutoBurn) fc.BurnMode = FlightComputerBurnMode.AutoBurn;
        UniverseTime now = Universe.GetElapsedTime();
        double toIgnition = fc.Burn is { } target ? (target.IgnitionTime - now).Seconds() : 2.0;
        double dt = Math.Min((end - now).Seconds(), toIgnition > 0.05 ? Math.Min(2.0, toIgnition) : 0.01);
        Universe.Simulate(new SimStep(now, now + dt));
    }
}

static void PrintVehicle(Vehicle v)
{
    var fc = v.FlightComputer;
    double3 up = double3.Normalize(v.PositionCci);
    Console.WriteLine($"  vehicle {v.Id}: {(v.Landed ? "landed" : "flying")} at {v.Parent.Id}, altitude {v.Altitude:F0} m, speed {v.VelocityCci.Length():F2} m/s, " +
        $"vertical {double3.Dot(v.VelocityCci, up):F1} m/s, mass {v.TotalMass:F0} kg, throttle {v.Throttle:F2}, " +
        $"stage {v.Parts.SequenceList.ActiveSequence + 1}/{v.Parts.SequenceList.Sequences.Length}");
    Console.WriteLine($"  commands: burn mode {fc.BurnMode}, burn {(fc.Burn is { } b ? $"at {b.ImpulsiveInstant} dv {b.DeltaVTargetCci.Length():F1} m/s" : "none")}, " +
        $"nav ball {v.NavBallFrame}, thrusters {v.ManualInputs?.ThrusterCommandFlags ?? ThrusterMapFlags.None}");
    // Where the nose points (pitch above the horizon, heading from north) and how fast the craft turns.
    double3 nose = Double3Ex.Transform(double3.UnitX, v.Attitude), east = double3.NormalizeOrZero(double3.Cross(double3.UnitZ, up));
    double3 rates = v.BodyRates * (180 / Math.PI);
    Console.WriteLine($"  nose: pitch {Math.Asin(Math.Clamp(double3.Dot(nose, up), -1, 1)) * 180 / Math.PI:F2} deg, " +
        $"heading {(Math.Atan2(double3.Dot(nose, east), nose.Z) * 180 / Math.PI + 360) % 360:F2} deg, " +
        $"rates ({rates.X:F2}, {rates.Y:F2}, {rates.Z:F2}) deg/s");
    // The live flight plan, once it goes on into another sphere of influence: each conic's body, periapsis altitude and end.
    if (v.FlightPlan.Patches is { Count: > 1 } patches)
        Console.WriteLine($"  flight plan: {string.Join("; ", patches.Select(p => $"{p.Orbit.Parent.Id} pe {p.Orbit.PeriapsisAltitude / 1000:F0} km" +
            (p.EndTransition == PatchTransition.None ? "" : $", {p.EndTransition}{(p.EncounterBody is { } body ? " " + body.Id : "")} at {p.EndTime}")))}");
    // The attitude commands the mod left on the stand-in for the next step: RCS pulse times, gimbals, fins.
    var blocks = v.Parts.Modules.Get<ThrusterController>().ToArray();
    var pulses = ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>
        .TryGetFrom(v.Parts.States, out var states) ? states!.States.ToArray() : [];
    var firing = blocks.Where(b => b.StatesIdx < pulses.Length && pulses[b.StatesIdx].CommandPulseTime > 0)
        .Select(b => $"({b.PositionAsmb.X:F0},{b.ThrustDirectionAsmb.Y:F0},{b.ThrustDirectionAsmb.Z:F0}) {pulses[b.StatesIdx].CommandPulseTime:F3} s");
    var gimbals = v.Parts.Modules.Get<GimbalController>().ToArray().Select(g => $"({g.Command.X:F2},{g.Command.Y:F2})");
    var fins = v.Parts.Modules.Get<AeroSurface>().ToArray().Where(s => s.IsControl).Select(s => $"{s.DeflectionDeg:F1} deg");
    var legs = v.Parts.Modules.Get<KeyframeAnimationModule>().ToArray().Select(a => a.TimeGoal > 0 ? "down" : "up");
    var lit = v.Parts.Modules.Get<EngineController>().ToArray().Where(e => e.IsActive).Select(e => e.Parent.Id);
    // The plan the mod publishes for other mods (PlannedTrajectories), when one is current.
    var plan = PlannedTrajectories.Get(v).Span;
    if (!plan.IsEmpty) Console.WriteLine($"  published plan: source {plan[PlannedTrajectoryLayout.HSource]:F0}, {plan[PlannedTrajectoryLayout.HCount]:F0} rows, " +
        $"T+{plan[PlannedTrajectoryLayout.HValidFrom]:F1} to T+{plan[PlannedTrajectoryLayout.HValidUntil]:F1} s");
    Console.WriteLine($"  attitude: rcs pulses [{string.Join("; ", firing)}], gimbals [{string.Join("; ", gimbals)}], fins [{string.Join("; ", fins)}], legs [{string.Join("; ", legs)}], lit [{string.Join("; ", lit)}]");
}
