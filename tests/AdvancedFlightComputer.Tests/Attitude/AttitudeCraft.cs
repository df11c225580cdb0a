using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Attitude;

/// <summary>
/// A small craft in the game stand-in for the attitude tests: a core stage with two gimballed
/// engines 10 m aft of the root, 1 m either side of the long axis, lit at full throttle.
/// </summary>
internal sealed class AttitudeCraft
{
    public Celestial Body { get; }
    public Vehicle Vehicle { get; }
    public EngineController[] Engines { get; }
    public GimbalController[] Gimbals { get; }

    public AttitudeCraft()
    {
        Body = new Celestial("Homeworld", 9.81 * 1e12 / Celestial.G, 1_000_000, 60_000) { SurfacePressure = 101_325 };
        var core = new Part("core", 2_000);
        var fuel = core.Add(new Tank(10_000));
        Engines = new EngineController[2];
        Gimbals = new GimbalController[2];
        for (int i = 0; i < 2; i++)
        {
            var engine = core.Attach(new Part("engine" + i, 500) { PositionParentAsmb = new double3(-10, i == 0 ? 1 : -1, 0) });
            Engines[i] = engine.Add(new EngineController(new Rocket(100_000, 3_000, new RocketCore(fuel))));
            Gimbals[i] = engine.Add(new GimbalController(new GimbalData
            {
                PivotPosVehicleAsmb = new float3(-10, i == 0 ? 1 : -1, 0),
                MaximumThrust = 100_000,
                Nozzles = Engines[i].Rockets[0].AllNozzles,
            }));
        }
        var tree = new PartTree(core);
        Vehicle = new Vehicle("ATT-1", Body, tree);
        foreach (var e in Engines) e.SetIsActive(Vehicle, true);
        Vehicle.Throttle = 1f;
    }
}
