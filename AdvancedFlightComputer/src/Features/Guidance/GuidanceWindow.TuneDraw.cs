/*
 * The drawing half of GuidanceWindow's TUNE slice: the rows of the set the TUNE page shows, and the
 * question RESET SET asks. A number row shows the value as the pilot reads it (a share in per cent)
 * with its per-body default in the card; a value something sets automatically is drawn dim and not
 * taken. LANDING first picks the landing mode whose values show. DIAG shows the live mode's own
 * diagnostics when it has them, else the built-in views (GuidanceWindow.Diagnostics draws them).
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Console.Pages;
using AdvancedFlightComputer.Features.Ui.Logic;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    private static readonly string[] TuneLandingLabels =
        ["APPROACH", "ORBITAL ENTRY", "RETRO BURN", "TOUCHDOWN", "G-FOLD", "HOVER"];

    private static readonly string[] DiagViewLabels =
        ["ASCENT", "BOOSTBACK", "AERO", "ATMOSPHERE", "G-FOLD", "LOG", "FLIGHT PLAN"];

    /// <summary>
    /// Draws the shown set for the vehicle: its tuning rows, or the diagnostics. The landing mode and
    /// the diagnostics view picked here go back through <paramref name="landing"/> and
    /// <paramref name="diag"/>.
    /// </summary>
    internal static void DrawTuneGuidanceSet(Vehicle vehicle, float width, TuneSet set,
        ref TuneLanding landing, ref TuneDiagnostics diag)
    {
        TuneRowResets = 0;
        VehicleAutopilotState state = VehicleAutopilotState.For(vehicle);
        if (set == TuneSet.Diag)
        {
            DrawTuneDiagnostics(vehicle, state, width, ref diag);
            return;
        }
        ModeDiagnosticsOnScreen = false;
        if (set == TuneSet.Landing)
        {
            int picked = ConsoleUi.ViewChoice("MODE", "AfcTuneLanding", TuneLandingLabels, (int)landing,
                PageText.TuneLandingCards[(int)landing]);
            if (picked >= 0) landing = (TuneLanding)picked;
        }

        var (doubles, bools) = TuneSpecs(set, landing);
        foreach (SettingSpec spec in doubles) DrawSettingRow(state, in spec);
        foreach (BoolSpec spec in bools) DrawSwitchRow(state, in spec);
    }

    /// <summary>Asks first, then resets the changed values of the shown set to their defaults.</summary>
    internal static void ConfirmResetTuneSet(Vehicle vehicle, TuneSet set, TuneLanding landing)
    {
        string name = set == TuneSet.Landing ? TuneLandingLabels[(int)landing] : ConsolePages.TuneSetLabel(set);
        ResetPopup.Create(() => ResetTuneSet(vehicle, set, landing), "RESET " + name,
            PageText.ResetSetQuestion(CountTuneChanged(set, landing), name));
    }

    private static void DrawTuneDiagnostics(Vehicle vehicle, VehicleAutopilotState state, float width,
        ref TuneDiagnostics diag)
    {
        // The live mode's own diagnostics, unless the built-in ones were asked for.
        if (!_builtInDiagnostics)
        {
            foreach (GuidanceModeHooks hooks in LiveHooks(state))
            {
                if (hooks.Diagnostics is not { } own) continue;
                ModeDiagnosticsOnScreen = true;
                ConsoleUi.SectionHead(own.Label);
                own.Draw(vehicle, width);
                return;
            }
        }
        ModeDiagnosticsOnScreen = false;
        int picked = ConsoleUi.ViewChoice("VIEW", "AfcTuneDiag", DiagViewLabels, (int)diag,
            PageText.DiagViewCards[(int)diag]);
        if (picked >= 0) diag = (TuneDiagnostics)picked;
        if (diag == TuneDiagnostics.FlightPlan)
            TunePage.DrawFlightPlanView(vehicle);
        else
            DrawDiagView(vehicle, diag);
    }

    private static void DrawSettingRow(VehicleAutopilotState state, in SettingSpec spec)
    {
        if (!SettingAccess.TryGetDouble(state, spec.Key, out double value)) return;
        SettingSpec on = BodyDefaults.On(in spec, state.DefaultsBody);
        string setBy = SettingAccess.SetBy(state, spec.Key);
        string card = setBy.Length > 0 ? setBy : spec.Help + "\n\n" + SettingMath.GhostText(in on);
        double shown = SettingMath.ToShown(in on, value);
        using (ConsoleUi.Dim(setBy.Length > 0))
        {
            if (ConsoleUi.InputDoubleRow(on.Label, "##" + spec.Key, ref shown, 0, 0,
                    SettingMath.ShownFormat(in on), card, SettingMath.ShownUnit(in on))
                && setBy.Length == 0)
                SettingAccess.SetDouble(state, spec.Key, SettingMath.Clamp(in on, SettingMath.FromShown(in on, shown)));
        }
    }

    private static void DrawSwitchRow(VehicleAutopilotState state, in BoolSpec spec)
    {
        if (!SettingAccess.TryGetBool(state, spec.Key, out bool value)) return;
        BoolSpec on = BodyDefaults.On(in spec, state.DefaultsBody);
        string setBy = SettingAccess.SetBy(state, spec.Key);
        string card = setBy.Length > 0 ? setBy : spec.Help + "\n\n" + SettingMath.GhostText(in on);
        using (ConsoleUi.Dim(setBy.Length > 0))
        {
            if (ConsoleUi.CheckboxRow(on.Label, "##" + spec.Key, ref value, card) && setBy.Length == 0)
                SettingAccess.SetBool(state, spec.Key, value);
        }
    }
}
