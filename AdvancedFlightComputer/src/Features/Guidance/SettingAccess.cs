/*
 * Reads and writes VehicleAutopilotState fields named by string keys. Resolve looks each key up by
 * reflection once, compiles expression-tree getters and setters for double, int or bool fields,
 * and caches the result, including a Missing entry for keys that match nothing. The get and set
 * methods sit on that cache. SetBy reports whether the target chase, a plane target or a craft
 * measurement currently owns a key. CountChanged and ResetToDefaults use SetBy to skip owned keys
 * when comparing against, or restoring, the per-body defaults from BodyDefaults.
 */
using System.Linq.Expressions;
using System.Reflection;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Generic access to the autopilot state's backing setting fields by key string, each resolved
/// once to a compiled accessor, so the UI binds the declared per-mode <see cref="SettingSpec"/>
/// lists directly instead of per-setting wrapper properties.
/// </summary>
internal static class SettingAccess
{
    /// <summary>
    /// Cache of resolved accessors by exact, case-sensitive key, never evicted; missing keys are
    /// cached too, so the reflection lookup and warning happen once per key.
    /// </summary>
    private static readonly Dictionary<string, Accessor> _accessors = new(StringComparer.Ordinal);

    /// <summary>
    /// Missing is the enum default, so an Accessor stays Missing unless a supported field type sets
    /// its kind.
    /// </summary>
    private enum FieldKind : byte { Missing, Double, Int, Bool }

    /// <summary>
    /// Int fields reuse the double delegates, so double callers handle both kinds, while bool
    /// fields fill only the bool pair.
    /// </summary>
    private sealed class Accessor
    {
        public FieldKind Kind;
        public Func<VehicleAutopilotState, double>? GetDouble;
        public Action<VehicleAutopilotState, double>? SetDouble;
        public Func<VehicleAutopilotState, bool>? GetBool;
        public Action<VehicleAutopilotState, bool>? SetBool;
    }

