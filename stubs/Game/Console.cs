// Stand-in for the game: the game's console-style UI helpers (KSA.ConsoleStyle and friends) as the
// mod calls them. Colours and sizes are fixed values; drawing goes to the ImGui stand-in's record.
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

public static class ConsoleStyle
{
    public static float4 Danger => new(0.95f, 0.35f, 0.3f, 1f);
    public static float4 Positive => new(0.4f, 0.9f, 0.5f, 1f);
    public static float4 TextPrimary => new(0.92f, 0.92f, 0.92f, 1f);
    public static float4 TextMuted => new(0.6f, 0.6f, 0.6f, 1f);
}

/// <summary><c>using (new ImGuiDisabledScope(disabled))</c>: the widgets inside are disabled when it is true.</summary>
public readonly struct ImGuiDisabledScope : IDisposable
{
    private readonly bool _disabled;

    public ImGuiDisabledScope(bool disabled)
    {
        _disabled = disabled;
        ImGui.BeginDisabled(disabled);
    }

    public void Dispose() => ImGui.EndDisabled();
}
