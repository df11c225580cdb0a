using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Attitude;

/// <summary>
/// A small craft in the game stand-in for the attitude tests: a core stage with two gimballed
/// engines 10 m aft of the root, 1 m either side of the long axis, lit at full throttle; RCS blocks
/// 4 m fore and aft pushing either way across the long axis; four tail fins 8 m aft, two hinged for
/// pitch and two for yaw.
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
            // The exit is 2 m aft of the engine's pivot.
            Engines[i].Rockets[0].AllNozzles[0].LocationAsmb = new float3(-2, 0, 0);
            Gimbals[i] = engine.Add(new GimbalController(new GimbalData
            {
                PivotPosVehicleAsmb = new float3(-10, i == 0 ? 1 : -1, 0),
                MaximumThrust = 100_000,
                Nozzles = Engines[i].Rockets[0].AllNozzles.ToList(),
            }));
        }
        foreach (double x in new[] { 4.0, -4.0 })
            foreach (var push in new[] { new float3(0, 0, 1), new float3(0, 0, -1), new float3(0, 1, 0), new float3(0, -1, 0) })
                core.Add(new ThrusterController(new Rocket(500, 700, new RocketCore(fuel))) { PositionAsmb = new float3((float)x, 0, 0), ThrustDirectionAsmb = push });
        for (int i = 0; i < 4; i++)
        {
            var fin = core.Attach(new Part("fin" + i, 50) { PositionParentAsmb = new double3(-8, 0, 0) });
            bool pitch = i < 2;
            fin.Add(new AeroSurface
            {
                Offset = pitch ? new double3(0, i == 0 ? 1.5 : -1.5, 0) : new double3(0, 0, i == 2 ? 1.5 : -1.5),
                Normal = pitch ? double3.UnitZ : double3.UnitY,
                Hinge = pitch ? double3.UnitY : double3.UnitZ,
                Area = 2,
            });
        }
        var tree = new PartTree(core);
        Vehicle = new Vehicle("ATT-1", Body, tree);
        foreach (var e in Engines) e.SetIsActive(Vehicle, true);
        Vehicle.Throttle = 1f;
    }

    /// <summary>Flies the craft nose first (+X) at <paramref name="speed"/> m/s, 5 km up over the equator.</summary>
    public void Fly(double speed)
    {
        double r = Body.MeanRadius + 5_000;
        Vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(r, 0, 0), new double3(speed, 0, 0));
        Vehicle.Attitude = doubleQuat.Identity;
    }
}
