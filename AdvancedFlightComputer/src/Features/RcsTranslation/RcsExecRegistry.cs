/*
 * The RCS records of the vehicles, by vehicle id. A record is made when the player first sets an
 * option or flies a burn on RCS, and dropped when its vehicle leaves the game.
 */
namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsExecRegistry
{
    private static readonly Dictionary<string, RcsExecution> _byVehicle = new();

    internal static bool TryGet(string vehicleId, out RcsExecution exec) => _byVehicle.TryGetValue(vehicleId, out exec!);

    internal static RcsExecution GetOrCreate(string vehicleId)
    {
        if (!_byVehicle.TryGetValue(vehicleId, out RcsExecution? exec)) _byVehicle[vehicleId] = exec = new RcsExecution();
        return exec;
    }

    internal static void Remove(string vehicleId) => _byVehicle.Remove(vehicleId);
}
