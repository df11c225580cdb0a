using AdvancedFlightComputer.Features.Guidance;
using BepuPhysics.Collidables;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Land;

/// <summary>KsaVehicleHeight: the craft's collider hull measured about its centre of mass along the thrust axis.</summary>
public class VehicleHeightTests
{
    [Fact]
    public void TryMeasure_ReadsTheHullBelowAndAboveTheCentreOfMass()
    {
        // Two 100 kg parts 4 m apart along the thrust axis, each with a 1 m cube collider turned
        // 45 degrees about that axis: the centre of mass lies between them.
        var probe = new Part("probe", 100);
        var engine = new Part("engine", 100);
        probe.Attach(engine);
        engine.PositionParentAsmb = new double3(-4, 0, 0);
        var turned = doubleQuat.CreateFromAxisAngle(double3.UnitX, Math.PI / 4);
        foreach (var part in new[] { probe, engine })
            part.Add(new ColliderModule(ConstraintSim.ReadOnlyShapes.Add(new Box(0.5f, 0.5f, 0.5f)))).Collider2PartAsmb = turned;
        var vehicle = new Vehicle("HULL", new Celestial("Rock", 1e20, 100_000, 0), new PartTree(probe));

        Assert.True(KsaVehicleHeight.TryMeasure(vehicle, out var result));
        // The lowest point is the engine's cube bottom, 2.5 m below the centre of mass at x = -2; no legs, so now = deployed.
        Assert.Equal(2.5, result.DeployedM, 3);
        Assert.Equal(2.5, result.CurrentM, 3);
        Assert.Equal(2.5, result.TopM, 3);
        Assert.Equal(2, result.Colliders);
        Assert.Equal(0, result.Deployables);
        // Turned 45 degrees, each cube reaches sqrt(0.5) across the axis in each direction.
        double half = Math.Sqrt(0.5);
        Assert.Equal(Math.Sqrt(2 * half * half), result.RadiusM, 3);
        Assert.All(result.Footprints, f => Assert.Equal(half, f.HalfX, 3));
        Assert.Equal(4, result.Sections.Length);
    }
}
