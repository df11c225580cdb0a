/*
 * Holds the current UI tier as static state for section gating. Push records the previous tier and
 * GuidanceRegion's open count, pushes the tier name as an ImGui ID and switches tier. Disposing
 * the returned Scope ends the sections opened since, restores the tier and pops the ID, so each
 * Push needs exactly one Dispose, as a using block gives.
 */
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// The UI tier whose sections are currently being drawn, held statically so the shared
/// composers can gate like-kind content without taking a tier parameter of their own.
/// </summary>
internal static class TierScope
{
    /// <summary>
    /// The tier being drawn; Player outside any push.
    /// </summary>
    public static UiTier Current { get; private set; } = UiTier.Player;

    /// <summary>
    /// True while the Player tier is being drawn.
    /// </summary>
    public static bool IsPrimaryPass => Current == UiTier.Player;

    /// <summary>
    /// Exact equality, so unlike a GuidanceRegion tier list this matches only one tier.
    /// </summary>
    public static bool Show(UiTier tier) => tier == Current;

    /// <summary>
    /// Scopes the tier and its marker ID; the ID scope keeps matching setting labels unique per
    /// tier, and every console section opened under it closes with it even on the exception
    /// path.
    /// </summary>
    public static Scope Push(UiTier tier)
    {
        // Captured before the ID push, so Dispose ends exactly the sections opened under this
        // tier.
        var scope = new Scope(Current, GuidanceRegion.OpenCount);
        ImGui.PushID(tier.ToString());
        Current = tier;
        return scope;
    }

    /// <summary>
    /// Back to the primary tier.
    /// </summary>
    public static void Reset() => Current = UiTier.Player;

    public readonly struct Scope(UiTier previous, int regionDepth) : IDisposable
    {
        public void Dispose()
        {
            // Sections close first because their IDs were pushed after the tier ID and must pop
            // before it.
            GuidanceRegion.EndDownTo(regionDepth);
            Current = previous;
            ImGui.PopID();
        }
    }
}
