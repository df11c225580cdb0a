/*
 * One stage of the craft's staged burn, as the burn budget reads it: its sequence number, the mass
 * it ignites with, the propellant it burns and its exhaust velocity.
 */
namespace AdvancedFlightComputer.Features.MultiPass;

/// <summary>One stage of the staged burn.</summary>
internal readonly record struct SequenceInfo(
    int Number,
    double StartMassKg,
    double FuelMassKg,
    double ExhaustVelocityMs)
{
    /// <summary>The stage's delta-v by the rocket equation; zero without propellant or exhaust velocity.</summary>
    public double DeltaVMs => FuelMassKg > 0 && StartMassKg > FuelMassKg && ExhaustVelocityMs > 0
        ? ExhaustVelocityMs * System.Math.Log(StartMassKg / (StartMassKg - FuelMassKg))
        : 0.0;
}
