// Stand-in for the game: the burn gauge's canvas. The host draws it each frame while a burn is
// planned: one line with the active burn's delta-v and the time to it.
using System.Runtime.CompilerServices;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

/// <summary>A gauge canvas; a detached one floats in its own window.</summary>
public sealed class GaugeCanvas
{
    public bool Detached { get; set; }
}

public static class BurnCanvasHost
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Draw(GaugeCanvas canvas, float2 canvasMinPixels, float2 canvasSizePixels)
    {
        if (Program.ActiveBurn is not { } burn) return;
        double inSec = (burn.Time - Universe.GetElapsedTime()).Seconds();
        ImGui.GetWindowDrawList().AddText(canvasMinPixels, 0xFFFFFFFFu,
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "BURN {0:F1} m/s in {1:F0} s", burn.DeltaVVlf.Length(), inSec));
    }
}
