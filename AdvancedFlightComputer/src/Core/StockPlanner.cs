/*
 * Reads and writes private fields of the stock transfer planner through field references that
 * GameReflection resolves. When a reference is missing, reads return default and writes are
 * ignored. A missing source-body reference yields TransferObject(-1).
 */
using System.Collections.Generic;
using HarmonyLib;
using KSA;
using static KSA.OrbitalTransfers;

namespace AdvancedFlightComputer.Core;

internal static class StockPlanner
{
    public static List<TimeObject>? TimeUnits => Read(GameReflection.TransferPlanner_timeUnitsRef);
    public static TimeObject SelectedTimeUnit { get => Read(GameReflection.TransferPlanner_selectedTimeUnitRef)!; set => Write(GameReflection.TransferPlanner_selectedTimeUnitRef, value); }

    public static TransferObject SourceBody => GameReflection.TransferPlanner_sourceBodyRef is { } sourceBodyRef ? sourceBodyRef() : new TransferObject(-1);
    /// <summary>
    /// Null when the source body is not a vehicle.
    /// </summary>
    public static Vehicle? SourceVehicle => SourceBody.Body as Vehicle;
    public static TransferInfo? TransferInfo => Read(GameReflection.TransferPlanner_transferInfoRef);

    private static F? Read<F>(AccessTools.FieldRef<F>? field) => field == null ? default : field();
    private static void Write<F>(AccessTools.FieldRef<F>? field, F value)
    {
        if (field != null) field() = value;
    }
}
