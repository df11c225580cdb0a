using System;
using Brutal.ImGuiApi;
using KSA;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.ManeuverTools;
using AdvancedFlightComputer.Features.Ui.Logic;
using static AdvancedFlightComputer.Core.ConsoleUi;

namespace AdvancedFlightComputer.Features.Ui.Console.Pages
{
    /// <summary>
    /// Tune. First a row over the sets, then the set that is shown: the
    /// preferences, the flight plan, or the staged rows of the active
    /// guidance, which GuidanceWindow draws.
    ///
    /// Beside each set is the number of its values changed off their default;
    /// RESET SET puts them back, and asks first.
    /// </summary>
    internal static class TunePage
    {
        /// <summary>
        /// A set has been picked on this page while the sets could not work.
        /// Forgotten as soon as they do.
        /// </summary>
        private static bool _pickedHere;

        /// <summary>Forget this page's own pick.</summary>
        public static void Reset() => _pickedHere = false;

        /// <summary>
        /// Opens the console on Tune, showing the built-in flight plan
        /// diagnostics.
        /// </summary>
        public static void ShowFlightPlan()
        {
            _pickedHere = true;
            AfcConsole.Open(ConsolePage.Tune);
            AfcConsole.TuneSet = TuneSet.Diag;
            AfcConsole.TuneDiagnostics = TuneDiagnostics.FlightPlan;
            GuidanceWindow.ShowBuiltInDiagnostics();
            AfcConsole.SavePreferences();
        }

        static bool SetsWork(ConsoleFrame f)
            => f.Subject != null && f.GuidanceOn && !f.Editor;

        /// <summary>
        /// The Tune page shows the flight plan exactly when the shown set is
        /// diagnostics, the diagnostics asked for are the flight plan, and the
        /// mode diagnostics are not on screen.
        /// </summary>
        public static bool FlightPlanShown(ConsoleFrame f)
            => TuneRules.Shown(AfcConsole.TuneSet, SetsWork(f), _pickedHere)
                   == TuneSet.Diag
               && AfcConsole.TuneDiagnostics == TuneDiagnostics.FlightPlan
               && !GuidanceWindow.ModeDiagnosticsOnScreen;

        public static CommitSpec Draw(in PageContext ctx)
        {
            var s = ctx.Frame.Subject;
            var setsWork = SetsWork(ctx.Frame);
            if (setsWork)
                _pickedHere = false;

            var shown = TuneRules.Shown(AfcConsole.TuneSet, setsWork, _pickedHere);

            DrawSetRow(shown, setsWork);

            // The row may have changed the choice, so the shown set is
            // worked out again.
            shown = TuneRules.Shown(AfcConsole.TuneSet, setsWork, _pickedHere);
            if (shown == TuneSet.Prefs)
            {
                DrawPreferences();
                return CommitSpec.None;
            }

            // Without working sets only the flight plan can be shown.
            if (!setsWork)
            {
                if (s != null && shown == TuneSet.Diag
                    && AfcConsole.TuneDiagnostics == TuneDiagnostics.FlightPlan)
                    DrawFlightPlanView(s);
                else
                    MutedWrapped(SharedVehicleHooks.GuidanceEnabled
                        ? PageText.TuneSetsNeed(ctx.Frame.Editor, s != null)
                        : "Guidance is unavailable because its game hooks did not load.");
                return CommitSpec.None;
            }

            // GuidanceWindow draws the active guidance's own values as staged
            // rows.
            var landing = AfcConsole.TuneLanding;
            var diag = AfcConsole.TuneDiagnostics;
            GuidanceWindow.DrawTuneGuidanceSet(s, ctx.Width, shown,
                ref landing, ref diag);
            if (landing != AfcConsole.TuneLanding || diag != AfcConsole.TuneDiagnostics)
            {
                AfcConsole.TuneLanding = landing;
                AfcConsole.TuneDiagnostics = diag;
                AfcConsole.SavePreferences();
            }

            if (shown == TuneSet.Diag)
                return CommitSpec.None;

            // RESET SET for the set shown, against the count beside it.
            var changed = GuidanceWindow.CountTuneChanged(shown, landing);
            if (!TuneRules.ResetSetShows(changed, GuidanceWindow.TuneRowResets))
                return CommitSpec.None;

            var lock_ = GuidanceWindow.TuneSetResetLock(shown, landing);
            var vehicle = s;
            return new CommitSpec(
                Verb: "RESET SET", FlownBy: "-", Refusal: lock_,
                Status: "",
                StatusPending: false,
                Tooltip: lock_.Length > 0 ? lock_
                    : "Resets the changed values of this set to their defaults. Asks first.",
                NeedsTakeOver: false,
                Act: () => GuidanceWindow.ConfirmResetTuneSet(vehicle, shown, landing),
                Owner: Owner.Settings,
                Outcome: PageText.ResetSetOutcome(changed));
        }

