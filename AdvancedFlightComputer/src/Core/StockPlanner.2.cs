/*
 * Wraps the transfer planner's private fields behind typed static properties, so other code never
 * handles the field references directly. Every access goes through Read or Write, which test the
 * resolved reference on each call, so a field that failed to resolve yields a default value
 * instead of throwing.
 */
using HarmonyLib;
using KSA;
using static KSA.OrbitalTransfers;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// The stock transfer planner's program-state accessors, in one place.
///
/// Each reads or writes a private planner field through a Harmony field
/// reference. A field that could not be resolved reads as its default and
/// ignores writes.
/// </summary>
internal static class StockPlanner
{
    public static List<TimeObject> TimeUnits =>
        Read(GameReflection.TransferPlanner_timeUnitsRef);

    public static TimeObject SelectedTimeUnit
    {
        get => Read(GameReflection.TransferPlanner_selectedTimeUnitRef);
        set => Write(GameReflection.TransferPlanner_selectedTimeUnitRef, value);
    }

    /// <summary>The planner's origin body, by id. <c>-1</c> when unreadable.</summary>
    public static TransferObject SourceBody
    {
        get
        {
            AccessTools.FieldRef<TransferObject>? field = GameReflection.TransferPlanner_sourceBodyRef;
            // A missing field gives a TransferObject built with id -1 rather than a default value,
            // so callers always get an object to inspect.
            return field is not null ? field() : new TransferObject(-1);
        }
    }

    /// <summary>
    /// The as cast yields null when the source body is not a vehicle, as well as when the source is
    /// unreadable.
    /// </summary>
    public static Vehicle? SourceVehicle => SourceBody.Body as Vehicle;

    public static TransferInfo TransferInfo =>
        Read(GameReflection.TransferPlanner_transferInfoRef);

    /// <summary>
    /// For reference types such as TimeUnits and TransferInfo, an unresolved field reads as null.
    /// </summary>
    private static F? Read<F>(AccessTools.FieldRef<F>? field) =>
        field is not null ? field() : default;

    private static void Write<F>(AccessTools.FieldRef<F>? field, F value)
    {
        if (field is not null) field() = value;
    }
}
