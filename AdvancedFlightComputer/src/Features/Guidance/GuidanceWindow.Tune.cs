/*
 * The TUNE slice of GuidanceWindow: which tuning values each set holds, how many of them the
 * console's craft has changed off their defaults, whether a set may be reset now, and the reset
 * itself. A set's values are the GuidanceSettingSpecs tuning arrays; LANDING holds one array per
 * landing mode, picked by TuneLanding. A set whose mode flies on the craft is locked: its values are
 * in use. The drawing of the sets joins this slice.
 */
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    private static bool _builtInDiagnostics;

    /// <summary>How many rows of the set last drawn carry their own reset.</summary>
    internal static int TuneRowResets { get; private set; }

    /// <summary>Whether the Diag set shows a mode's own diagnostics rather than the built-in ones.</summary>
    internal static bool ModeDiagnosticsOnScreen { get; private set; }

    /// <summary>The Diag set shows the built-in diagnostics, not a mode's own.</summary>
    internal static void ShowBuiltInDiagnostics()
    {
        _builtInDiagnostics = true;
        ModeDiagnosticsOnScreen = false;
    }

    /// <summary>Values of the shown set (LANDING: of the shown landing mode) the craft has changed.</summary>
    internal static int CountTuneChanged(TuneSet set, TuneLanding landing)
    {
        if (_subject is null) return 0;
        var (doubles, bools) = TuneSpecs(set, landing);
        return SettingAccess.CountChanged(VehicleAutopilotState.For(_subject), doubles, bools);
    }

    /// <summary>Values of a whole set the craft has changed (LANDING: over every landing mode).</summary>
    internal static int CountTuneSetChanged(TuneSet set)
    {
        if (_subject is null) return 0;
        var state = VehicleAutopilotState.For(_subject);
        return set == TuneSet.Landing
            ? SettingAccess.CountChanged(state, GuidanceSettingSpecs.TuningLanding, GuidanceSettingSpecs.AllTuningBools)
            : SettingAccess.CountChanged(state, TuneSpecs(set, default).Doubles, TuneSpecs(set, default).Bools);
    }

    /// <summary>Why the shown set cannot be reset now: a mode that reads it flies; empty when it can.</summary>
    internal static string TuneSetResetLock(TuneSet set, TuneLanding landing)
    {
        if (_subject is null || !VehicleAutopilotState.TryGet(_subject, out var state)) return "";
        foreach (GuidanceModeHooks hooks in LiveHooks(state))
        {
            if (Array.IndexOf(TuneModes(set, landing), hooks.Id) < 0) continue;
            string name = GuidanceModes.Of(hooks.Id) is { } d ? ModeLabel(d) : hooks.Id.ToString().ToUpperInvariant();
            return $"{name} FLIES ON THESE VALUES. RESET AFTER IT ENDS.";
        }
        return "";
    }

    // Puts the shown set's changed values back to their defaults, unless it is locked.
    private static void ResetTuneSet(Vehicle vehicle, TuneSet set, TuneLanding landing)
    {
        if (vehicle != _subject || TuneSetResetLock(set, landing).Length > 0) return;
        var (doubles, bools) = TuneSpecs(set, landing);
        SettingAccess.ResetToDefaults(VehicleAutopilotState.For(vehicle), doubles, bools);
    }

    private static void ResetTuneState()
    {
        _builtInDiagnostics = false;
        ModeDiagnosticsOnScreen = false;
        TuneRowResets = 0;
    }

    // The tuning values of one set; Afc/Prefs and Diag hold none.
    private static (SettingSpec[] Doubles, BoolSpec[] Bools) TuneSpecs(TuneSet set, TuneLanding landing) => set switch
    {
        TuneSet.Ascent => (GuidanceSettingSpecs.TuningAscent, Array.Empty<BoolSpec>()),
        TuneSet.Recover => (GuidanceSettingSpecs.TuningBoostback, Array.Empty<BoolSpec>()),
        TuneSet.Landing => landing switch
        {
            TuneLanding.Approach => (GuidanceSettingSpecs.TuningApproach, Array.Empty<BoolSpec>()),
            TuneLanding.OrbitalEntry => (GuidanceSettingSpecs.TuningOrbitalEntry, Array.Empty<BoolSpec>()),
            TuneLanding.Entry => (GuidanceSettingSpecs.TuningThreeDof, Array.Empty<BoolSpec>()),
            TuneLanding.SixDof => (GuidanceSettingSpecs.TuningSixDof, GuidanceSettingSpecs.TuningSixDofBools),
            TuneLanding.Gfold => (GuidanceSettingSpecs.TuningGfold, Array.Empty<BoolSpec>()),
            _ => (GuidanceSettingSpecs.TuningHover, Array.Empty<BoolSpec>()),
        },
        _ => (Array.Empty<SettingSpec>(), Array.Empty<BoolSpec>()),
    };

    // The modes that fly on one set's values.
    private static GuidanceModeId[] TuneModes(TuneSet set, TuneLanding landing) => set switch
    {
        TuneSet.Ascent => [GuidanceModeId.AscentUpfg, GuidanceModeId.AscentGravityTurn],
        TuneSet.Recover => [GuidanceModeId.Boostback],
        TuneSet.Landing => landing switch
        {
            TuneLanding.Approach => [GuidanceModeId.DeorbitLand],
            TuneLanding.OrbitalEntry => [GuidanceModeId.OrbitalEntry],
            TuneLanding.Entry => [GuidanceModeId.EntryHere],
            TuneLanding.SixDof => [GuidanceModeId.SixDofHere],
            TuneLanding.Gfold => [GuidanceModeId.GfoldHere],
            _ => [GuidanceModeId.Hover],
        },
        _ => [],
    };
}