    private static Accessor Resolve(string key)
    {
        if (_accessors.TryGetValue(key, out Accessor? cached)) return cached;

        // Both public and non-public instance fields match, so private backing fields are
        // reachable; properties are not searched.
        FieldInfo? field = typeof(VehicleAutopilotState).GetField(
            key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var accessor = new Accessor();
        if (field is not null)
        {
            ParameterExpression state = Expression.Parameter(typeof(VehicleAutopilotState), "s");
            MemberExpression member = Expression.Field(state, field);
            // The type match is exact, so a float, long or enum field falls through every branch
            // and leaves the accessor Missing.
            if (field.FieldType == typeof(double))
            {
                ParameterExpression value = Expression.Parameter(typeof(double), "v");
                accessor.Kind = FieldKind.Double;
                accessor.GetDouble = Expression.Lambda<Func<VehicleAutopilotState, double>>(member, state).Compile();
                accessor.SetDouble = Expression.Lambda<Action<VehicleAutopilotState, double>>(
                    Expression.Assign(member, value), state, value).Compile();
            }
            else if (field.FieldType == typeof(int))
            {
                // The UI speaks double; int fields are rounded on the way in.
                ParameterExpression value = Expression.Parameter(typeof(double), "v");
                // Math.Round(double) rounds halves to even, so writing 2.5 stores 2 and 3.5 stores
                // 4 before the cast to int.
                Expression rounded = Expression.Convert(
                    Expression.Call(typeof(Math).GetMethod(
                        nameof(Math.Round), [typeof(double)])!, value), typeof(int));
                accessor.Kind = FieldKind.Int;
                accessor.GetDouble = Expression.Lambda<Func<VehicleAutopilotState, double>>(
                    Expression.Convert(member, typeof(double)), state).Compile();
                accessor.SetDouble = Expression.Lambda<Action<VehicleAutopilotState, double>>(
                    Expression.Assign(member, rounded), state, value).Compile();
            }
            else if (field.FieldType == typeof(bool))
            {
                ParameterExpression value = Expression.Parameter(typeof(bool), "v");
                accessor.Kind = FieldKind.Bool;
                accessor.GetBool = Expression.Lambda<Func<VehicleAutopilotState, bool>>(member, state).Compile();
                accessor.SetBool = Expression.Lambda<Action<VehicleAutopilotState, bool>>(
                    Expression.Assign(member, value), state, value).Compile();
            }
        }

        // Logged only on the first resolve of a key, because the Missing accessor is cached just
        // below.
        if (accessor.Kind == FieldKind.Missing)
            LogHelper.WarnOnce($"setting-access:{key}",
                $"[AFC] Setting '{key}' has no double, int or bool field on VehicleAutopilotState.");

        _accessors[key] = accessor;
        return accessor;
    }

    public static bool TryGetDouble(VehicleAutopilotState state, string key, out double value)
    {
        Accessor accessor = Resolve(key);
        // A key without a numeric field yields NaN and false; bool keys also land here because
        // they have no double getter.
        if (accessor.GetDouble is null) { value = double.NaN; return false; }
        value = accessor.GetDouble(state);
        return true;
    }

    /// <summary>
    /// Does nothing when the key has no numeric field, bool keys included; for int keys the
    /// compiled setter rounds the value.
    /// </summary>
    public static void SetDouble(VehicleAutopilotState state, string key, double value)
        => Resolve(key).SetDouble?.Invoke(state, value);

    public static bool TryGetBool(VehicleAutopilotState state, string key, out bool value)
    {
        Accessor accessor = Resolve(key);
        if (accessor.GetBool is null) { value = false; return false; }
        value = accessor.GetBool(state);
        return true;
    }

    /// <summary>
    /// Does nothing for keys without a bool field, so a numeric key passed here is left unchanged.
    /// </summary>
    public static void SetBool(VehicleAutopilotState state, string key, bool value)
        => Resolve(key).SetBool?.Invoke(state, value);

    /// <summary>
    /// What sets this key automatically right now and why, in words the window can show, so a
    /// control that drives a value the planner is also writing is told apart from one that does
    /// nothing; empty means the value is under the operator's control.
    /// </summary>
    public static string SetBy(VehicleAutopilotState state, string key)
    {
        // A non-empty target ID with chase driving means the target owns the orbit shape; with no
        // target ID but chase driving, a plane target, if present, owns only the plane keys.
        bool fromTarget = state.TargetId.Length > 0 && state.ChaseDriven;
        AscentPlaneTarget? plane = state.TargetId.Length == 0 && state.ChaseDriven
            ? state.PlaneTarget
            : null;
        switch (key)
        {
            // Example: with no target, chase driving and a plane target labelled X, this returns
            // "Set for X."; with chase off it is empty and the key stays editable.
            case "IncDeg" or "LaunchDescending":
                return fromTarget ? "Set from the target."
                    : plane is not null ? $"Set for {plane.Label}." : "";
            case "PeKm" or "ApKm" or "ArgPeDeg" or "ArgPeFixed":
                return fromTarget ? "Set from the target." : "";
            // Unlike the other orbit keys, LanDeg always reports an owner, falling back to the
            // launch site, so CountChanged and ResetToDefaults never treat it as operator-set.
            case "LanDeg":
                return fromTarget ? "Set from the target."
                    : plane is not null ? $"Set for {plane.Label}." : "Set from the launch site.";
            // These two keys follow their own auto flags rather than the chase state.
            case "SixDofThrottleFloor":
                return state.SixDofFloorAuto ? "Set from the craft." : "";
            case "VehicleHeightM":
                return state.VehicleHeightAuto ? "Measured from the craft." : "";
        }
        return "";
    }

    /// <summary>Declared settings of one mode whose present value differs from the default for the
    /// state's defaults body, counting only ones nothing sets automatically.</summary>
    public static int CountChanged(VehicleAutopilotState state, SettingSpec[]? doubles,
        BoolSpec[]? bools = null)
    {
        int n = 0;
        if (doubles is not null)
        {
            foreach (SettingSpec s in doubles)
            {
                // Keys without a numeric field are skipped rather than counted.
                if (!TryGetDouble(state, s.Key, out double present)) continue;

                // Defaults resolve against the state's defaults body, so the same value can count
                // as changed on one body and unchanged on another.
                SettingSpec resolved = BodyDefaults.On(in s, state.DefaultsBody);
                if (SettingMath.IsChanged(in resolved, present) && SetBy(state, s.Key).Length == 0)
                    n++;
            }
        }

        if (bools is not null)
        {
            foreach (BoolSpec s in bools)
            {
                if (!TryGetBool(state, s.Key, out bool present)) continue;

                BoolSpec resolved = BodyDefaults.On(in s, state.DefaultsBody);
                if (SettingMath.IsChanged(in resolved, present) && SetBy(state, s.Key).Length == 0) n++;
            }
        }

        return n;
    }

    /// <summary>Resets the given settings to their declared per-body defaults; keys set
    /// automatically or marked locked by the caller are left alone.</summary>
    public static void ResetToDefaults(VehicleAutopilotState state, SettingSpec[]? doubles,
        BoolSpec[]? bools = null, Func<string, bool>? locked = null)
    {
        if (doubles is not null)
        {
            foreach (SettingSpec s in doubles)
            {
                // Keys that SetBy reports as owned, or that the locked callback pins, keep their
                // present value.
                if (SetBy(state, s.Key).Length > 0 || locked?.Invoke(s.Key) == true) continue;
                // SetDouble ignores keys without a numeric field, so a spec that names a missing
                // field is a no-op here.
                SetDouble(state, s.Key, BodyDefaults.DefaultOf(in s, state.DefaultsBody));
            }
        }

        if (bools is not null)
        {
            foreach (BoolSpec s in bools)
            {
                if (SetBy(state, s.Key).Length > 0 || locked?.Invoke(s.Key) == true) continue;
                SetBool(state, s.Key, BodyDefaults.DefaultOf(in s, state.DefaultsBody));
            }
        }
    }
}
