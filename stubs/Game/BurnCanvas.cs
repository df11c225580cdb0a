// Stand-in for the game: the burn gauge's canvas. The host draws it each frame while a burn is
// planned: one line with the active burn's delta-v and the time to it.
using System.Runtime.CompilerServices;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

/// <summary>
/// A gauge canvas of the flight HUD (the burn gauge, the altitude counter, ...), placed in the main
/// viewport; a detached one floats in its own window. <see cref="AllCanvases"/> holds the ones a
/// run places.
/// </summary>
public sealed class GaugeCanvas
{
    public static readonly List<GaugeCanvas> AllCanvases = new();

    public GaugeCanvas(string id = "", float2 min = default, float2 size = default) { Id = id; _min = min; _size = size; }

    private readonly float2 _min, _size;
    public string Id { get; }
    public bool Enabled { get; set; } = true;
    public bool Detached { get; set; }
    /// <summary>Whether the canvas shows in the current context: in flight with a craft under control.</summary>
    public bool IsContextVisible() => Program.Instance?.ShouldDrawVehicleCanvas() == true;
    public float2 GetPixelsMin() => _min;
    public float2 GetPixelsSize() => _size;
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