        private static void DrawSetRow(TuneSet shown, bool setsWork)
        {
            var order = TuneRules.Order;
            Span<string> labels = new string[order.Length];
            Span<string> tips = new string[order.Length];
            Span<int> counts = new int[order.Length];
            Span<bool> locks = stackalloc bool[order.Length];
            var f = AfcConsole.Frame;
            var lockReason = SharedVehicleHooks.GuidanceEnabled
                ? PageText.TuneSetsNeed(f.Editor, f.Subject != null)
                : "Guidance is unavailable because its game hooks did not load.";
            int index = 0;
            for (int i = 0; i < order.Length; i++)
            {
                var set = order[i];
                labels[i] = ConsolePages.TuneSetLabel(set);
                counts[i] = !TuneRules.HoldsValues(set) ? -1
                          : setsWork ? GuidanceWindow.CountTuneSetChanged(set)
                          : 0;
                locks[i] = !setsWork && set != TuneSet.Prefs;
                tips[i] = locks[i] ? lockReason + "\n\n" + PageText.TuneSetCard(set)
                                   : PageText.TuneSetCard(set);
                if (set == shown) index = i;
            }
            var chosen = ConsoleUi.PlaceTabs("", "AfcTuneSet", labels, index, tips,
                -1, 3, locks, counts);
            if (chosen < 0) return;
            if (!setsWork) _pickedHere = true;
            if (order[chosen] != AfcConsole.TuneSet)
            {
                AfcConsole.TuneSet = order[chosen];
                AfcConsole.SavePreferences();
            }
        }

        /// <summary>
        /// The stock flight plan table. Read off the burn the orbit page is
        /// keeping, when there is one; otherwise off the craft's flight plan,
        /// unless the craft is on the ground.
        /// </summary>
        internal static void DrawFlightPlanView(Vehicle craft)
        {
            var burn = OrbitToolsPanel.KeptFlightPlan(Universe.GetElapsedTime());
            var fp = burn ?? (ConsoleFrame.ReadFacts(craft).Where == CraftSituation.Ground
                ? null : craft.FlightPlan);
            if (fp == null || fp.Patches.Count == 0)
            {
                MutedWrapped(PageText.DiagEmpty(TuneDiagnostics.FlightPlan));
                return;
            }
            var links = LinkWidth(ConsolePages.Label(ConsolePage.Orbit));
            BeginRow("FLIGHT PLAN", links);
            RowChip("FLIGHT PLAN", Owner.Stock, "STOCK");
            RowRight(links);
            if (Link(ConsolePages.Label(ConsolePage.Orbit), "AfcFlightPlanBack",
                     "Returns to the tool that made this plan."))
                AfcConsole.SetPage(ConsolePage.Orbit);
            EndRow();
            MutedWrapped(burn != null
                ? "Stock table of the burn on MANEUVER, with stock times."
                : "Stock table of the flight plan, with stock times.");
            fp.DrawPatchInfo();
        }

        private static void DrawPreferences()
        {
            if (SharedVehicleHooks.GuidanceEnabled)
            {
                var guidance = GuidanceWindow.ModActive;
                if (ConsoleUi.CheckboxRow("GUIDANCE ENABLED", "AfcTuneGuidance", ref guidance,
                        "Off releases every craft under AFC and stops all guidance drawing. "
                        + "The AFC menu has the same switch.\n"
                        + "Kept until the game closes, on at every start."))
                    GuidanceWindow.SetModActive(guidance);
            }
            else
                ConsoleUi.MutedWrapped(
                    "Guidance is unavailable because its game hooks did not load.");

            // Which window the route key opens: the AFC console or the stock
            // Transfer Planner.
            var route = KSA.Input.GetAssignmentString(KSA.InputAction.TransferPlanner);
            var routing = PlannerRoute.Active;
            if (ConsoleUi.CheckboxRow($"{route} OPENS AFC", "AfcTuneRoute", ref routing,
                    $"On: {route} and View > Transfer Planner open the console, and "
                    + "TRANSFER > STOCK PLANNER opens the stock planner. Off: they open the stock "
                    + "planner, and the AFC menu opens the console.\nSaved for every craft."))
                PlannerRoute.SetRouting(routing);
            if (!PlannerRoute.Active && PlannerRoute.RoutingPreference)
                ConsoleUi.MutedWrapped(
                    "OFF FOR THIS SESSION: CONSOLE FAILED TO DRAW. SWITCH ON TO RETRY.");
            else if (PlannerRoute.Active && PlannerRoute.MenuMissing && !PlannerRoute.RoutingPreference)
                ConsoleUi.MutedWrapped(
                    "ON FOR THIS SESSION: AFC MENU NOT LOADED. THE KEY OPENS THE CONSOLE.");

            Switch("OPEN AFC AT FLIGHT START", "AfcTuneOpenAtStart", "console_open_at_start",
                "Opens the console when a flight starts or a save loads.");
            Switch("NUMPAD NUDGES THE HOVER", "AfcTuneNumpad", "hover_numpad",
                "The numpad keys nudge the aim of the craft on screen while it hovers. "
                + "The game also uses the numpad digits for its HUD layouts, so one press "
                + "does both.");
            Switch("FOLDS OPEN", "AfcTuneExpertOpen", "console_expert_open",
                "Folds of every page start open.");
            Switch("SHOW STAGING DIAGNOSTICS", "AfcTuneDiagnostics", "show_diagnostics",
                "Shows the rows of the staging bar with their provenance, and the KSA cross-check.");
            if (ConsoleUi.ButtonRow("WINDOW POSITION", "RESET", "AfcTuneResetPlace",
                    "Docks the console where the stock Transfer Planner opens."))
                AfcConsole.ResetWindowPlace();
        }

        private static void Switch(string label, string id, string key, string tooltip)
        {
            var value = UiConfig.GetBool(key, false);
            if (ConsoleUi.CheckboxRow(label, id, ref value,
                    tooltip + "\nSaved for every craft."))
                UiConfig.Set(key, value);
        }
    }
}
