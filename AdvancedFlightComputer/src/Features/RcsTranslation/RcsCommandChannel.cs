/*
 * The one path by which the RCS executor commands the thrusters: it writes each block's pulse time
 * for the coming step into the block's state, and releases every block it commanded (their pulses
 * back to zero). It remembers which vehicles it commands, so a release finds them; Reset forgets
 * them when the world changes.
 */
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsCommandChannel
{
    private static readonly HashSet<Vehicle> _commanded = new(ReferenceEqualityComparer.Instance);

    internal static void Reset() => _commanded.Clear();

    /// <summary>Sets each block's pulse time (s) for the coming step.</summary>
    internal static void Write(Vehicle vehicle, ThrusterController[] modules, double[] pulseSec)
    {
        Span<ThrusterControllerState> states = States(vehicle);
        for (int i = 0; i < modules.Length; i++)
            states[modules[i].StatesIdx].CommandPulseTime = pulseSec[i];
        _commanded.Add(vehicle);
    }

    /// <summary>Every block of the vehicle stops firing.</summary>
    internal static void Release(Vehicle vehicle)
    {
        Span<ThrusterControllerState> states = States(vehicle);
        for (int i = 0; i < states.Length; i++) states[i].CommandPulseTime = 0;
        _commanded.Remove(vehicle);
    }

    /// <summary>Whether the block's rockets found propellant.</summary>
    internal static bool Fed(Vehicle vehicle, ThrusterController module)
    {
        Span<ThrusterControllerState> states = States(vehicle);
        return module.StatesIdx < states.Length && states[module.StatesIdx].IsPropellantAvailable;
    }

    private static Span<ThrusterControllerState> States(Vehicle vehicle) =>
        ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>
            .TryGetFrom(vehicle.Parts.States, out var list) && list != null
            ? list.States : Span<ThrusterControllerState>.Empty;
}
