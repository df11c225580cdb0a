/*
 * Every game member the mod reaches by reflection, looked up once when the class is first used.
 * A member that is not found stays null, and each user checks for that and turns its feature off
 * with a log line instead of failing.
 */
using System.Reflection;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>Reflected handles on the game's private members, named Type_member.</summary>
internal static class GameReflection
{
    // ---- the stock transfer planner's private static state ----
    internal static readonly AccessTools.FieldRef<List<TimeObject>>? TransferPlanner_timeUnitsRef =
        StaticRef<List<TimeObject>>(typeof(TransferPlanner), "timeUnits");
    internal static readonly AccessTools.FieldRef<TimeObject>? TransferPlanner_selectedTimeUnitRef =
        StaticRef<TimeObject>(typeof(TransferPlanner), "selectedTimeUnit");
    internal static readonly AccessTools.FieldRef<TransferObject>? TransferPlanner_sourceBodyRef =
        StaticRef<TransferObject>(typeof(TransferPlanner), "sourceBody");
    internal static readonly AccessTools.FieldRef<OrbitalTransfers.TransferInfo>? TransferPlanner_transferInfoRef =
        StaticRef<OrbitalTransfers.TransferInfo>(typeof(TransferPlanner), "transferInfo");

    // ---- the flight-computer gauge buttons ----
    internal static readonly AccessTools.FieldRef<GaugeButtonFlightComputer, Enum>? GaugeButtonFlightComputer_enumValueRef =
        InstanceRef<GaugeButtonFlightComputer, Enum>("enumValue");
    internal static readonly FieldInfo? GaugeButtonFlightComputer_EnumTypes =
        AccessTools.DeclaredField(typeof(GaugeButtonFlightComputer), "EnumTypes") is { IsStatic: true } enumTypes ? enumTypes : null;
    internal static readonly MethodBase? GaugeButtonFlightComputer_IsDisabled =
        AccessTools.DeclaredMethod(typeof(GaugeButtonFlightComputer), nameof(GaugeButtonFlightComputer.IsDisabled), Type.EmptyTypes);
    internal static readonly MethodBase? GaugeButtonFlightComputer_PackData =
        AccessTools.DeclaredMethod(typeof(GaugeButtonFlightComputer), nameof(GaugeButtonFlightComputer.PackData), Type.EmptyTypes);

    // ---- the vehicle's flight-computer switches and manual inputs ----
    internal static readonly MethodBase? Vehicle_IsSet_Enum =
        AccessTools.DeclaredMethod(typeof(Vehicle), nameof(Vehicle.IsSet), [typeof(Enum)]);
    internal static readonly MethodBase? Vehicle_IsFlightComputerDisabled_Enum =
        AccessTools.DeclaredMethod(typeof(Vehicle), nameof(Vehicle.IsFlightComputerDisabled), [typeof(Enum)]);
    internal static readonly MethodBase? Vehicle_ToggleEnum =
        AccessTools.DeclaredMethod(typeof(Vehicle), nameof(Vehicle.ToggleEnum), [typeof(Enum)]);
    internal static readonly AccessTools.FieldRef<Vehicle, ManualControlInputs?>? Vehicle_manualControlInputsRef =
        InstanceRef<Vehicle, ManualControlInputs?>("manualControlInputs");

    // ---- the vehicle editor ----
    internal static readonly MethodBase? VehicleEditor_OnDrawUi =
        AccessTools.DeclaredMethod(typeof(VehicleEditor), "OnDrawUi");

    // ---- the staged drain simulation ----
    internal static readonly MethodBase? SequencePerformanceList_RunDrainSimulation =
        AccessTools.DeclaredMethod(typeof(SequencePerformanceList), "RunDrainSimulation");
    internal static readonly FieldInfo? SequencePerformanceList_activeCores =
        AccessTools.DeclaredField(typeof(SequencePerformanceList), "activeCores");
    internal static readonly FieldInfo? SequencePerformanceList_activeCoreCount =
        AccessTools.DeclaredField(typeof(SequencePerformanceList), "activeCoreCount");

    // A missing or mistyped field gives null (and a log line) rather than a throw at class load.
    private static AccessTools.FieldRef<F>? StaticRef<F>(Type type, string name)
    {
        try
        {
            return AccessTools.DeclaredField(type, name) is { IsStatic: true } field && field.FieldType == typeof(F)
                ? AccessTools.StaticFieldRefAccess<F>(field)
                : Missing<AccessTools.FieldRef<F>>(type, name);
        }
        catch (Exception ex)
        {
            return Missing<AccessTools.FieldRef<F>>(type, name, ex);
        }
    }

    private static AccessTools.FieldRef<T, F>? InstanceRef<T, F>(string name)
    {
        try
        {
            return AccessTools.DeclaredField(typeof(T), name) is { IsStatic: false } field && field.FieldType == typeof(F)
                ? AccessTools.FieldRefAccess<T, F>(field)
                : Missing<AccessTools.FieldRef<T, F>>(typeof(T), name);
        }
        catch (Exception ex)
        {
            return Missing<AccessTools.FieldRef<T, F>>(typeof(T), name, ex);
        }
    }

    private static R? Missing<R>(Type type, string name, Exception? ex = null) where R : class
    {
        LogHelper.WarnOnce("game-reflection:" + type.Name + "." + name,
            $"[AFC] {type.Name}.{name} was not found{(ex is null ? "" : ": " + ex.Message)}; the features that need it stay off.");
        return null;
    }
}
