using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Attitude;

[Collection(GameHostCollection.Name)]
public class IdleParkingTests
{
    [Fact]
    public void IdleEngineSwingsItsExitAwayFromTheLitNeighbour()
    {
        using var host = new GameHost();
        var craft = new AttitudeCraft();
        craft.Fly(100);
        Universe.CurrentSystem!.All.Add(craft.Vehicle);
        // Engine 0 (at +1 m in Y) burns; engine 1 (at -1 m) is idle.
        craft.Engines[1].SetIsActive(craft.Vehicle, false);
        var lit = craft.Gimbals[0];
        var idle = craft.Gimbals[1];
        var litExit = new double3(-12, 1, 0);
        var idleRest = new double3(-12, -1, 0);
        for (int i = 0; i < 30; i++) host.Frame();

        // The idle engine's gimbal is commanded off neutral; the lit one is left to steering.
        Assert.True(Math.Abs(idle.Command.X) + Math.Abs(idle.Command.Y) > 0.1);
        Assert.Equal(0f, lit.Command.X);
        Assert.Equal(0f, lit.Command.Y);
        var swung = KsaIdleEngineParking.Swing(idle, idleRest, idle.Command.X, idle.Command.Y);
        Assert.True((swung - litExit).Length() > (idleRest - litExit).Length() + 0.05);

        // With every engine shut down there is nothing to keep clear of: the idle engine returns to rest.
        craft.Engines[0].SetIsActive(craft.Vehicle, false);
        host.Frame();
        Assert.Equal(0f, idle.Command.X);
        Assert.Equal(0f, idle.Command.Y);
    }
}
