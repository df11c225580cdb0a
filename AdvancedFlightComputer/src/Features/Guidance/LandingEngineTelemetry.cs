/*
 * Reports whether any rocket of the vehicle's engine controllers has throttle above zero; the
 * unsigned compare skips state indices that are negative or past the array.
 */
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static class LandingEngineTelemetry
{
    internal static bool MainEnginesFiring(Vehicle vehicle)
    {
        var states = RocketStates.Of(vehicle.Parts);
        foreach (var engine in vehicle.Parts.Modules.Get<EngineController>())
        foreach (var rocket in engine.Rockets)
            if ((uint)rocket.StatesIdx < (uint)states.Length && states[rocket.StatesIdx].Throttle > 0f) return true;
        return false;
    }
}
