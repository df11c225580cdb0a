/*
 * Builds the small world these tests run in and loads the mod the way the loader does. The
 * constructor points the documents folder at a fresh temp directory and starts a universe with one
 * body. It adds a two-stage vehicle, made the controlled vehicle and landed, and then optionally
 * loads the mod and hooks its GUI callbacks. Frame runs one 0.1 s program frame and returns the
 * drawn ImGui lines. Dispose unloads the mod, resets ImGui and deletes the temp folder.
 * FlyStockAuto steps the simulation directly, keeping stock auto-burn on for any loaded burn.
 */
using System.Reflection;
using AdvancedFlightComputer.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap;

namespace AdvancedFlightComputer.Tests.Core;

/// <summary>
/// Tests that load the mod, patch the game stand-in or touch its process-wide state (Harmony
/// patches, the universe, the documents folder) run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GameHostCollection
{
    /// <summary>
    /// The name [Collection] attributes use to join this serial collection.
    /// </summary>
    public const string Name = "Game host";
}

/// <summary>A small world in the game stand-in and the mod loaded into it, as the loader does.</summary>
internal sealed class GameHost : IDisposable
{
    public const double Radius = 1_000_000;

    public Celestial Body { get; }
    public Vehicle Vehicle { get; }
    public EngineController Booster { get; }
    public EngineController Upper { get; }
    public LoadedMod? Mod { get; private set; }
    public string Documents { get; }

    public GameHost(bool loadMod = true, double upperThrust = 60_000, double boosterPropellant = 8_000)
    {
        // Each host gets its own documents folder so files the mod writes do not carry between
        // tests.
        Documents = Directory.CreateTempSubdirectory("afc-core-tests-").FullName;
        Constants.DocumentsFolderPath = Documents;
        ImGuiHost.Reset();
        // Surface gravity is GM/R², so M = gR²/G gives 9.81 m/s² at the 1,000,000 m radius.
        double mass = 9.81 * Radius * Radius / Celestial.G;
        Body = new Celestial("Homeworld", mass, Radius, 60_000) { SurfacePressure = 101_325 };
        var system = new CelestialSystem("Home");
        system.All.Add(Body);
        Universe.Start(system, new UniverseTime(0));
        Universe.Rules = new GameRules();

        var probe = new Part("probe", 50);
        probe.Add(new Control());
        probe.Add(new PowerConsumer(20));
        probe.Add(new Battery(360_000, 360_000));
        var upperTank = new Part("upper-tank", 250);
        var upperFuel = upperTank.Add(new Tank(2_000));
        var upperEngine = new Part("upper-engine", 150);
        Upper = upperEngine.Add(new EngineController(new Rocket(upperThrust, 3_000, new RocketCore(upperFuel))));
        var decoupler = new Part("decoupler", 40);
        decoupler.Add(new Decoupler());
        var boosterTank = new Part("booster-tank", 600);
        var boosterFuel = boosterTank.Add(new Tank(boosterPropellant));
        var boosterEngine = new Part("booster-engine", 400);
        Booster = boosterEngine.Add(new EngineController(new Rocket(250_000, 2_500, new RocketCore(boosterFuel))));
        probe.Attach(upperTank).Attach(upperEngine).Attach(decoupler).Attach(boosterTank, internalAttach: false).Attach(boosterEngine);
        var tree = new PartTree(probe);
        // The first sequence lights the booster; the second fires the decoupler and the upper
        // engine, as BurnTests expects.
        tree.AddSequence(boosterEngine);
        tree.AddSequence(decoupler, upperEngine);
        Vehicle = new Vehicle("AFC-1", Body, tree);
        system.All.Add(Vehicle);
        Program.ControlledVehicle = Vehicle;
        Vehicle.PlaceLanded(new double3(Radius, 0, 0));
        if (loadMod) Load();
    }

    public void Load()
    {
        Mod = LoadedMod.Load(typeof(AfcMod).Assembly, new KSA.Mod("AdvancedFlightComputer", Documents));
        // AllModsLoaded follows Load, the order the loader uses.
        Mod.AllModsLoaded();
        Program.BeforeGui += Mod.BeforeGui;
        Program.AfterGui += Mod.AfterGui;
    }

    public void Unload()
    {
        // A second unload does nothing, so Dispose may run after a test has already unloaded.
        if (Mod is null) return;
        Program.BeforeGui -= Mod.BeforeGui;
        Program.AfterGui -= Mod.AfterGui;
        Mod.Unload();
        Mod = null;
    }

    /// <summary>Places the vehicle on a circular orbit at <paramref name="altitude"/>.</summary>
    public void Orbit(double altitude)
    {
        double r = Radius + altitude;
        // Circular speed is sqrt(mu/r): here mu = 9.81 × 10¹² m³/s², so at 200 km, r = 1,200,000 m
        // and v is about 2,859 m/s.
        Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(r, 0, 0), new double3(0, Math.Sqrt(Body.Mu / r), 0));
    }

    public IReadOnlyList<string> Frame(string? press = null)
    {
        // The press is queued before the frame so the named item reads as clicked when it is
        // drawn.
        if (press != null) ImGuiHost.Press(press);
        Program.RunFrame(0.1);
        return ImGuiHost.Lines;
    }

    public void Dispose()
    {
        Unload();
        ImGuiHost.Reset();
        // An IOException is swallowed so a folder that cannot be deleted does not fail the test.
        try { Directory.Delete(Documents, true); } catch (IOException) { }
    }

    /// <summary>
    /// Steps the world as the game does (queued burn updates first), finely near a burn, with stock's
    /// auto-burn flying the planned node, until <paramref name="done"/> says so or the time is up.
    /// </summary>
    public void FlyStockAuto(double maxSeconds, Func<bool> done, double fineStep)
    {
        FlightComputer fc = Vehicle.FlightComputer;
        UniverseTime end = Universe.GetElapsedTime() + maxSeconds;
        while (Universe.GetElapsedTime() < end && !done())
        {
            InputEvents.Apply();
            // Auto-burn is put back whenever a burn is loaded under another mode.
            if (fc.Burn is not null && fc.BurnMode != FlightComputerBurnMode.AutoBurn)
                fc.BurnMode = FlightComputerBurnMode.AutoBurn;
            UniverseTime now = Universe.GetElapsedTime();
            double dt = 2.0;
            if (fc.Burn is { } target)
            {
                double toIgnition = (target.IgnitionTime - now).Seconds();
                // Steps are at most 2 s and stop on the ignition time, then drop to fineStep
                // within 0.05 s of it: from 3.5 s out the steps are 2 s, 1.5 s and then fineStep.
                dt = toIgnition > 0.05 ? Math.Min(2.0, toIgnition) : fineStep;
            }
            Universe.Simulate(new SimStep(now, now + dt));
        }
    }
}
