/*
 * Builds the AFC entry in the game menu and supplies the menu's stop item. Register hooks Draw
 * into the menu at order 10 and installs StopItem. Each frame Draw offers: an open/close toggle,
 * one item per console page, a toggle for whether the console key opens AFC, a window reset,
 * RELEASE ALL while guidance has something to release, and a count of vehicles. StopItem and Draw
 * both read AfcConsole.Frame for the current subject. DrawModsSettingsLine draws a separate
 * settings section whose button opens the Tune page.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using System;

namespace AdvancedFlightComputer.Features.Ui.Console;

internal static class ConsoleMenu
{
    public static void Register()
    {
        AfcMenu.Register(10, "console", Draw);
        AfcMenu.StopItem = StopItem;
    }

    /// <summary>
    /// Returns null when the console is disabled, or when a subject exists but its stop is
    /// disabled. The last element is true unless the stop targets StockAuto.
    /// </summary>
    private static (string Label, string Outcome, Action Act, bool Single)? StopItem()
    {
        if (!AfcConsole.Enabled) return null;

        StopSpec spec = AfcConsole.Frame.Stop;
        Vehicle? subject = AfcConsole.Frame.Subject;

        if (subject is not null)
        {
            return !spec.Enabled ? null
                : ($"{spec.Label} ({subject.Id})", spec.Outcome, spec.Act,
                    spec.Target != StopTarget.StockAuto);
        }

        // With no subject, the stop of another vehicle is offered only when HeadDrawer reports
        // exactly one. Otherwise there is no stop item.
        if (!HeadDrawer.TryGetSingleOtherStop(out Vehicle? onlyOther, out StopSpec otherSpec))
        {
            return null;
        }

        return ($"{otherSpec.Label} ({onlyOther!.Id})", otherSpec.Outcome,
            otherSpec.Act, otherSpec.Target != StopTarget.StockAuto);
    }

    internal static void DrawModsSettingsLine()
    {
        ConsoleWidgets.Rule();
        ConsoleUi.SectionHead("ADVANCED FLIGHT COMPUTER", "");
        string binding = Input.GetAssignmentString(InputAction.ConsoleToggle);
        // The key binding is named only while the console key is routed to AFC. Otherwise the text
        // gives the menu path instead.
        ConsoleUi.MutedWrapped(PlannerRoute.Active
            ? ConsoleUi.EscapeFormat($"AFC settings: console ({binding}), STAGING + TUNE.")
            : "AFC settings: console (AFC menu > OPEN AFC), STAGING + TUNE.");

        if (ConsoleWidgets.Button("OPEN AFC", "AfcSettingsOpen"))
            AfcConsole.Open(ConsolePage.Tune);
    }

    private static void Draw()
    {
        bool shown = AfcConsole.IsShown;
        string binding = Input.GetAssignmentString(InputAction.ConsoleToggle);
        string bindingHint = PlannerRoute.Active ? binding : "";
        // ImGui flips shown on click, so its new value says whether to open or close.
        if (ImGui.MenuItem("OPEN AFC", bindingHint, ref shown, AfcConsole.Enabled))
        {
            if (shown) AfcConsole.Open();
            else AfcConsole.Close();
        }

        ImGui.Separator();
        foreach (ConsolePage page in ConsolePages.All)
        {
            // A separator starts the group that begins at Staging.
            if (page == ConsolePage.Staging) ImGui.Separator();

            // While the editor is open, only pages that work in the editor can be chosen.
            bool available = AfcConsole.Enabled
                && (!Program.IsEditorOpen || ConsolePages.WorksInEditor(page));

            // This is reset to false for every page, so no page item shows a check mark. The dot
            // below marks the shown page instead.
            bool selected = false;
            if (ImGui.MenuItem(ConsolePages.Label(page), "", ref selected, available))
            {
                AfcConsole.Open(page);
            }

            // The page the console shows is marked with a dot.
            if (AfcConsole.IsShown && AfcConsole.Page == page)
            {
                float2 end = ImGui.GetItemRectMax();
                float2 start = ImGui.GetItemRectMin();
                float radius = ImGui.GetFontSize() * 0.18f;
                ImDrawListPtr list = ImGui.GetWindowDrawList();
                // The dot sits 0.6 font heights in from the item's right edge, centred vertically.
                // With a font size of 20 it is 12 px in, with a radius of 3.6.
                var dot = new float2(end.X - (ImGui.GetFontSize() * 0.6f), (start.Y + end.Y) * 0.5f);
                list.AddCircleFilled(
                    dot,
                    radius,
                    (ImColor8)ConsoleStyle.ApplyAlpha(ConsoleStyle.TextPrimaryU32));
            }
        }

        ImGui.Separator();
        bool routing = PlannerRoute.Active;
        bool clicked = ImGui.MenuItem(
            $"{binding} OPENS AFC", "",
            ref routing, AfcConsole.Enabled);
        // Routing changes only on a click, which flips the ref value.
        if (clicked) PlannerRoute.SetRouting(routing);

        if (ImGui.MenuItem("RESET WINDOW POSITION"))
        {
            AfcConsole.ResetWindowPlace();
        }

        Vehicle? subject = AfcConsole.Frame.Subject;
        if (subject is not null && AfcConsole.Frame.GuidanceOn)
        {
            CraftActivity releaseActivity = AfcConsole.Frame.Activity;
            if (!StopResolver.NothingToRelease(in releaseActivity))
            {
                ImGui.Separator();
                if (ImGui.MenuItem("RELEASE ALL"))
                    GuidanceWindow.ReleaseGuidance(subject);

                ImGui.PushTextWrapPos(ImGui.GetFontSize() * 24f);
                // Activity is read from the frame again after the RELEASE ALL item, not reused
                // from the copy checked above.
                releaseActivity = AfcConsole.Frame.Activity;
                ImGui.TextDisabled((ImString)ConsoleUi.EscapeFormat(StopResolver.ReleaseOutcomeFor(in releaseActivity)));
                ImGui.PopTextWrapPos();
            }
        }

        // A busy subject counts as one more. For example, two other craft plus a busy subject
        // gives "AFC: 3 VEHICLES".
        int viewingOthers = HeadDrawer.OtherCraftCount
            + (AfcConsole.Frame.SubjectBusy ? 1 : 0);
        if (viewingOthers > 0)
        {
            ImGui.Separator();
            string note = viewingOthers == 1
                ? "AFC: 1 VEHICLE"
                : $"AFC: {viewingOthers} VEHICLES";
            ImGui.TextDisabled((ImString)note);
        }
    }
}
