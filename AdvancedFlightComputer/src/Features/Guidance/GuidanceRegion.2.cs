using System;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Opens a tier-scoped control region that is shown only on the listed tiers, with a
/// console section around it.
/// </summary>
internal static class GuidanceRegion
{
    public static readonly UiTier[] Player = { UiTier.Player };
    public static readonly UiTier[] PlayerExpert = { UiTier.Player, UiTier.Expert };
    public static readonly UiTier[] ExpertTuningDiagnostics = { UiTier.Expert, UiTier.Tuning, UiTier.Diagnostics };
    public static readonly UiTier[] PlayerTuningDiagnostics = { UiTier.Player, UiTier.Tuning, UiTier.Diagnostics };
    public static readonly UiTier[] PlayerDiagnostics = { UiTier.Player, UiTier.Diagnostics };
    public static readonly UiTier[] Expert = { UiTier.Expert };
    public static readonly UiTier[] ExpertTuning = { UiTier.Expert, UiTier.Tuning };
    public static readonly UiTier[] Tuning = { UiTier.Tuning };
    public static readonly UiTier[] Diagnostics = { UiTier.Diagnostics };

    private static int _open;

    public static bool Begin(string label, UiTier[] tiers, bool noHead = false)
    {
        UiTier current = TierScope.Current;
        if (Array.IndexOf(tiers, current) < 0)
        {
            return false;
        }
        // The part of the label before "##" is the section title.
        var hash = label.IndexOf("##", StringComparison.Ordinal);
        var head = hash >= 0 ? label.Substring(0, hash) : label;
        bool skipHead = head.Length == 0 ||
                        current == UiTier.Tuning ||
                        (noHead && current == UiTier.Player);
        ConsoleUi.BeginSection(label + "/" + current, skipHead ? null : head);
        ImGui.PushID(label);
        _open++;
        return true;
    }

    public static void End()
    {
        ConsoleUi.EndSection();
        if (_open == 0)
        {
            return;
        }
        _open--;
        ImGui.PopID();
    }

    /// <summary>
    /// How many regions are currently open. A panel can snapshot this and later call
    /// <see cref="EndDownTo"/> to close what it opened. Zero outside one.
    /// </summary>
    public static int OpenCount => _open;

    /// <summary>
    /// Close every open region, so an early return cannot leave the PushID stack
    /// unbalanced.
    /// </summary>
    public static void EndOpen() => EndDownTo(0);

    /// <summary>
    /// Close back to a recorded depth: a panel snapshots <see cref="OpenCount"/> going in
    /// and ends back to that depth, so only the regions it opened are closed.
    /// <see cref="EndOpen"/> is the depth-zero case.
    /// </summary>
    public static void EndDownTo(int depth)
    {
        while (_open > Math.Max(0, depth))
        {
            End();
        }
    }

    public static void Reset()
    {
        _open = 0;
        ConsoleUi.EndSection();
    }
}
