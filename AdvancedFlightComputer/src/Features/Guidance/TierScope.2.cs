using System;
using Brutal.ImGuiApi;
using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// What tier the panel is drawing right now, so a section can ask "is this the tier I am
/// told to show" without threading the answer down through every call.
///
/// <para>Each pushed tier also pushes its own ImGui id, so controls drawn on different
/// tiers do not collide.</para>
/// </summary>
internal static class TierScope
{
    public static UiTier Current { get; private set; } = UiTier.Player;

    public static bool IsPrimaryPass => Current == UiTier.Player;

    public static bool Show(UiTier tier) => tier == Current;

    public static Scope Push(UiTier tier)
    {
        var scope = new Scope(Current, GuidanceRegion.OpenCount);
        ImGui.PushID(tier.ToString());
        Current = tier;
        return scope;
    }

    public static void Reset() => Current = UiTier.Player;

    public readonly struct Scope : IDisposable
    {
        private readonly UiTier _previous;
        // Region depth when the scope began; regions left open inside it are closed on dispose.
        private readonly int _regionDepth;

        public Scope(UiTier previous, int regionDepth)
        {
            _previous = previous;
            _regionDepth = regionDepth;
        }

        public void Dispose()
        {
            GuidanceRegion.EndDownTo(_regionDepth);
            Current = _previous;
            ImGui.PopID();
        }
    }
}
