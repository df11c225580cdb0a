/*
 * The ascent slice of GuidanceWindow: what the console's head and pages read of the ascent. The
 * ascent method the console's craft flies, the record of the last insertion (the orbit flown
 * against the goal) kept from the end of one ascent until the next starts, whether that ascent
 * ended at its cutoff, and the note that a launch on the pad is flown by AFC. The LAUNCH page draws
 * the settings the climb reads through here, with the rows TUNE draws, and the head asks whether a
 * site pick waits for its click.
 */
using AdvancedFlightComputer.Features.Guidance.Upfg;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    private static FlownAscent? _flownAscent;

    /// <summary>Whether the ascent that ended last reached its cutoff (rather than being stopped).</summary>
    internal static bool AscentCutoffDone { get; private set; }

    /// <summary>
    /// Whether a pick of the site (the landing site, or the one a booster returns to) waits for its
    /// click on the map or in the world; the head shows the pick request meanwhile.
    /// </summary>
    internal static bool RetargetArmed => PickSiteArmed;

    /// <summary>The orbit the ascent that ended last flew, against its goal; null before the first end or once a new ascent starts.</summary>
    internal static FlownAscent? LastFlownAscent => _flownAscent;

    /// <summary>The ascent method of the console's craft; the default method without one.</summary>
    internal static AscentChoice CurrentAscentChoice()
        => _subject is not null && VehicleAutopilotState.TryGet(_subject, out var state)
           && state.AscentMethod == AscentMethod.GravityTurn
            ? AscentChoice.GravityTurn
            : AscentChoice.CatsUpfg;

    /// <summary>
    /// The console's craft ended its ascent: the orbit it flew is kept against the goal of its
    /// settings, and whether the ascent ended at its cutoff.
    /// </summary>
    internal static void NoteAscentEnded(SituationFacts now)
    {
        AscentCutoffDone = false;
        if (_subject is not { } vehicle) return;
        AscentCutoffDone = AscentUpfgController.Last(vehicle) is { Phase: "CUTOFF" };
        var state = VehicleAutopilotState.For(vehicle);
        _flownAscent = new FlownAscent(now.Body, now.PeKm, now.ApKm, Math.Min(state.PeKm, state.ApKm), Math.Max(state.ApKm, state.PeKm));
    }

    /// <summary>A new ascent starts: the last one's record and cutoff are forgotten.</summary>
    internal static void ForgetFlownAscent()
    {
        _flownAscent = null;
        AscentCutoffDone = false;
    }

    /// <summary>Whether the CIRCULARIZE step fits the end of the ascent flown last; true without a record.</summary>
    internal static bool CircularizeFitsFlown()
        => _flownAscent is not { } f || NextStep.CircularizeFits(f.PeKm, f.ApKm, f.GoalPeKm, f.GoalApKm);

    /// <summary>
    /// The note that AFC flies the launch of <paramref name="vehicle"/>: an ascent is armed or
    /// flying on it. Empty when none is.
    /// </summary>
    internal static string LaunchFlownByNote(Vehicle? vehicle)
        => vehicle is not null && AscentUpfgController.Flies(vehicle) ? "LAUNCH FLOWN BY AFC" : "";

    /// <summary>
    /// The LAUNCH page's rows of the craft's ascent settings, drawn as TUNE draws its rows: a
    /// number row per <paramref name="doubles"/> entry, then a switch per <paramref name="bools"/> entry.
    /// </summary>
    internal static void DrawAscentSettings(Vehicle vehicle, SettingSpec[] doubles, BoolSpec[] bools)
    {
        VehicleAutopilotState state = VehicleAutopilotState.For(vehicle);
        foreach (SettingSpec spec in doubles) DrawSettingRow(state, in spec);
        foreach (BoolSpec spec in bools) DrawSwitchRow(state, in spec);
    }

    /// <summary>How many of these ascent settings of the craft are off their default.</summary>
    internal static int CountAscentChanged(Vehicle vehicle, SettingSpec[] doubles, BoolSpec[] bools)
        => SettingAccess.CountChanged(VehicleAutopilotState.For(vehicle), doubles, bools);
}
