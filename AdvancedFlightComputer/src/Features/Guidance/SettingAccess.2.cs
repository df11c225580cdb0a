using System;
using System.Collections.Generic;
using System.Reflection;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Reads and writes settings by their <see cref="VehicleAutopilotState"/> field name,
/// looking each one up once by reflection and caching it. Only double, int and bool
/// fields are handled.
/// </summary>
internal static class SettingAccess
{
    private static readonly Dictionary<string, FieldInfo> _fields
        = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

    private static FieldInfo Field(string key)
    {
        if (_fields.TryGetValue(key, out FieldInfo cached))
        {
            return cached;
        }
        FieldInfo field = typeof(VehicleAutopilotState).GetField(key,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (field != null && field.FieldType != typeof(double) &&
            field.FieldType != typeof(int) && field.FieldType != typeof(bool))
        {
            field = null;
        }
        if (field == null)
        {
            LogHelper.WarnOnce("setting-access:" + key,
                "[AFC] Setting '" + key + "' has no double, int or bool field on VehicleAutopilotState.");
        }
        _fields[key] = field;
        return field;
    }

    public static bool TryGetDouble(VehicleAutopilotState state, string key, out double value)
    {
        value = double.NaN;
        FieldInfo field = Field(key);
        if (field == null)
        {
            return false;
        }
        object raw = field.GetValue(state);
        if (raw is double number)
        {
            value = number;
            return true;
        }
        if (raw is int whole)
        {
            value = whole;
            return true;
        }
        return false;
    }

    /// <summary>Writes a double or int setting; an int field gets the rounded value.</summary>
    public static void SetDouble(VehicleAutopilotState state, string key, double value)
    {
        FieldInfo field = Field(key);
        if (field == null)
        {
            return;
        }
        if (field.FieldType == typeof(int))
        {
            field.SetValue(state, (int)Math.Round(value));
            return;
        }
        if (field.FieldType == typeof(double))
        {
            field.SetValue(state, value);
        }
    }


    public static bool TryGetBool(VehicleAutopilotState state, string key, out bool value)
    {
        value = false;
        FieldInfo field = Field(key);
        if (field == null || field.FieldType != typeof(bool))
        {
            return false;
        }
        value = (bool)field.GetValue(state);
        return true;
    }

    /// <summary>Writes a bool setting; other field types are left alone.</summary>
    public static void SetBool(VehicleAutopilotState state, string key, bool value)
    {
        FieldInfo field = Field(key);
        if (field != null && field.FieldType == typeof(bool))
        {
            field.SetValue(state, value);
        }
    }

    /// <summary>
    /// Why this setting is shown locked, or <c>""</c> when nothing is driving it. The one
    /// place the derivation is written down, so the lock badge and the card explanation say
    /// the same thing.
    /// </summary>
    public static string SetBy(VehicleAutopilotState state, string key)
    {
        bool chased = state.TargetId.Length > 0 && state.ChaseDriven;
        switch (key)
        {
            case nameof(VehicleAutopilotState.PeKm):
            case nameof(VehicleAutopilotState.ApKm):
            case nameof(VehicleAutopilotState.IncDeg):
            case nameof(VehicleAutopilotState.ArgPeDeg):
            case nameof(VehicleAutopilotState.ArgPeFixed):
            case nameof(VehicleAutopilotState.LaunchDescending):
                return chased ? "Set from the target." : "";
            case nameof(VehicleAutopilotState.LanDeg):
                return chased ? "Set from the target." : "Set from the launch site.";
            case nameof(VehicleAutopilotState.SixDofThrottleFloor):
                return state.SixDofFloorAuto ? "Set from the craft." : "";
            case nameof(VehicleAutopilotState.VehicleHeightM):
                return state.VehicleHeightAuto ? "Measured from the craft." : "";
            default:
                return "";
        }
    }

    /// <summary>
    /// How many of the given settings differ from their default. A setting that something
    /// else is driving does not count.
    /// </summary>
    public static int CountChanged(VehicleAutopilotState state,
        SettingSpec[] doubles, BoolSpec[] bools = null)
    {
        int changed = 0;
        if (doubles != null)
        {
            foreach (var spec in doubles)
            {
                if (TryGetDouble(state, spec.Key, out var value) &&
                    SettingMath.IsChanged(spec, value) && SetBy(state, spec.Key).Length == 0)
                {
                    changed++;
                }
            }
        }
        if (bools != null)
        {
            foreach (var spec in bools)
            {
                if (TryGetBool(state, spec.Key, out var value) &&
                    SettingMath.IsChanged(spec, value) && SetBy(state, spec.Key).Length == 0)
                {
                    changed++;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Put the given settings back to their defaults, skipping any that something else is
    /// driving or that <paramref name="locked"/> reports as locked.
    /// </summary>
    public static void ResetToDefaults(VehicleAutopilotState state,
        SettingSpec[] doubles, BoolSpec[] bools = null, Func<string, bool> locked = null)
    {
        if (doubles != null)
        {
            foreach (var spec in doubles)
            {
                if (SetBy(state, spec.Key).Length == 0 && (locked == null || !locked(spec.Key)))
                {
                    SetDouble(state, spec.Key, spec.Default);
                }
            }
        }
        if (bools != null)
        {
            foreach (var spec in bools)
            {
                if (SetBy(state, spec.Key).Length == 0 && (locked == null || !locked(spec.Key)))
                {
                    SetBool(state, spec.Key, spec.Default);
                }
            }
        }
    }
}
