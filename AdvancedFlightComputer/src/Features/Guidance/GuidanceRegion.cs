/*
 * Opens and closes console sections that draw only for chosen UI tiers, and counts how many are
 * open. Begin checks the current TierScope tier against the section's tier list. It then opens a
 * ConsoleUi section keyed by label and tier, pushes the label as an ImGui ID and bumps a static
 * counter; End reverses those steps. The counter is shared static state, so TierScope scopes and
 * error paths can unwind to a saved depth through EndDownTo. Each End must pair with a Begin that
 * returned true.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// A tier-gated container section that names the tier it belongs to in its section ID.
/// </summary>
internal static class GuidanceRegion
{
    /// <summary>
    /// Tier lists for Begin: a section draws only when the current tier is in the array, so
    /// PlayerExpert draws on Player and Expert passes but not on Tuning or Diagnostics.
    /// </summary>
    public static readonly UiTier[] Player = [UiTier.Player];
    public static readonly UiTier[] PlayerExpert = [UiTier.Player, UiTier.Expert];
    public static readonly UiTier[] ExpertTuningDiagnostics = [UiTier.Expert, UiTier.Tuning, UiTier.Diagnostics];
    public static readonly UiTier[] PlayerTuningDiagnostics = [UiTier.Player, UiTier.Tuning, UiTier.Diagnostics];
    public static readonly UiTier[] PlayerDiagnostics = [UiTier.Player, UiTier.Diagnostics];
    public static readonly UiTier[] Expert = [UiTier.Expert];
    public static readonly UiTier[] ExpertTuning = [UiTier.Expert, UiTier.Tuning];
    public static readonly UiTier[] Tuning = [UiTier.Tuning];
    public static readonly UiTier[] Diagnostics = [UiTier.Diagnostics];

    /// <summary>
    /// Sections opened by Begin and not yet ended; each unit matches one pushed ImGui ID, so it
    /// must stay in step with the ConsoleUi section nesting.
    /// </summary>
    private static int _open;

    /// <summary>Opens a console section for the label, captioned with everything before the ImGui
    /// ‘##’ suffix, and pushes the label as the new ID scope so IDs stay unique across repeated
    /// sections. Returns false with nothing opened when the active tier is not in
    /// <paramref name="tiers"/>; call End only after Begin returned true.</summary>
    public static bool Begin(string label, UiTier[] tiers, bool noHead = false)
    {
        UiTier tier = TierScope.Current;
        if (Array.IndexOf(tiers, tier) < 0) return false;

        // Example: "Orbit##asc" gives the caption "Orbit", while a label that starts with "##"
        // gives an empty caption and therefore a quiet section.
        int hash = label.IndexOf("##", StringComparison.Ordinal);
        string name = hash >= 0 ? label[..hash] : label;
        // Tuning never repeats the section name, and noHead regions on the Player tier read as pure
        // groupings of controls, so their caption adds nothing.
        bool quiet = name.Length == 0 || tier == UiTier.Tuning || noHead && tier == UiTier.Player;
        // The section ID carries the tier, so the same label drawn under two tiers opens distinct
        // sections, such as "Orbit/Player" and "Orbit/Expert".
        ConsoleUi.BeginSection($"{label}/{tier}", quiet ? null : name);
        ImGui.PushID(label);
        // Counted only after both the section and the ID push, so End always has one of each to
        // undo.
        _open++;
        return true;
    }

    public static void End()
    {
        ConsoleUi.EndSection();
        if (_open == 0) return; // unmatched End only ends the console section

        // Decrementing before the pop keeps the count equal to the number of IDs still pushed.
        _open--;
        ImGui.PopID();
    }

    /// <summary>Sections opened by <see cref="Begin"/> and not yet ended, shared between the
    /// windows so every end path ends exactly the open ones regardless of tier, exception or
    /// detach.</summary>
    public static int OpenCount => _open;

    // Ends every section still open, so no pushed ID or title leaks into the next window.
    public static void EndOpen() => EndDownTo(0);

    /// <summary>Closes open sections until at most <paramref name="depth"/> remain, for exception-
    /// or phase-driven paths that backed out of a group without reaching its End.</summary>
    public static void EndDownTo(int depth)
    {
        while (_open > Math.Max(0, depth)) End();
    }

    /// <summary>Forgets the open count and ends the current console section.</summary>
    public static void Reset()
    {
        // Zeroes the count without popping the IDs that Begin pushed; until Begin runs again,
        // later End calls only end console sections.
        _open = 0;
        ConsoleUi.EndSection();
    }
}
