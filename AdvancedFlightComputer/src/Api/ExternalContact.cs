/*
 * Lets other components report contact kinds about a vehicle into one shared ContactBook, stamped
 * with the game's elapsed time. The internal readers check the same book against the same clock.
 */
using KSA;

namespace AdvancedFlightComputer.Api;

/// <summary>
/// What a contact component will accept as a belief about a vehicle.
/// </summary>
public static class ExternalContact
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// Kind numbers are used directly as the book's array indices, so they must stay between 1 and
    /// KindsKnown.
    /// </summary>
    public const int Held = 1;
    public const int WaveOff = 2;
    public const int Cradled = 3;
    public const int KindsKnown = 3;
    public const double MaxValidForS = ContactBook<Vehicle>.MaxValidForS;

    /// <summary>
    /// A report the book refuses (unknown kind, or a non-finite or non-positive span) is dropped,
    /// and the caller gets no result back.
    /// </summary>
    public static void Report(Vehicle vehicle, int kind, double validForS)
        => Book.Report(vehicle, kind, Universe.GetElapsedSeconds(), validForS);

    internal static bool IsHeld(Vehicle vehicle) => Book.Holds(vehicle, Held, Universe.GetElapsedSeconds());

    internal static bool IsWaveOff(Vehicle vehicle) => Book.Holds(vehicle, WaveOff, Universe.GetElapsedSeconds());

    internal static bool IsCradled(Vehicle vehicle) => Book.Holds(vehicle, Cradled, Universe.GetElapsedSeconds());

    internal static void ConsumeWaveOff(Vehicle vehicle) => Book.Consume(vehicle, WaveOff);

    internal static void Forget(Vehicle vehicle) => Book.Clear(vehicle);

    private static readonly ContactBook<Vehicle> Book = new();
}
