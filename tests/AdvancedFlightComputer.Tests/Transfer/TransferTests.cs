using AdvancedFlightComputer.Features.HyperbolicTargets;
using AdvancedFlightComputer.Features.Transfer;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Transfer;

/// <summary>
/// Transfers on the HostRun world (a 1000 km body with 9.81 m/s² at the surface) to a moon on a
/// circular 12 000 km orbit, through the mod as the entry class loads it: the transfer session's
/// porkchop and selection, and the planner patches.
/// </summary>
[Collection(GameHostCollection.Name)]
public class TransferTests
{
    private const double Altitude = 200_000, MoonRadius = 12_000_000;

    private static Celestial AddMoon(GameHost host, double inclinationDeg = 0)
    {
        double v = Math.Sqrt(host.Body.Mu / MoonRadius), i = inclinationDeg * Math.PI / 180;
        var moon = new Celestial("Moonlet", host.Body.Mass / 100, 250_000, 0, host.Body) { SphereOfInfluence = 1_900_000 };
        moon.SetOrbit(Orbit.CreateFromStateCci(host.Body, Universe.GetElapsedTime(), new double3(MoonRadius, 0, 0),
            new double3(0, v * Math.Cos(i), v * Math.Sin(i))));
        Universe.CurrentSystem!.All.Add(moon);
        return moon;
    }

    // Source, destination and SOLVE, then the session's ticks until the best cell is validated.
    private static void Solve(GameHost host, IOrbiter destination)
    {
        TransferSession.CancelAll();
        TransferSession.SetSource(host.Vehicle);
        TransferSession.SetDestination(destination);
        Assert.Equal("", TransferSession.CalculateRefusal());
        TransferSession.StartCalculation();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (TransferSession.Calculating && DateTime.UtcNow < until)
        {
            TransferSession.Tick();
            Thread.Sleep(2);
        }
        Assert.True(TransferSession.Calculated);
    }

    [Fact]
    public void SolveBetweenCircularOrbitsFindsTheHohmannDepartureAndTimeOfFlight()
    {
        using var host = new GameHost();
        host.Orbit(Altitude);
        var moon = AddMoon(host);
        try
        {
            Solve(host, moon);
            double mu = host.Body.Mu, r1 = GameHost.Radius + Altitude, r2 = MoonRadius;
            double hohmannDv = Math.Sqrt(mu / r1) * (Math.Sqrt(2 * r2 / (r1 + r2)) - 1);
            double hohmannTof = Math.PI * Math.Sqrt(Math.Pow((r1 + r2) / 2, 3) / mu);
            var best = TransferSession.BestDv;
            var cell = TransferSession.ScoreAt(best.X, best.Y)!.Value;
            Assert.InRange(cell.DepartureDv, hohmannDv * 0.99, hohmannDv * 1.03);
            Assert.InRange(cell.Transit.Seconds(), hohmannTof * 0.95, hohmannTof * 1.05);
            // The best cell was validated: its plan meets the moon.
            Assert.Equal(best, TransferSession.Selected);
            Assert.Contains(TransferSession.SelectedEntry.FlightPlan.Patches,
                p => p.EndTransition == PatchTransition.TargetEncounter && p.EncounterBody?.Id == moon.Id);
        }
        finally { TransferSession.CancelAll(); }
    }
}
